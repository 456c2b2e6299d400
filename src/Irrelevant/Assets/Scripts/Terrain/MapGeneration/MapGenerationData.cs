/*
 * Loads map-generation settings from the "XML/MapGeneration" resource into static lists, and
 * offers lookups by ID plus a fixed table of standard map sizes. ReadData hands each top-level XML
 * element to ReadTopLevelElement, which builds climate sets, map types and terrain features. Each
 * of those is built by a constructor that parses its own attributes and child elements and reports
 * unexpected ones through XmlErrorHelper. Once parsing finishes, OnDataLoaded runs a second pass
 * that turns each climate set's generator names into ClimateGeneratorData objects and drops the
 * names that find no match, so those references are usable only after ReadData completes. This
 * code only ever adds to the top-level lists, so reading a resource again appends entries rather
 * than replacing them.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    static class MapGenerationData
    {
        /// <summary>
        /// Shared static state filled by ReadTopLevelElement and searched by the Get methods below;
        /// entries keep the order in which their elements appear in the file.
        /// </summary>
        public static List<ClimateSet> ClimateSets = new List<ClimateSet>();
        public static List<MapType> MapTypes = new List<MapType>();
        public static List<TerrainFeature> TerrainFeatures = new List<TerrainFeature>();
        /// <summary>
        /// Built in code, not read from XML; each entry gives ID, width, height and maximum
        /// players, so "Medium" is a 100 by 100 map for up to 12 players.
        /// </summary>
        public static List<MapSize> StandardMapSizes = new List<MapSize>
        {
            new MapSize("Tiny", 40, 40, 4),
            new MapSize("Small", 56, 56, 6),
            new MapSize("Medium Small", 72, 72, 8),
            new MapSize("Medium", 100, 100, 12),
            new MapSize("Large", 128, 128, 16),
            new MapSize("Huge", 160, 160, 32)
        };

        /// <summary>
        /// Parsing must finish before OnDataLoaded runs, because name resolution happens in that
        /// second pass; OnDataLoaded runs whether or not the read reports success.
        /// </summary>
        public static void ReadData()
        {
            ReadDataFromResource("XML/MapGeneration");
            MyDebug.Info("Progress", "Loaded Map Generation Info");

            OnDataLoaded();
        }
        /// <summary>
        /// Returns ResourceManager's success flag, with ReadTopLevelElement passed as the handler
        /// for the file's elements.
        /// </summary>
        public static bool ReadDataFromResource(string resourceName)
        {
            bool success = ResourceManager.ReadXmlFile(resourceName, ReadTopLevelElement);

            return success;
        }
        
        /// <summary>
        /// List.Find returns the first match in load order, or null when no entry has this ID, so
        /// with duplicate IDs the earlier entry wins; GetMapType and GetFeature behave the same
        /// way.
        /// </summary>
        public static ClimateSet GetClimateSet(string id)
        {
            return ClimateSets.Find(x => x.ID == id);
        }

        public static MapType GetMapType(string id)
        {
            return MapTypes.Find(x => x.ID == id);
        }

        public static TerrainFeature GetFeature(string id)
        {
            return TerrainFeatures.Find(x => x.ID == id);
        }

        /// <summary>
        /// Returns true only for the four element names handled here; any other name leaves success
        /// false, and that result goes back to the XML reader.
        /// </summary>
        private static bool ReadTopLevelElement(IXMLNode node)
        {
            bool success = false;
            switch (node.value)
            {
                case "ClimateSet":
                    ClimateSet climateSet = new ClimateSet(node);
                    ClimateSets.Add(climateSet);
                    success = true;
                    break;
                case "ClimateGenerator":
                    ClimateGeneratorData climateGenerator = new ClimateGeneratorData(node);
                    success = true;
                    break;
                case "MapType":
                    var mapType = new MapType(node);
                    MapTypes.Add(mapType);
                    success = true;
                    break;
                case "TerrainFeature":
                    var feature = new TerrainFeature(node);
                    TerrainFeatures.Add(feature);
                    success = true;
                    break;
            }
            return success;
        }

        /// <summary>
        /// Second pass over every climate set, which resolves generator names and prunes unresolved
        /// uses.
        /// </summary>
        private static void OnDataLoaded()
        {
            foreach (ClimateSet set in ClimateSets)
            {
                set.OnDataLoaded();
            }
        }

        /// <summary>
        /// Named group of climate generator uses, read from a ClimateSet element whose only
        /// accepted attribute is ID.
        /// </summary>
        public class ClimateSet
        {
            public string ID;
            public List<ClimateGeneratorUseData> ClimateGeneratorUses = new List<ClimateGeneratorUseData>();
            public ClimateSet(IXMLNode xr)
            {
                foreach (XMLAttribute attribute in xr.Attributes)
                {
                    switch (attribute.name)
                    {
                        case "ID":
                            ID = attribute.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "MapGenerationData/ClimateSet");
                            break;
                    }
                }

                foreach (IXMLNode child in xr.Children)
                {
                    // Non-element child nodes are skipped silently rather than reported as
                    // unexpected.
                    if (child.type != XMLNodeType.Element)
                        continue;
                    switch (child.value)
                    {
                        case "ClimateGenerator":
                            ClimateGeneratorUseData climateGeneratorUse = new ClimateGeneratorUseData(child);
                            ClimateGeneratorUses.Add(climateGeneratorUse);
                            break;
                        default:
                            // Attributes are read before children, so ID is already set here when
                            // the element supplies it and can label the error.
                            XmlErrorHelper.UnexpectedElement(child, "MapGenerationData/ClimateSet " + ID);
                            break;
                    }
                }
            }

            public void OnDataLoaded()
            {
                foreach (ClimateGeneratorUseData data in ClimateGeneratorUses)
                {
                    data.OnDataLoaded();
                }

                // Uses whose names did not resolve were reported in their own OnDataLoaded and are
                // removed here, so afterwards every remaining use has a non-null ClimateGenerator.
                ClimateGeneratorUses.RemoveAll(x => x.ClimateGenerator == null);
            }
        }
        /// <summary>
        /// One use of a climate generator inside a climate set: the generator to look up, a seed
        /// count range and the area in which seeds are placed.
        /// </summary>
        public class ClimateGeneratorUseData
        {
            /// <summary>
            /// Holds the XML ID attribute, which is the key of the generator to use, not an
            /// identity of this use.
            /// </summary>
            public string Name;
            public ClimateGeneratorData ClimateGenerator;
            public int MinSeeds;
            public int MaxSeeds;
            public UnityEngine.Rect SeedPlacementArea;

            public ClimateGeneratorUseData(IXMLNode xr)
            {
                foreach (XMLAttribute attribute in xr.Attributes)
                {
                    switch (attribute.name)
                    {
                        case "ID":
                            Name = attribute.value;
                            break;
                        case "MinSeeds":
                            // int.Parse throws on a non-integer value; an absent MinSeeds or
                            // MaxSeeds stays 0.
                            MinSeeds = int.Parse(attribute.value);
                            break;
                        case "MaxSeeds":
                            MaxSeeds = int.Parse(attribute.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "MapGenerationData/ClimateSet/ClimateGenerator");
                            break;
                    }
                }

                foreach (IXMLNode child in xr.Children)
                {
                    if (child.type != XMLNodeType.Element) 
                        continue;
                    switch (child.value)
                    {
                        case "Placement":
                            // Each edge is fetched and parsed separately, so all four of Left,
                            // Right, Bottom and Top are read for every Placement element.
                            float secondLeft = XmlHelper.ParseFloat(XmlHelper.GetAttributeValue(child, "Left"));
                            float secondRight = XmlHelper.ParseFloat(XmlHelper.GetAttributeValue(child, "Right"));
                            float secondBottom = XmlHelper.ParseFloat(XmlHelper.GetAttributeValue(child, "Bottom"));
                            float secondTop = XmlHelper.ParseFloat(XmlHelper.GetAttributeValue(child, "Top"));
                            // UnityEngine.Rect takes x, y, width and height, so the edges are
                            // converted: Left 0.2, Right 0.8, Bottom 0.1, Top 0.5 gives a rect at
                            // (0.2, 0.1) sized 0.6 by 0.4. With no Placement child the rect keeps
                            // its all-zero default, and a later Placement overwrites an earlier
                            // one.
                            SeedPlacementArea = new UnityEngine.Rect(secondLeft, secondBottom, secondRight - secondLeft, secondTop - secondBottom);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedElement(child, "MapGenerationData/ClimateSet/ClimateGenerator " + Name);
                            break;
                    }
                }
            }

            public void OnDataLoaded()
            {
                // Uses Name as the lookup key, so a use whose XML had no ID attribute looks up a
                // null name.
                ClimateGenerator = ClimateGeneratorData.GetFromID(Name);

                // The failure is only reported here; the owning ClimateSet removes the entry
                // afterwards.
                if (ClimateGenerator == null)
                {
                    XmlErrorHelper.UnknownReference(Name, "ClimateGeneratorData", "ClimateGeneratorUseData");
                }
            }
        }
        /// <summary>
        /// Selectable map type; its three string attributes are copied as they stand, and any
        /// attribute that is absent stays null.
        /// </summary>
        public class MapType
        {
            public string ID;
            public string TemplateBaseName;
            public string PictureName;

            public MapType(IXMLNode xr)
            {
                foreach (XMLAttribute attribute in xr.Attributes)
                {
                    switch (attribute.name)
                    {
                        case "ID":
                            ID = attribute.value;
                            break;
                        case "TemplateBaseName":
                            TemplateBaseName = attribute.value;
                            break;
                        case "PictureName":
                            PictureName = attribute.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(attribute, "MapGenerationData/MapType");
                            break;

                    }
                }
            }
        }
        /// <summary>
        /// Plain value holder for the sizes listed in StandardMapSizes.
        /// </summary>
        public class MapSize
        {
            public string ID;
            public int Width;
            public int Height;
            public int MaxPlayers;
            public MapSize(string id, int w, int h, int max)
            {
                ID = id;
                Width = w;
                Height = h;
                MaxPlayers = max;
            }
        }
        /// <summary>
        /// Terrain feature made of at most one blob plus any number of surrounds and scatters, read
        /// from child elements.
        /// </summary>
        public class TerrainFeature
        {
            public string ID;
            
            public TerrainBlob Blob;
            public List<TerrainSurround> Surrounds = new List<TerrainSurround>();
            public List<TerrainScatter> Scatters = new List<TerrainScatter>();
            

            public TerrainFeature(IXMLNode xr)
            {
                // ID is read before the children, and ReadElements is handed each child element in
                // turn.
                ID = XmlHelper.GetAttributeValue(xr, "ID");
                XmlHelper.ReadXmlElements(xr, ReadElements);
            }

            /// <summary>
            /// A second Blob element replaces the first, while Surround and Scatter elements
            /// accumulate; any other element name returns false.
            /// </summary>
            private bool ReadElements(IXMLNode node)
            {
                bool success = false;
                switch (node.value)
                {
                    case "Blob":
                        Blob = new TerrainBlob(node);
                        success = true;
                        break;
                    case "Surround":
                        var surround = new TerrainSurround(node);
                        Surrounds.Add(surround);
                        success = true;
                        break;
                    case "Scatter":
                        var scatter = new TerrainScatter(node);
                        Scatters.Add(scatter);
                        success = true;
                        break;
                }
                return success;
            }

            public class TerrainBlob
            {
                public TerrainType Terrain;
                
                /// <summary>
                /// Widths are parsed as floats and lengths as integers, so MinLength and MaxLength
                /// reject fractional values.
                /// </summary>
                public float MinWidth;
                public float MaxWidth;
                public int MinLength;
                public int MaxLength;

                /// <summary>
                /// Parsed with bool.Parse, which accepts only "true" or "false" in any letter case
                /// and throws on anything else; when absent it stays false.
                /// </summary>
                public bool Fill;

                /// <summary>
                /// Inside this switch, break and continue both move on to the next attribute,
                /// because nothing follows the switch in the loop body.
                /// </summary>
                public TerrainBlob(IXMLNode xr)
                {
                    foreach (XMLAttribute attribute in xr.Attributes)
                    {
                        switch (attribute.name)
                        {
                            case "Terrain":
                                // When the ID matches no terrain type, Terrain stays null after
                                // the report, and parsing carries on with the remaining
                                // attributes.
                                Terrain = TerrainType.GetTerrainTypeFromID(attribute.value);
                                if (Terrain == null)
                                {
                                    XmlErrorHelper.UnknownReference(attribute.value, "Terrain Type", "Terrain Feature Blob");
                                    continue;
                                }
                                break;
                            case "MinWidth":
                                MinWidth = XmlHelper.ParseFloat(attribute.value);
                                continue;
                            case "MaxWidth":
                                MaxWidth = XmlHelper.ParseFloat(attribute.value);
                                continue;
                            case "MinLength":
                                MinLength = int.Parse(attribute.value);
                                continue;
                            case "MaxLength":
                                MaxLength = int.Parse(attribute.value);
                                continue;
                            case "Fill":
                                Fill = bool.Parse(attribute.value);
                                continue;
                            default:
                                XmlErrorHelper.UnexpectedAttribute(attribute, "MapGenerationData/TerrainFeature/Blob");
                                continue;
                        }
                    }
                }
            }
            /// <summary>
            /// Terrain band around a feature, with a width range; it is read the same way as the
            /// blob, minus the length and fill settings.
            /// </summary>
            public class TerrainSurround
            {
                public TerrainType Terrain;

                public float MinWidth;
                public float MaxWidth;

                public TerrainSurround(IXMLNode xr)
                {
                    foreach (XMLAttribute attribute in xr.Attributes)
                    {
                        switch (attribute.name)
                        {
                            case "Terrain":
                                Terrain = TerrainType.GetTerrainTypeFromID(attribute.value);
                                if (Terrain == null)
                                {
                                    XmlErrorHelper.UnknownReference(attribute.value, "Terrain Type", "Terrain Feature Blob");
                                    continue;
                                }
                                break;
                            case "MinWidth":
                                MinWidth = XmlHelper.ParseFloat(attribute.value);
                                continue;
                            case "MaxWidth":
                                MaxWidth = XmlHelper.ParseFloat(attribute.value);
                                continue;
                            default:
                                XmlErrorHelper.UnexpectedAttribute(attribute, "MapGenerationData/TerrainFeature/Surround");
                                continue;
                        }
                    }
                }
            }
            /// <summary>
            /// Terrain scattered over a feature, with a coverage range and a flag read from the
            /// "All" attribute.
            /// </summary>
            public class TerrainScatter
            {
                public TerrainType Terrain;

                /// <summary>
                /// Coverage bounds are stored exactly as written; nothing here checks that
                /// MinCoverage does not exceed MaxCoverage.
                /// </summary>
                public float MinCoverage;
                public float MaxCoverage;

                public bool CoverAll;

                public TerrainScatter(IXMLNode xr)
                {
                    foreach (XMLAttribute attribute in xr.Attributes)
                    {
                        switch (attribute.name)
                        {
                            case "Terrain":
                                Terrain = TerrainType.GetTerrainTypeFromID(attribute.value);
                                if (Terrain == null)
                                {
                                    XmlErrorHelper.UnknownReference(attribute.value, "Terrain Type", "Terrain Feature Blob");
                                    continue;
                                }
                                break;
                            case "MinCoverage":
                                MinCoverage = XmlHelper.ParseFloat(attribute.value);
                                continue;
                            case "MaxCoverage":
                                MaxCoverage = XmlHelper.ParseFloat(attribute.value);
                                continue;
                            case "All":
                                // The XML attribute is named "All" but is stored in CoverAll; it
                                // follows the same bool.Parse rules as Fill.
                                CoverAll = bool.Parse(attribute.value);
                                continue;
                            default:
                                XmlErrorHelper.UnexpectedAttribute(attribute, "MapGenerationData/TerrainFeature/Scatter");
                                continue;
                        }
                    }
                }
            }
        }
    }
}
