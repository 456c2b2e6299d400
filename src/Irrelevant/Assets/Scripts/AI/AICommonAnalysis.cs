/*
 * Builds a fresh analysis at the start of each turn. Each player's military strength is the summed
 * combat value of its non-empty stacks, and its economic strength is expected income plus a tenth
 * of any positive money. Every settlement gets lists of friendly and hostile stacks in two
 * distance bands. GatherStatsForTurn must run before any threat lookup, because PerPlayerData is
 * only allocated there and EndTurn sets it back to null. Only the two strength arrays survive
 * EndTurn and go into saved games; the threat lists are rebuilt every turn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;

namespace Irrelevant.Assets.Scripts.AI
{
    public static class AICommonAnalysis
    {
        public class PlayerData
        {
            public List<ThreatData> ThreatData = new List<ThreatData>();
        }

        public class ThreatData
        {
            public Settlement Settlement;
            public List<UnitStack> CloseThreats = new List<UnitStack>();
            public List<UnitStack> DistantThreats = new List<UnitStack>();

            public List<UnitStack> CloseSupport = new List<UnitStack>();
            public List<UnitStack> DistantSupport = new List<UnitStack>();

            public ThreatData(Settlement set)
            {
                Settlement = set;
            }
        }

        /// <summary>
        /// A distance up to and including 8 counts as close. A distance from 9 to 19 counts as
        /// distant. A distance of 20 or more is ignored, because the distant test uses a strict
        /// less-than.
        /// </summary>
        private const int CLOSE_THREAT_RANGE = 8;
        private const int DISTANT_THREAT_RANGE = 20;

        /// <summary>
        /// Indexed by Player.Index, and null between EndTurn and the next GatherStatsForTurn.
        /// </summary>
        public static PlayerData[] PerPlayerData;

        private static int[] militaryStrengths;
        private static int[] economicStrengths;

        public static void GatherStatsForTurn()
        {
            // All three arrays are sized from Player.Players.Count, so every Player.Index used to
            // read them must be below that count.
            PerPlayerData = new PlayerData[Player.Players.Count];
            for (int index = 0; index < PerPlayerData.Length; ++index)
            {
                PerPlayerData[index] = new PlayerData();
            }

            militaryStrengths = new int[Player.Players.Count];
            economicStrengths = new int[Player.Players.Count];

            foreach (UnitStack stack in UnitStack.Stacks)
            {
                // Empty stacks are skipped here and in the threat scan, so they add no strength
                // and appear in no list.
                if (stack.NumUnits == 0)
                    continue;

                militaryStrengths[stack.Player.Index] += AIValuer.GetCombatValue(stack);
            }

            foreach (Settlement set in Settlement.Settlements)
            {
                PlayerData playerData = PerPlayerData[set.Owner.Index];
                // If a settlement comes up twice in the enumeration, its existing entry is reused
                // rather than duplicated.
                ThreatData threatData = playerData.ThreatData.Find(x => x.Settlement == set);
                if (threatData == null)
                {
                    threatData = new ThreatData(set);
                    playerData.ThreatData.Add(threatData);
                }

                // Every settlement scans every stack, so the cost grows with settlements times
                // stacks.
                foreach (UnitStack stack in UnitStack.Stacks)
                {
                    if (stack.NumUnits == 0)
                        continue;

                    int dist = set.Square.Distance(stack.LastMapPos);
                    // Stacks of the owner or of players who can fight alongside it count as
                    // support; all other stacks count as threats.
                    if (set.Owner == stack.Player || DipHelper.CanFightTogether(set.Owner, stack.Player))
                    {
                        if (dist <= CLOSE_THREAT_RANGE)
                        {
                            threatData.CloseSupport.Add(stack);
                        }
                        else if (dist < DISTANT_THREAT_RANGE)
                        {
                            threatData.DistantSupport.Add(stack);
                        }
                    }
                    else
                    {
                        if (dist <= CLOSE_THREAT_RANGE)
                        {
                            threatData.CloseThreats.Add(stack);
                        }
                        else if (dist < DISTANT_THREAT_RANGE)
                        {
                            threatData.DistantThreats.Add(stack);
                        }
                    }
                }
            }

            for (int i = 0; i < Player.Players.Count; ++i)
            {
                int income = Player.Players[i].ExpectedIncome();
                // Only positive money adds to income, through integer division: 250 money adds 25,
                // 9 adds 0, and a debt adds nothing.
                if (Player.Players[i].Money > 0)
                    income += Player.Players[i].Money/10;
                economicStrengths[i] = income;
            }

            // Called only after both strength arrays and every threat list are filled.
            foreach (Player p in Player.Players)
            {
                p.AIPlayer.IntellManager.SummarizeInformationFromCommonAnalysis();
            }
        }

        public static void EndTurn()
        {
            PerPlayerData = null;
        }

        /// <summary>
        /// Returns null when the settlement got no entry this turn, and throws if called while
        /// PerPlayerData is null.
        /// </summary>
        public static ThreatData GetThreatToSettlement(Settlement set)
        {
            return
                PerPlayerData[set.Owner.Index].ThreatData.Find(x => x.Settlement == set);
        }

        public static ThreatData GetThreatToSettlement(int setID)
        {
            Settlement set = Settlement.FindFromID(setID, false);

            return
                PerPlayerData[set.Owner.Index].ThreatData.Find(x => x.Settlement == set);
        }


        public static int GetMilitaryStrength(Player p)
        {
            return militaryStrengths[p.Index];
        }

        public static int GetEconomicStrength(Player p)
        {
            return economicStrengths[p.Index];
        }

        /// <summary>
        /// Threat data is not saved, so GatherStatsForTurn must run after loading before any threat
        /// lookup.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.AICA_MilitaryStrengths = militaryStrengths;
            sg.AICA_EconomicStrengths = economicStrengths;
        }

        public static void LoadGame(SavedGame sg)
        {
            militaryStrengths = sg.AICA_MilitaryStrengths;
            economicStrengths = sg.AICA_EconomicStrengths;

            // Saves without these fields leave them null. Only militaryStrengths is checked, and
            // then both arrays are zero-filled to the saved player count.
            if (militaryStrengths == null)
            {
                militaryStrengths = new int[sg.Players.Count];
                economicStrengths = new int[sg.Players.Count];
            }
        }
    }
}
