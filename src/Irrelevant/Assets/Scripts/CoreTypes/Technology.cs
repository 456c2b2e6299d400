using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// Describes an item of technology, which appears on the tech tree in the game. 
    /// 
    /// It may have prerequisites, that must be met before it can be entered in the tech tree for further research.
    /// </summary>
    public class Technology : SerializeByID
    {
        // The maximum tech level
        public const int MAX_TECH_LEVELS = 20;
        /// <summary>
        /// These are the areas of effect of Technology. Each item of technology affects a field at a level
        /// </summary>
        public enum Branch
        {
            /// <summary>
            /// Thought shares value 0 with First, so parsing "First" or "Thought" gives the same
            /// branch; Num is the count, 4.
            /// </summary>
            First, Thought = 0, Knowledge, Craft, Power, Num
        }
        /// <summary>
        /// Creating a technology assigns it an index (ordered as XML) and load its data
        /// </summary>
        /// <param name="xr"></param>
        /// <param name="index"></param>
        Technology(IXMLNode xr, int index)
        {
            Index = index;
            StaticRequirements = new Requirements();
            Requirements = new Requirements();
            // ReadData may set translationTag and Description, so the fallbacks below run only
            // after it.
            ReadData(xr);
            if (translationTag == null)
            {
                translationTag = ID;
            }
            // The translation key defaults to the ID, for example "Tech Bronze" and "Tech Bronze
            // Desc".
            ScreenName = TextManager.Translate("Tech " + translationTag);

            if (Description == null)
            {
                Description = TextManager.Translate("Tech "+translationTag+" Desc");
            }
        }

        #region Data Members Globals
        /// <summary>
        /// The global array of turns per each level of tech. This applies for all items.
        /// </summary>
        private static int[] turnsPerLevel = new int[MAX_TECH_LEVELS + 1];
        /// <summary>
        /// The global array of Eras for each level.
        /// </summary>
        private static int[] eraForLevel = new int[MAX_TECH_LEVELS + 1];
        #endregion

        #region Data Members Instance
        /// <summary>
        /// The translated name for screen display
        /// </summary>
        public string ScreenName; 
        /// <summary>
        /// The description for display
        /// </summary>
        public string Description; 
        /// <summary>
        /// The position of this item in Items
        /// </summary>
        public int Index;
        /// <summary>
        /// The area of Technology this belongs to 
        /// </summary>
        public Branch TechBranch;
        /// <summary>
        /// The edict area this item is used for
        /// </summary>
        public TechEdictArea Area;
        /// <summary>
        /// the level (should be 0-Max)
        /// </summary>
        public int Level;
        /// <summary>
        /// Era of the level of this item
        /// </summary>
        public int Era;
        /// <summary>
        /// The icon name
        /// </summary>
        public string IconName;
        /// <summary>
        /// The cost in turns required to research this item
        /// </summary>
        public float TurnsNeeded;
        /// <summary>
        /// Difficulty multiplier applied to the turns of the level
        /// </summary>
        public float Difficulty = 1f;
        /// <summary>
        /// Static requirements to be met before this item can be used
        /// </summary>
        public Requirements StaticRequirements;
        /// <summary>
        /// Requirements to be met before this item can be used
        /// </summary>
        public Requirements Requirements;
        // One or more prerequisite items in this Technology structure. Populated after reading from XML.
        public List<Technology> PrerequisiteTech = new List<Technology>();
        /// <summary>
        /// The capabilities unlocked by this item.
        /// </summary>
        public CapabilityList Capabilities = new CapabilityList(2);

        #endregion

        /// <summary>
        /// Enumeration of all items known
        /// </summary>
        public static List<Technology> Items = new List<Technology>();
        /// <summary>
        /// Retrieve a specific item from its ID
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static Technology GetItem(string ID)
        {
            // Linear search over Items; the first match wins when IDs repeat.
            return Items.Find(x => x.ID == ID);
        }

        /// <summary>
        /// Load the technology description and link the prerequisites.
        /// </summary>
        public static void LoadData()
        {
            // Order matters: prerequisites can be linked only after every item has been read.
            SetSerializtionData(typeof(Technology), "Technology", (x) => GetItem(x));
            LoadDataFromResource("XML/Technology");
            FindPrerequisites();
        }
        /// <summary>
        /// Read a new set of technology descriptions from a named XML resource file
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static bool LoadDataFromResource(string resourceName)
        {
            bool r = XmlHelper.ReadXmlResource(resourceName, ReadTopLevelElement);
            if(r)
            {
                MyDebug.Info("Progress", "Read "+Items.Count+" Technology Items");
            }
            return r;
        }
        /// <summary>
        /// Get a name that describes the Research area for use in tech browsers
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static string GetBranchName(Branch b)
        {
            switch (b)
            {
                case Branch.Craft: return TextManager.Translate("Tech Field Craft");
                case Branch.Knowledge: return TextManager.Translate("Tech Field Knowledge");
                case Branch.Power: return TextManager.Translate("Tech Field Power");
                // Thought and any unknown value share the Thought name.
                default: return TextManager.Translate("Tech Field Thought");
            }
        }
        /// <summary>
        /// Get the capability that boosts research in the specified branch.
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        public static CapabilityType GetCapabilityToBoostBranch(Branch br)
        {
            switch (br)
            {
                case Branch.Craft: return CapabilityType.BoostCraft; 
                case Branch.Knowledge: return CapabilityType.BoostKnowledge;
                case Branch.Power: return CapabilityType.BoostPower; 
                case Branch.First: return CapabilityType.BoostThought; 
                // Returns null for Num or any other value not listed.
                default: return null;
            }
        }
        /// <summary>
        /// Get the capability that reduces research in the specified branch.
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        public static CapabilityType GetCapabilityToReduceBranch(Branch br)
        {
            switch (br)
            {
                case Branch.Craft: return CapabilityType.ReduceCraft; 
                case Branch.Knowledge: return CapabilityType.ReduceKnowledge; 
                case Branch.Power: return CapabilityType.ReducePower; 
                case Branch.First: return CapabilityType.ReduceThought;
                default: return null;
            }
        }
        /// <summary>
        /// Get the capability that boosts the specified edict area
        /// </summary>
        /// <param name="area"></param>
        /// <returns></returns>
        public static CapabilityType GetCapabilityToBoostArea(TechEdictArea area)
        {
            switch (area)
            {
                case TechEdictArea.Agriculture: return CapabilityType.BoostAgriculture; 
                case TechEdictArea.Culture: return CapabilityType.BoostCulture;
                case TechEdictArea.Economy: return CapabilityType.BoostEconomy;
                case TechEdictArea.Military:return CapabilityType.BoostMilitary; 
                case TechEdictArea.Naval:return CapabilityType.BoostNaval; 
                default: return null;
            }
        }
        /// <summary>
        /// Get the capability that reduces the specified edict area.
        /// </summary>
        /// <param name="area"></param>
        /// <returns></returns>
        public static CapabilityType GetCapabilityToReduceArea(TechEdictArea area)
        {
            switch (area)
            {
                case TechEdictArea.Agriculture: return CapabilityType.ReduceAgriculture; 
                case TechEdictArea.Culture: return CapabilityType.ReduceCulture; 
                case TechEdictArea.Economy: return CapabilityType.ReduceEconomy;
                case TechEdictArea.Military: return CapabilityType.ReduceMilitary;
                case TechEdictArea.Naval: return CapabilityType.ReduceNaval;
                default: return null;
            }
        }
        /// <summary>
        /// Return "true" if the capability affects a tech branch or an edict area, else "false"
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static bool CapabilityAffectsTech(CapabilityType t)
        {
            if(t == CapabilityType.BoostCraft || t == CapabilityType.BoostPower || t == CapabilityType.BoostKnowledge || t == CapabilityType.BoostThought)
            {
                return true;
            }
            if(t == CapabilityType.BoostAgriculture || t == CapabilityType.BoostCulture || t == CapabilityType.BoostEconomy || t == CapabilityType.BoostMilitary || t == CapabilityType.BoostNaval)
            {
                return true;
            }
            if(t == CapabilityType.ReduceCraft || t == CapabilityType.ReduceKnowledge || t == CapabilityType.ReducePower || t == CapabilityType.ReduceThought)
            {
                return true;
            }
            if(t == CapabilityType.ReduceEconomy || t == CapabilityType.ReduceAgriculture || t == CapabilityType.ReduceCulture || t == CapabilityType.ReduceMilitary || t == CapabilityType.ReduceNaval)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// A description of the ID, branch, level, turns and prerequisite count.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ID+" "+TechBranch+" Level "+Level+ " Turns Needed "+ TurnsNeeded+ " Num Preq "+PrerequisiteTech.Count;
        }
        /****
         * Private Members
         **/
        #region Private Data Members
        /// <summary>
        /// Temporary storage of the translation tag for an item technology
        /// </summary>
        private string translationTag;
        /// <summary>
        /// Internal technology names (in text) that need to be mapped to memory locations once XML has been fully loaded. Used for prerequisites in particular.
        /// </summary>
        private List<string> prerequisiteNames = new List<string>();
        #endregion

        #region Initial Parsing
        /// <summary>
        /// Read the top level definition of the technology.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        static bool ReadTopLevelElement( IXMLNode node)
        {
            bool r = false;
            switch (node.value)
            {
                case "LevelData":
                    ReadLevelData(node);
                    r = true;
                    break;
                case "Item":
                    // The index is the position in Items, so items are numbered in XML order.
                    Technology t = new Technology(node, Items.Count);
                    Items.Add(t);
                    r = true;
                    break;
            }
            return r;
        }
        /// <summary>
        /// Read the turns and era that apply to all items of a level.
        /// </summary>
        /// <param name="node"></param>
        static void ReadLevelData( IXMLNode node)
        {
            // Both attributes are required; int.Parse throws if either is missing or not a number.
            int Level = int.Parse(XmlHelper.GetAttributeValue(node, "Level"));
            int Turns = int.Parse(XmlHelper.GetAttributeValue(node, "Turns"));
            if (Level < 0 || Level > MAX_TECH_LEVELS)
            {
                MyDebug.Error("XML", "Tech level out of range " + Level);
                // An out-of-range level is logged and skipped, and its era is not set either.
                return;
            }
            else
            {
                turnsPerLevel[Level] = Turns;
            }

            string eraName = XmlHelper.GetAttributeValue(node, "Era");
            if (eraName != null)
            {
                int era = int.Parse(eraName);
                eraForLevel[Level] = era;
            }
            else
            {
                if (Level == 0)
                {
                    eraForLevel[Level] = 0;
                }
                else
                {
                    // With no Era attribute a level takes the previous level's era. This relies on
                    // LevelData appearing in ascending level order.
                    eraForLevel[Level] = eraForLevel[Level - 1];
                }
            }                
        }
         /// <summary>
         /// Read the contents of the "Item" element, which is a technology
         /// </summary>
         /// <param name="xr"></param>
        void ReadData(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID":
                        // The ID from an earlier attribute is used in the error text, so it is
                        // null if ID comes later.
                        ID = a.value;
                        break;
                    case "TranslationTag":
                        translationTag = a.value;
                        break;
                    case "Icon":
                        IconName = a.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Technology " + ID); 
                        break;
                }

            }
            XmlHelper.ReadXmlElements(xr, ReadEdictElements);
        }
        /// <summary>
        /// Read specific items from the technology data, which can include Description, Data, Prerequisite items
        /// Capability, Requirement and StaticRequirement elements
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        bool ReadEdictElements( IXMLNode node)
        {
            bool r = false;
            switch (node.value)
            {
                case "Description":
                    if (node.Children.Count > 0)
                    {
                        // Only the first child node is used as the description text.
                        Description = node.Children[0].value;
                    }
                    r = true;
                    break;
                case "Data":
                    ReadDataElement(node);
                    r = true;
                    break;
                case "Prerequisite":
                    string prName = XmlHelper.GetAttributeValue(node, "Item");
                    if (prName != null)
                    {
                        prerequisiteNames.Add(prName);
                    }
                    r = true;
                    break;
                case "Capability":
                    Capabilities.AddCapability(node, CapabilityType.SuitableFor.Player);
                    r = true;
                    break;
                case "Requirements":
                    this.Requirements.ReadXMLElement(node);
                    r = true;
                    break;
                case "StaticRequirements":
                    StaticRequirements.ReadXMLElement(node);
                    r = true;
                    break;
            }
            return r;
        }
        /// <summary>
        /// Read the "data" element of the technology. This consists of the branch, the edict area, the level and
        /// the difficulty, from which the turns needed and the era are set
        /// </summary>
        /// <param name="node"></param>
        void ReadDataElement(IXMLNode node)
        {
            foreach (XMLAttribute a in node.Attributes)
            {
                switch (a.name)
                {
                    case "Tech": 
                            // Enum.Parse is case-sensitive and throws on an unknown name.
                            TechBranch = (Branch)Enum.Parse(typeof(Branch), a.value); 
                        break;
                    case "Area": 
                        Area = (TechEdictArea)Enum.Parse(typeof(TechEdictArea), a.value);
                        break;
                    case "Level":
                        Level = int.Parse(a.value);
                        break;
                    case "Difficulty":
                        Difficulty = XmlHelper.ParseFloat(a.value);
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(a, "Technology/Data " + ID);
                        break;
                }
               
            }
            // Needs the LevelData for this level to appear earlier in the XML, or the turn count
            // is 0. Example: 10 turns at difficulty 1.5 gives 15. A level outside 0-20 throws.
            TurnsNeeded = turnsPerLevel[Level] * Difficulty;
            Era = eraForLevel[Level];
        }
        #endregion

        #region Final - Prerequisites

        /// <summary>
        /// Non-initial parse. Requirest that all technology items from all branches have been read in,
        /// so we can link the prerequisites to their actual locations in memory.
        /// </summary>
        static void FindPrerequisites()
        {
            foreach(Technology t in Items)
            {
                foreach(string name in t.prerequisiteNames)
                {
                    // Prerequisites that cannot be found are logged and dropped, so the item stays
                    // researchable without them.
                    Technology t2 = GetItem(name);
                    if(t2 != null)
                    {
                        t.PrerequisiteTech.Add(t2);
                    }
                    else
                    {
                        MyDebug.Error("XML", "Can't find prerequisite tech " + name);
                    }
                }
            }
        }
        #endregion
       
    }

}
