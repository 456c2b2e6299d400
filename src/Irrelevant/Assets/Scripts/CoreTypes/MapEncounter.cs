using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /// <summary>
    /// One random map encounter loaded from XML, with its text, graphics, costs, rewards and
    /// per-terrain and per-climate chances.
    /// </summary>
    public class MapEncounter : SerializeByID
    {
        //=======================================================================
        // public Vars
        //=======================================================================
        public string ScreenName;                                   // User visible name
        public string Description;                                  // The description for the screen
        public string RewardNotAvailableText;                       // If you don't meet the requirements for the reward but will still take the encounter
        public string ToolTipText;                                  // If mouse hovers over prior to trhowing the event

        public string EventIconName;                                
        public string PictureName;                                  
        public string PortraitName;                                 // The name of the sprite portrait image to use, if any
        public string SpriteMarkerName;                             // The name of the sprite for the ambient map piece

        public int TurnsToPersistAfterVisit;                        // The turns the ambient continues to show after you've seen it and are out of visual vicinty         

        public List<MapEncounter.Cost> CostItems = new List<Cost>();
        public List<MapEncounter.Effect> EffectItems = new List<Effect>();

        public List<string> AllowedTerrainTypeIDs = new List<string>();     // The terrain types upon which it may occur
        public List<Pair<string, float>> TerrainModifiers = new List<Pair<string, float>>(); // terrain id + modifier
        public List<Pair<string, float>> ClimateModifiers = new List<Pair<string, float>>(); // climate id + modifier

        public bool MustAccept;                                     // Upon viewing the event screen, if this is true, the script will force to said event,
                                                                    // and force processing the result after, restoring to saved game state   
        public float BaseChance;                                    // A virtual Percentage with a base of 10 for normal chance

        /// <summary>
        /// Only modifiers above 1 are counted, so this can never be below BaseChance.
        /// </summary>
        public float GreatestChanceToOccur;                         // For the placement algo : Max of BaseChance time any modifier's chance

        //=======================================================================
        //	Sub Classes 
        //=======================================================================
        public enum CostType { Money, Num, }
        public enum RewardType
        {
            RandomPowerTech, ImprovePowerResearch,
            RandomCraftTech, ImproveCraftResearch,
            RandomThoughtTech, ImproveThoughtResearch,
            RandomKnowledgeTech, ImproveKnowledgeResearch,
            ImproveQi, ImproveRen, Money, IncreaseAuthority, DecreaeQi, DecreaseRen, DecreaseAuthority,
            RevealMap, RevealCities, RevealCapital, RevealWater, RevealResource,
            JoinAsMilitaryLeader, JoinAsCivilLeader, UnitsJoinArmy,
            CultureVPs,
            Never,  // Never happens, used to make "Invalid" from following values
            Always, // Always happens, used to make a branch happen because of following values
            Num,
        }

        public class Cost
        {
            public MapEncounter.CostType type;
            public float min;
            public float max;
            public Cost(MapEncounter.CostType ct, float lowValue, float highValue)
            {
                type = ct;
                min = lowValue;
                max = highValue;
            }
        }

        public class Effect
        {
            public MapEncounter.RewardType type;
            public float min;
            public float max;
            public string tag;    // What goes with RewardType
            public Effect(MapEncounter.RewardType rt, float lowValue, float highValue, string tag)
            {
                type = rt;
                min = lowValue;
                max = highValue;
                this.tag = tag;
            }          
        }
        //=======================================================================
        //	Non-Instance Vars and Methods
        //=======================================================================
        public static List<MapEncounter> Encounters = new List<MapEncounter>();

        // Have to do it this way until we don't ahve the circular dependency between encounters
        // and terrain and climate...
        public float ChanceToOccur(TerrainType tt, ClimateType ct)
        {
            // Terrains not listed here get zero chance whatever the modifiers say, so
            // AllowedTerrain entries gate every other factor.
            if (!AllowedTerrainTypeIDs.Contains(tt.ID))
                return 0.0f;

            // Modifiers multiply the base chance: a BaseChance of 10 with a terrain modifier of 2
            // and a climate modifier of 0.5 gives 10.
            float c = BaseChance;

            // Find returns only the first match, so a second modifier for the same terrain is
            // ignored here.
            Pair<string, float> tm = TerrainModifiers.Find(x => x.first == tt.ID);
            if (tm != null)
                c *= tm.second;

            // A null climate skips the climate modifier and leaves the terrain-adjusted value as
            // it is.
            Pair<string, float> cm = ClimateModifiers.Find(x => ct != null && x.first == ct.ID);
            if (cm != null)
                c *= cm.second;

            return c;
        }
        //=======================================================================
        // Private constructor
        //=======================================================================

        // Constructor for a single encounter
        private MapEncounter(IXMLNode xr)
        {
            // Basic Attributes
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID": ID = a.value; break;
                    // int.Parse throws on a non-numeric value, so a malformed attribute stops
                    // loading this encounter.
                    case "PersistAfterFirstVisit": TurnsToPersistAfterVisit = int.Parse(a.value); break;
                    case "MustAccept": MustAccept = bool.Parse(a.value); break;
                    // ID may still be null here if the ID attribute comes later in the element, so
                    // the error text can lack the ID.
                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapEncounter " + ID); break;
                }
            }

            // Text is looked up by ID, so these keys must exist in the text tables for every
            // encounter ID.
            ScreenName = TextManager.Translate("ENC " + ID);    // ENC Frozen Corpse (for example)
            Description = TextManager.Translate("ENC " + ID + " Desc");
            ToolTipText = TextManager.Translate("ENC " + ID + " TT");           

            // Child elements are read after the attributes, so ID is already set when the child
            // readers build their error messages.
            XmlHelper.ReadXmlElements(xr, ReadEncounterElements);

            // Work out the greatest versionl of the base chance (virtual percentages)
            // As we have to work out the spacing required, so that there is always
            // a slot for an encounter that could occur if all terrain and climate and map
            // length conditions were correct, singly.
            GreatestChanceToOccur = BaseChance;
            float maxTerrainMod = 1.0f;
            float maxClimateMod = 1.0f;
            foreach (Pair<string, float> terrainmods in TerrainModifiers)
            {
                // Only the largest boosting modifier is multiplied in: with BaseChance 10 and terrain
                // modifiers 3 and 0.5, the result is 30.
                if (terrainmods.second > maxTerrainMod) // web only want max values
                    maxTerrainMod = terrainmods.second;
            }
            foreach (Pair<string, float> climatemods in ClimateModifiers)
            {
                if (climatemods.second > maxClimateMod)
                    maxClimateMod = climatemods.second;
            }
            GreatestChanceToOccur *= maxTerrainMod * maxClimateMod;

        }
        //=======================================================================
        //	Load and  Handle SavedGames
        //=======================================================================
        public static void LoadData() 
        {
            // Registers the ID lookup so saved references to encounters can be resolved by
            // GetFromID.
            SetSerializtionData(typeof(MapEncounter), "MapEncounter", GetFromID);
            string filePath = "XML/Encounters";
            bool success = ResourceManager.ReadXmlFile(filePath, ReadTopLevelElement);
            if (success)
                MyDebug.Info("Progress", "Loaded " + filePath + " " + Encounters.Count + " Encounters");
        }

        /// <summary>
        /// Returns null for an unknown ID. The search is linear over all encounters.
        /// </summary>
        public static MapEncounter GetFromID(string id) { return Encounters.Find(x => x.ID == id); }     

        //=======================================================================
        //	Loading From File
        //=======================================================================
        static bool ReadTopLevelElement(IXMLNode node)
        {
            bool b = false;
            // Elements other than Encounter return false so the reader can report them.
            switch (node.value)
            {
                case "Encounter":
                    MapEncounter rn = new MapEncounter(node);
                    Encounters.Add(rn);
                    b = true;
                    break;
            }
            return b;
        }

        bool ReadEncounterElements(IXMLNode node)
        {
            bool b = false;
            switch (node.value)
            {
                case "Graphics": ReadGraphics(node); b = true; break;
                case "Occurance": ReadOccurance(node); b = true; break;
                case "Rewards": ReadReward(node); b = true; break;
                case "Cost": ReadCost(node); b = true; break;
                case "Text": ReadText(node); b = true; break;
            }
            return b;
        }

        void ReadText(IXMLNode xr)
        {
            foreach( XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "NoReward": RewardNotAvailableText = TextManager.Translate(a.value); break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapEncounter/Text" + ID); break;
                }
            }
        }

        void ReadCost(IXMLNode xr)
        {
            float lowValue = 0.0f;
            float highValue = 0.0f;
            CostType ct = CostType.Money;

            foreach (XMLAttribute attr in xr.Attributes)
            {
                switch( attr.name)
                {
                    case "Min": lowValue = XmlHelper.ParseFloat(attr.value); break;
                    case "Max": highValue = XmlHelper.ParseFloat(attr.value); break;
                    // Enum.Parse throws on an unknown name and is case-sensitive.
                    case "Type": ct = (CostType)System.Enum.Parse(typeof(CostType), attr.value); break;

                    default: XmlErrorHelper.UnexpectedAttribute(attr, "MapEncounter/Cost" + ID); break;
                }
            }

            Cost mec = new Cost(ct, lowValue, highValue);
            CostItems.Add(mec);
        }

        void ReadReward(IXMLNode xr)
        {
            float lowValue = 0.0f;
            float highValue = 0.0f;
            // Num acts as the "not set" marker, so a reward without a valid Type is reported and
            // dropped.
            RewardType rt = RewardType.Num;
            string rev = string.Empty;

            foreach (XMLAttribute attr in xr.Attributes)
            {
                switch (attr.name)
                {
                    case "Min": lowValue = XmlHelper.ParseFloat(attr.value); break;
                    case "Max": highValue = XmlHelper.ParseFloat(attr.value); break;
                    case "Type": rt = (RewardType)System.Enum.Parse(typeof(RewardType), attr.value); break;
                    case "Tag": rev = attr.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(attr, "MapEncounter/Reward" + ID); break;
                }
            }
            // An explicit Type of "Num" is also rejected by this check.
            if( rt == RewardType.Num)
            {
                XmlErrorHelper.DataError(xr, "Missing or invalid reward type for encounter");
                return;
            }

            Effect mer = new Effect(rt, lowValue, highValue, rev);
            EffectItems.Add(mer);
        }

        void ReadOccurance(IXMLNode xr)
        {
            string bc = XmlHelper.GetAttributeValue(xr, "BaseChance");
            // Each Occurance element overwrites BaseChance, so only the last one counts.
            BaseChance = XmlHelper.ParseFloat(bc);

            XmlHelper.ReadXmlElements(xr, ReadOccuranceNode);
        }
        bool ReadOccuranceNode(IXMLNode node)
        {
            bool r = false;
            switch (node.value)
            {
                case "AllowedTerrain":
                    {
                        string trn = XmlHelper.GetAttributeValue(node, "ID");
                        TerrainType tt = TerrainType.GetTerrainTypeFromID(trn);
                        if (tt == null)
                            XmlErrorHelper.UnknownReference(trn, "TerrainType", "Encounter/AllowedTerrain");
                        else
                        {
                            // Stores the ID of the resolved TerrainType, so later lookups compare
                            // against the same ID that ChanceToOccur checks.
                            AllowedTerrainTypeIDs.Add(tt.ID);
                        }
                    }
                    r = true;
                    break;
                case "TerrainModifier":
                    {
                        // Terrain modifiers use the BaseTerrainID attribute, unlike AllowedTerrain
                        // and ClimateModifier, which use ID.
                        string trn = XmlHelper.GetAttributeValue(node, "BaseTerrainID");
                        TerrainType tt = TerrainType.GetTerrainTypeFromID(trn);
                        if (tt == null)
                            XmlErrorHelper.UnknownReference(trn, "TerrainType", "Encounter/TerrainModifier");
                        else
                        {
                            string mfid = XmlHelper.GetAttributeValue(node, "Modifier");
                            float mf = XmlHelper.ParseFloat(mfid);
                            // Modifiers are only added once the terrain resolves, so unknown
                            // terrains never reach ChanceToOccur.
                            TerrainModifiers.Add(new Pair<string, float>(tt.ID, mf));
                        }
                    }
                    r = true;
                    break;
                case "ClimateModifier":
                    {
                        string trn = XmlHelper.GetAttributeValue(node, "ID");
                        ClimateType ct = ClimateType.StringToType(trn);
                        if (ct == null)
                            XmlErrorHelper.UnknownReference(trn, "ClimateType", "Encounter/ClimateModifier");
                        else
                        {
                            string mfid = XmlHelper.GetAttributeValue(node, "Modifier");
                            float mf = XmlHelper.ParseFloat(mfid);
                            ClimateModifiers.Add(new Pair<string, float>(ct.ID, mf));
                        }
                    }
                    r = true;
                    break;

            }
            return r;
        }
        void ReadGraphics(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "Picture": PictureName = a.value; break;
                    case "Portrait": PortraitName = a.value; break;
                    case "SpriteMarker": SpriteMarkerName = a.value; break;
                    case "EventIcon": EventIconName = a.value; break;
                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapEncounter/Graphics" + ID); break;
                }
            }
        }
    }
}
