/*
 * Turns the shared threat analysis for this AI's player into per-settlement summaries of enemy and
 * own combat strength, then answers how strongly a given player threatens those settlements.
 * SummarizeInformationFromCommonAnalysis clears and rebuilds ThreatsToSettlements, and every query
 * reads that list, so the summary must run before queries are meaningful. Each
 * SettlementThreatSummary keeps one ForceSummary per threatening player plus one for the defender,
 * and its three tests apply thresholds of decreasing strictness. Some queries flip perspective by
 * asking the other player's IntellManager about this AI's player.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame;
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.AI
{
    public class IntellManager
    {
        private AIPlayer aiPlayer;

        /// <summary>
        /// Holds only settlements with at least one close or distant threat, so a settlement absent
        /// here counts as unthreatened in every query.
        /// </summary>
        public List<IntellManager.SettlementThreatSummary> ThreatsToSettlements = new List<IntellManager.SettlementThreatSummary>();

        public IntellManager(AIPlayer ap)
        {
            aiPlayer = ap;
        }

        public void StartTurn()
        {
        }

        public void SummarizeInformationFromCommonAnalysis()
        {
            Player player = aiPlayer.Player;
            // Clearing first keeps results from an earlier analysis from mixing with the current
            // one.
            this.ThreatsToSettlements.Clear();
            AICommonAnalysis.PlayerData playerData = AICommonAnalysis.PerPlayerData[player.Index];
            foreach (AICommonAnalysis.ThreatData threatData in playerData.ThreatData)
            {
                // Settlements with support but no threats are skipped entirely, so their defending
                // strength is never recorded.
                if (threatData.CloseThreats.Count > 0 || threatData.DistantThreats.Count != 0)
                {
                    IntellManager.SettlementThreatSummary settlementThreatSummary = new IntellManager.SettlementThreatSummary(threatData.Settlement);
                    this.ThreatsToSettlements.Add(settlementThreatSummary);
                    // Stacks are merged per owning player: the first stack of a player creates its
                    // ForceSummary and later ones add to it, e.g. close stacks valued 30 and 20
                    // from the same player give one entry with CloseStrength 50.
                    foreach (UnitStack closeThreat in threatData.CloseThreats)
                    {
                        UnitStack st = closeThreat;
                        IntellManager.ForceSummary forceSummary = settlementThreatSummary.ThreatenForces.Find((IntellManager.ForceSummary x) => x.OwnerIndex == st.Player.Index);
                        if (forceSummary == null)
                        {
                            forceSummary = new IntellManager.ForceSummary(st.Player);
                            settlementThreatSummary.ThreatenForces.Add(forceSummary);
                        }
                        forceSummary.CloseStrength += AIValuer.GetCombatValue(st);
                    }
                    foreach (UnitStack distantThreat in threatData.DistantThreats)
                    {
                        UnitStack st = distantThreat;
                        IntellManager.ForceSummary forceSummary = settlementThreatSummary.ThreatenForces.Find((IntellManager.ForceSummary x) => x.OwnerIndex == st.Player.Index);
                        if (forceSummary == null)
                        {
                            forceSummary = new IntellManager.ForceSummary(st.Player);
                            settlementThreatSummary.ThreatenForces.Add(forceSummary);
                        }
                        forceSummary.DistantStrength += AIValuer.GetCombatValue(st);
                    }
                    // Only stacks owned by this AI's player count toward the defence; support
                    // stacks of any other player are ignored.
                    IntellManager.ForceSummary ownForce = settlementThreatSummary.OwnForce;
                    foreach (UnitStack closeSupport in threatData.CloseSupport)
                    {
                        if (closeSupport.Player == player)
                        {
                            ownForce.CloseStrength += AIValuer.GetCombatValue(closeSupport);
                        }
                    }
                    foreach (UnitStack distantSupport in threatData.DistantSupport)
                    {
                        if (distantSupport.Player == player)
                        {
                            ownForce.DistantStrength += AIValuer.GetCombatValue(distantSupport);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the looser CanReasonablyBeAttackedBy test, so it returns the same count as
        /// ModerateThreatFromPlayer without the population total.
        /// </summary>
        public int NumSettlementsPlayerCanAttack(Player p)
        {
            int count = 0;
            foreach (IntellManager.SettlementThreatSummary summary in this.ThreatsToSettlements)
            {
                if (summary.CanReasonablyBeAttackedBy(p.Index))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts settlements passing the stricter IsThreatenedBy test and sums their populations
        /// into pop; with no match both results are zero.
        /// </summary>
        public int ThreatFromPlayer(Player p, out int pop)
        {
            int totalPopulation = 0;
            int count = 0;
            foreach (IntellManager.SettlementThreatSummary summary in this.ThreatsToSettlements)
            {
                if (summary.IsThreatenedBy(p.Index))
                {
                    count++;
                    totalPopulation += summary.Population;
                }
            }
            pop = totalPopulation;
            return count;
        }

        public int ModerateThreatFromPlayer(Player p, out int pop)
        {
            int totalPopulation = 0;
            int count = 0;
            foreach (IntellManager.SettlementThreatSummary summary in this.ThreatsToSettlements)
            {
                if (summary.CanReasonablyBeAttackedBy(p.Index))
                {
                    count++;
                    totalPopulation += summary.Population;
                }
            }
            pop = totalPopulation;
            return count;
        }

        /// <summary>
        /// Counts settlements where the player has any threatening stack at all, regardless of its
        /// strength.
        /// </summary>
        public int SettlementsOtherIsNear(Player p, out int pop)
        {
            int totalPopulation = 0;
            int count = 0;
            foreach (IntellManager.SettlementThreatSummary summary in this.ThreatsToSettlements)
            {
                if (summary.AnywhereNear(p.Index))
                {
                    count++;
                    totalPopulation += summary.Population;
                }
            }
            pop = totalPopulation;
            return count;
        }

        /// <summary>
        /// Reverses the viewpoint: the other player's manager judges how much this AI's player
        /// threatens its settlements, so the answer reflects whatever that manager last summarized.
        /// </summary>
        public int OurThreatTo(Player otherPlayer, out int pop)
        {
            return otherPlayer.AIPlayer.IntellManager.ThreatFromPlayer(this.aiPlayer.Player, out pop);
        }

        /// <summary>
        /// Likewise answered from the other player's summaries, using the looser attack test.
        /// </summary>
        public int NumSettlementsOfPlayerWeCanAttack(Player p)
        {
            return p.AIPlayer.IntellManager.NumSettlementsPlayerCanAttack(this.aiPlayer.Player);
        }

        /// <summary>
        /// Summaries whose ID no longer resolves to a settlement are dropped, so this list can be
        /// shorter than the count ThreatFromPlayer reports.
        /// </summary>
        public List<Settlement> SettlementsUnderThreatFrom(Player p)
        {
            List<Settlement> settlements = new List<Settlement>();
            foreach (IntellManager.SettlementThreatSummary summary in this.ThreatsToSettlements)
            {
                if (summary.IsThreatenedBy(p.Index))
                {
                    Settlement settlement = Settlement.FindFromID(summary.SettlementID, false);
                    if (settlement != null)
                    {
                        settlements.Add(settlement);
                    }
                }
            }
            return settlements;
        }

        /// <summary>
        /// Same as SettlementsUnderThreatFrom but with the looser CanReasonablyBeAttackedBy test.
        /// </summary>
        public List<Settlement> SettlementsUnderModerateThreatFrom(Player p)
        {
            List<Settlement> settlements = new List<Settlement>();
            foreach (IntellManager.SettlementThreatSummary summary in this.ThreatsToSettlements)
            {
                if (summary.CanReasonablyBeAttackedBy(p.Index))
                {
                    Settlement settlement = Settlement.FindFromID(summary.SettlementID, false);
                    if (settlement != null)
                    {
                        settlements.Add(settlement);
                    }
                }
            }
            return settlements;
        }

        /// <summary>
        /// Restores the back-reference to the owning AI player and replaces a null list with an
        /// empty one so queries do not fail after loading.
        /// </summary>
        internal void OnDeserialized(AIPlayer ap)
        {
            this.aiPlayer = ap;
            if (this.ThreatsToSettlements == null)
            {
                this.ThreatsToSettlements = new List<IntellManager.SettlementThreatSummary>();
            }
        }

        public static int GetMilitaryStrength(Player p)
        {
            return AICommonAnalysis.GetMilitaryStrength(p);
        }

        public static int GetEconomicStrength(Player p)
        {
            return AICommonAnalysis.GetEconomicStrength(p);
        }

        public class SettlementThreatSummary
        {
            /// <summary>
            /// The settlement is kept by ID and resolved later through Settlement.FindFromID.
            /// </summary>
            public int SettlementID;
            /// <summary>
            /// Population is captured when the summary is built and is not refreshed afterwards.
            /// </summary>
            public int Population;
            public IntellManager.ForceSummary OwnForce;
            public List<IntellManager.ForceSummary> ThreatenForces = new List<IntellManager.ForceSummary>();

            public SettlementThreatSummary(Settlement set)
            {
                this.SettlementID = set.UniqueID;
                this.Population = set.PopManager.TotalPopulation;
                this.OwnForce = new IntellManager.ForceSummary(set.Owner);
            }

            private SettlementThreatSummary()
            {
            }

            /// <summary>
            /// A threat holds if enemy close strength matches the defender's, or if close plus half
            /// distant strength matches the defender's same weighting. Example: own close 40,
            /// distant 20 gives 50; enemy close 30, distant 60 fails the first test (30 &lt; 40)
            /// but gives 30 + 30 = 60 &gt;= 50, so true. Integer division drops the half of an odd
            /// distant value.
            /// </summary>
            public bool IsThreatenedBy(int playerIndex)
            {
                IntellManager.ForceSummary forceSummary = this.ThreatenForces.Find((IntellManager.ForceSummary x) => x.OwnerIndex == playerIndex);
                return forceSummary != null && (forceSummary.CloseStrength >= this.OwnForce.CloseStrength || forceSummary.CloseStrength + forceSummary.DistantStrength / 2 >= this.OwnForce.CloseStrength + this.OwnForce.DistantStrength / 2);
            }

            /// <summary>
            /// Looser than IsThreatenedBy: enemy close strength need only reach half the defender's
            /// close strength, or enemy close plus full distant strength reach the defender's close
            /// strength, with the defender's distant strength ignored. Example: own close 40, enemy
            /// close 20 passes since 20 &gt;= 20. When the defender's close strength is 0, any
            /// present enemy passes.
            /// </summary>
            public bool CanReasonablyBeAttackedBy(int playerIndex)
            {
                IntellManager.ForceSummary forceSummary = this.ThreatenForces.Find((IntellManager.ForceSummary x) => x.OwnerIndex == playerIndex);
                return forceSummary != null && (forceSummary.CloseStrength >= this.OwnForce.CloseStrength / 2 || forceSummary.CloseStrength + forceSummary.DistantStrength >= this.OwnForce.CloseStrength);
            }

            /// <summary>
            /// Presence alone decides this; a force entry exists only if the player owned at least
            /// one threatening stack.
            /// </summary>
            public bool AnywhereNear(int playerIndex)
            {
                IntellManager.ForceSummary forceSummary = this.ThreatenForces.Find((IntellManager.ForceSummary x) => x.OwnerIndex == playerIndex);
                return forceSummary != null;
            }
        }

        /// <summary>
        /// Strength totals are sums of AIValuer.GetCombatValue over the stacks added to this
        /// summary.
        /// </summary>
        public class ForceSummary
        {
            /// <summary>
            /// Matching key for the per-player lookups, keeping one entry per player in each
            /// settlement's threat list.
            /// </summary>
            public int OwnerIndex;
            public int CloseStrength;
            public int DistantStrength;

            public ForceSummary(Player p)
            {
                OwnerIndex = p.Index;
            }

            private ForceSummary()
            {
            }
        }
    }
}
