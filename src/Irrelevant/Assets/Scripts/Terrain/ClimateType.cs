/*
 * Builds a static registry of climate types from XML nodes. Each new ClimateType copies the
 * default terrain array, and ReadData replaces entries with climate-specific overrides keyed by
 * base-type index. AddClimateType uses the registry's count as the new Index, so Index equals list
 * position. Unknown attributes or elements trigger asserts, but parsing continues.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain {
    public class ClimateType {
        public static readonly List<ClimateType> Types = new List<ClimateType>();

        //Instance variables
        public string ID { get; private set; }

        public string ScreenName { get; private set; }

        /// <summary>
        /// The ID with spaces replaced by underscores.
        /// </summary>
        public string FolderName { get; private set; }

        public int Index { get; private set; }

        /// <summary>
        /// Packed as R*65536 + G*256 + B.
        /// </summary>
        public int MapColor { get; private set; }

        /// <summary>
        /// One slot per default terrain type, indexed by the base type's Index; it starts with the
        /// defaults.
        /// </summary>
        public readonly TerrainType[] TerrainTypes;

        public int OverlayOrder { get; private set; }

        public bool CausesWinterAttrition { get; private set; }

        public ClimateType(int index) {
            Index = index;
            // TerrainType.DefaultTypes must already be filled, because the array size is fixed
            // here.
            TerrainTypes = new TerrainType[TerrainType.DefaultTypes.Count];
            for(int i = 0; i<TerrainTypes.Length; i++) {
                TerrainTypes[i] = TerrainType.DefaultTypes[i];
            }
        }

        /// <summary>
        /// A duplicate ID is reported but still appended. StringToType then returns the earlier
        /// entry, because List.Find returns the first match.
        /// </summary>
        public static void AddClimateType(IXMLNode xe) {
            ClimateType ct = new ClimateType(Types.Count);
            ct.ReadData(xe);
            //Check for duplicates
            if (Types.Exists(x => x.ID == ct.ID)) {
                MyDebug.Assert(false, "Duplicate climate type " + ct.ID);
                MyDebug.Assert(false, "Resources", "Duplicate climate type " + ct.ID);
            }
            Types.Add(ct);
        }

        /// <summary>
        /// Matches either the ID or the underscore form; it returns null when nothing matches.
        /// </summary>
        public static ClimateType StringToType(string s) {
            return Types.Find(x => x.ID == s || x.FolderName == s);
        }

        private void ReadData(IXMLNode xe) {
            string text = null;
            foreach (XMLAttribute xa in xe.Attributes) {
                switch (xa.name) {
                    case "ID":
                        ID = xa.value;
                        FolderName = ID.Replace(' ', '_');
                        break;
                    case "TranslationTag":
                        text = xa.value;
                        break;
                    case "OverlayOrder":
                        // int.Parse and bool.Parse throw on malformed values.
                        OverlayOrder = int.Parse(xa.value);
                        break;
                    case "WinterAttrition":
                        CausesWinterAttrition = bool.Parse(xa.value);
                        break;
                    default:
                        MyDebug.Assert(false, "Unknown attribute in ClimateType " + xa.name);
                        MyDebug.Assert(false, "Resources", "Unknown attribute in ClimateType " + xa.name);
                        break;
                }
            }
            // Without a TranslationTag the ID itself is used as the translation key. Translation
            // happens after every attribute is read, so attribute order does not matter.
            if (text == null) {
                text = ID;
            }
            ScreenName = TextManager.Translate(text);

            // Children that are not elements, such as text, are skipped.
            foreach (IXMLNode ch in xe.Children) {
                if (ch.type == XMLNodeType.Element) {
                    switch (ch.value) {
                        case "MapColor":
                            ReadMapColorElement(ch);
                            break;
                        case "Terrain":
                            ReadTerrainElement(ch);
                            break;
                        default:
                            MyDebug.Assert(false, "Unknown element in ClimateType " + ch.value);
                            MyDebug.Assert(false, "Resources", "Unknown element in ClimateType " + ch.value);
                            break;
                    }
                }
            }
        }

        private void ReadTerrainElement(IXMLNode ch) {
            // A null result keeps the default terrain type in that slot.
            TerrainType tt = TerrainType.OverrideForClimate(this, ch);
            if (tt != null) {
                TerrainTypes[tt.BaseType.Index] = tt;
            }
        }

        private void ReadMapColorElement(IXMLNode el) {
            int r = 0, g = 0, b = 0;
            foreach (XMLAttribute a in el.Attributes) {
                switch (a.name) {
                    case "R":
                        r = int.Parse(a.value);
                        break;
                    case "G":
                        g = int.Parse(a.value);
                        break;
                    case "B":
                        b = int.Parse(a.value);
                        break;
                    default:
                        MyDebug.Assert(false, "Unknown attribute in TerrainType Map Color " + a.name);
                        MyDebug.Assert(false, "Resources", "Unknown attribute in TerrainType Map Color " + a.name);
                        break;
                }
            }
            // Example: R=255, G=128, B=0 gives 16711680 + 32768 + 0 = 16744448. Missing components
            // count as 0.
            MapColor = r * 256 * 256 + g * 256 + b;
        }
    }
}
