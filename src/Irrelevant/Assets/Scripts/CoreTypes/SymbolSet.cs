using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreTypes
{
    /**
     * Array of textures and colors that defines the appearance of a faction,
     * an army etc.
     * */
    public class SymbolSet
    {
        #region Static / Memory Management
        /// <summary>
        /// One flag per colour set, sized by numColorSets, so every colorIndex passed in must be
        /// within 0-127.
        /// </summary>
        private static bool[] indicesInUse = new bool[numColorSets];
        private static int numInUse = 0;
        /***
         * Clear the SymbolSet usage checks - ie we won't warn if two sets have the same Index
         */
        public static void ClearUsed()
        {
            Array.Clear(indicesInUse, 0, indicesInUse.Length);
            numInUse = 0;
        }
        #endregion

        #region Colors
        #region Constructors
        /**
         * Create a symbol set from a color set index and a banner symbol name.
         * */
        public SymbolSet(int colorIndex, string symbolName)
        {
            // A reused index only warns; the set is still created, and numInUse counts distinct
            // indices rather than instances.
            if (indicesInUse[colorIndex])
            {
                MyDebug.Warning("Symbol Index In Use " + colorIndex);
            }
            else
            {
                ++numInUse;
            }

            ColorSetIndex = colorIndex;
            SymbolName = symbolName;
            // LoadData must have run first, or the colour arrays are null and these calls throw.
            PrimaryColor = GetPrimaryColor(colorIndex);
            SecondaryColor = GetSecondaryColor(colorIndex);
            HelperColor = GetHelperColor(colorIndex);
            PrimaryColorUI = GetPrimaryColorUI(colorIndex);
            SecondaryColorUI = GetSecondaryColorUI(colorIndex);
            HelperColorUI = GetHelperColorUI(colorIndex);
           
            LoadTextures();
           
            // Marked after the textures load, so a failed load leaves the index free.
            indicesInUse[colorIndex] = true;
        }
        #endregion

        #region Members
        public readonly int ColorSetIndex;
        public readonly string SymbolName;
        public readonly Color PrimaryColor;
        public readonly Color HelperColor; 	
        public readonly Color SecondaryColor;
        public readonly Color PrimaryColorUI;
        public readonly Color HelperColorUI;
        public readonly Color SecondaryColorUI;
        #endregion
        #region Loading & Data

        /***
         * Load, if necessary, the colors for factions
         */
        public static void LoadData()
        {
            // Loads only once; later calls keep the cached pixel arrays.
            if (factionColors == null)
            {
                LoadColors();
            }
        }
        private static void LoadColors()
        {
            Texture2D t = Resources.Load("Misc/Faction Colors", typeof(Texture2D)) as Texture2D;
            if (t == null)
            {
                MyDebug.Error("Unable to load faction colors");
                throw new Exception("Unable to load faction colors");
            }
            // Each colour set takes four consecutive pixels, so the texture needs at least 4 * 128
            // = 512 pixels to cover every index.
            factionColors = t.GetPixels();

            t = Resources.Load("Misc/Faction Colors_UI", typeof(Texture2D)) as Texture2D;
            if (t == null)
            {
                MyDebug.Error("Unable to load UI faction colors");
                throw new Exception("Unable to load UI faction colors");
            }
            factionUIColors = t.GetPixels();
        }
        private static Color[] factionColors;
        private static Color[] factionUIColors;
        #endregion

        // The number of color sets that can be used by factions
        private const int numColorSets = 128; 
        /***
         * Get the predefined primary color for a given set index
         */
        public static Color GetPrimaryColor(int index)
        {
            // Pixel layout per set: +0 primary, +1 helper, +2 secondary; for example set 3 reads
            // pixels 12, 13 and 14.
            return factionColors[index * 4];
        }
        /***
         * Get the predefined secondary color for a given set index
         */
        public static Color GetSecondaryColor(int index)
        {
            return factionColors[index * 4 + 2];
        }
        /***
         * Get the predefined helper color for a given set index
         */
        public static Color GetHelperColor(int index)
        {
            return factionColors[index * 4 + 1];
        }
        // Get the primary UI color 
        public static Color GetPrimaryColorUI(int index)
        {
            return factionUIColors[index * 4];
        }
        // Get the secondary UI color 
        public static Color GetSecondaryColorUI(int index)
        {
            return factionUIColors[index * 4 + 2];
        }

        // Get the helper UI color 
        public static Color GetHelperColorUI(int index)
        {
            return factionUIColors[index * 4 + 1];
        }
        /***
         * The banner texture of this set.
         * */
        public Texture2D BannerSymbol { get { return _bannerSymbol; } set { _bannerSymbol = value; } }

        /***
         * Return a material matching the primary color of this set
         */
        internal Material GetPrimaryColorMat(Material mat)
        {
            Material retVal;
            // Cached per source material instance, so each source material gives one tinted copy
            // per symbol set.
            if (primaryColorMaterials.TryGetValue(mat.GetInstanceID(), out retVal))
            {
                return retVal;
            }
            retVal = new Material(mat);
            retVal.color = PrimaryColor;
            primaryColorMaterials.Add(mat.GetInstanceID(), retVal);
            return retVal;
        }

        /***
         * Return a material matching the secondary color of this set
         */
        internal Material GetSecondaryColorMat(Material mat)
        {
            Material retVal;
            if (secondaryColorMaterials.TryGetValue(mat.GetInstanceID(), out retVal))
            {
                return retVal;
            }
            retVal = new Material(mat);
            retVal.color = SecondaryColor;
            secondaryColorMaterials.Add(mat.GetInstanceID(), retVal);
            return retVal;
        }
        /***
         * Given an index to a color set, find one not in use that matches the color
         * (same index modulo 8), preferring the same half of the sets. Falls back to
         * the first free set.
         * */
        internal static int FindFreeSetWithSimilarColor(int originalIndex)
        {
            // Sets matching modulo 8 share a colour; for example index 75 has slot 3 and tries 67,
            // 75, 83 up to 123, then 3, 11 up to 59.
            int testModIndex = originalIndex % 8;

            // Indices below 64 are the first half and those from 64 up the second half; a
            // first-half index may still step into the second half.
            bool original = originalIndex < 64;

            int retVal = numColorSets;
            if (original)
            {
                retVal = testModIndex;
                while (retVal < numColorSets && indicesInUse[retVal])
                    retVal += 8;
            }
            else
            {
                retVal = testModIndex + 64;
                while (retVal < numColorSets && indicesInUse[retVal])
                    retVal += 8;

                if (retVal >= numColorSets)
                {
                    retVal = testModIndex;
                    while (retVal < 64 && indicesInUse[retVal])
                        retVal += 8;
                }
            }

            // Still no match: take the lowest free index. If all 128 are used this returns 128,
            // which is out of range for the colour lookups.
            if (retVal >= numColorSets)
            {
                retVal = 0;
                while (retVal < numColorSets && indicesInUse[retVal])
                    ++retVal;
            }

            return retVal;
        }

        internal static Texture2D GetBannerTexture(string bannerTexName)
        {
            Texture2D retVal;
            // Cached per name, including the placeholder, so a missing texture is searched for
            // only once.
            if (!bannerSymbols.TryGetValue(bannerTexName, out retVal))
            {
                retVal = Resources.Load(bannerTexName, typeof(Texture2D)) as Texture2D;
                // Fall back to the faction symbols directory
                if (retVal == null)
                {
                    String tryAgain = "UI/Textures/Faction_Symbols/" + bannerTexName;
                    retVal = Resources.Load(tryAgain, typeof(Texture2D)) as Texture2D;
                }

                MyDebug.Assert(retVal != null, "Unable to load faction symbol "+bannerTexName);
                if (retVal == null)
                {
                    // A blank 2x2 texture stands in so callers never get null.
                    retVal = new Texture2D(2, 2);
                }
                bannerSymbols.Add(bannerTexName, retVal);
            }
            return retVal;
        }

        private Dictionary<int, Material> primaryColorMaterials = new Dictionary<int, Material>();
        private Dictionary<int, Material> secondaryColorMaterials = new Dictionary<int, Material>();
        private static Dictionary<string, Texture2D> bannerSymbols = new Dictionary<string, Texture2D>();

        #endregion

        // The banner symbol, loaded from the symbol name
        [NonSerialized]
        private Texture2D _bannerSymbol;
        /***
         * Load the banner texture from the resources.
         */
        private void LoadTextures()
        {
            Texture2D symbol = GetBannerTexture(SymbolName);            
            BannerSymbol = symbol;
        }

        
        private SymbolSet() { }
    }
}
