/*
 * Wraps the global string database. It first loads localized text assets from Resources into
 * StringDB, then looks up text by key. Lookups come in several forms: one marks missing keys with
 * a placeholder, one returns null, some format one or two values, and one picks a random numbered
 * variant. English ordinal suffixes are also built here. LoadAllText must run before any lookup,
 * and DataHelper calls it first.
 */
using System;
using Neutronium;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Random = UnityEngine.Random;

namespace Irrelevant.Assets.Scripts.Data_Management
{
    class TextManager
    {
        #region --- Variables ---

        /// <summary>
        /// Appended to every text asset name; when empty, the base assets are loaded, and nothing
        /// in this class changes it.
        /// </summary>
        static string langExt = String.Empty;        
        /// <summary>
        /// The fixed seed repeats the same sequence of variant picks on each run, as long as the
        /// calls come in the same order.
        /// </summary>
        static FastRandom random = new FastRandom(999);

        #endregion
        #region --- Methods ---
        
        
        public static string Translate(string s)
        {            
            string translation = StringDB.GetGlobal(s);
            if (translation == null)
            {
                MyDebug.Error("Text", "Unable to translate string " + s);
                // Returns a visible placeholder instead of null, so missing text shows on screen
                // and the error is logged.
                translation = "### Missing Translations " + s;
            }
            
            return translation;
        }
        
                
        public static string TranslateNoError(string s)
        {            
            // Returns null for a missing key and logs nothing; callers must check.
            string translation = StringDB.GetGlobal(s);
            return translation;
        }
        
        
        public static string TranslateFormatted(string s, int value)
        {
            // For a missing key, the placeholder has no format items and passes through unchanged;
            // a format item with a higher index than the arguments given, such as {1} here, makes
            // String.Format throw.
            string translation = Translate(s);
            return String.Format(translation, value);
        }

        public static string TranslateFormatted(string s, float value)
        {
            string translation = Translate(s);
            return String.Format(translation, value);
        }
        public static string TranslateFormatted(string s, int value1, int value2)
        {
            string translation = Translate(s);
            return String.Format(translation, value1, value2);
        }

        public static string TranslateFormatted(string s, float value1, float value2)
        {
            string translation = Translate(s);
            return String.Format(translation, value1, value2);
        }

        public static string TranslateFormatted(string s, string param)
        {
            string translation = Translate(s);
            return String.Format(translation, param);
        }

        public static string TranslateFormatted(string s, string param1, int param2)
        {
            string translation = Translate(s);
            return String.Format(translation, param1, param2);
        }

        public static string GetRandomTranslated(string s)
        {
            // Counting exactly how many messages need to be looked 
            // up in the global stringdb instead of assuming they amount
            // to some maximum number.
            // Messages must be numbered from 01 to the last one in sequence
            // with no "missing numbers"
            int numVars = 0;

            // Probes s01, s02, and so on, stopping at the first missing key; if Greet01 and
            // Greet02 exist but Greet03 does not, numVars is 2. A gap ends the count early, so
            // variants after the gap are never picked.
            while (true)
            {
                string fullString = s + (numVars + 1).ToString("D2");
                if (StringDB.GlobalContains(fullString))
                {
                    numVars++;
                }
                else
                {
                    break;
                }
            }

            // No variants gives a marker string and logs no error.
            if (numVars == 0)
                return "### No items " + s + " ###";

            if (numVars == 1)
                return Translate(s + "01");

            // The one is added because numbering starts at 01.
            int rand = 1 + random.Range(numVars);
            string sNum = s + rand.ToString("D2");
            return Translate(sNum);
        }

        public static string GetOrdinalNumber(int n)
        {
            // The suffix is chosen from the last digits: 11, 12 and 13 end in "th", so 111 gives
            // "111th", while 21 gives "21st" and 102 gives "102nd".
            string s = n.ToString();

            if (s.EndsWith("11") || s.EndsWith("12") || s.EndsWith("13"))
            {
                s += "th";
            }
            else if (s.EndsWith("1"))
            {
                s += "st";
            }
            else if (s.EndsWith("2"))
            {
                s += "nd";
            }
            else if (s.EndsWith("3"))
            {
                s += "rd";
            }
            else
            {
                s += "th";
            }

            return s;
        }

        //called from DataHelper
        public static void LoadAllText()
        {
            // MiscText is read with ReadLOC, and the other assets with ReadGlobalBinaryFile, so
            // the two use different formats; a missing asset throws and stops loading the files
            // after it.
            string misc = "Text/MiscText" + langExt;
            TextAsset asset = Resources.Load(misc) as TextAsset;
            if (asset == null)
            {
                throw new Exception("Unable to load text " + misc);
            }
            byte[] miscBytes = asset.bytes;
            System.IO.MemoryStream stream = new System.IO.MemoryStream(miscBytes);
            StringDB.ReadLOC(stream, misc);
            stream.Close();
            LoadTaggedText("Text/ProductionText" + langExt);
            LoadTaggedText("Text/TechnologyText" + langExt);
            LoadTaggedText("Text/AdviceText" + langExt);
            LoadTaggedText("Text/FactionText" + langExt);
        }

        /// <summary>
        /// Loads one Resources text asset into the global StringDB and throws if the asset is
        /// missing.
        /// </summary>
        static void LoadTaggedText(string assetName)
        {
            TextAsset asset = Resources.Load(assetName) as TextAsset;
            if (asset == null)
            {
                throw new Exception("Unable to load text " + assetName);
            }
            byte[] bytes = asset.bytes;
            System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes);
            StringDB.ReadGlobalBinaryFile(stream, assetName);
            stream.Close();
        }

        #endregion
    }
}
