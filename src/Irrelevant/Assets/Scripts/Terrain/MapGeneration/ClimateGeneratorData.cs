/*
 * Parses climate generator definitions from XML nodes and adds each one to the static Generators
 * list, where GetFromID finds it by ID. The constructor reads its own attributes, resolves the
 * default terrain through the climate type, then walks the child elements and builds a SubClimate
 * for each SubClimate element. Each SubClimate collects Feature entries plus optional Border and
 * Headlands settings. Unexpected attributes and unknown references go to XmlErrorHelper. Terrain
 * types, climate types and MapGenerationData.TerrainFeatures must already be loaded, because every
 * lookup happens during construction.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    internal class ClimateGeneratorData
    {
        public string ID;
        public ClimateType ClimateType;
        public TerrainType DefaultTerrainType;

        /// <summary>
        /// Shared registry filled by the constructor; nothing in this class clears it, so loading
        /// the same data twice leaves duplicate entries.
        /// </summary>
        public static List<ClimateGeneratorData> Generators = new List<ClimateGeneratorData>();

        public List<SubClimate> SubClimates = new List<SubClimate>();

        public static ClimateGeneratorData GetFromID(string id)
        {
            // List.Find returns the first generator added with a matching ID, or null when none
            // matches; the comparison is case-sensitive.
            return Generators.Find(x => x.ID == id);
        }

        public ClimateGeneratorData(IXMLNode xr)
        {
            // Held until all attributes are read, because resolving it needs ClimateType, which
            // may come later in the attribute list.
            string defId = null;
            foreach (XMLAttribute att in xr.Attributes)
            {
                switch (att.name)
                {
                    case "ID":
                        ID = att.value;
                        break;
                    case "ClimateType":
                        ClimateType = ClimateType.StringToType(att.value);
                        if (ClimateType == null)
                        {
                            XmlErrorHelper.UnknownReference(att.value, "Climate Type", "ClimateGeneratorData");
                        }
                        break;
                    case "DefaultTerrain":
                        defId = att.value;
                        break;
                    default:
                        XmlErrorHelper.UnexpectedAttribute(att, "MapGenerationData/ClimateSet/ClimateGenerator");
                        break;
                }
            }

            // Needs ClimateType set here; when the ClimateType attribute is missing or unknown the
            // default terrain is left null and reported below.
            DefaultTerrainType = ClimateType == null ? null : TerrainType.GetTerrainTypeFromID(defId, ClimateType.ID);
            // Any null result is reported here, whether the lookup failed or was skipped above;
            // defId is null when no DefaultTerrain attribute was given.
            if (DefaultTerrainType == null)
            {
                XmlErrorHelper.UnknownReference(defId, "Terrain Type", "ClimateGeneratorData");
            }

            // Each child node is handed to ReadElements, whose return value reports whether the
            // element name was recognised.
            XmlHelper.ReadXmlElements(xr, ReadElements);

            // Registration comes last, so GetFromID only sees generators whose sub-climates have
            // already been read.
            Generators.Add(this);
        }

        /// <summary>
        /// Only SubClimate children are recognised, and they are appended in document order; any
        /// other element name returns false.
        /// </summary>
        bool ReadElements(IXMLNode xr)
        {
            bool isElementRecognised = false;
            switch (xr.value)
            {
                case "SubClimate":
                    SubClimate subC = new SubClimate(xr);
                    SubClimates.Add(subC);
                    isElementRecognised = true;
                    break;
            }
            return isElementRecognised;
        }


        /// <summary>
        /// A variant of a climate with weighted terrain features, an optional border feature with
        /// its chance, and optional headland terrains.
        /// </summary>
        public class SubClimate
        {
            public string ID;
            public List<Feature> Features = new List<Feature>();

            public TerrainType HeadlandTerrain = null;
            public TerrainType HeadlandBackingTerrain = null;
            public string BorderFeature = null;
            /// <summary>
            /// Stays 0 when the SubClimate has no Border element.
            /// </summary>
            public float BorderChance = 0.0f;


            public SubClimate(IXMLNode xr)
            {
                foreach (XMLAttribute att in xr.Attributes)
                {
                    switch (att.name)
                    {
                        case "ID":
                            ID = att.value;
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(att, "MapGenerationData/ClimateGenerator/SubClimate");
                            break;
                    }
                }

                XmlHelper.ReadXmlElements(xr, ReadElements);
            }

            bool ReadElements(IXMLNode xr)
            {
                bool isElementRecognised = false;
                switch (xr.value)
                {
                    case "Feature":
                        Feature newFeature = new Feature(xr);
                        // A feature is kept only when its ID is already defined in
                        // MapGenerationData.TerrainFeatures, so that list must be loaded before
                        // climate data; an unmatched feature is reported and dropped.
                        if (MapGenerationData.TerrainFeatures.Exists(x => x.ID == newFeature.ID))
                        {
                            Features.Add(newFeature);
                        }
                        else
                        {
                            XmlErrorHelper.UnknownReference(newFeature.ID, "Terrain Feature", "SubCLimate");
                        }
                        // Set even for a dropped feature, because the element name itself was
                        // valid.
                        isElementRecognised = true;
                        break;
                    case "Border":
                        ReadBorder(xr);
                        isElementRecognised = true;
                        break;
                    case "Headlands":
                        ReadHeadlands(xr);
                        isElementRecognised = true;
                        break;
                }

                return isElementRecognised;
            }

            void ReadBorder(IXMLNode xr)
            {
                // The ID is stored before it is checked, so it stays set even when the check below
                // reports it as unknown.
                BorderFeature = XmlHelper.GetAttributeValue(xr, "Feature");
                if (!MapGenerationData.TerrainFeatures.Exists(x => x.ID == BorderFeature))
                {
                    XmlErrorHelper.UnknownReference(BorderFeature, "Terrain Feature", "Climate Generator/Border");
                }
                string chanceS = XmlHelper.GetAttributeValue(xr, "Chance");
                BorderChance = XmlHelper.ParseFloat(chanceS);
            }

            void ReadHeadlands(IXMLNode xr)
            {
                string id = XmlHelper.GetAttributeValue(xr, "Terrain");
                // Unlike the default terrain, headland terrains are looked up by ID alone, with no
                // climate type.
                HeadlandTerrain = TerrainType.GetTerrainTypeFromID(id);
                if (HeadlandTerrain == null)
                {
                    XmlErrorHelper.UnknownReference(id, "Terrain Type", "ClimateGenerator/Headlands");
                }

                string backId = XmlHelper.GetAttributeValue(xr, "BackTerrain");
                HeadlandBackingTerrain = TerrainType.GetTerrainTypeFromID(backId);
                if (HeadlandBackingTerrain == null)
                {
                    XmlErrorHelper.UnknownReference(backId, "Terrain Type", "ClimateGenerator/Headlands");
                }
            }
        }

        public class Feature
        {
            public string ID;
            public int Weight;

            public Feature(IXMLNode xr)
            {
                foreach (XMLAttribute att in xr.Attributes)
                {
                    switch (att.name)
                    {
                        case "ID":
                            ID = att.value;
                            break;
                        case "Weight":
                            // int.Parse throws FormatException for text that is not a number and
                            // OverflowException for values beyond the int range; a Feature without
                            // a Weight attribute keeps 0.
                            Weight = int.Parse(att.value);
                            break;
                        default:
                            XmlErrorHelper.UnexpectedAttribute(att, "MapGenerationData/ClimateGenerator/SubClimate/Feature");
                            break;
                    }
                }
            }
        }
    }
}
