/*
 * Loads portrait textures from the streaming assets folder on demand and keeps up to NumToCache of
 * them in a small least-recently-used cache. Init must run first: it allocates three parallel
 * cache arrays and counts the portrait files so indices can be split between faction-leader and
 * normal portraits. GetPortrait turns an index and age into a file name, returns the cached
 * texture on a hit, and otherwise loads the file synchronously into a free or evicted slot. Slots
 * are matched by file name, and a slot with a null name counts as empty.
 */
using System;
using System.Threading;
using System.IO;
using UnityEngine;

using static Irrelevant.Assets.Scripts.CoreGame.Leader;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;


namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    static class PortraitCache
    {
        /// <summary>
        /// Leader portraits take the first file numbers, and normal portraits follow them from
        /// normalPortraitOffset.
        /// </summary>
        public static int NumFactionLeaderPortraits { get; private set; }
        public static int NumNormalPortraits { get; private set; }
        public static int NumPortraits { get { return NumFactionLeaderPortraits + NumNormalPortraits; } }

        /// <summary>
        /// InitCache must come before any GetPortrait call, because until then the cache arrays are
        /// null and the name lookup fails.
        /// </summary>
        public static void Init()
        {
            InitCache();
            CataloguePortraits();
        }

        /// <returns>possibly null, user responsible for deleting</returns>
        public static Texture2D GetPortrait(int index, Age age, bool leaderPortrait)
        {
            // An out-of-range index is logged and wrapped with a modulus. For example, normal
            // index 7 with 6 normal portraits becomes 1. Normal indices are then shifted past the
            // leader portraits so both kinds share one numbering. The returned texture stays owned
            // by its cache slot and is destroyed when that slot is evicted or reused.
            if (!leaderPortrait)
            {
                if (index >= NumNormalPortraits)
                {
                    MyDebug.Warning("Resources", "Request for out of range normal portrait index " + index);
                    index = index % NumNormalPortraits;
                }
                index += normalPortraitOffset;
            }
            else
            {
                if (index >= NumFactionLeaderPortraits)
                {
                    MyDebug.Warning("Resources", "Request for out of range leader portrait index " + index);
                    index = index % NumFactionLeaderPortraits;
                }
            }

            string filename = GetFileNameForPortrait(index, age, leaderPortrait);

            // A hit refreshes the slot's timestamp, so the slot becomes the most recently used and
            // is evicted last.
            int cacheIndex = Array.IndexOf(cachedPortraitNames, filename);
            if (cacheIndex != -1)
            {
                cacheTimeStamps[cacheIndex] = Time.realtimeSinceStartup;
                return cachedTextures[cacheIndex];
            }

            //  portrait not cached

            int slot = GetOrCreateFreeCacheEntry();
            Texture2D texture = LoadPortrait(filename);

            // A texture the chosen slot still holds is destroyed here, so it is not leaked when
            // the reference is replaced.
            if (cachedTextures[slot] != null)
            {
                //  the cache had this slot occupied so cached texture needs to be released
                UnityEngine.Object.Destroy(cachedTextures[slot]);
            }

            cachedTextures[slot] = texture;
            cachedPortraitNames[slot] = filename;
            cacheTimeStamps[slot] = Time.realtimeSinceStartup;

            return texture;
        }


        private static void CataloguePortraits()
        {
            SetFolderPath();

            // A path with a URL scheme cannot be listed with Directory, so fixed counts are used
            // instead.
            if (folderPath.Contains("://"))
            {
                //  We're on the web build apparently we can't easily inspect the folder contents
                NumFactionLeaderPortraits = 2;
                normalPortraitOffset = 2;
                NumNormalPortraits = 3;
                MyDebug.Info("Progress", "Unable to determine number of portraits. Assuming " + NumFactionLeaderPortraits + " and " + NumNormalPortraits);
            }
            else
            {
                string[] files = Directory.GetFiles(folderPath, "*.png");
                // Each portrait exists as three files, one per age, so the file count divided by
                // three gives the number of portraits, and two fifths of them, rounded down, are
                // leaders. For example, 30 files give 10 portraits: 4 leader and 6 normal, with
                // normal portraits starting at offset 4.
                int portraitsForEachType = files.Length / 3;
                NumFactionLeaderPortraits = (portraitsForEachType * 2) / 5;
                normalPortraitOffset = NumFactionLeaderPortraits;
                NumNormalPortraits = portraitsForEachType - NumFactionLeaderPortraits;
                MyDebug.Info("Progress", "Found Portraits: Leader " + NumFactionLeaderPortraits + " Normal " + NumNormalPortraits);
            }
        }


        /// <summary>
        /// The resolution subfolder follows the quality setting at the moment of the call, and it
        /// is re-chosen only when CataloguePortraits runs.
        /// </summary>
        private static void SetFolderPath()
        {
            string folder = Path.Combine(PathConfigManager.StreamingAssetsFolder, "Leader_Portraits");
            if (QualityManager.Use_HD_UI)
            {
                folder = Path.Combine(folder, "High_Resolution");
            }
            else
            {
                folder = Path.Combine(folder, "Low_Resolution");
            }
            folderPath = folder;
        }


        /// <returns>possibly null, user responsible for deleting</returns>
        private static Texture2D LoadPortrait(string fileName)
        {
            string path = Path.Combine(folderPath + "/", fileName);
            if (!path.Contains("://"))
            {
                path = "file://" + path;
            }

            MyDebug.Info("Resources", "Loading Portrait " + path);

            WWW www = new WWW(path);
            //  force wait
            MyDebug.Assert(www != null, "Resources", "Portrait Cache. Unable to open " + path);
            while (!www.isDone)
            {
                Thread.Sleep(1);
            }

            //  Texture must be set to readable in Unity editor for this to work on the web
            Texture2D portrait = www.textureNonReadable;
            www.Dispose();

            return portrait;
        }


        private static string GetFileNameForPortrait(int index, Age age, bool leaderPortrait)
        {
            // File numbers are one-based. Leader index 0 at Young age gives Leader01_Young.png,
            // while index 99 becomes 100 and uses the unpadded format, giving Leader100_Young.png.
            index++;
            string format = index < 100
                            ? "Leader{0:D2}"      //  older leader portraits had two digits
                            : "Leader{0:D}";      //  new leader portraits have three digits
            switch (age)
            {
                case Age.Young:
                    return string.Format(format + "_Young.png", index);
                case Age.Mid:
                    return string.Format(format + "_Mid.png", index);
                case Age.Old:
                    return string.Format(format + "_Old.png", index);
            }

            return string.Empty;
        }

        //  Cacheing
        //

        static int NumToCache = 20;


        /// <summary>
        /// Returns the first slot with no name; otherwise it evicts the slot with the smallest
        /// timestamp and destroys its texture. For example, if all slots are full and the first
        /// three hold 5.0, 2.5 and 9.1 while the rest are higher, slot 1 is evicted. NumToCache
        /// sizes the arrays in InitCache, so it must not change after Init.
        /// </summary>
        private static int GetOrCreateFreeCacheEntry()
        {
            for (int i = 0; i < NumToCache; i++)
            {
                if (cachedPortraitNames[i] == null)
                {
                    return i;
                }
            }

            //  All cache slots are full find the least recently used one
            //
            int lruIndex = -1;
            float lruTimestamp = float.MaxValue;

            for (int i = 0; i < NumToCache; i++)
            {
                if (cacheTimeStamps[i] < lruTimestamp)
                {
                    lruIndex = i;
                    lruTimestamp = cacheTimeStamps[i];
                }
            }

            MyDebug.Info("Resources", "Unloading portrait " + cachedPortraitNames[lruIndex]);

            UnityEngine.Object.Destroy(cachedTextures[lruIndex]);
            cachedTextures[lruIndex] = null;
            cachedPortraitNames[lruIndex] = null;

            return lruIndex;
        }

        private static void InitCache()
        {
            cachedPortraitNames = new string[NumToCache];
            cachedTextures = new Texture2D[NumToCache];
            // leave them all null
            cacheTimeStamps = new float[NumToCache];
        }

        /// <summary>
        /// Destroys every cached texture and marks each slot empty. Timestamps are left alone,
        /// which does not matter because free slots are found by name before any timestamp is
        /// compared.
        /// </summary>
        private static void ClearCache()
        {
            for (int i = 0; i < NumToCache; i++)
            {
                if (cachedPortraitNames[i] != null)
                {
                    UnityEngine.Object.Destroy(cachedTextures[i]);
                    cachedTextures[i] = null;
                    cachedPortraitNames[i] = null;
                }
            }
        }

        private static string folderPath;
        private static int normalPortraitOffset;

        #region Cache
        /// <summary>
        /// These are three parallel arrays indexed by slot: the file name (null when empty), the
        /// texture, and the last access time in seconds from Time.realtimeSinceStartup.
        /// </summary>
        private static string[] cachedPortraitNames;
        private static Texture2D[] cachedTextures;
        public static float[] cacheTimeStamps;
        #endregion
    }
}
