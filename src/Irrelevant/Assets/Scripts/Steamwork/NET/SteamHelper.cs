/*
 * Wraps Steam user stats and achievements behind static methods that share a few flags. Initialize
 * caches this app's game ID and registers three Steam callbacks. Update, called repeatedly, keeps
 * requesting the current stats until Steam accepts the request. Once OnUserStatsReceived marks the
 * stats valid, Update pushes any pending changes with StoreStats. The setter methods and console
 * commands do nothing until stats are valid. After that they change values through SteamUserStats
 * and raise the store flag so the next Update persists them. The callbacks ignore events for other
 * game IDs and copy achievement state and progress into the local Achievement objects.
 */
using UnityEngine;
using Steamworks;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;

namespace Irrelevant.Assets.Scripts.Steamwork.NET
{
    public static class SteamHelper
    {
        /// <summary>
        /// Compared against m_nGameID in every callback so events for other games are skipped.
        /// </summary>
        private static CGameID m_GameID;
        /// <summary>
        /// Becomes true once RequestCurrentStats returns true, after which Update stops requesting.
        /// </summary>
        private static bool m_bRequestedStats;
        /// <summary>
        /// Set only by OnUserStatsReceived on an OK result; it gates every setter, command and
        /// store.
        /// </summary>
        private static bool m_bStatsValid;
        /// <summary>
        /// Raised by every setter and cleared by Update only when StoreStats returns true, so a
        /// failed store is retried on the next Update.
        /// </summary>
        private static bool m_bStoreStats;

        /// <summary>
        /// Held in static fields so the callback registrations stay referenced for the life of the
        /// program.
        /// </summary>
        private static Callback<UserStatsReceived_t> m_UserStatsReceived;
        private static Callback<UserStatsStored_t> m_UserStatsStored;
        private static Callback<UserAchievementStored_t> m_UserAchievementStored;
        /// <summary>
        /// Must run after SteamManager has initialized; otherwise it returns before registering
        /// callbacks, and stats will never become valid.
        /// </summary>
        public static void Initialize()
        {
            if (!SteamManager.Initialized)
            {
                return;
            }

            // Cache the GameID for use in the Callbacks
            m_GameID = new CGameID(SteamUtils.GetAppID());

            m_UserStatsReceived = Callback<UserStatsReceived_t>.Create(OnUserStatsReceived);
            m_UserStatsStored = Callback<UserStatsStored_t>.Create(OnUserStatsStored);
            m_UserAchievementStored = Callback<UserAchievementStored_t>.Create(OnAchievementStored);

            m_bRequestedStats = false;
            m_bStatsValid = false;
        }

        /// <summary>
        /// Meant to be called every frame; it is a no-op while Steam is not initialized.
        /// </summary>
        public static void Update()
        {
            if (!SteamManager.Initialized)
            {
                return;
            }

            if (!m_bRequestedStats)
            {
                // Is Steam Loaded? if no, can't get stats, done
                if (!SteamManager.Initialized)
                {
                    m_bRequestedStats = true;
                    return;
                }
                // If yes, request our user's stats
                bool bSuccess = SteamUserStats.RequestCurrentStats();
                // If the request is refused the flag stays false, so the request is issued again
                // on the next call.
                m_bRequestedStats = bSuccess;
            }

            // Nothing is stored until OnUserStatsReceived has delivered a valid snapshot.
            if (!m_bStatsValid)
            {
                return;
            }

            // Store stats in the Steam database if necessary
            if (m_bStoreStats)
            {
                // already set any achievements in UnlockAchievement

                bool store = SteamUserStats.StoreStats();
                // Example: StoreStats returns false, m_bStoreStats stays true, and the store is
                // attempted again next Update.
                m_bStoreStats = !store;
            }
        }

        /// <summary>
        /// Calls made before stats arrive are dropped silently; the change reaches Steam's servers
        /// only when Update next calls StoreStats.
        /// </summary>
        public static void UnlockAchievement(string achievementID)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
                return;

            SteamUserStats.SetAchievement(achievementID);
            m_bStoreStats = true;
        }

        public static void ResetAchievement(string achievementID)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
                return;

