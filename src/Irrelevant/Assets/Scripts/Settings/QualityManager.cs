/*
 * Reads Unity's active quality level at startup, turns its name into the QualityLevel enum, and
 * caches the shadow distance and the choice of UI resolution in static members for the rest of the
 * game. InitGame must run before SetNewQuality, because it creates the per-level shadowDistances
 * array that SetNewQuality indexes. Each level's shadow distance is read lazily: -1 marks a level
 * not yet read, and the value is read just after Unity has switched to that level. After a switch,
 * SoldierModel and UnitType are told that the level changed.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Models;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Settings
{
    internal static class QualityManager
    {
        public static float MaxShadowDistance;
        private static float[] shadowDistances;

        public static QualityLevel CurrentLevel { get; private set; }

        /// <summary>
        /// Uses the raw pixel height, not scaled by PixelScale.
        /// </summary>
        public static bool TallScreen
        {
            get { return Screen.height >= 900; }
        }

        public static bool Use_HD_UI { get; private set; }
        public static float PixelScale { get; private set; }

        #region Init //=================================================================

        public static void InitGame()
        {
            // Get index
            int i = UnityEngine.QualitySettings.GetQualityLevel();

            // Get name
            string s = UnityEngine.QualitySettings.names[i];

            // use name to get our enum
            CurrentLevel = (QualityLevel)Enum.Parse(typeof(QualityLevel), s);
            
            MyDebug.Info("Progress", "Quality Level " + i + " " + CurrentLevel);

            // Check shadow rendering distance for this quality level
            GetShadowDistances();
            // Indexing by (int)CurrentLevel works only if each enum value equals that level's
            // position in Unity's quality list.
            MaxShadowDistance = shadowDistances[(int) CurrentLevel];
            
            // check if UI resource to use
            CheckUIRes();
        }

        /// <summary>
        /// The bool goes straight to Unity's SetQualityLevel, which decides whether expensive
        /// changes such as anti-aliasing are applied now.
        /// </summary>
        public static void SetNewQuality(QualityLevel newLevel, bool applyExpensieveChanges)
        {
            UnityEngine.QualitySettings.SetQualityLevel((int)newLevel, applyExpensieveChanges);
            
            CurrentLevel = newLevel;

            // The distance must be read after SetQualityLevel so it belongs to the new level; once
            // cached, a later switch back reuses it.
            if (shadowDistances[(int)CurrentLevel] == -1)
            {
                // copy the shadow distance out of the quality setting, after it has been changed
                shadowDistances[(int)CurrentLevel] = UnityEngine.QualitySettings.shadowDistance;
            }
            
            MyDebug.Info("Progress", "Quality Level " + (int)newLevel + " " + CurrentLevel + " Shadow Dist " 
                + shadowDistances[(int)CurrentLevel]);

            MaxShadowDistance = shadowDistances[(int)CurrentLevel];
            
            SoldierModel.OnQualityLevelChanged();
            UnitType.OnQualityLevelChanged();
            
        }

        #endregion //================================================================




        #region Misc                       //=================================

        /// <summary>
        /// Returns the index of the highest level not above CurrentLevel, or else of the lowest
        /// level in the list; ties go to the later entry. For example, with [Fast, Good, Fantastic]
        /// and current Beautiful it returns 1 (Good), and with [Good, Fantastic] and current
        /// Fastest it returns 0. An empty list returns -1.
        /// </summary>
        internal static int GetQualityIndexToUse(List<QualityLevel> qList)
        {
            // A single entry is used whatever its level.
            if (qList.Count == 1)
                return 0;

            // if current quality is included in list, use that
            int index = -1;
            QualityLevel q = QualityLevel.Fastest;
            for (int i = 0; i < qList.Count; i++)
            {
                QualityLevel testQ = qList[i];
                if (testQ > CurrentLevel)
                    continue;

                if (testQ >= q)
                {
                    q = testQ;
                    index = i;
                }                    
            }

            if (index != -1)
                return index;


            // else use the lowest quality in the list
            index = -1;
            q = QualityLevel.Fantastic;
            for (int i = 0; i < qList.Count; i++)
            {
                QualityLevel testQ = qList[i];
                if (testQ <= q)
                {
                    q = testQ;
                    index = i;
                }
            }

            return index;
        }

        // Thread UI_RES 82434278
        private static void CheckUIRes()
        {
            PixelScale = 1f;
            Use_HD_UI = false;

            // HD needs at least 2048x1536 and more than 132 dpi; PixelScale 0.5 then halves sizes
            // measured in pixels.
            if (Screen.height >= 1536 && Screen.width >= 2048 && Screen.dpi > 132f)
            {
                Use_HD_UI = true;
                PixelScale = 0.5f;
            }

            MyDebug.Info("Progress", "Display " + Screen.width + " x " + Screen.height + " " + Screen.dpi + " dpi = "
                + (Use_HD_UI ? "HD" : "SD"));
        }


        /// <summary>
        /// In HD the screen is halved before the test, so 2560x1600 becomes 1280x800 and gives
        /// false, while a 1920x1080 SD screen gives true.
        /// </summary>
        public static bool UseWideLayout()
        {
            int width = Screen.width;
            int height = Screen.height;

            if (Use_HD_UI)
            {
                height = (int)(height * PixelScale);
                width = (int)(width * PixelScale);
            }

            // Thread GUI_POS_768_1600 95473952
            if (height >= 768 && width >= 1600)
                return true;

            return false;
        }

        #endregion



        #region ShadowDistances

        private static void GetShadowDistances()
        {
            // Sized to Unity's quality list, not to the enum.
            shadowDistances = new float[UnityEngine.QualitySettings.names.Length];

            for (int i = 0; i < shadowDistances.Length; i++)
                shadowDistances[i] = -1f;

            shadowDistances[(int)CurrentLevel] = UnityEngine.QualitySettings.shadowDistance;
        }

        #endregion

        // Thread ADD_QUALITY_SETTING_HERE
        // Also add in the Quality Settings
        // Edit > Project Settings > Quality
        public enum QualityLevel
        {
            Fastest = 0,
            Fast = 1,
            Simple = 2,
            Good = 3,
            Beautiful = 4,
            Fantastic = 5,
            /// <summary>
            /// Num takes the value 6, the count of the levels above it.
            /// </summary>
            Num,
        };
    }
}
