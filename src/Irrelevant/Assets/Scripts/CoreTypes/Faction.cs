/*
 * Loads faction definitions from an XML resource into the static BaseFactions list, builds custom
 * factions from them, writes custom factions back out as XML, and turns each faction's starting
 * forces and settlements into live unit stacks and settlements. A faction is read from attributes
 * first; then each child element is sent to its own reader, and a BasedOn element copies another
 * faction's data through CopyData before its own attributes adjust it. Nested types
 * (SelectionInfo, Force, Unit, LeaderData, AIData, FacSettlement) each read their own XML element
 * and write the same element shape back, so a custom faction written by WriteCustomFaction can be
 * read again by the same readers. Saved games keep only non-standard factions, and LoadGame
 * relinks noble rebels to their target faction by ID. Because CopyData replaces the force and
 * settlement lists, a BasedOn element has to be read before any Force or Settlement elements that
 * should survive.
 */
#pragma warning disable CS0219
#pragma warning disable CS0649
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreTypes {
    /// <summary>
    /// Faction - class to handle Factions in game.
    /// Currently this is derived from data file as this is the simplest way to do it
    /// These are loaded into a derived class that wont have to be read from text every game
    /// Have already added sprinklings of the way this will work by Copy within loaded class to model creating a game faction from
    /// the supplied set of factions.
    /// </summary>
    public class Faction {
        /// <summary>
        /// static list containing the default set of factions implemented in game.
        /// </summary>
        public static readonly List<Faction> BaseFactions = new List<Faction>();

        /// <summary>
        /// Parameterless constructor kept private, so outside code builds factions only through the
        /// XML, copy or ID constructors.
        /// </summary>
        private Faction() { }

        /// <summary>
        /// Builds a standard faction from a Faction element. BasedOn is cleared first, and a
        /// BasedOn child element read by ReadData may set it again. GetNames runs last, so the
        /// short, full and description texts always come from translating this faction's own ID,
        /// even when BasedOn copied another faction's names.
        /// </summary>
        public Faction(IXMLNode xr) {
            BasedOn = null;
            ReadData(xr);
            GetNames();
        }

        /// <summary>
        /// Makes a custom copy of another faction under a new ID. CopyData copies the other
        /// faction's names, but GetNames then replaces them with translations keyed on the new ID.
        /// </summary>
        public Faction(Faction other, string id) {
            ID = id;
            BasedOn = other.ID;
            CopyData(other);
            GetNames();
        }

        /// <summary>
        /// Sets only the ID; every other member keeps its default until the caller fills it in, as
        /// CreateNobleRebelFaction does.
        /// </summary>
        public Faction(string id) {
            ID = id;
        }

        /// <summary>
        /// Faction's id string - these are keys in the string lookup file.
        /// </summary>
        public string ID { get; private set; }

        /// <summary>
        /// ID of the faction this was based on. Null if a standard (not custom) faction.
        /// </summary>
        public string BasedOn { get; private set; }
        /// <summary>
        /// If a standard (non-custom) faction, True
        /// </summary>
        public bool Standard => BasedOn == null;

        /// <summary>
        /// A more direct way to find the faction rebelling against. Includes link for FIDIC4 and later
        /// keeps this linkage up to date.
        /// </summary>
        [NonSerialized]
        private Faction _RebellingAgainst;

        /// <summary>
        /// Backing for rebel movements ID stored in FIDIC4 save games
        /// </summary>
        private string _rebellingAgainstID;

        /// <summary>
        /// The setter keeps the private ID in step with the linked faction: assigning a faction
        /// stores its ID, and assigning null clears the ID. LoadGame writes the backing field
        /// directly instead, because the ID is already present and only the object link has to be
        /// restored.
        /// </summary>
        public Faction RebellionAgainst {
            get { return _RebellingAgainst; }
            private set {
                _RebellingAgainst = value;
                _rebellingAgainstID = value != null ? value.ID : null;
            }
        }

        public bool IsBandit { get; private set; }
        public bool IsPeasantRebel { get; private set; }

        /// <summary>
        /// Derived from the rebellion link, so only a faction with RebellionAgainst set counts as a
        /// noble rebel; peasant rebels and bandits use their own flags.
        /// </summary>
        public bool IsNobleRebel => RebellionAgainst != null;

        public string ShortName { get; private set; }
        public string FullName { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// Name of the entry in NameSet.Sets that this faction uses. An unknown name read from XML
        /// is reported and replaced with the first set's name.
        /// </summary>
        public string NameSetName;

        public string
            PersonalNames; // Names now based on community rather than faction. But want mix of different ones so this name can stand for birth cultures 

        /// <summary>
        /// Index of the faction's colour set; CreateNobleRebelFaction passes it to
        /// SymbolSet.FindFreeSetWithSimilarColor to choose a nearby colour set for the rebels.
        /// </summary>
        public int ColorSetIndex { get; private set; }
        public string SymbolName { get; private set; }
        public string AltSymbolName { get; private set; }
        public ArchitecturalStyle Architecture { get; private set; }

        public int StartMoney { get; private set; }
        public int LeadersIncome { get; private set; }

        /// <summary>
        /// Starting era from the Start or Initially element; a custom faction writes it back as the
        /// Era attribute of its Start element.
        /// </summary>
        public int StartingEra = 0;
        /// <summary>
        /// Technologies the faction starts with. Unknown IDs are reported and left out, and
        /// CopyData appends the base faction's list to whatever this list already holds.
        /// </summary>
        public List<Technology> StartingTech = new List<Technology>();
        public CapabilityList Capabilities = new CapabilityList(5);
        /// <summary>
        /// Tag names used as set members: ReadTag stores each name with value 0 and reports a
        /// repeated name instead of adding it.
        /// </summary>
        public Dictionary<string, int> Tags = new Dictionary<string, int>();
        public AIData AIHints = new AIData();

        /// <summary>
        /// Selection Information - info on how the faction can be selected for a game.
        /// See inner class for the details of this.
        /// </summary>
        public SelectionInfo Selection = new SelectionInfo();

        /// <summary>
        /// Climate name read from the Start element and written back unchanged; it is never checked
        /// against a list here.
        /// </summary>
        public string PreferredClimateName;
        [NonSerialized]
        public List<Force> Forces = new List<Force>();
        [NonSerialized]
        public List<FacSettlement> Settlements = new List<FacSettlement>();
        public List<string> AIStrategies = new List<string>();
        /// <summary>
        /// Unit set names indexed by era number. ReadUnitSet pads this list with nulls so that
        /// index equals era, so a gap between two ranges holds null rather than a name.
        /// </summary>
        private List<string> unitSetNames = new List<string>();

        /// <summary>
        /// Loads every faction in the XML/Factions resource into BaseFactions; each top-level
        /// Faction element goes through ReadTopLevelElement.
        /// </summary>
        public static void ReadData() {
            ReadDataFromResource("XML/Factions");
        }

        /// <summary>
        /// Returns the result of ResourceManager.ReadXmlFile with ReadTopLevelElement as the
        /// callback for each top-level element. Factions are appended, so reading the same resource
        /// twice adds the factions twice.
        /// </summary>
        public static bool ReadDataFromResource(string resourceName) {
            return ResourceManager.ReadXmlFile(resourceName, ReadTopLevelElement);
        }

        /// <summary>
        /// Linear search of BaseFactions by exact ID match; returns null when no standard faction
        /// has that ID. Custom factions are not in this list.
        /// </summary>
        public static Faction GetFromID(string ID) {
            return BaseFactions.Find(x => x.ID == ID);
        }

        /// <summary>
        /// Create a custom faction based on existing faction.
        /// </summary>
        /// <param name="originalFaction"></param>
        /// <returns></returns>
        public static Faction CreateNobleRebelFaction(Faction originalFaction) {
            // The rebel ID is the original ID plus " Rebels"; for example, an original with ID
            // "Gauls" gives "Gauls Rebels".
            string id = originalFaction.ID + " Rebels";
            Faction r = new Faction(id);
            // CopyData also copies the original's RebellionAgainst, so the rebellion link is
            // assigned after the copy, which makes the new faction rebel against the original and
            // not against whatever the original was rebelling against.
            r.CopyData(originalFaction);
            r.BasedOn = originalFaction.ID;
            r.RebellionAgainst = originalFaction;
            // The translated "Noble Rebels Short" and "Noble Rebels Full" texts act as format
            // strings, with the original faction's name placed at {0}.
            r.ShortName = string.Format(TextManager.Translate("Noble Rebels Short"), originalFaction.ShortName);
            r.FullName = string.Format(TextManager.Translate("Noble Rebels Full"), originalFaction.FullName);
            r.Description = TextManager.Translate("Noble Rebels Desc");
            r.ColorSetIndex = SymbolSet.FindFreeSetWithSimilarColor(originalFaction.ColorSetIndex);
            // CopyData gave this faction new lists that hold the original's entries, so clearing
            // them leaves the rebels with no starting forces or settlements and does not touch the
            // original's lists.
            r.Forces.Clear();
            r.Settlements.Clear();

            return r;
        }

        /// <summary>
        /// Writes a custom faction as one XML element: ID, BasedOn flags, Start values, Selection,
        /// technologies not already in the base faction, AI hints, forces with units, then
        /// settlements. The element shape matches what ReadData and ReadFactionElements accept.
        /// </summary>
        public void WriteCustomFaction(StreamWriter sw, string elementName) {
            // The base is looked up only among standard factions. When it is not found there,
            // basedOn stays null and every starting technology is written.
            Faction basedOn = BaseFactions.Find(x => x.ID == BasedOn);

            // Standard factions come from the data file and have no BasedOn ID, so writing one as
            // a custom faction is reported as an error.
            MyDebug.Assert(!Standard, "XML", "Attempting to write a standard faction to xml " + ID);
            XmlHelper.OpenElement(sw, elementName);
            XmlHelper.WriteAttribute(sw, "ID", ID);
            XmlHelper.EndOpenElement(sw);
            XmlHelper.OpenElement(sw, "BasedOn");
            XmlHelper.WriteAttribute(sw, "Faction", BasedOn);
            // Rebel and bandit flags are written only when true; on reading, an absent attribute
            // leaves the value copied from the base faction.
            if (IsPeasantRebel) {
                XmlHelper.WriteAttribute(sw, "PeasantRebels", true);
            }

            if (IsBandit) {
                XmlHelper.WriteAttribute(sw, "Bandit", true);
            }

            XmlHelper.CloseElement(sw);
            XmlHelper.OpenElement(sw, "Start");
            XmlHelper.WriteAttribute(sw, "Money", StartMoney);
            XmlHelper.WriteAttribute(sw, "LeadersIncome", LeadersIncome);
            XmlHelper.WriteAttribute(sw, "Era", StartingEra);
            XmlHelper.WriteAttribute(sw, "PreferredClimate", PreferredClimateName);
            XmlHelper.CloseElement(sw);

            Selection.WriteXml(sw);

            foreach (Technology t in StartingTech) {
                // Only technologies the base faction lacks are written. For example, if the base
                // starts with A and B and this faction has A, B and C, only C is written, and on
                // reading the BasedOn copy brings back A and B.
                if (basedOn == null || !basedOn.StartingTech.Exists(x => x.ID == t.ID)) {
                    XmlHelper.OpenElement(sw, "Tech");
                    XmlHelper.WriteAttribute(sw, "Item", t.ID);
                    XmlHelper.CloseElement(sw);
                }
            }

            AIHints.WriteXml(sw);
            foreach (Force f in Forces) {
                // A force with no units is not written, so empty stacks left by AddUnit grouping
                // or by edits vanish from the saved file.
                if (f.Units.Count > 0) {
                    f.WriteXml(sw);
                }
            }

            foreach (FacSettlement s in Settlements) {
                s.WriteXml(sw);
            }

            XmlHelper.CloseElement(sw, elementName);
        }

        /// <summary>
        /// Adds one unit at a hex, putting it into the existing force at that hex or into a new
        /// force when none is found. The new Unit has Number 1 and no leader data.
        /// </summary>
        public void AddUnit(SPos pos, GameUnit gu) {
            Force force = Forces.Find(x => x.Hex == pos);
            if (force == null) {
                force = new Force(pos);
                Forces.Add(force);
            }

            Unit unit = new Unit(gu);
            force.Units.Add(unit);
        }

        /// <summary>
        /// Wraps the game settlement in a FacSettlement, which records its square, template ID and
        /// current state from the game.
        /// </summary>
        public void AddSettlement(SPos pos, Settlement s) {
            FacSettlement fs = new FacSettlement(s);
            Settlements.Add(fs);
        }

        /// <summary>
        /// Replaces leader names that are not valid in this faction's personal-name set with unused random
        /// names. Returns how many leaders were renamed, and 0 when there were none.
        /// </summary>
        public int ForceValidPersonalNames(Player player) {
            // Units without leader data are skipped. Each leader whose first and last names fail
            // PersonalNameSet.IsValid for this faction's PersonalNames culture gets a fresh pair
            // from GameHelper.GetUnusedRandomName for the given player, and the count goes up by
            // one per renamed leader.
            int numberChanged = 0;
            foreach (Force f in Forces) {
                foreach (Unit u in f.Units) {
                    LeaderData ld = u.Leader;
                    if (ld == null) { continue; }

                    if (!PersonalNameSet.IsValid(PersonalNames, ld.FirstName, ld.LastName)) {
                        GameHelper.GetUnusedRandomName(player, out string first, out string last);
                        ld.FirstName = first;
                        ld.LastName = last;
                        numberChanged++;
                    }
                }
            }

            return numberChanged;
        }

        /// <summary>
        /// Stores a list of the current players' factions that are not standard in the saved game;
        /// standard factions can be rebuilt from BaseFactions by ID.
        /// </summary>
        public static void SaveGame(SavedGame sg) {
            List<Faction> list = new List<Faction>();
            foreach (Player player in Player.Players) {
                // Each player's faction is added once per player, so two players sharing one
                // custom faction put it into the list twice.
                if (!player.Faction.Standard) {
                    list.Add(player.Faction);
                }
            }

            sg.NonStandardFactions = list;
        }

        /// <summary>
        /// Restores rebellion links after loading. The serialized ID is looked up first among the
        /// standard factions and then among the saved custom factions, so a rebel faction can rebel
        /// against another custom faction. The result is always true.
        /// </summary>
        public static bool LoadGame(SavedGame sg) {
            foreach (Faction faction in sg.NonStandardFactions) {
                // Link any rebel faction to the one against which they are rebelling
                // Have to do the FIDIC3.x things as well by either looking in BaseFactions or in this same list.
                if (faction._rebellingAgainstID != null) {
                    faction._RebellingAgainst = GetFromID(faction._rebellingAgainstID);
                    // If neither list has the ID, the link stays null while the ID is kept, so
                    // IsNobleRebel reports false for that faction.
                    if (faction._RebellingAgainst == null) {
                        faction._RebellingAgainst = sg.NonStandardFactions.Find(x => x.ID == faction._rebellingAgainstID);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null when the era is beyond the last era any UnitSet covered, and also for eras
        /// inside the list that were only padding. For example, with a single UnitSet of MinEra 6
        /// and MaxEra 7, eras 0 to 5 and 8 upward all give null.
        /// </summary>
        public string GetUnitSetNameForEra(int era) {
            if (era >= unitSetNames.Count) {
                return null;
            }

            return unitSetNames[era];
        }

        /// <summary>
        /// Only top-level Faction elements are handled: each becomes a new standard faction
        /// appended to BaseFactions. Any other element name returns false.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node) {
            bool ok = false;

            switch (node.value) {
                case "Faction":
                    Faction faction = new Faction(node);
                    BaseFactions.Add(faction);
                    ok = true;
                    break;
            }

            return ok;
        }

        /// <summary>
        /// Reads the Faction element's own attributes and then its children. An ID, PeasantRebels
        /// or Bandit attribute has to be read before the children, because error messages and
        /// GetNames depend on the ID.
        /// </summary>
        private void ReadData(IXMLNode xr) {
            foreach (XMLAttribute attribute in xr.Attributes) {
                switch (attribute.name) {
                    case "ID":
                        ID = attribute.value;
                        break;

                    case "PeasantRebels":
                        // Boolean.Parse accepts only "True" or "False", in any letter case; any
                        // other text throws a FormatException out of the reader.
                        IsPeasantRebel = Boolean.Parse(attribute.value);
                        break;

                    case "Bandit":
                        IsBandit = Boolean.Parse(attribute.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(attribute, "Faction " + ID);
                        break;
                }
            }

            // Each child element goes to ReadFactionElements, which returns false for names it
            // does not handle.
            XmlHelper.ReadXmlElements(xr, ReadFactionElements);
        }

        /// <summary>
        /// Sends each child element to its reader, and the order of elements in the file matters.
        /// BasedOn calls CopyData, which replaces Forces and Settlements and appends technologies,
        /// capabilities and tags, so it needs to come before those elements; a repeated tag name
        /// then makes the dictionary add inside CopyData throw.
        /// </summary>
        private bool ReadFactionElements(IXMLNode xr) {
            bool ok = false;

            switch (xr.value) {
                case "Data":
                    ReadDataElement(xr);
                    ok = true;
                    break;

                case "Start":
                    ReadStart(xr);
                    ok = true;
                    break;

                // Initially has the same attributes as Start and is read by the same method.
                case "Initially":
                    ReadStart(xr);
                    ok = true;
                    break;

                case "Force":
                    ReadForce(xr);
                    ok = true;
                    break;

                case "Settlement":
                    ReadSettlement(xr);
                    ok = true;
                    break;

                case "BasedOn":
                    ReadBasedOn(xr);
                    ok = true;
                    break;

                case "Tech":
                    ReadTech(xr);
                    ok = true;
                    break;

                case "Capability":
                    ReadCapability(xr);
                    ok = true;
                    break;

                case "Tag":
                    ReadTag(xr);
                    ok = true;
                    break;

                // Either element name builds a fresh SelectionInfo, so the last one read replaces
                // any earlier selection data, including data copied from a base faction.
                case "BaseSelection":
                case "Selection":
                    Selection = new SelectionInfo(xr);
                    ok = true;
                    break;

                // A new AIData replaces the previous hints completely; strategies and founding
                // locations are not merged with earlier ones.
                case "AIHints":
                    AIHints = new AIData(xr);
                    ok = true;
                    break;
            }

            return ok;
        }

        private void ReadTag(IXMLNode xr) {
            string tagName = XmlHelper.GetAttributeValue(xr, "Name");
            // A missing or empty Name is ignored without a report; only a repeated non-empty name
            // is reported as a data error.
            if (tagName != null && tagName != string.Empty) {
                if (Tags.ContainsKey(tagName)) {
                    XmlErrorHelper.DataError(xr, "Duplicate tag in faction " + tagName);
                }
                else {
                    Tags.Add(tagName, 0);
                }
            }
        }

        private void ReadCapability(IXMLNode xr) {
            try {
                // Capabilities are read as suitable for players. Any exception during the read
                // becomes a data error for this element and reading continues with the next one.
                Capabilities.AddCapability(xr, CapabilityType.SuitableFor.Player);
            }
            catch (Exception) {
                XmlErrorHelper.DataError(xr, "Exception reading capability in faction");
            }
        }

        private void ReadTech(IXMLNode xr) {
            string techID = XmlHelper.GetAttributeValue(xr, "Item");
            // An ID that Technology.GetItem cannot resolve is reported as an unknown reference and
            // skipped, so StartingTech never holds a null.
            Technology tech = Technology.GetItem(techID);
            if (tech == null) {
                XmlErrorHelper.UnknownReference(techID, "Technology", "Faction");
            }
            else {
                StartingTech.Add(tech);
            }
        }

        /// <summary>
        /// Numeric attributes go through int.Parse, so text that is not an integer throws instead
        /// of being reported. Attributes not present keep their earlier values, including ones
        /// copied by BasedOn.
        /// </summary>
        private void ReadStart(IXMLNode xr) {
            foreach (XMLAttribute attribute in xr.Attributes) {
                switch (attribute.name) {
                    case "Money":
                        StartMoney = int.Parse(attribute.value);
                        break;
                    case "Era":
                        StartingEra = int.Parse(attribute.value);
                        break;
                    case "LeadersIncome":
                        LeadersIncome = int.Parse(attribute.value);
                        break;
                    case "PreferredClimate":
                        PreferredClimateName = attribute.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(attribute, "Start " + ID);
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the named standard faction first and then applies this element's attributes, so
        /// the attributes act as overrides and New... flags discard parts of the copy. If the
        /// faction is unknown, the error is reported, nothing is copied and BasedOn stays null, yet
        /// the other attributes are still applied.
        /// </summary>
        private void ReadBasedOn(IXMLNode xr) {
            string otherFaction = XmlHelper.GetAttributeValue(xr, "Faction");

            Faction other = GetFromID(otherFaction);

            if (other == null) {
                XmlErrorHelper.UnknownReference(otherFaction, "Faction", "Faction/Based on " );
            }
            else {
                CopyData(other);
                BasedOn = otherFaction;
            }

            foreach (XMLAttribute attribute in xr.Attributes) {
                switch (attribute.name) {
                    // The Faction attribute was already used for the copy above, so it is skipped
                    // here.
                    case "Faction":
                        break;

                    // A true value discards the copied capabilities, so only Capability elements
                    // read after BasedOn remain.
                    case "NewCapabilities":
                        if (bool.Parse(attribute.value)) {
                            Capabilities.Clear();
                        }

                        break;

                    // A true value drops the copied starting forces and settlements.
                    case "NewStartItems":
                        if (bool.Parse(attribute.value)) {
                            Settlements.Clear();
                            Forces.Clear();
                        }

                        break;

                    case "NewTech":
                        if (bool.Parse(attribute.value)) {
                            StartingTech.Clear();
                        }

                        break;

                    case "ColorSet":
                        ColorSetIndex = int.Parse(attribute.value);
                        break;

                    case "Symbol":
                        SymbolName = attribute.value;
                        break;

                    case "AltSymbol":
                        AltSymbolName = attribute.value;
                        break;

                    case "NameSet":
                        NameSetName = attribute.value;
                        // An unknown name set is reported and replaced with the first entry in
                        // NameSet.Sets, so the faction still ends up with a name set that exists.
                        NameSet nameset = NameSet.Sets.Find(x => x.SetName == NameSetName);
                        if (nameset == null) {
                            MyDebug.Error("Resources", "Name set not found " + NameSetName);
                            NameSetName = NameSet.Sets[0].SetName;
                        }

                        break;

                    case "PersonalNames":
                        PersonalNames = attribute.value;
                        // An unknown personal-name culture is reported and replaced with
                        // PersonalNameSet's default culture, so ForceValidPersonalNames and name
                        // checks always use a culture that exists.
                        if (!PersonalNameSet.Exists(attribute.value)) {
                            MyDebug.Error("Resources",
                                          "Personal Name set not found " + PersonalNames);
                            PersonalNames = PersonalNameSet.GetDefaultCultureName();
                        }

                        break;

                    case "Architecture":
                        // An architecture ID that IDToStyle cannot resolve is reported, and
                        // ArchitecturalStyle.Default is used so Architecture is never left null.
                        Architecture = ArchitecturalStyle.IDToStyle(attribute.value);
                        if (Architecture == null) {
                            XmlErrorHelper.UnknownReference(attribute.value, "Architecture", "Faction " + ID);
                            Architecture = ArchitecturalStyle.Default;
                        }

                        break;

                    // NewAIStrategies and HomeSettlement are accepted so they raise no
                    // unexpected-attribute report, but they change nothing.
                    case "NewAIStrategies":
                        break;

                    case "HomeSettlement":
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(attribute, "BasedOn " + ID);
                        break;
                }
            }
        }

        private void ReadSettlement(IXMLNode xr) {
            FacSettlement fs = new FacSettlement(xr);
            Settlements.Add(fs);
        }

        private void ReadForce(IXMLNode xr) {
            Force force = new Force(xr);
            Forces.Add(force);
        }

        /// <summary>
        /// Reads the presentation attributes of a Data element (colours, symbols, name sets,
        /// architecture) with the same fallbacks as ReadBasedOn, then reads any UnitSet children
        /// into the era table.
        /// </summary>
        private void ReadDataElement(IXMLNode xr) {
            foreach (XMLAttribute attribute in xr.Attributes) {
                switch (attribute.name) {
                    case "ColorSet":
                        ColorSetIndex = int.Parse(attribute.value);
                        break;

                    case "Symbol":
                        SymbolName = attribute.value;
                        break;

                    case "AltSymbol":
                        AltSymbolName = attribute.value;
                        break;

                    case "NameSet":
                        NameSetName = attribute.value;
                        NameSet nameset = NameSet.Sets.Find(x => x.SetName == NameSetName);
                        if (nameset == null) {
                            MyDebug.Error("Resources", "Name set not found " + NameSetName);
                            NameSetName = NameSet.Sets[0].SetName;
                        }

                        break;

                    case "PersonalNames":
                        PersonalNames = attribute.value;
                        if (!PersonalNameSet.Exists(attribute.value)) {
                            MyDebug.Error("Resources",
                                          "Personal Name set not found " + PersonalNames);
                            PersonalNames = PersonalNameSet.GetDefaultCultureName();
                        }

                        break;

                    case "Architecture":
                        Architecture = ArchitecturalStyle.IDToStyle(attribute.value);
                        if (Architecture == null) {
                            XmlErrorHelper.UnknownReference(attribute.value, "Architecture", "Faction " + ID);
                            Architecture = ArchitecturalStyle.Default;
                        }

                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(attribute, "Faction " + ID);
                        break;
                }
            }

            foreach (IXMLNode child in xr.Children) {
                // Text, comment and other non-element nodes are skipped, so only element children
                // are checked against the expected names.
                if (child.type != XMLNodeType.Element) { continue; }

                switch (child.value) {
                    case "UnitSet":
                        ReadUnitSet(child);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedElement(child, "Faction/Data");
                        break;
                }
            }
        }

        /// <summary>
        /// Read an entry like this:
        /// <UnitSet Name="Israelite" MinEra="6" MaxEra="7" />
        /// </summary>
        /// <param name="xr"></param>
        private void ReadUnitSet(IXMLNode xr) {
            // With no era attributes both bounds stay 0, so a UnitSet with only a Name fills era
            // 0.
            int minEra = 0;
            int maxEra = 0;
            string name = null;

            foreach (XMLAttribute attribute in xr.Attributes) {
                switch (attribute.name) {
                    case "Name":
                        name = attribute.value;
                        break;

                    // Era sets both bounds to one value. Attributes are applied in order, so a
                    // MinEra or MaxEra written after Era overrides that bound.
                    case "Era":
                        minEra = int.Parse(attribute.value);
                        maxEra = minEra;
                        break;

                    case "MinEra":
                        minEra = int.Parse(attribute.value);
                        break;

                    case "MaxEra":
                        maxEra = int.Parse(attribute.value);
                        break;

                    default:
                        XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Data/UnitSet " + ID);
                        break;
                }
            }

            // Pads the list with nulls up to each era and then stores the name, so a later UnitSet
            // covering the same era replaces the earlier name. When MinEra is greater than MaxEra
            // the loop does not run and nothing is stored.
            for (int i = minEra; i <= maxEra; i++) {
                while (i >= unitSetNames.Count) { unitSetNames.Add(null); }

                unitSetNames[i] = name;
            }
        }

        /// <summary>
        /// Each text is looked up in TextManager under the ID plus a fixed suffix, for example
        /// "Gauls Short", "Gauls Full" and "Gauls Desc".
        /// </summary>
        private void GetNames() {
            ShortName = TextManager.Translate(ID + " Short");
            FullName = TextManager.Translate(ID + " Full");
            Description = TextManager.Translate(ID + " Desc");
        }

        /// <summary>
        /// Copies every faction value from another faction. Scalar values and references overwrite
        /// this faction's values. Forces, Settlements and unitSetNames become new lists holding the
        /// same entries, so a Force or FacSettlement object is shared by both factions.
        /// Technologies, capabilities and tags are appended to what this faction already holds.
        /// </summary>
        private void CopyData(Faction other) {
            ShortName = other.ShortName;
            FullName = other.FullName;
            Description = other.Description;
            RebellionAgainst = other.RebellionAgainst;
            IsBandit = other.IsBandit;
            IsPeasantRebel = other.IsPeasantRebel;
            ColorSetIndex = other.ColorSetIndex;
            SymbolName = other.SymbolName;
            AltSymbolName = other.AltSymbolName;
            Architecture = other.Architecture;
            NameSetName = other.NameSetName;
            PersonalNames = other.PersonalNames;
            StartingEra = other.StartingEra;
            PreferredClimateName = other.PreferredClimateName;
            Forces = new List<Force>(other.Forces);
            Settlements = new List<FacSettlement>(other.Settlements);
            StartMoney = other.StartMoney;
            LeadersIncome = other.LeadersIncome;
            StartingTech.AddRange(other.StartingTech);
            Capabilities.AddList(other.Capabilities);
            // Dictionary.Add throws when this faction already holds a tag with the same name, so
            // CopyData has to run before any of this faction's own tags are added.
            foreach (KeyValuePair<string, int> kv in other.Tags) {
                Tags.Add(kv.Key, kv.Value);
            }

            unitSetNames = new List<string>(other.unitSetNames);
        }

        /// <summary>
        /// SelectionInfo - contains info on how a faction can/can't be selected for a game.
        /// These are ready by GameSetUp
        /// </summary>
        public class SelectionInfo {
            /// <summary>
            /// Any, LockedTurns, AIOnly and Hidden are the only values accepted for the Selectable
            /// attribute; Enum.Parse matches them by exact, case-sensitive name.
            /// </summary>
            public enum SelectionType {
                Any,
                LockedTurns,
                AIOnly,
                Hidden
            }

            public bool ShowPositionMarker;
            public int MarkerX;
            public int MarkerY;
            /// <summary>
            /// Starts as Hidden, so a faction whose XML has no Selection or BaseSelection element
            /// keeps that value.
            /// </summary>
            public SelectionType Selection = SelectionType.Hidden;
            public string SelectionFlavorImage = string.Empty;

            /// <summary>
            /// Reads a Selection or BaseSelection element. XPos and YPos set the marker position; a
            /// Selectable value that is not an exact enum name makes Enum.Parse throw out of the
            /// reader.
            /// </summary>
            public SelectionInfo(IXMLNode xr) {
                foreach (XMLAttribute attribute in xr.Attributes) {
                    switch (attribute.name) {
                        case "XPos":
                            MarkerX = int.Parse(attribute.value);
                            break;
                        case "YPos":
                            MarkerY = int.Parse(attribute.value);
                            break;
                        case "FactionImage":
                            SelectionFlavorImage = attribute.value;
                            break;
                        case "ShowPositionMarker":
                            ShowPositionMarker = Boolean.Parse(attribute.value);
                            break;
                        case "Selectable":
                            Selection =
                                (SelectionType)Enum.Parse(typeof(SelectionType), attribute.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Selection");
                            break;
                    }
                }
            }

            public SelectionInfo() { }

            /// <summary>
            /// Writes the same attribute names the constructor reads. The marker position is
            /// written only when the marker is shown, so a hidden marker's coordinates read back as
            /// 0.
            /// </summary>
            public void WriteXml(StreamWriter sw) {
                XmlHelper.OpenElement(sw, "Selection");
                XmlHelper.WriteAttribute(sw, "Selectable", Selection.ToString());
                XmlHelper.WriteAttribute(sw, "ShowPositionMarker", ShowPositionMarker);
                if (ShowPositionMarker) {
                    XmlHelper.WriteAttribute(sw, "XPos", MarkerX);
                    XmlHelper.WriteAttribute(sw, "YPos", MarkerY);
                }

                XmlHelper.WriteAttribute(sw, "FactionImage", SelectionFlavorImage);
                XmlHelper.CloseElement(sw);
            }
        }

        public class Force {
            public SPos Hex;
            public string SettlementName;
            /// <summary>
            /// When true, Create picks a random square and ignores the settlement name and hex;
            /// WriteXml writes only RandomPos in that case.
            /// </summary>
            public bool RandomPos;
            /// <summary>
            /// Facing defaults to 30 when the XML gives none; it is always written back and copied
            /// onto the stack by Create.
            /// </summary>
            public float Facing = 30.0f;
            public UnitStackFormation.Formation Formation = UnitStackFormation.Formation.Auto;
            public List<Unit> Units;

            /// <summary>
            /// Read from <Force ...> in XML
            /// </summary>
            /// <param name="xr"></param>
            public Force(IXMLNode xr) {
                Units = new List<Unit>();
                foreach (XMLAttribute attribute in xr.Attributes) {
                    switch (attribute.name) {
                        case "Settlement":
                            SettlementName = attribute.value;
                            break;

                        case "X":
                            // X and Y can come in either order: each builds a new SPos that keeps
                            // the other coordinate already held in Hex.
                            Hex = new SPos(int.Parse(attribute.value), Hex.Y);
                            break;

                        case "Y":
                            Hex = new SPos(Hex.X, int.Parse(attribute.value));
                            break;

                        case "RandomPos":
                            RandomPos = Boolean.Parse(attribute.value);
                            break;

                        case "Facing":
                            Facing = XmlHelper.ParseFloat(attribute.value);
                            break;

                        case "Formation":
                            // A formation name that does not match the enum is reported as an
                            // unknown reference, and Formation keeps its earlier value, Auto by
                            // default.
                            try {
                                Formation =
                                    (UnitStackFormation.Formation)Enum.Parse(
                                        typeof(UnitStackFormation.Formation), attribute.value);
                            }
                            catch {
                                XmlErrorHelper.UnknownReference(attribute.value, "Stack Formation",
                                                                "Faction/Force");
                            }

                            break;

                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Force");
                            break;
                    }
                }

                foreach (IXMLNode child in xr.Children) {
                    if (child.type != XMLNodeType.Element) { continue; }

                    switch (child.value) {
                        case "Unit":
                            Unit u = new Unit(child);
                            Units.Add(u);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedElement(child, "Faction/Force");
                            break;
                    }
                }
            }

            /// <summary>
            /// Builds an empty force at a given hex for AddUnit, which adds units to it afterwards.
            /// </summary>
            public Force(SPos hex) {
                Hex = hex;
                Units = new List<Unit>();
            }

            /// <summary>
            /// Write out to save game file
            /// </summary>
            /// <param name="sw"></param>
            public void WriteXml(StreamWriter sw) {
                // The position is written with the same priority Create uses: RandomPos first,
                // then the settlement name, then X and Y. Only one of these is written.
                XmlHelper.OpenElement(sw, "Force");
                if (RandomPos) {
                    XmlHelper.WriteAttribute(sw, "RandomPos", RandomPos);
                }
                else if (SettlementName != null) {
                    XmlHelper.WriteAttribute(sw, "Settlement", SettlementName);
                }
                else {
                    XmlHelper.WriteAttribute(sw, "X", Hex.X);
                    XmlHelper.WriteAttribute(sw, "Y", Hex.Y);
                }

                XmlHelper.WriteAttribute(sw, "Facing", Facing);
                // Auto is the default set by the field and by the reader, so it is left out of the
                // XML.
                if (Formation != UnitStackFormation.Formation.Auto) {
                    XmlHelper.WriteAttribute(sw, "Formation", Formation.ToString());
                }

                XmlHelper.EndOpenElement(sw);

                foreach (Unit u in Units) {
                    u.WriteXml(sw);
                }

                XmlHelper.CloseElement(sw, "Force");
            }

            /// <summary>
            ///  Sets the facing and formation
            /// </summary>
            /// <param name="st"></param>
            public void UpdateFromGame(UnitStack st) {
                // Copies only facing and the stack's desired formation from the live stack; units
                // and position are left as they are.
                Facing = st.Facing;
                Formation = st.Formation.DesiredFormation;
            }

            /// <summary>
            /// Creates a unit stack in game from this force.
            /// </summary>
            /// <param name="player"></param>
            /// <returns></returns>
            public UnitStack Create(Player player) {
                // (-1,-1) is only a starting value; each branch below either replaces it or
                // returns null.
                SPos sq = new SPos(-1, -1);
                if (RandomPos) {
                    // Draws random squares within the current map's width and height until
                    // UnitStack.Map.InHex reports false for the square. The loop has no limit on
                    // the number of tries.
                    for (;;) {
                        int x = GameController.GameRandom.Range(SMap.Current.Width);
                        int y = GameController.GameRandom.Range(SMap.Current.Height);
                        sq = new SPos(x, y);

                        if (!UnitStack.Map.InHex(sq)) {
                            break;
                        }
                    }
                }
                else if (SettlementName != null) {
                    Settlement s = Settlement.FindFromName(SettlementName);
                    // An unknown settlement name is logged and no stack is created, so the caller
                    // gets null.
                    if (s == null) {
                        MyDebug.Error("Scenario", "Cannot find settlement " + SettlementName + " for force");
                        return null;
                    }

                    sq = s.Square;
                }
                else {
                    sq = new SPos(Hex.X, Hex.Y);
                }

                // A stack already at the square is reused. Otherwise a new stack is created for
                // the player, marked naval when any unit in this force has a naval type.
                UnitStack us = UnitStack.GetStackAt(sq);
                if (us == null) {
                    us = new UnitStack(player, sq, null, Units.Exists(x => x.Type != null && x.Type.IsNaval));
                }

                // and its units
                foreach (Unit u in Units) {
                    // Units whose type failed to resolve while reading are skipped instead of
                    // being created.
                    if (u.Type == null) {
                        continue;
                    }

                    for (int i = 0; i < u.Number; i++) {
                        // Once the stack reaches its maximum size, each further unit is logged and
                        // skipped; the loop keeps going, so every extra unit gives its own error.
                        if (us.NumUnits >= us.GetMaxUnitsAllowed()) {
                            MyDebug.Error("Scenario",
                                          "Trying to add too many units to stack at " + sq);
                            continue;
                        }

                        // Every copy of a Unit entry with Number above 1 gets the same leader
                        // data. For example, Number 3 with a Leader element creates three units,
                        // each with a leader of the same name.
                        GameUnit gu = new GameUnit(player, u.Type, sq, -1);
                        if (u.Leader != null) {
                            u.Leader.Create(gu);
                        }

                        us.AddUnit(gu);
                    }
                }

                // formation is given by a faction.force not a stack
                us.Formation.DesiredFormation = Formation;
                us.Facing = Facing;
                // Facing and formation are set before ArrangeUnits, so the arrangement uses this
                // force's values and not the stack's defaults.
                us.ArrangeUnits();
                return us;
            }
        }

        public class Unit {
            public UnitType Type;
            public UnitType Cargo; // not supporting just at the moment
            /// <summary>
            /// A count of identical units; WriteXml omits it when it is 1, and Force.Create makes
            /// that many game units.
            /// </summary>
            public int Number = 1;
            public LeaderData Leader;

            /// <summary>
            /// Reads a Unit element. An unknown Type or Cargo ID is reported and leaves the field
            /// null; Force.Create later skips a unit whose Type is null.
            /// </summary>
            public Unit(IXMLNode xr) {
                foreach (XMLAttribute attribute in xr.Attributes) {
                    switch (attribute.name) {
                        case "Type":
                            Type = UnitType.GetFromID(attribute.value);
                            if (Type == null) {
                                XmlErrorHelper.UnknownReference(attribute.value, "UnitType", "Faction/Force/Unit");
                            }

                            break;

                        case "Number":
                            Number = int.Parse(attribute.value);
                            break;

                        case "Cargo":
                            Cargo = UnitType.GetFromID(attribute.value);
                            if (Cargo == null) {
                                XmlErrorHelper.UnknownReference(attribute.value, "UnitType", "Faction/Force/Unit");
                            }

                            break;

                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Force/Unit ");
                            break;
                    }
                }

                foreach (IXMLNode child in xr.Children) {
                    if (child.type != XMLNodeType.Element) { continue; }

                    switch (child.value) {
                        case "Leader":
                            Leader = new LeaderData(child);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedElement(child, "Faction/Force/Unit");
                            break;
                    }
                }
            }

            /// <summary>
            /// Records a live unit's type as a single unit without cargo or leader data, so leader
            /// details of a game unit are not kept here.
            /// </summary>
            public Unit(GameUnit gu) {
                Type = gu.UnitType;
                Number = 1;
                Cargo = null;
            }

            /// <summary>
            /// A unit with leader data is written as an open element with a nested Leader child;
            /// without a leader it is closed right after its attributes.
            /// </summary>
            public void WriteXml(StreamWriter sw) {
                XmlHelper.OpenElement(sw, "Unit");
                // Type.ID is read without a null check, so a unit whose type failed to resolve
                // cannot be written.
                XmlHelper.WriteAttribute(sw, "Type", Type.ID);
                if (Number > 1) {
                    XmlHelper.WriteAttribute(sw, "Number", Number);
                }

                if (Cargo != null) {
                    XmlHelper.WriteAttribute(sw, "Cargo", Cargo.ID);
                }

                if (Leader != null) {
                    XmlHelper.EndOpenElement(sw);
                    Leader.WriteXml(sw);
                    XmlHelper.CloseElement(sw, "Unit");
                }
                else {
                    XmlHelper.CloseElement(sw);
                }
            }
        }

        public class LeaderData {
            public string FirstName;
            public string LastName;
            public int AgeInYears;
            public int PortraitIndex;
            public int Virtue;
            public int Energy;
            public bool IsLeader;
            public bool IsHeir;

            /// <summary>
            /// Reads a Leader element. Missing numeric attributes stay 0 and missing flags stay
            /// false; int.Parse and Boolean.Parse throw on malformed text.
            /// </summary>
            public LeaderData(IXMLNode xr) {
                foreach (XMLAttribute attribute in xr.Attributes) {
                    switch (attribute.name) {
                        case "FirstName":
                            FirstName = attribute.value;
                            break;

                        case "LastName":
                            LastName = attribute.value;
                            break;

                        case "AgeInYears":
                            AgeInYears = int.Parse(attribute.value);
                            break;

                        case "PortraitIndex":
                            PortraitIndex = int.Parse(attribute.value);
                            break;

                        case "Virtue":
                            Virtue = int.Parse(attribute.value);
                            break;

                        case "Energy":
                            Energy = int.Parse(attribute.value);
                            break;

                        case "Leader":
                            IsLeader = Boolean.Parse(attribute.value);
                            break;

                        case "Heir":
                            IsHeir = Boolean.Parse(attribute.value);
                            break;

                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Force/Unit/Leader ");
                            break;
                    }
                }
            }

            /// <summary>
            /// Creates a game leader on the given unit with the stored names, portrait and leader
            /// or heir flags, then copies energy and virtue. The age is stored in turns at two per
            /// year, so 30 years becomes 60 turns.
            /// </summary>
            public void Create(GameUnit bg) {
                bool islead = IsLeader || IsHeir;
                Leader l = Leader.CreateLeader(bg, FirstName, LastName, PortraitIndex, IsLeader, IsHeir,
                                               Leader.NewLeaderAbilities.None);
                l.Energy = Energy;
                l.Virtue = Virtue;
                l.AgeInTurns = AgeInYears * 2;

                // The unit is marked as having a leader after the leader object has been created
                // and set up.
                bg.HasLeader = true;
            }

            public void WriteXml(StreamWriter sw) {
                XmlHelper.OpenElement(sw, "Leader");
                XmlHelper.WriteAttribute(sw, "FirstName", FirstName);
                // An empty or null last name is left out, and reading it back leaves LastName
                // null.
                if (!String.IsNullOrEmpty(LastName)) {
                    XmlHelper.WriteAttribute(sw, "LastName", LastName);
                }

                XmlHelper.WriteAttribute(sw, "PortraitIndex", PortraitIndex);
                XmlHelper.WriteAttribute(sw, "AgeInYears", AgeInYears);
                XmlHelper.WriteAttribute(sw, "Energy", Energy);
                XmlHelper.WriteAttribute(sw, "Virtue", Virtue);
                if (IsLeader) {
                    XmlHelper.WriteAttribute(sw, "Leader", true);
                }

                if (IsHeir) {
                    XmlHelper.WriteAttribute(sw, "Heir", true);
                }

                XmlHelper.CloseElement(sw);
            }
        }

        public class AIData {
            public List<string> StrategyNames = new List<string>();
            public List<SPos> FoundingLocations = new List<SPos>();

            /// <summary>
            /// Reads Strategy and FoundingLocation children of an AIHints element in file order;
            /// other element names are reported.
            /// </summary>
            public AIData(IXMLNode xr) {
                foreach (IXMLNode child in xr.Children) {
                    if (child.type != XMLNodeType.Element) { continue; }

                    switch (child.value) {
                        case "Strategy":
                            ReadStrategy(child);
                            break;

                        case "FoundingLocation":
                            ReadFoundingLocation(child);
                            break;

                        default:
                            XmlErrorHelper.UnexpectedElement(child, "Faction/AIHints");
                            break;
                    }
                }
            }

            public AIData() { }

            private void ReadFoundingLocation(IXMLNode el) {
                // Both coordinates go through int.Parse, so a non-numeric value throws instead of
                // being reported.
                string ss = XmlHelper.GetAttributeValue(el, "X");
                string ts = XmlHelper.GetAttributeValue(el, "Y");
                int x = int.Parse(ss);
                int y = int.Parse(ts);
                FoundingLocations.Add(new SPos(x, y));
            }

            private void ReadStrategy(IXMLNode el) {
                string name = XmlHelper.GetAttributeValue(el, "Name");
                StrategyNames.Add(name);
            }

            /// <summary>
            /// Writes the AIHints element that the XML constructor reads back, with one child per
            /// strategy name and per founding location.
            /// </summary>
            public void WriteXml(StreamWriter sw) {
                XmlHelper.OpenElementLine(sw, "AIHints");
                if (StrategyNames.Count > 0) {
                    foreach (string str in StrategyNames) {
                        XmlHelper.OpenElement(sw, "Strategy");
                        XmlHelper.WriteAttribute(sw, "Name", str);
                        XmlHelper.CloseElement(sw);
                    }
                }

                if (FoundingLocations.Count > 0) {
                    foreach (SPos sp in FoundingLocations) {
                        XmlHelper.OpenElement(sw, "FoundingLocation");
                        XmlHelper.WriteAttribute(sw, "X", sp.X);
                        XmlHelper.WriteAttribute(sw, "Y", sp.Y);
                        XmlHelper.CloseElement(sw);
                    }
                }

                XmlHelper.CloseElement(sw, "AIHints");
            }
        }

        /// <summary>
        /// Starting settlement data that can be read from XML, captured from a live settlement,
        /// written back and later created on the map. Buildings and BuildingPositions are parallel
        /// lists: the position at index i belongs to the building at index i.
        /// </summary>
        public class FacSettlement {
            public SPos Hex;
            public string Name;
            public String Description;

            public List<BuildingType> Buildings = new List<BuildingType>();
            public List<SPos> BuildingPositions = new List<SPos>();
            public int WallLevel;
            public int WallTechLevel;
            public int TowerUpgradeLevel;
            public List<SPos> FarmImprovements = new List<SPos>();
            public List<SPos> RoadImprovements = new List<SPos>();
            public List<SPos> ClearanceImprovements = new List<SPos>();
            public bool TiledRoof;
            public bool RandomPos;
            public int Population;
            public int Flocks;

            /// <summary>
            /// Takes the square and template ID from the live settlement, then copies the rest of
            /// its state through UpdateFromGame.
            /// </summary>
            public FacSettlement(Settlement s) {
                Hex = s.Square;
                Description = s.SettlementDescription.ID;
                UpdateFromGame(s);
            }

            public FacSettlement(IXMLNode xr) {
                foreach (XMLAttribute attribute in xr.Attributes) {
                    switch (attribute.name) {
                        case "Name":
                            Name = attribute.value;
                            break;

                        case "X":
                            // X and Y write straight into Hex, so they may appear in either order
                            // and a missing one stays at its default.
                            Hex.X = int.Parse(attribute.value);
                            break;

                        case "Y":
                            Hex.Y = int.Parse(attribute.value);
                            break;

                        case "RandomPos":
                            RandomPos = Boolean.Parse(attribute.value);
                            break;

                        case "Template":
                            Description = attribute.value;
                            // An unknown template ID is reported but still kept in Description,
                            // which PlaceTestSettlement later receives.
                            if (SettlementDescription.FindFromID(Description) == null) {
                                XmlErrorHelper.UnknownReference(attribute.value, "Settlement Template", "Faction");
                            }

                            break;

                        case "TiledRoof":
                            TiledRoof = Boolean.Parse(attribute.value);
                            break;

                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Settlement ");
                            break;
                    }
                }

                foreach (IXMLNode child in xr.Children) {
                    if (child.type != XMLNodeType.Element) { continue; }

                    switch (child.value) {
                        case "Walls":
                            ReadWalls(child);
                            break;

                        case "Population":
                            ReadPopulation(child);
                            break;

                        case "Building":
                            ReadBuilding(child);
                            break;

                        case "FarmImprovements":
                            // Each improvement element replaces the whole list, so when two
                            // elements of the same kind appear, only the later one counts.
                            FarmImprovements = ReadImprovementList(child);
                            break;

                        case "ClearanceImprovements":
                            ClearanceImprovements = ReadImprovementList(child);
                            break;

                        case "RoadImprovements":
                            RoadImprovements = ReadImprovementList(child);
                            break;

                        default:
                            XmlErrorHelper.UnexpectedElement(child, "Faction/Settlement");
                            break;
                    }
                }
            }

            /// <summary>
            /// Writes a Settlement element with name, position, template, walls, population, each
            /// building and the non-empty improvement lists, in the shape the XML constructor
            /// reads. RandomPos is not written, so a saved settlement always reads back at a fixed
            /// position.
            /// </summary>
            public void WriteXml(StreamWriter sw) {
                XmlHelper.OpenElement(sw, "Settlement");
                XmlHelper.WriteAttribute(sw, "Name", Name);
                XmlHelper.WriteAttribute(sw, "X", Hex.X);
                XmlHelper.WriteAttribute(sw, "Y", Hex.Y);

                XmlHelper.WriteAttribute(sw, "Template", Description);
                if (TiledRoof) {
                    XmlHelper.WriteAttribute(sw, "TiledRoof", TiledRoof);
                }

                XmlHelper.EndOpenElement(sw);

                XmlHelper.OpenElement(sw, "Walls");
                XmlHelper.WriteAttribute(sw, "WallLevel", WallLevel);
                XmlHelper.WriteAttribute(sw, "WallTech", WallTechLevel);
                XmlHelper.WriteAttribute(sw, "TowerUpgrade", TowerUpgradeLevel);
                XmlHelper.CloseElement(sw);

                XmlHelper.OpenElement(sw, "Population");
                XmlHelper.WriteAttribute(sw, "Number", Population);
                XmlHelper.WriteAttribute(sw, "Flocks", Flocks);
                XmlHelper.CloseElement(sw);

                for (int i = 0; i < Buildings.Count; i++) {
                    BuildingType b = Buildings[i];
                    XmlHelper.OpenElement(sw, "Building");
                    XmlHelper.WriteAttribute(sw, "Type", b.ID);
                    // Only buildings outside the settlement get a position, taken from the
                    // parallel BuildingPositions list at the same index.
                    if (!b.InSettlement) {
                        XmlHelper.WriteAttribute(sw, "X", BuildingPositions[i].X);
                        XmlHelper.WriteAttribute(sw, "Y", BuildingPositions[i].Y);
                    }

                    XmlHelper.CloseElement(sw);
                }

                if (FarmImprovements.Count > 0) {
                    WriteImprovementList("FarmImprovements", FarmImprovements, sw);
                }

                if (ClearanceImprovements.Count > 0) {
                    WriteImprovementList("ClearanceImprovements", ClearanceImprovements, sw);
                }

                if (RoadImprovements.Count > 0) {
                    WriteImprovementList("RoadImprovements", RoadImprovements, sw);
                }

                XmlHelper.CloseElement(sw, "Settlement");
            }

            #region Write

            /// <summary>
            /// Writes a named wrapper element holding one Pos child per position.
            /// </summary>
            private void WriteImprovementList(string elementName, List<SPos> positionList, StreamWriter sw) {
                XmlHelper.OpenElement(sw, elementName);
                XmlHelper.EndOpenElement(sw);
                foreach (SPos p in positionList) {
                    XmlHelper.OpenElement(sw, "Pos");
                    XmlHelper.WriteAttribute(sw, "X", p.X);
                    XmlHelper.WriteAttribute(sw, "Y", p.Y);
                    XmlHelper.CloseElement(sw);
                }

                XmlHelper.CloseElement(sw, elementName);
            }
            #endregion Write

            /// <summary>
            /// Rebuilds the stored state from a live settlement. Virtual buildings are left out;
            /// every other building gets an entry in the parallel position list, holding its
            /// external building's square or (-1,-1) when it is not external.
            /// </summary>
            public void UpdateFromGame(Settlement st) {
                Buildings.Clear();
                BuildingPositions.Clear();
                foreach (Facility f in st.Facilities) {
                    BuildingType bt = f.Type;
                    if (bt.VirtualBuilding == BuildingType.VirtualBuildingType.None) {
                        Buildings.Add(bt);
                        if (f.ExtBuilding != null) {
                            BuildingPositions.Add(f.ExtBuilding.Square);
                        }
                        else {
                            BuildingPositions.Add(new SPos(-1, -1));
                        }
                    }
                }

                FarmImprovements.Clear();
                FarmImprovements.AddRange(st.FarmImprovements);
                ClearanceImprovements.Clear();
                ClearanceImprovements.AddRange(st.ClearanceImprovements);
                RoadImprovements.Clear();
                RoadImprovements.AddRange(st.RoadImprovements);
                Name = st.Name;
                WallLevel = st.WallLevel;
                WallTechLevel = st.WallTechLevel;
                TowerUpgradeLevel = st.TowerUpgradeLevel;
                // TiledRoof is set from whether the settlement's visual capabilities include roof
                // tiles.
                TiledRoof = st.VisualCapabilities.Has(CapabilityType.RoofTiles);
                Population = st.PopManager.TotalPopulation;
                Flocks = st.PopManager.Flocks;
            }

            /// <summary>
            /// Places the settlement at a random free square or at the stored hex, sets its name,
            /// population and flocks, adds clearance, farm and road improvements, then buildings.
            /// The unrest update runs last, after everything that founding adds is in place.
            /// </summary>
            public Settlement Create(Player player) {
                SPos sq = new SPos(-1, -1);
                if (RandomPos) {
                    // Uses the same search as Force.Create: random squares on the current map
                    // until UnitStack.Map.InHex reports false. The loop has no limit on the number
                    // of tries.
                    for (;;) {
                        int x = GameController.GameRandom.Range(SMap.Current.Width);
                        int y = GameController.GameRandom.Range(SMap.Current.Height);
                        sq = new SPos(x, y);

                        if (!UnitStack.Map.InHex(sq)) {
                            break;
                        }
                    }
                }
                else {
                    sq = new SPos(Hex.X, Hex.Y);
                }

                Settlement settlement = Settlement.PlaceTestSettlement(Description, player, sq, TiledRoof,
                                                                        WallLevel, WallTechLevel, TowerUpgradeLevel, false);
                settlement.Name = Name;
                settlement.PopManager.AddPopulation(Population);
                settlement.PopManager.AddFlocks(Flocks);

                // add the improvements
                // the improvements are added at the end of the list so wont supply
                // the terrain type value. Load will next reduce the corruption it contains.
                CreateImprovements(settlement, TerrainImprovement.Type.Clearing, ClearanceImprovements);
                CreateImprovements(settlement, TerrainImprovement.Type.Farm, FarmImprovements);
                CreateImprovements(settlement, TerrainImprovement.Type.Road, RoadImprovements);

                for (int i = 0; i < Buildings.Count; i++) {
                    BuildingType bt = Buildings[i];
                    // Virtual buildings are skipped here as well, so data written from XML or from
                    // the game creates only real buildings.
                    if (bt.VirtualBuilding != BuildingType.VirtualBuildingType.None) {
                        continue;
                    }

                    if (bt.InSettlement) {
                        settlement.AddBuilding(bt);
                    }
                    else {
                        // External buildings are placed at the position stored under the same
                        // index; when the XML gave none, that position is (-1,-1).
                        settlement.AddExternalBuilding(bt, BuildingPositions[i]);
                    }
                }

                settlement.Unrest.UpdateAfterFounding();
                return settlement;
            }

            /// <summary>
            /// Adds each listed square as an improvement of the given type, skipping squares where
            /// no improvement potential is returned.
            /// </summary>
            private void CreateImprovements(Settlement set, TerrainImprovement.Type type, List<SPos> improvementPositions
                                           ) {
                foreach (SPos sp in improvementPositions) {
                    TerrainType.ImprovementPotential ip;
                    // Roads always get the road potential without a check, while clearings and
                    // farms ask TerrainImprovement.GetImprovementAllowed for the square, owner and
                    // settlement.
                    if (type == TerrainImprovement.Type.Road) {
                        ip = TerrainType.ImprovementPotential.RoadImprovement;
                    }
                    else {
                        ip = TerrainImprovement.GetImprovementAllowed(sp, set.Owner, type, set);
                    }

                    if (ip != null) {
                        set.AddExternalImprovement(sp, ip);
                    }
                }
            }

            /// <summary>
            /// Read Wall element in XML
            /// </summary>
            /// <param name="el"></param>
            private void ReadWalls(IXMLNode el) {
                foreach (XMLAttribute attribute in el.Attributes) {
                    switch (attribute.name) {
                        case "WallLevel":
                            WallLevel = int.Parse(attribute.value);
                            break;
                        case "WallTech":
                            WallTechLevel = int.Parse(attribute.value);
                            break;
                        case "TowerUpgrade":
                            TowerUpgradeLevel = int.Parse(attribute.value);
                            break;

                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Settlement/Wall ");
                            break;
                    }
                }
            }

            /// <summary>
            /// Collects Pos children into a list of squares. A missing X or Y stays -1, and non-Pos
            /// elements are reported and skipped.
            /// </summary>
            private List<SPos> ReadImprovementList(IXMLNode xr) {
                List<SPos> list = new List<SPos>();
                foreach (IXMLNode child in xr.Children) {
                    if (child.type != XMLNodeType.Element) { continue; }

                    if (child.value == "Pos") {
                        int x = -1;
                        int y = -1;
                        foreach (XMLAttribute attribute in child.Attributes) {
                            switch (attribute.name) {
                                case "X":
                                    x = int.Parse(attribute.value);
                                    break;
                                case "Y":
                                    y = int.Parse(attribute.value);
                                    break;
                                default:
                                    XmlErrorHelper.UnexpectedAttribute(attribute,
                                                                        "Faction/Settlement/Improvement ");
                                    break;
                            }
                        }

                        list.Add(new SPos(x, y));
                    }
                    else {
                        XmlErrorHelper.UnexpectedElement(child, "Faction/Improvement");
                    }
                }

                return list;
            }

            /// <summary>
            /// Reads one Building element. An unknown type is reported and nothing is added, so
            /// both parallel lists stay the same length; a missing X or Y is stored as -1.
            /// </summary>
            private void ReadBuilding(IXMLNode el) {
                int x = -1, y = -1;
                BuildingType bt = null;

                foreach (XMLAttribute attribute in el.Attributes) {
                    switch (attribute.name) {
                        case "Type":
                            bt = BuildingType.IDToType(attribute.value);
                            if (bt == null) {
                                XmlErrorHelper.UnknownReference(attribute.value, "Building Type", "Faction/Settlement");
                            }

                            break;
                        case "X":
                            x = int.Parse(attribute.value);
                            break;
                        case "Y":
                            y = int.Parse(attribute.value);
                            break;

                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Settlement/Building ");
                            break;
                    }
                }

                if (bt != null) {
                    Buildings.Add(bt);
                    BuildingPositions.Add(new SPos(x, y));
                }
            }

            /// <summary>
            /// Reads the Number and Flocks attributes of a Population element; Create passes them
            /// to the population manager when the settlement is made.
            /// </summary>
            private void ReadPopulation(IXMLNode el) {
                foreach (XMLAttribute attribute in el.Attributes) {
                    switch (attribute.name) {
                        case "Number":
                            Population = int.Parse(attribute.value);
                            break;

                        case "Flocks":
                            Flocks = int.Parse(attribute.value);
                            break;

                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "Faction/Settlement/Population ");
                            break;
                    }
                }
            }
        }
    }
}
