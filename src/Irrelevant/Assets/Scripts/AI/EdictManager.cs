/*
 * Picks at most one edict per AI turn for a player. DoTurn refreshes the unrest totals, scores
 * each edict that fits the caller's budgets with ValueEdict, then issues the best one only if a
 * random draw falls below its score. The cost and upkeep of an issued edict are charged back
 * through the ref budgets. ValueEdict turns each effect into a rough number using the strategy
 * lookahead, strategic mode, population, last turn's income and the unrest totals. The four unrest
 * fields link EvaluateUnrestDangers to ValueEdict and are current only after the former has run in
 * the same turn.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.AI {
    public class EdictManager {
        private AIPlayer aiPlayer;
        private Player player;

        #region unrest data
        /// <summary>
        /// Population totals in settlements near or past the unrest thresholds; rebuilt from zero
        /// by EvaluateUnrestDangers at the start of each DoTurn and read only by ValueEdict.
        /// </summary>
        int PeasantPopInRevoltDanager, PeasantPopInSevereRevoltDanger, NoblePopInRevoltDanager, NoblePopInSevereRevoltDanger;
        #endregion

        public EdictManager(AIPlayer ap) {
            this.aiPlayer = ap;
            this.player = ap.Player;
        }

        /// <summary>
        /// Leaves aiPlayer and player null; OnDeserialized must set them before DoTurn is called.
        /// </summary>
        private EdictManager() {
        }

        public void DoTurn(ref int budget, ref int upkeepIncreaseBudget) {
            List<Edict> available = aiPlayer.Player.Edicts.GetAvailableEdicts();
            
            // Must run before any ValueEdict call so the unrest-based effects score against this
            // turn's settlements.
            EvaluateUnrestDangers();
            
            //shitty, I know.
            float bestVal = 0;
            Edict bestEd = null;
            foreach (Edict ed in available) {
                if (ed.Cost > budget) {
                    // An edict with an AdvanceEra effect stays in the running even when it costs
                    // more than the budget, so budget can end below zero after the subtraction
                    // further down.
                    if (!ed.Effects.Exists(x => x.EffectType == EdictEffectType.AdvanceEra)) { //this is an exception I think.
                        continue; //too pricey
                    }
                }
                if (ed.Upkeep > upkeepIncreaseBudget) continue; //too upkeepy
                float va = ValueEdict(ed);
                if (va > bestVal) {
                    bestVal = va;
                    bestEd = ed;
                }
            }
            if (bestEd != null) {
                // The draw is scaled by 1000 and compared with the score, so low scores are issued
                // only sometimes. For example, a score of 250 passes only when the scaled draw
                // falls below 250.
                float eh = aiPlayer.Random.NextFloat()*1000;
                if (eh < bestVal) { //rather than pick best all the time, this approach is more stochastic
                    Irrelevant.Assets.Scripts.CoreGame.Players.Orders.IssueEdict(player, bestEd);
                    // Both budgets are ref parameters, so the caller sees what remains for its
                    // later spending this turn.
                    budget -= bestEd.Cost;
                    upkeepIncreaseBudget -= bestEd.Upkeep;
                    MyDebug.Info("AI",aiPlayer.Player.Faction.ShortName + " issues edict " + bestEd.ID);
                }
            }
        }

        /// <summary>
        /// Sums a score over all of the edict's effects; the lookahead multiplies effects that last
        /// several turns, and effect types without a case add nothing.
        /// </summary>
        private float ValueEdict(Edict ed) {
            int nSettlements = player.Stats.GetValue(StatsRecorder.Stat.Settlements);
            GlobalDirector.StrategyMode sm = aiPlayer.GlobalDirector.StrategicMode;
            int lookahead = aiPlayer.GlobalDirector.Strategy.Lookahead;
            float ret = 0f;
            foreach (Edict.Effect effect in ed.Effects) {
                switch (effect.EffectType) {
                    case EdictEffectType.Cost:
                        if (effect.PerTurn) {
                            // Per-turn costs count over the whole lookahead; for example, value 20
                            // with lookahead 10 subtracts 200, while a one-off cost of 20
                            // subtracts 20.
                            ret -= effect.Value * lookahead;
                        } else {
                            ret -= effect.Value;
                        }
                        break;
                    case EdictEffectType.AdvanceEra:
                        ret += 5000;
                        break;
                    case EdictEffectType.AddLeader:
                        ret += nSettlements * 200;
                        break;
                    case EdictEffectType.Authority:
                        // diff is authority minus settlement count. At diff 0 the effect adds 300
                        // × value. Below -1 it scales with the shortfall: authority 3 with 6
                        // settlements gives diff -3 and adds 900 × value. A diff of -1 or any
                        // positive diff adds nothing.
                        int diff = player.GetAuthority() - nSettlements;
                        if (diff == 0) {
                            ret += 300 * effect.Value;
                        } else if (diff < -1) {
                            ret += -300 * diff * effect.Value;
                        }
                        break;
                    case EdictEffectType.BattleMorale:
                        if (sm == GlobalDirector.StrategyMode.AllOutWar || sm == GlobalDirector.StrategyMode.Survival) {
                            ret += 300;
                        } else {
                            ret += 100;
                        }
                        break;
                    case EdictEffectType.CollectAgricultureTax:
                        int pop = player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                        ret += effect.Value * pop * lookahead;
                        break;
                    case EdictEffectType.Culture:
                        if (aiPlayer.GlobalDirector.ConsiderCultureVP) {
                            ret += 10 * effect.Value;
                        }
                        break;
                    case EdictEffectType.FoodProduction:
                        int pop2 = player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                        ret += effect.Value * pop2 * lookahead;
                        break;
                    case EdictEffectType.MilitiaAvailability:
                        // A value below 1 is a fixed -500 penalty. Otherwise the gain is (value -
                        // 1) × population × lookahead, weighted 0.1 in Survival and 0.03 in other
                        // modes. For example, value 1.5, population 1000 and lookahead 10 give 500
                        // in Survival and 150 otherwise.
                        if (effect.Value < 1) {
                            ret -= 500;
                        } else if (sm == GlobalDirector.StrategyMode.Survival) {
                            ret += 0.1f * lookahead * (effect.Value - 1) * player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                        } else {
                            ret += 0.03f * lookahead * (effect.Value - 1) * player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                        }
                        break;
                    case EdictEffectType.MilitiaSkill:
                        if (sm == GlobalDirector.StrategyMode.Survival) {
                            // Scales with the current soldier count, at full weight in Survival
                            // and 30% in other modes.
                            ret += effect.Value * player.Stats.GetValue(StatsRecorder.Stat.NumSoldiers) * lookahead;
                        } else {
                            ret += 0.3f * effect.Value * player.Stats.GetValue(StatsRecorder.Stat.NumSoldiers) * lookahead;
                        }
                        break;
                    case EdictEffectType.SpecialPopulationTax:
                        int pop3 = player.Stats.GetValue(StatsRecorder.Stat.OwnPopulation);
                        ret += effect.Value * pop3 * lookahead;
                        break;
                    case EdictEffectType.TaxCollection:
                        int tax = player.IncomeLastTurn.GetTotal(IncomeSummary.Source.Tax);
                        // Scales with last turn's tax income; the trade case below does the same
                        // with trade income.
                        ret += effect.Value * tax * lookahead;
                        break;
                    case EdictEffectType.Trade:
                        int trade = player.IncomeLastTurn.GetTotal(IncomeSummary.Source.Trade);
                        ret += effect.Value * trade * lookahead;
                        break;
                    case EdictEffectType.NobleUnrest:
                        if (effect.NegativeEffect) {
                            if (effect.Turns == 0) {
                                // Subtracts from the score: a permanent effect (Turns 0) weighs
                                // the at-risk noble population fully and a timed one weighs it by
                                // half. Population in severe danger always adds a double-weighted
                                // term on top.
                                ret -= effect.Value * NoblePopInRevoltDanager + 2 * effect.Value * NoblePopInSevereRevoltDanger;
                            } else {
                                ret -= 0.5f * effect.Value * NoblePopInRevoltDanager + 2 * effect.Value * NoblePopInSevereRevoltDanger;
                            }
                        } else {
                            if (effect.Turns == 0) {
                                ret -= effect.Value * NoblePopInRevoltDanager + 2 * effect.Value * NoblePopInSevereRevoltDanger;
                            } else {
                                ret -= 0.5f * effect.Value * NoblePopInRevoltDanager + 2 * effect.Value * NoblePopInSevereRevoltDanger;
                            }
                        }
                        break;
                    case EdictEffectType.PeasantUnrest:
                        if (effect.NegativeEffect) {
                            if (effect.Turns == 0) {
                                ret -= effect.Value * PeasantPopInRevoltDanager + 2 * effect.Value * PeasantPopInSevereRevoltDanger;
                            } else {
                                ret -= 0.5f * effect.Value * PeasantPopInRevoltDanager + 2 * effect.Value * PeasantPopInSevereRevoltDanger;
                            }
                        } else {
                            if (effect.Turns == 0) {
                                ret -= effect.Value * PeasantPopInRevoltDanager + 2 * effect.Value * PeasantPopInSevereRevoltDanger;
                            } else {
                                ret -= 0.5f * effect.Value * PeasantPopInRevoltDanager + 2 * effect.Value * PeasantPopInSevereRevoltDanger;
                            }
                        }
                        break;
                    case EdictEffectType.Recruitment:
                        // Recruitment is a flat bonus that does not depend on the state of the
                        // player.
                        ret += 1500;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Sums settlement populations into four buckets. A settlement counts as in danger from 10
        /// below the rule's minimum unrest with effect, and as severe from 10 above it. With a
        /// minimum of 50, unrest 45 counts only in danger, while unrest 65 counts in both buckets.
        /// </summary>
        private void EvaluateUnrestDangers() {
            PeasantPopInRevoltDanager = 0;
            PeasantPopInSevereRevoltDanger = 0;
            NoblePopInRevoltDanager = 0;
            NoblePopInSevereRevoltDanger = 0;
            foreach (Settlement each in Settlement.OfPlayer(player)) {
                if (each.Unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestWithEffect - 10) {
                    PeasantPopInRevoltDanager += each.PopManager.TotalPopulation;
                }
                if (each.Unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestWithEffect + 10) {
                    PeasantPopInSevereRevoltDanger += each.PopManager.TotalPopulation;
                }
                if (each.Unrest.NobleUnrest >= SettlementRules.MinNobleUnrestWithEffect - 10) {
                    NoblePopInRevoltDanager += each.PopManager.TotalPopulation;
                }
                if (each.Unrest.NobleUnrest >= SettlementRules.MinNobleUnrestWithEffect + 10) {
                    NoblePopInSevereRevoltDanger += each.PopManager.TotalPopulation;
                }
            }
        }

        /// <summary>
        /// Restores the references that the parameterless constructor leaves unset.
        /// </summary>
        internal void OnDeserialized(AIPlayer ap) {
            this.aiPlayer = ap;
            this.player = ap.Player;
        }
    }
}
