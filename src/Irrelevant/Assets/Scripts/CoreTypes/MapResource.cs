/*
 * Loads map resource definitions from the "XML/ResourcesAndTrade" file into the static Resources
 * list, one entry per MapResource element. LoadData first registers GetFromID as the lookup for
 * ID-based serialization, then has ResourceManager call ReadTopLevelElement for each top-level
 * node. The XML constructor reads attributes, resolves trade item IDs against TradeItem.Items,
 * builds translated names from the ID, and then reads Placement and DotColor child elements.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreTypes
{ 
    // map items refer to this using ID ref etc. 
    public class MapResource : SerializeByID
    {
        //=======================================================================
        // public Vars
        //=======================================================================
        public string ScreenName;
        public string Description;
        public string IconName;

        public string AmbientItemSet;       // for finding the appropiate ambient object rule

        public Use UseType;
        /// <summary>
        /// Holds one entry per Placement child element, in file order; nothing here merges or
        /// checks entries for repeats.
        /// </summary>
        public List<PlacementData> Placements = new List<PlacementData>();

        public int Value;

        public TradeItem TradeItem; // if there is one, else null
        public TradeItem BoostedTradeItem; // the boosted version

        /// <summary>
        /// Nullable so that "not specified" can be told apart from any real colour: it stays null
        /// unless a DotColor element is read.
        /// </summary>
        public Color? PLacementDotColor;  // If not specified, use default


        //=======================================================================
        //	Sub Classes 
        //=======================================================================

        public enum Use { Food, Trade, Money, Other }

        /// <summary>
        /// A missing attribute leaves its field at the default, so TerrainName or ClimateName stays
        /// null and Chance stays 0. Unknown attributes are reported, and the loop goes on reading
        /// the rest.
        /// </summary>
        public class PlacementData
        {
            public string TerrainName;  // If there's no terrain, then must be undersea
            public string ClimateName;   // None = ""
            public float Chance;
            public PlacementData(IXMLNode xr)
            {
                foreach (XMLAttribute attr in xr.Attributes)
                {
                    switch (attr.name)
                    {
                        case "Terrain": TerrainName = attr.value; break;
                        case "Climate": ClimateName = attr.value; break;
                        case "Chance": Chance = XmlHelper.ParseFloat(attr.value); break;
                        default: XmlErrorHelper.UnexpectedAttribute(attr, "Map Resource/Placement"); break;
                    }
                }

            }
        }
        //=======================================================================
        //	Non-Instance Vars
        //=======================================================================
        public static List<MapResource> Resources = new List<MapResource>();

        //=======================================================================
        //	Private constructor
        //=======================================================================
        private MapResource(string id, string iconName, string ambSetm, Use u)
        {
            ID = id; IconName = iconName; AmbientItemSet = ambSetm; UseType = u;
            ScreenName = TextManager.Translate("MR " + ID);
            Description = TextManager.Translate("MR " + ID + " Desc");

        }

        /// <summary>
        /// Attributes are handled in document order, so each field holds the last value given for
        /// its attribute name.
        /// </summary>
        private MapResource(IXMLNode xr)
        {
            foreach (XMLAttribute a in xr.Attributes)
            {
                switch (a.name)
                {
                    case "ID": ID = a.value; break;
                    case "IconName": IconName = a.value; break;
                    case "AmbientItemSet": AmbientItemSet = a.value; break;
                    // Enum.Parse is case-sensitive and throws on a name that is not in Use, and
                    // int.Parse throws on non-numeric text; neither is caught here.
                    case "Use": UseType = (Use)System.Enum.Parse(typeof(Use), a.value); break;
                    case "Value": Value = int.Parse(a.value); break;
                    case "TradeItem":
                        // The trade item is looked up by ID in TradeItem.Items when the resource
                        // is read, so a match needs that list to be filled already. If there is no
                        // match, the field stays null and an unknown reference is reported.
                        TradeItem = TradeItem.Items.Find(x => x.ID == a.value);
                        if (TradeItem == null)
                            XmlErrorHelper.UnknownReference(a.value, "Trade Item", ID);
                        break;
                    case "BoostTradeItem":
                        BoostedTradeItem = TradeItem.Items.Find(x => x.ID == a.value);
                        if (BoostedTradeItem == null)
                            XmlErrorHelper.UnknownReference(a.value, "Boost Trade Item", ID);
                        break;

                    default: XmlErrorHelper.UnexpectedAttribute(a, "MapResource " + ID); break;
                }
            }

            // The translation keys are built after the attribute loop so that ID is set wherever
            // it appears among the attributes; for example, ID "Iron" gives the keys "MR Iron" and
            // "MR Iron Desc".
            ScreenName = TextManager.Translate("MR " + ID);
            Description = TextManager.Translate("MR " + ID + " Desc");

            XmlHelper.ReadXmlElements(xr, ReadResourceElements);
        }

    //=======================================================================
    //	Load and Handle SavedGames
    //=======================================================================
    public static void LoadData()
        {
            // Registering the type name and GetFromID lets saved references to a MapResource be
            // written as its ID and resolved back through Resources.
            SetSerializtionData(typeof(MapResource), "MapResource", GetFromID);
            string filePath = "XML/ResourcesAndTrade";
            bool success = ResourceManager.ReadXmlFile(filePath, ReadTopLevelElement);
            if (success)
                MyDebug.Info("Progress", "Loaded " + filePath);
        }
        /// <summary>
        /// Linear search that returns the first resource with a matching ID, or null if there is
        /// none; if two resources share an ID, the one loaded first wins.
        /// </summary>
        public static MapResource GetFromID(string id) { return Resources.Find(x => x.ID == id); }    

        //=======================================================================
        //	Loading From File
        //=======================================================================
        static bool ReadTopLevelElement(IXMLNode node)
        {
            bool b = false;
            switch (node.value)
            {
                // Only MapResource elements are built and appended; any other element name returns
                // false.
                case "MapResource": //"Map/MapResources/MapResource"
                    MapResource rn = new MapResource(node);
                    Resources.Add(rn);
                    b = true;
                    break;
            }
            return b;
        }

        bool ReadResourceElements(IXMLNode node)
        {
            bool b = false;
            switch (node.value)
            {
                // Placement elements may repeat and each one is appended. If DotColor appears more
                // than once, the last one overwrites the earlier ones.
                case "Placement": Placements.Add(new PlacementData(node)); b = true; break;
                case "DotColor": PLacementDotColor = XmlHelper.ReadColorElement(node); b = true; break;
            }
            return b;
        }
    }
}
