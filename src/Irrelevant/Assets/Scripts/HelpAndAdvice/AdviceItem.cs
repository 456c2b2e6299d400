/*
 * Loads advice items from an XML resource and decides when the advisor shows each one. The
 * AdviceItem constructor turns one XML element into a trigger, a set of conditions, usage counts,
 * a presentation style and an optional action. Advisor keeps the loaded items by ID and by
 * trigger, along with per-item and per-instance display records and shared user blocker groups.
 * StandardProcessItems filters candidates and then shows, queues or opens each one as a dialog,
 * while Update, called with elapsed time, ticks once per second to auto-hide the speech window and
 * later release queued items. ReadData must run before items are processed or history is loaded,
 * since both use the collections it builds.
 */
namespace Irrelevant.Assets.Scripts.HelpAndAdvice {
    using Irrelevant.Assets.Scripts.CoreGame.Settlements;
    using Irrelevant.Assets.Scripts.Data_Management;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.Terrain;
    using System.Collections.Generic;
    [System.Serializable]
    class AdviceItem {
        /// <summary>
        /// Defaults are set before reading, so a missing attribute leaves an item that shows once,
        /// after one point, at priority 1, in Normal style and inside the tutorial. Each child
        /// element is then dispatched by name, and an unknown element is reported through
        /// XmlErrorHelper without stopping the read.
        /// </summary>
        public AdviceItem(IXMLNode xr) {
            Priority = 1;
            MaxTimesToShow = 1;
            PointsToShow = 1;
            InTutorial = true;
            Style = PresentationStyle.Normal;
            // The capacity of 2 is only an initial size, and ReadTrigger can add any number of
            // conditions.
            Conditions = new List<Condition>(2);
            Title = XmlHelper.GetAttributeValue(xr, "Title");
            ID = XmlHelper.GetAttributeValue(xr, "ID");
            foreach (IXMLNode z in xr.Children) {
                switch (z.value) {
                    case "Text":
                        // A Text element is expected to hold exactly one child, its text node.
                        // With any other count the assertion logs and Text becomes an empty string
                        // rather than null, so GetFormattedText still concatenates normally.
                        MyDebug.Assert(z.Children.Count == 1, "Advisor", "Text element has unexpected number of children");
                        if (z.Children.Count != 1) {
                            Text = string.Empty;
                        } else {
                            Text = z.Children[0].value;
                        }
                        break;
                    case "Trigger":
                        ReadTrigger(z);
                        break;
                    case "Category":
                        ReadCategory(z);
                        break;
                    case "Usage":
                        ReadUsage(z);
                        break;
                    case "Action":
                        ReadAction(z);
                        break;
                    case "Mark":
                        ReadMark(z);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(z, ID + " " + Title);
                        break;
                }
            }
            // ShowLocation is decided only after every child has been read, because it depends on
            // Trigger, IsInstanceCount and ItemToMark, which can appear in any order. An
            // instance-counted item shows its location whenever the trigger has a square; any
            // other item shows it only when nothing is marked and TriggerHelper allows it for that
            // trigger.
            if (TriggerHelper.HasSquare(Trigger)) {
                if (IsInstanceCount) {
                    ShowLocation = true;
                } else {
                    if (ItemToMark == null && TriggerHelper.ShowSquareForTrigger(Trigger)) {
                        ShowLocation = true;
                    }
                }
            }
            if (ShowLocation || MakeItSo != null) {
                Footnote = null;
            } else {
                Footnote = null;
            }
        }
        /// <summary>
        /// The Name attribute is parsed into Trigger before the children are read, because each
        /// condition is built with the trigger as context. All four condition element names go
        /// through Condition.Read, and a null result is dropped instead of being added.
        /// </summary>
        void ReadTrigger(IXMLNode xr) {
            Trigger = TriggerHelper.StringToTrigger(XmlHelper.GetAttributeValue(xr, "Name"));
            foreach (IXMLNode x in xr.Children) {
                switch (x.value) {
                    case "ConditionF":
                    case "ConditionB":
                    case "ConditionF2":
                    case "ConditionS":
                        Condition c = Condition.Read(x, this.Trigger);
                        if (c != null) {
                            this.Conditions.Add(c);
                        }
                        break;
                    default:
                        XmlErrorHelper.UnexpectedElement(x, "Trigger");
                        break;
                }
            }
        }
        /// <summary>
        /// History, InTutorial and TutorialOnly are read as yes/no values through
        /// XmlHelper.ParseYesNoBool, unlike IsInstanceCount in ReadUsage.
        /// </summary>
        void ReadCategory(IXMLNode xr) {
            foreach (XMLAttribute a in xr.Attributes) {
                switch (a.name) {
                    case "Name":
                        Category = a.value;
                        break;
                    case "History":
                        ShowInHistory = XmlHelper.ParseYesNoBool(a.value);
                        break;
                    case "InTutorial":
                        InTutorial = XmlHelper.ParseYesNoBool(a.value);
                        break;
                    case "TutorialOnly":
                        TutorialOnly = XmlHelper.ParseYesNoBool(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, ID + " " + Title);
                        break;
                }
            }
        }
        /// <summary>
        /// The numeric attributes use int.Parse, which throws FormatException on non-numeric text
        /// and aborts this item's construction. IsInstanceCount uses bool.Parse, so it expects
        /// "true" or "false" in any letter case, not yes/no.
        /// </summary>
        void ReadUsage(IXMLNode xr) {
            foreach (XMLAttribute at in xr.Attributes) {
                switch (at.name) {
                    case "Priority":
                        Priority = int.Parse(at.value);
                        break;
                    case "PointsToShow":
                        PointsToShow = int.Parse(at.value);
                        break;
                    case "PointsToRepeat":
                        PointsToRepeat = int.Parse(at.value);
                        break;
                    case "MaxShows":
                        MaxTimesToShow = int.Parse(at.value);
                        break;
                    case "IsInstanceCount":
                        IsInstanceCount = bool.Parse(at.value);
                        break;
                    // Any Presentation value other than Instant or Normal selects Dialog, and the
                    // value itself becomes the help screen name. For example, Presentation="Hint"
                    // gives Dialog with HelpScreenToShow "Hint", which ShowDialog turns into a
                    // hint message.
                    case "Presentation":
                        if (at.value == "Instant") {
                            this.Style = PresentationStyle.Instant;
                        } else if (at.value == "Normal") {
                            Style = PresentationStyle.Normal;
                        } else {
                            Style = PresentationStyle.Dialog;
                            this.HelpScreenToShow = at.value;
                        }
                        break;
                    // Items that name the same group share one PlayerAdviceBlocker in
                    // Advisor.UserBlockers, created the first time the name is seen. Setting
                    // Blocked on it therefore silences every item in the group, while an empty
                    // value leaves Blocker null.
                    case "UserBlockGroup":
                        if (!string.IsNullOrEmpty(at.value)) {
                            Blocker = Advisor.UserBlockers.Find(x => x.Name == at.value);
                            if (Blocker == null) {
                                Blocker = new Advisor.PlayerAdviceBlocker(at.value);
                                Advisor.UserBlockers.Add(Blocker);
                            }
                        }
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(at, ID + " " + Title);
                        break;
                }
            }
        }
        /// <summary>
        /// StringToAction logs an unknown name and returns null, so MakeItSo stays null for it.
        /// </summary>
        void ReadAction(IXMLNode xr) {
            string actionName = XmlHelper.GetAttributeValue(xr, "Name");
            MakeItSo = Advisor.StringToAction(actionName);
        }
        void ReadMark(IXMLNode xr) {
            ItemToMark = XmlHelper.GetAttributeValue(xr, "Item");
            MyDebug.Error("Advisor", "Marker Arrow not yet supported");
        }
        public string Title { get; private set; }
        public string ID { get; private set; }
        public string Text { get; private set; }
        public string Footnote { get; private set; }
        public string Category { get; private set; }
        public bool ShowInHistory { get; private set; }
        public bool InTutorial { get; private set; }
        public bool TutorialOnly { get; private set; }
        public int Priority { get; set; }
        /// <summary>
        /// GetItemsToShow shows an item first once its Points reach PointsToShow, and after that it
        /// needs PointsToRepeat more points for each further showing.
        /// </summary>
        public int PointsToShow { get; set; }
        public int PointsToRepeat { get; set; }
        /// <summary>
        /// Only a positive MaxTimesToShow caps the number of showings; a value of zero or less
        /// means no limit.
        /// </summary>
        public int MaxTimesToShow { get; set; }
        /// <summary>
        /// When true, counts are kept per item and environment key in Advisor.InstanceRecords
        /// instead of in Record, and history entries keep the environment's position.
        /// </summary>
        public bool IsInstanceCount { get; set; }
        internal Triggers Trigger { get; private set; }
        internal List<Condition> Conditions { get; private set; }
        internal MakeItSoDelegate MakeItSo { get; private set; }
        /// <summary>
        /// This holds the shared counts for items that are not instance-counted. It is assigned by
        /// ReadTopLevelElement, ResetAdvice or loaded advice history.
        /// </summary>
        internal Advisor.AdviceRecord Record { get; set; }
        internal Advisor.PlayerAdviceBlocker Blocker { get; set; }
        public PresentationStyle Style { get; private set; }
        public string HelpScreenToShow { get; private set; }
        /// <summary>
        /// Next and Previous are linked only for items whose trigger is Follows, and they point to
        /// the item read just before it.
        /// </summary>
        public AdviceItem Next { get; set; }
        public AdviceItem Previous { get; set; }
        public string ItemToMark { get; private set; }
        /// <summary>
        /// Instant items can take over a visible speech window in ShowOrQueue instead of being
        /// queued behind it.
        /// </summary>
        public bool Replace {
            get { return Style == PresentationStyle.Instant; }
        }
        public bool ShowLocation { get; private set; }
        public enum PresentationStyle {
            Normal,
            Instant,
            Dialog
        }
        /// <summary>
        /// The title gets a "[B]" prefix and is followed by a newline and the text, and a non-null
        /// footnote goes on one more line.
        /// </summary>
        public string GetFormattedText() {
            string res = "[B]" + Title + "\n" + Text;
            if (Footnote != null) {
                res += "\n" + Footnote;
            }
            return res;
        }
        /// <summary>
        /// Every condition must pass, and the loop stops at the first one that fails. An item with
        /// no conditions always passes.
        /// </summary>
        public bool TestConditions(TriggerEnvironment env) {
            foreach (Condition c in this.Conditions) {
                if (!c.Evaluate(env)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// This writes only the item's ID through DatabaseProxy with the AdviceItem kind; none of
        /// the parsed fields are written.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            DatabaseProxy.SerializeProxy(info, this.ID, DatabaseProxy.DBObject.AdviceItem);
        }
    }
    internal static class Advisor {
        const string AdviceFileName = "AdviceHistory.bin";
        /// <summary>
        /// The static constructor runs once, before the first use of any static member. It creates
        /// the queue, the blocker list and the instance records, then subscribes to the UI screen
        /// events.
        /// </summary>
        static Advisor() {
            queuedItems = new Queue<AdviceInstance>();
            UserBlockers = new List<Advisor.PlayerAdviceBlocker>();
            InstanceRecords = new Dictionary<string, Advisor.AdviceRecord>();
            Init();
        }
        /// <summary>
        /// Only the per-instance records are cleared here; per-item records and blocker states
        /// carry over into the new game.
        /// </summary>
        public static void ResetForNewGame() {
            InstanceRecords.Clear();
        }
        /// <summary>
        /// Pending items are dropped at the end of the turn so they are not shown in a later turn.
        /// </summary>
        public static void PlayerTurnOver() {
            queuedItems.Clear();
            Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.HideSpeechWindow();
        }
        [System.Serializable]
        public class AdviceRecord {
            public readonly string ItemID;
            public int Points;
            public int TimesShown;
            public AdviceRecord(string item) {
                this.ItemID = item;
            }
        }
        [System.Serializable]
        public class PlayerAdviceBlocker {
            public string Name;
            public bool Blocked;
            public PlayerAdviceBlocker(string name) {
                this.Name = name;
            }
        }
        [System.Serializable]
        public class AdviceHistoryItem {
            public AdviceItem Item;
            public SPos? Pos;
            public AdviceHistoryItem(AdviceItem it, TriggerEnvironment env) {
                Item = it;
                if (it.IsInstanceCount) {
                    Pos = env.Pos;
                } else {
                    Pos = null;
                }
            }
        }
        [System.Serializable]
        class AdviceSaveHelper {
            public List<PlayerAdviceBlocker> blockers;
            public List<AdviceRecord> records;
            public AdviceSaveHelper() {
                blockers = Advisor.UserBlockers;
                records = Advisor.AdviceRecords;
            }
            /// <summary>
            /// The layout is a blocker count (-1 for a null list) followed by a name and a flag for
            /// each blocker, then a record count followed by ID, Points and TimesShown for each
            /// record. A null record is written as an empty ID and zeros so entries stay matched to
            /// the count. For example, one unblocked group "Tax" and no records gives Int32 1,
            /// string "Tax", bool false, Int32 0.
            /// </summary>
            internal void Write(System.IO.BinaryWriter writer) {
                writer.Write(blockers == null ? -1 : blockers.Count);
                if (blockers != null) {
                    foreach (PlayerAdviceBlocker bl in blockers) {
                        writer.Write(bl.Name ?? string.Empty);
                        writer.Write(bl.Blocked);
                    }
                }
                writer.Write(records == null ? -1 : records.Count);
                if (records != null) {
                    foreach (AdviceRecord rec in records) {
                        writer.Write(rec == null || rec.ItemID == null ? string.Empty : rec.ItemID);
                        writer.Write(rec == null ? 0 : rec.Points);
                        writer.Write(rec == null ? 0 : rec.TimesShown);
                    }
                }
            }
            /// <summary>
            /// This must read fields in exactly the order Write wrote them. A negative count gives
            /// a null list and skips its loop.
            /// </summary>
            internal static AdviceSaveHelper Read(System.IO.BinaryReader reader) {
                AdviceSaveHelper helper = new AdviceSaveHelper();
                int count = reader.ReadInt32();
                helper.blockers = count < 0 ? null : new List<PlayerAdviceBlocker>();
                for (int i = 0; i < count; i++) {
                    PlayerAdviceBlocker bl = new PlayerAdviceBlocker(reader.ReadString());
                    bl.Blocked = reader.ReadBoolean();
                    helper.blockers.Add(bl);
                }
                count = reader.ReadInt32();
                helper.records = count < 0 ? null : new List<AdviceRecord>();
                for (int i = 0; i < count; i++) {
                    AdviceRecord rec = new AdviceRecord(reader.ReadString());
                    rec.Points = reader.ReadInt32();
                    rec.TimesShown = reader.ReadInt32();
                    helper.records.Add(rec);
                }
                // OnDeserialized is called by hand because this path does not go through a
                // serialization formatter. If a read fails before this line, none of the file's
                // contents are applied.
                helper.OnDeserialized(new System.Runtime.Serialization.StreamingContext());
                return helper;
            }
            [System.Runtime.Serialization.OnDeserialized]
            internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context) {
                if (records != null) {
                    foreach (Advisor.AdviceRecord rec in records) {
                        AdviceItem it;
                        if (Advisor.AdviceItems.TryGetValue(rec.ItemID, out it)) {
                            it.Record = rec;
                        }
                    }
                }
                Advisor.AdviceRecords = new List<AdviceRecord>();
                foreach (AdviceItem it in Advisor.AdviceItems.Values) {
                    AdviceRecords.Add(it.Record);
                }
                foreach (Advisor.PlayerAdviceBlocker bl in blockers) {
                    Advisor.PlayerAdviceBlocker b = Advisor.UserBlockers.Find(x => x.Name == bl.Name);
                    if (b != null) {
                        b.Blocked = bl.Blocked;
                    }
                }
            }
        }
        public static AdviceItem LastItem;
        public static List<Advisor.AdviceHistoryItem> AdviceHistory;
        public static Dictionary<string, AdviceItem> AdviceItems;
        public static List<Advisor.AdviceRecord> AdviceRecords;
        /// <summary>
        /// There is one list per Triggers value, indexed by (int)Trigger, and ReadData creates 14
        /// slots.
        /// </summary>
        public static List<List<AdviceItem>> TriggerItems;
        static AdviceItem lastItemLoaded;
        static Dictionary<string, AdviceItem> oldAdviceItems;
        /// <summary>
        /// This counts the seconds left before the speech window hides itself.
        /// </summary>
        static int hideCounter;
        /// <summary>
        /// This counts the seconds until a queued item is released, and zero means no release is
        /// pending.
        /// </summary>
        static int nextPresentTime;
        /// <summary>
        /// This collects fractional frame time until a whole second has passed.
        /// </summary>
        static float secondCounter;
        static Queue<AdviceInstance> queuedItems;
        public static List<Advisor.PlayerAdviceBlocker> UserBlockers;
        /// <summary>
        /// Keys are the item ID joined directly to the environment key, as built in
        /// FindOrCreateInstanceRecord.
        /// </summary>
        static Dictionary<string, Advisor.AdviceRecord> InstanceRecords;
        /// <summary>
        /// A call does at most one tick, and it subtracts one second rather than resetting so the
        /// leftover carries over. Calls of 0.7 and then 0.5 make 1.2, which ticks once and keeps
        /// 0.2. A single call of 3.0 ticks once and leaves 2.0 for later calls.
        /// </summary>
        public static void Update(float time) {
            secondCounter += time;
            if (secondCounter < 1.0f) {
                return;
            }
            secondCounter--;
            if (hideCounter > 0) {
                hideCounter--;
                if (hideCounter == 0 && Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.SpeechWindowVisible) {
                    Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.HideSpeechWindow();
                }
            }
            // The speech window closes once the shown item's conditions no longer hold in the
            // environment it was shown for.
            if (Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.SpeechWindowVisible && !Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.CurrentItem.TestConditions(Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.CurrentEnvironment)) {
                Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.HideSpeechWindow();
            }
            if (nextPresentTime > 0) {
                nextPresentTime--;
                if (nextPresentTime == 0) {
                    // The queue is drained until the first item that is still valid and unblocked,
                    // and stale items before it are discarded. Only one item is released per
                    // countdown.
                    while (queuedItems.Count != 0) {
                        AdviceInstance inst = queuedItems.Dequeue();
                        if (!inst.Item.TestConditions(inst.Env)) {
                            continue;
                        }
                        if (inst.Item.Blocker != null && inst.Item.Blocker.Blocked) {
                            continue;
                        }
                        ShowOrQueue(inst);
                        break;
                    }
                }
            }
        }
        public static void SpeechWindowHidden() {
            // This starts a three-second delay, counted by Update, before the next queued item can
            // appear.
            nextPresentTime = 3;
        }
        /// <summary>
        /// A position off the map gives an empty string, and a settlement's position gives the
        /// settlement name. Any other position gives a localized string followed by "X,Y"
        /// coordinates.
        /// </summary>
        public static string PositionDescription(SPos pos) {
            if (!SMap.Current.OnMap(pos)) {
                return string.Empty;
            }
            Settlement set = Settlement.GetSettlementAt(pos);
            if (set != null) {
                return set.Name;
            }
            return Neutronium.StringDB.LOC[9999] + pos.X + "," + pos.Y;
        }
        /// <summary>
        /// AdviceRecords is cleared in place and refilled with a fresh record for each item.
        /// Instance records are then dropped and every blocker group is unblocked.
        /// </summary>
        public static void ResetAdvice() {
            AdviceRecords.Clear();
            foreach (AdviceItem item in AdviceItems.Values) {
                AdviceRecord rec = new AdviceRecord(item.ID);
                AdviceRecords.Add(rec);
                item.Record = rec;
            }
            Advisor.InstanceRecords.Clear();
            foreach (Advisor.PlayerAdviceBlocker block in Advisor.UserBlockers) {
                block.Blocked = false;
            }
        }
        public static MakeItSoDelegate StringToAction(string s) {
            switch (s) {
                case "SetTaxRateToLowest":
                    return MakeItSoSetTaxesToLowest;
                case "SetTaxRateToHighest":
                    return MakeItSoSetTaxesToHighest;
                case "AutomanageOn":
                    return MakeItSoAutomanageOn;
            }
            MyDebug.Error("Advisor", "Unknown MakeItSo " + s);
            return null;
        }
        public static void ReadData(bool reload) {
            // AdviceHistory is replaced on every call, so a reload starts with empty history.
            AdviceHistory = new List<Advisor.AdviceHistoryItem>();
            if (AdviceItems == null) {
                AdviceItems = new Dictionary<string, AdviceItem>();
            }
            if (AdviceRecords == null) {
                AdviceRecords = new List<Advisor.AdviceRecord>();
            }
            if (reload) {
                // On reload the previous items are kept aside so records survive; AdviceItems is
                // cleared below, so a copy of the old dictionary is kept.
                oldAdviceItems = new Dictionary<string, AdviceItem>(AdviceItems);
            } else {
                oldAdviceItems = null;
            }
            AdviceItems.Clear();
            AdviceRecords.Clear();
            // All 14 trigger lists must exist before reading, because ReadTopLevelElement indexes
            // into them by trigger.
            TriggerItems = new List<List<AdviceItem>>(14);
            for (int i = 0; i < 14; i++) {
                TriggerItems.Add(new List<AdviceItem>());
            }
            ReadDataFromResource("XML/Advice");
            // This is cleared afterwards so that later resource reads create fresh records.
            oldAdviceItems = null;
        }
        public static bool ReadDataFromResource(string resourceName) {
            // Resetting this keeps a Follows item from linking to an item from an earlier
            // resource.
            lastItemLoaded = null;
            bool success = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
            if (success) {
                MyDebug.Info("Progress", "Loaded Advice " + resourceName);
            }
            return success;
        }
        /// <summary>
        /// Only "Item" elements are handled, and any other element returns false. On reload an item
        /// keeps the record of the old item with the same ID; otherwise it gets a new record. A
        /// duplicate ID makes Dictionary.Add throw ArgumentException.
        /// </summary>
        static bool ReadTopLevelElement(IXMLNode node) {
            bool ret = false;
            switch (node.value) {
                case "Item":
                    AdviceItem it = new AdviceItem(node);
                    if (oldAdviceItems != null) {
                        AdviceItem oldItem;
                        if (oldAdviceItems.TryGetValue(it.ID, out oldItem)) {
                            it.Record = oldItem.Record;
                        } else {
                            it.Record = new AdviceRecord(it.ID);
                        }
                    } else {
                        it.Record = new AdviceRecord(it.ID);
                    }
                    AdviceItems.Add(it.ID, it);
                    AdviceRecords.Add(it.Record);
                    // A Follows item is chained to the item read just before it in the same
                    // resource.
                    if (it.Trigger == Triggers.Follows) {
                        it.Previous = lastItemLoaded;
                        lastItemLoaded.Next = it;
                    }
                    TriggerItems[(int)it.Trigger].Add(it);
                    lastItemLoaded = it;
                    ret = true;
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Saved history entries are appended to the history that ReadData created.
        /// </summary>
        public static void OnGameLoad(List<AdviceHistoryItem> hList) {
            if (hList != null) {
                AdviceHistory.AddRange(hList);
            }
        }
        const string adviceHistTempName = "AdviceHistoryTemp.bim";
        /// <summary>
        /// The data is written to a temporary file first. The existing history file is deleted and
        /// replaced only after that write succeeds, so a failed write leaves the previous file in
        /// place.
        /// </summary>
        public static void SaveAdviceHistory() {
            bool saveok = true;
            AdviceSaveHelper sHelp = new AdviceSaveHelper();
            string filename = System.IO.Path.Combine(PathConfigManager.ConfigDataFolder, adviceHistTempName);
            System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
            try {
                System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream);
                sHelp.Write(writer);
                writer.Flush();
            } catch {
                MyDebug.Warning("Advice", "Error saving advice data");
                saveok = false;
            } finally {
                stream.Close();
            }
            if (saveok) {
                string fnameNew = System.IO.Path.Combine(PathConfigManager.ConfigDataFolder, AdviceFileName);
                if (System.IO.File.Exists(fnameNew)) {
                    System.IO.File.Delete(fnameNew);
                }
                System.IO.File.Move(filename, fnameNew);
            }
        }
        /// <summary>
        /// A missing file means nothing is loaded. Exceptions are logged and not rethrown, and
        /// AdviceSaveHelper.Read applies its data only after a complete read.
        /// </summary>
        public static void LoadAdviceHistory() {
            string file = System.IO.Path.Combine(PathConfigManager.ConfigDataFolder, AdviceFileName);
            if (!System.IO.File.Exists(file)) {
                return;
            }
            System.IO.FileStream stream = null;
            try {
                stream = new System.IO.FileStream(file, System.IO.FileMode.Open);
                System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
                AdviceSaveHelper.Read(reader);
                MyDebug.Info("Advice", "Advice History Loaded. " + AdviceRecords.Count + " Items");
            } catch (System.Exception e) {
                MyDebug.Error("Advice", "Exception loading advice history" + e);
            } finally {
                if (stream != null) {
                    stream.Close();
                }
            }
        }
        /// <summary>
        /// Closing a screen drops queued advice and hides the window, so advice does not carry over
        /// to the next screen.
        /// </summary>
        static void UIManager_ScreenClosing(Irrelevant.Assets.Scripts.UI.UIManager.Screen next) {
            queuedItems.Clear();
            Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.HideSpeechWindow();
        }
        static void UIManager_ScreenOpened(Irrelevant.Assets.Scripts.UI.UIManager.Screen screen) {
            TriggerHelper.ScreenOpened();
        }
        static void Init() {
            Irrelevant.Assets.Scripts.UI.UIManager.ScreenClosing += new Irrelevant.Assets.Scripts.UI.UIManager.Transition(UIManager_ScreenClosing);
            Irrelevant.Assets.Scripts.UI.UIManager.ScreenOpened += new Irrelevant.Assets.Scripts.UI.UIManager.Transition(UIManager_ScreenOpened);
        }
        /// <summary>
        /// The comparer orders items by ascending Priority, so priorities 3, 1, 2 are processed as
        /// 1, 2, 3. The method returns true if any item was shown, opened as a dialog or queued.
        /// </summary>
        public static bool StandardProcessItems(List<AdviceInstance> items) {
            List<AdviceInstance> theItems = GetItemsToShow(items);
            theItems.Sort((x, y) => { return x.Item.Priority > y.Item.Priority ? 1 : x.Item.Priority == y.Item.Priority ? 0 : -1; });
            bool show = false;
            foreach (AdviceInstance inst in theItems) {
                show |= ShowOrQueue(inst);
            }
            return show;
        }
        /// <summary>
        /// Blocked items are skipped, and so is an item already on screen or queued; for
        /// instance-counted items this applies only to the same environment key. Items at their
        /// show limit are skipped next. Every remaining item gains a point and is returned once
        /// Points reaches TimesShown * PointsToRepeat + PointsToShow. With PointsToShow 3 and
        /// PointsToRepeat 5, the first showing comes at 3 points and the second at 8.
        /// </summary>
        static List<AdviceInstance> GetItemsToShow(List<AdviceInstance> items) {
            List<AdviceInstance> instanceList = new List<AdviceInstance>();
            foreach (AdviceInstance inst in items) {
                AdviceItem item = inst.Item;
                if (item.Blocker != null && item.Blocker.Blocked) {
                    continue;
                }
                List<AdviceInstance> toCheck = new List<AdviceInstance>();
                if (Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.SpeechWindowVisible) {
                    toCheck.Add(new AdviceInstance(Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.CurrentItem, Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.CurrentEnvironment));
                }
                toCheck.AddRange(queuedItems);
                bool alreadyShown = toCheck.Exists(q => ReferenceEquals(q.Item, item) && (!q.Item.IsInstanceCount || q.Env.GetKey() == inst.Env.GetKey()));
                if (alreadyShown) {
                    continue;
                }
                AdviceRecord record;
                if (item.IsInstanceCount) {
                    record = FindOrCreateInstanceRecord(inst);
                } else {
                    record = item.Record;
                }
                if (item.MaxTimesToShow > 0 && record.TimesShown >= item.MaxTimesToShow) {
                    continue;
                }
                record.Points++;
                if (record.Points >= (record.TimesShown * item.PointsToRepeat + item.PointsToShow)) {
                    instanceList.Add(inst);
                }
            }
            return instanceList;
        }
        /// <summary>
        /// Records are created on first lookup, so the first call for a new item and environment
        /// pair starts from zero counts.
        /// </summary>
        static AdviceRecord FindOrCreateInstanceRecord(AdviceInstance inst) {
            string key = inst.Item.ID + inst.Env.GetKey();
            AdviceRecord rec;
            if (InstanceRecords.TryGetValue(key, out rec)) {
                return rec;
            } else {
                rec = new AdviceRecord(inst.Item.ID);
                InstanceRecords.Add(key, rec);
                return rec;
            }
        }
        /// <summary>
        /// Dialog items bypass the HUD entirely. If the advisor control is hidden, nothing is shown
        /// or counted and the method returns false. A non-Replace item is queued behind a visible
        /// window, while a Replace item is refused when its Priority is greater than the current
        /// item's.
        /// </summary>
        static bool ShowOrQueue(AdviceInstance it) {
            bool dialog = it.Item.Style == AdviceItem.PresentationStyle.Dialog;
            if (dialog) {
                ShowDialog(it);
                return true;
            }
            if (Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.ControlVisible) {
                if (Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.SpeechWindowVisible && !it.Item.Replace) {
                    queuedItems.Enqueue(it);
                    return true;
                }
                if (Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.SpeechWindowVisible && it.Item.Replace && Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.CurrentItem.Priority < it.Item.Priority) {
                    return false;
                }
                Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.ShowItem(it.Item, it.Env);
                AdviceRecord rec = it.Item.IsInstanceCount ? FindOrCreateInstanceRecord(it) : it.Item.Record;
                rec.TimesShown++;
                if (it.Item.TutorialOnly) {
                    // A tutorial-only item sets an int.MaxValue-second countdown, which in effect
                    // never hides the window automatically.
                    hideCounter = int.MaxValue;
                } else {
                    hideCounter = 20;
                }
                // Any pending queue release is cancelled while this item is on screen.
                nextPresentTime = 0;
                LastItem = it.Item;
                AdviceHistory.Add(new AdviceHistoryItem(it.Item, it.Env));
                MarkItemsForAdvice(it.Item);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The speech window is hidden first and the showing is counted. The help screen name
        /// "Hint" becomes a hint message added to the current player's messages; any other name is
        /// opened through HelpScreen.Open. This path does not set hideCounter.
        /// </summary>
        static void ShowDialog(AdviceInstance it) {
            if (Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.SpeechWindowVisible) {
                Irrelevant.Assets.Scripts.UI.HUD.AdvisorControl.HideSpeechWindow();
            }
            AdviceRecord rec = it.Item.IsInstanceCount ? FindOrCreateInstanceRecord(it) : it.Item.Record;
            rec.TimesShown++;
            LastItem = it.Item;
            AdviceHistory.Add(new AdviceHistoryItem(it.Item, it.Env));
            MarkItemsForAdvice(it.Item);
            if (it.Item.HelpScreenToShow == "Hint") {
                CoreGame.Players.HintMessage hint = new CoreGame.Players.HintMessage(TextManager.Translate("UI Hint"), it.Item.Title, it.Item.Text);
                CoreGame.GameController.CurrentPlayer.AddMessage(hint);
                hint.Display();
            } else {
                UI.Panels.HelpScreen.Open(it.Item.HelpScreenToShow);
            }
        }
        static void MarkItemsForAdvice(AdviceItem item) {
        }
        static void MakeItSoAutomanageOn(TriggerEnvironment env) {
        }
        static void MakeItSoSetTaxesToLowest(TriggerEnvironment env) {
        }
        static void MakeItSoSetTaxesToHighest(TriggerEnvironment env) {
        }
    }
}
