/*
 * Keeps pools of city names read from "XML/Names", each set holding its names in file order with a
 * used flag and a running NamesFree count. GetName(setName) hands out the first unused name of the
 * requested set; when that set is exhausted it follows the Next chain, and then scans every set. A
 * static dictionary shared by all sets means a name is taken into at most one set. Used flags are
 * saved as a list of set names plus a parallel list of BitArrays and restored by matching on set
 * name. LoadData creates Sets, so it must run before any other static member that reads Sets.
 */
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;
using System.Collections;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    class NameSet : SerializeByID
    {
        //=======================================================================
        // Private vars - 
        //=======================================================================
        private string nextName;
        /// <summary>
        /// The order matters: GetName takes the first unused entry in this order, and bit i in
        /// GetUsedNames and RestoreUsedNames refers to names[i].
        /// </summary>
        private List<Name> names = new List<Name>();
        private class Name
        {
            public string name;
            public bool used;
            public Name(string n) { name = n; }
        }
        //=======================================================================
        // public Vars -
        //=======================================================================
        public string SetName { get; private set; }
        /// <summary>
        /// Kept equal to the number of unused names by GetName, Clear and RestoreUsedNames, and by
        /// MarkUsedIfName decrementing it. The static GetName checks this count rather than
        /// scanning the flags.
        /// </summary>
        public int NamesFree { get; private set; }
        /// <summary>
        /// Stays null until LoadData assigns it, and every static lookup here dereferences it.
        /// </summary>
        public static List<NameSet> Sets { get; private set; }

        //=======================================================================
        //	Private Constructor
        //=======================================================================
        private NameSet(string name, string nextName)
        {
            ID = name;   // Value returned by NameSet is SetName
            SetName = name; this.nextName = nextName;
        }
        /// <summary>
        /// Each text child is split on commas and trimmed, so "Rome, Athens," gives "Rome",
        /// "Athens" and an empty entry. Empty entries and names already taken by any set are
        /// asserted on and skipped, and non-text children are reported as unexpected.
        /// </summary>
        private NameSet(IXMLNode xr)
        {
            SetName = XmlHelper.GetAttributeValue(xr, "Name");
            ID = SetName;
            nextName = XmlHelper.GetAttributeValue(xr, "Next");
            foreach (IXMLNode z in xr.Children)
            {
                if (z.type == XMLNodeType.Text)
                {
                    char[] sep = { ',' };
                    string v = z.value;
                    string[] vs = v.Split(sep);
                    foreach (string vv in vs)
                    {
                        string vvd = vv.Trim();
                        MyDebug.Assert(vvd.Length != 0, "Resources", "Zero length name in " + v);
                        // allNames is static, so this check spans every set loaded so far,
                        // including sets from later LoadDataFromResource calls; the first set to
                        // list a name keeps it.
                        bool dup = allNames.ContainsKey(vvd);
                        MyDebug.Assert(!dup, "Resources", "Duplicate Name " + vvd);
                        if (vvd.Length != 0 && !dup)
                        {
                            names.Add(new Name(vvd));
                            allNames.Add(vvd, vvd);
                        }
                    }
                }
                else
                    XmlErrorHelper.UnexpectedElement(z, "NameSet");
            }
            // Every name starts unused, so the free count is the number of names accepted above.
            NamesFree = names.Count;
        }
        //=======================================================================
        // Static vars and methods
        //=======================================================================
        static Dictionary<string, string> allNames = new Dictionary<string, string>();
        //=======================================================================
        // Get and clear methods -
        //=======================================================================
        public static NameSet GetFromID(string id) { return Sets.Find(x => x.ID == id); }
        /// <summary>
        /// The fallback order is the requested set, then its Next chain, then the first set in Sets
        /// order with a free name. The method returns null for an unknown set or when every name is
        /// used.
        /// </summary>
        public static string GetName(string setName) // Used to get city names
        {
            NameSet s = Sets.Find(x => x.SetName == setName);
            MyDebug.Assert(s != null, "Resources", "Unknown name set " + setName);
            if (s == null)
                return null;
            if (s.NamesFree > 0)
                return s.GetName();
            // The count bound stops loops that do not return to s. For example, with 3 sets and
            // the chain A→B→C→B, starting from A visits B, C, B, and stops when count reaches 3.
            NameSet n = s;  // Follow the link to nextname, being aware there can me cycles
            int count = 0;
            while (true)
            {
                n = Sets.Find(x => x.SetName == n.nextName);
                if (n == null || n == s || count >= Sets.Count)
                    break;
                if (n.NamesFree > 0)
                    return n.GetName();
                ++count;
            }
            foreach (NameSet sn in Sets)
            {
                if (sn.NamesFree > 0)
                    return sn.GetName();
            }
            return null;    // All names used
        }
        /// <summary>
        /// Searches sets in Sets order and marks the name in the first set that contains it.
        /// Because allNames keeps names unique across sets, at most one set holds a given name.
        /// </summary>
        public static bool MarkUsedIfName(string s) // used for starting lords for special locations
        {                                       // Returns false if not a name
            foreach (var ns in Sets)
            {
                var n = ns.names.Find(x => x.name == s);
                if (n != null)
                {
                    n.used = true;
                    ns.NamesFree--;
                    return true;
                }
            }
            return false;
        }
        //=======================================================================
        //	Load and  Handle SavedGames
        //=======================================================================
        public static void LoadData()
        {
            SetSerializtionData(typeof(NameSet), "NameSet", GetFromID);
            Sets = new List<NameSet>();
            LoadDataFromResource("XML/Names");
        }
        /// <summary>
        /// Appends the sets it reads to Sets without resetting the list, so extra name files add to
        /// those already loaded by LoadData.
        /// </summary>
        public static bool LoadDataFromResource(string resourceName) // for PreBuiltMaps loading special names
        {
            bool success = XmlHelper.ReadXmlResource(resourceName,
                                                      ReadTopLevelElement);
            MyDebug.Info("Progress", "Loaded " + resourceName + " Total Names " + allNames.Count);
            return true;
        }
        public static void ClearAll() // For new game
        {
            foreach (NameSet n in Sets)
                n.Clear();
        }
        public static List<string> GetSetNames()
        {
            List<string> l = new List<string>();
            foreach (NameSet n in Sets)
                l.Add(n.SetName);
            return l;
        }
        public List<string> GetNames()
        {

            List<string> l = new List<string>();
            foreach (Name n in names)
                l.Add(n.name);
            return l;
        }
        //---------------------------------------------------------------------
        // Codd to preserve names state after new game without / to save -
        public static List<BitArray> GetUsedNames()
        {
            // Produces one BitArray per set, in Sets order, where bit i is names[i].used; SaveGame
            // stores it next to the set names in the same order.
            List<BitArray> l = new List<BitArray>();
            foreach (NameSet n in Sets)
            {
                BitArray bs = new BitArray(n.names.Count);
                l.Add(bs);
                for (int i = 0; i < n.names.Count; ++i)
                    bs[i] = n.names[i].used;
            }
            return l;
        }
        /// <summary>
        /// Sets are matched by name, not by their position in the list, and bits by index. Bits
        /// past the end of a set's names are ignored, and names past the last bit stay unused. For
        /// example, with 5 names and bits 1,0,1, names 0 and 2 are used and NamesFree becomes 3.
        /// </summary>
        public static void RestoreUsedNames(List<string> sn, List<BitArray> sets)
        {
            MyDebug.Assert(sn.Count == sets.Count, "Resources", "data size mismatch");
            // Clearing first makes sets missing from the saved list, and names not covered by
            // bits, start unused instead of keeping state from the current game.
            ClearAll();
            for (int i = 0; i < sn.Count; ++i)
            {
                string s = sn[i];
                NameSet n = Sets.Find(x => x.SetName == s);
                MyDebug.Assert(n != null, "Resources", "Unknown name set ");
                if (n == null)
                    continue;
                BitArray bs = sets[i];
                int used = 0;
                for (int j = 0; j < bs.Count; ++j)
                {
                    if (j >= n.names.Count)
                        break;
                    n.names[j].used = bs[j];
                    if (bs[j])
                        ++used;
                }
                n.NamesFree = n.names.Count - used;
            }
        }
        public static void SaveGame(SavedGame sg)
        {
            List<string> l = new List<string>(Sets.Count);
            foreach (NameSet n in Sets)
                l.Add(n.SetName);
            sg.NameSetNames = l;
            sg.UsedNames = GetUsedNames();
        }
        public static void LoadGame(SavedGame sg)
        {
            // If UsedNames is null, every name stays unused after the clear.
            ClearAll();
            if (sg.UsedNames != null)
            {
                // When the lengths differ, nothing is restored and all sets stay cleared.
                if (sg.UsedNames.Count != sg.NameSetNames.Count)
                {
                    MyDebug.Error("Serialization", "Name Set data lengths don't match");
                    return;
                }
                RestoreUsedNames(sg.NameSetNames, sg.UsedNames);
            }
        }
        //---------------------------------------------------------------------
        // everything else...
        static bool ReadTopLevelElement(IXMLNode node)
        {
            bool b = false;
            switch (node.value)
            {
                case "CityNameSets":
                    b = ReadCityNameSets(node);
                    break;
                case "PersonNameSets":
                    b = PersonalNameSet.ReadPersonalNameSets(node);
                    break;
                // Passes is accepted and returns true without being read.
                case "Passes":
                    b = true;
                    break;
            }
            return b;
        }
        static bool ReadCityNameSets(IXMLNode node)
        {
            foreach (IXMLNode z in node.Children)
            {
                // Only Set children build a NameSet; any other child is reported and skipped.
                if (z.value == "Set")
                {
                    NameSet ns = new NameSet(z);
                    Sets.Add(ns);
                }
                else
                    XmlErrorHelper.UnexpectedElement(z, "CityNameSet");
            }
            return true;
        }
        void Clear()
        {
            foreach (Name n in names)
                n.used = false;
            NamesFree = names.Count;
        }
        /// <summary>
        /// Linear scan that claims the first unused name in list order and keeps NamesFree in step;
        /// it returns null when the set is used up.
        /// </summary>
        string GetName()
        {
            MyDebug.Assert(NamesFree != 0, "Resources", "Trying to get name from used up set");
            if (NamesFree == 0)
                return null;
            foreach (Name n in names)
            {
                if (!n.used)
                {
                    n.used = true;
                    --NamesFree;
                    return n.name;
                }
            }
            return null;
        }
    }
}