            SteamUserStats.ClearAchievement(achievementID);
            m_bStoreStats = true;
        }

        /// <summary>
        /// Passing true clears achievements as well as stats.
        /// </summary>
        public static void ResetStatsAndAchievements(bool includeAchievements)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
                return;

            SteamUserStats.ResetAllStats(includeAchievements);
            m_bStoreStats = true;
        }

        /// <summary>
        /// Sets an integer stat and marks it for storing on the next Update.
        /// </summary>
        public static void UpdateStat(string statName,int newValue)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                return;
            }

            SteamUserStats.SetStat(statName, newValue);
            m_bStoreStats = true;
        }

        /// <summary>
        /// Each handler receives the text after the command name and returns success together with
        /// a message through msg.
        /// </summary>
        public static void RegisterCommands()
        {
            CommandManager.AddCommand("UnlockAchievement", "Unlock the give steam achievement\nUsage UnlockAchievement ACHIEVEMENT_ID", CmdUnlockAchievement);
            CommandManager.AddCommand("CancelAchievement", "Cancels the give steam achievement\nUsage CancelAchievement ACHIEVEMENT_ID", CmdClearAchievement);
            CommandManager.AddCommand("ResetStatsAndAchievements", "Resets all steam achievements and stats\nUsage ResetStatsAndAchievements", CmdResetStatsAndAchievements);
            CommandManager.AddCommand("SetSteamStat", "Set int stat to the given value\nUsage SetSteamStat statname newValue", CmdSetStat);
        }

        /// <summary>
        /// On an OK result it marks stats valid and refreshes Achieved, and Progress where a stat
        /// name exists, for every Achievement. A failed GetAchievement is logged and the loop goes
        /// on to the next achievement.
        /// </summary>
        private static void OnUserStatsReceived(UserStatsReceived_t pCallback)
        {
            if (!SteamManager.Initialized)
            {
                return;
            }

            // we may get callbacks for other games' stats arriving, ignore them
            if ((ulong)m_GameID == pCallback.m_nGameID)
            {
                if (EResult.k_EResultOK == pCallback.m_eResult)
                {
                    MyDebug.Info("Steam", "Received stats and achievements from Steam");

                    m_bStatsValid = true;

                    // load achievements
                    foreach (Achievement ach in Achievement.Achievements)
                    {
                        bool ret = SteamUserStats.GetAchievement(ach.ID, out ach.Achieved);

                        if (!ret)
                        {
                            MyDebug.Warning("Steam", "SteamUserStats.GetAchievement failed for Achievement " +
                                ach.ID + "\nIs it registered in the Steam Partner site?");
                        }

                        // Progress is read only for achievements that are tied to a stat.
                        if (ach.ProgressStatName != null)
                        {
                            SteamUserStats.GetStat(ach.ProgressStatName, out ach.Progress);
                        }
                    }
                }
                else
                {
                    MyDebug.Warning("Steam", "RequestStats - failed, " + pCallback.m_eResult);
                }
            }
        }

        /// <summary>
        /// On InvalidParam, Steam has reverted some values, so the method builds an OK
        /// received-callback for this game ID and passes it to OnUserStatsReceived to reload
        /// everything.
        /// </summary>
        private static void OnUserStatsStored(UserStatsStored_t pCallback)
        {
            // we may get callbacks for other games' stats arriving, ignore them
            if ((ulong)m_GameID == pCallback.m_nGameID)
            {
                if (EResult.k_EResultOK == pCallback.m_eResult)
                {
                    MyDebug.Info("Steam", "StoreStats - success");
                }
                else if (EResult.k_EResultInvalidParam == pCallback.m_eResult)
                {
                    // One or more stats we set broke a constraint. They've been reverted,
                    // and we should re-iterate the values now to keep in sync.
                    MyDebug.Warning("Steam", "StoreStats - some failed to validate");
                    // Fake up a callback here so that we re-load the values.
                    UserStatsReceived_t pack = new UserStatsReceived_t();
                    pack.m_eResult = EResult.k_EResultOK;
                    pack.m_nGameID = (ulong)m_GameID;
                    OnUserStatsReceived(pack);
                }
                else
                {
                    MyDebug.Warning("Steam", "StoreStats - failed, " + pCallback.m_eResult);
                }
            }
        }

        /// <summary>
        /// A zero m_nMaxProgress is handled as an unlock or clear. The achieved flag is re-read
        /// from Steam and copied into the matching Achievement. Any other value only logs the
        /// progress pair.
        /// </summary>
        private static void OnAchievementStored(UserAchievementStored_t pCallback)
        {
            // we may get callbacks for other games' stats arriving, ignore them
            if ((ulong)m_GameID == pCallback.m_nGameID)
            {
                if (0 == pCallback.m_nMaxProgress)
                {
                    uint unlockTime;
                    bool achieved;
                    SteamUserStats.GetAchievementAndUnlockTime(pCallback.m_rgchAchievementName,
                        out achieved, out unlockTime);

                    if (achieved)
                    {
                        MyDebug.Info("Steam", "Achievement '" +pCallback.m_rgchAchievementName + "' unlocked!");
                    }
                    else
                    {
                        MyDebug.Info("Steam", "Achievement '" + pCallback.m_rgchAchievementName + "' cleared!");
                    }

                    Achievement ach = Achievement.GetFromID(pCallback.m_rgchAchievementName);
                    if (ach != null)
                    {
                        ach.Achieved = achieved;
                    }
                    else
                    {
                        MyDebug.Warning("Steam", "Received achievement stored message for unknown achievement");
                    }
                }
                else
                {
                    MyDebug.Info("Steam","Achievement '" + pCallback.m_rgchAchievementName + "' progress callback, ("
                        + pCallback.m_nCurProgress + "," + pCallback.m_nMaxProgress + ")");
                }
            }
        }

        /// <summary>
        /// Trims the argument and looks up the achievement. It sets Achieved locally at once
        /// instead of waiting for OnAchievementStored.
        /// </summary>
        private static bool CmdUnlockAchievement(string args, out string msg)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                msg = "Steam not initialized";
                return false;
            }

            args = args.Trim();
            Achievement ach = Achievement.GetFromID(args);
            if (ach == null)
            {
                msg = "Unknown achievement";
                return false;
            }

            UnlockAchievement(ach.ID);
            ach.Achieved = true;

            msg = "Achievement unlocked";
            return true;
        }

        /// <summary>
        /// Besides clearing the achievement in Steam, this resets the local Achieved flag and
        /// Progress to zero.
        /// </summary>
        private static bool CmdClearAchievement(string args, out string msg)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                msg = "Steam not initialized";
                return false;
            }

            args = args.Trim();
            Achievement ach = Achievement.GetFromID(args);
            if (ach == null)
            {
                msg = "Unknown achievement";
                return false;
            }

            ResetAchievement(ach.ID);
            ach.Achieved = false;
            ach.Progress = 0;

            msg = "Achievement cleared";
            return true;
        }

        /// <summary>
        /// Resets stats and achievements in Steam and clears the local Achieved flag on every
        /// achievement.
        /// </summary>
        private static bool CmdResetStatsAndAchievements(string args, out string msg)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                msg = "Steam not initialized";
                return false;
            }

            ResetStatsAndAchievements(true);

            foreach (Achievement ach in Achievement.Achievements)
            {
                ach.Achieved = false;
            }

            msg = "Achievements and stats reset";
            return true;
        }

        /// <summary>
        /// Splits on single spaces and needs exactly two tokens. For example, "Kills 5" gives name
        /// Kills and value 5, while "Kills  5" with two spaces yields three tokens and is rejected.
        /// </summary>
        private static bool CmdSetStat(string args, out string msg)
        {
            if (!SteamManager.Initialized || !m_bStatsValid)
            {
                msg = "Steam not initialized";
                return false;
            }

            args = args.Trim();
            string[] split = args.Split(' ');
            if(split.Length != 2)
            {
                msg = "Needs stat name and argument";
                return false;
            }

            string name = split[0];
            int val;
            if(!int.TryParse(split[1], out val))
            {
                msg = "Invalid value";
                return false;
            }

            // SetStat is called directly, so an unknown stat name is reported back to the console.
            if(!SteamUserStats.SetStat(name, val))
            {
                msg = "Failed to set stat. Is name valid?";
                return false;
            }

            m_bStoreStats = true;

            // Keeps local Progress in step for every achievement tracking this stat.
            foreach (Achievement ach in Achievement.Achievements)
            {
                if (ach.ProgressStatName == name)
                    ach.Progress = val;
            }

            msg = "Stat " + name + " set to " + val;
            return true;
        }
    }
}
