/*
 * Chooses single-unit stacks to scout unexplored map patches and sends each one on a short move
 * toward a distinct patch. Through the StackPlannerBase overrides, InterestedInExistingStacks
 * gates whether the planner takes part at all. CalcDemandForStack and WantToSplitSet then bid for
 * weak single units, and OrderUnits moves the stacks allocated to it. AllocateStackToExplore picks
 * the nearest patch not yet taken. FindMoveHexTowardsPatch tries random reachable hexes one turn's
 * range toward it.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.AI {
    public class ExplorationPlanner : StackPlannerBase {
        /// <summary>
        /// Cap on allocated explorer stacks; demand drops to zero once this many are allocated and
        /// shrinks linearly as the cap nears.
        /// </summary>
        private int explorersNeeded = 4;

        public ExplorationPlanner(AIPlayer ap) : base(ap){
        }

        protected ExplorationPlanner() {
        }

        public override void PrepareForResourceAllocation() {
            base.PrepareForResourceAllocation();
        }

        public override void OrderUnits() {
            // Returns before the unexplored-patch list is built when there is nothing to order.
            if (allocatedUnitSets.Count == 0) return;
            List<SPos> toExplore = ExplorationHelper.GetTotallyUnexploredPatches(player);
            foreach (AIUnitList st in allocatedUnitSets) {
                SPos last = AllocateStackToExplore(st, toExplore);
                // Removing the chosen patch keeps later stacks from heading to the same one; the
                // (-1,-1) result is not in the list, so its removal leaves the list unchanged.
                toExplore.Remove(last);
                // A stack that found no reachable patch is returned as unused.
                if (last.X == -1) {
                    unusedSetIDs.Add(st.StackID);
                }
            }
        }

        public override float CalcDemandForStack(AIUnitList unitSet) {
            if (allocatedUnitSets.Count >= explorersNeeded) {
                return 0f;
            }
            // Only single-unit stacks qualify; larger stacks can still be split via
            // WantToSplitSet.
            if (unitSet.Units.Count > 1) { //don't explore with multi-unit stacks
                return 0f;
            }
            bool withLeader = unitSet.Units.Exists(x => x.HasLeader);
            if (withLeader && !ScoutWithLeader()) {
                 return 0f;
            }
            float val = GetUnitValueForExploring(unitSet.Units[0]);
            if (previouslyAllocatedUnitSetIDs.Contains(unitSet.StackID)) {
                val *= 2f; //because the cost of the unitSet will otherwise be added twice.
            }
            // Scales by the share of explorer slots still open; with one of four allocated, the
            // value is multiplied by 3/4.
            val *= (float)(explorersNeeded - allocatedUnitSets.Count) / (float)explorersNeeded;
            return val;
        }

        private bool ScoutWithLeader() {
            // Leaders may scout only before turn 25.
            return GameController.CurrentTurn < 25;
        }

        public override bool InterestedInExistingStacks() {
            if (player.Faction.IsBandit || player.Faction.IsNobleRebel || player.Faction.IsPeasantRebel) { //faction-based check
                return false;
            }
            GlobalDirector.StrategyMode sm = aiPlayer.GlobalDirector.StrategicMode; //info & settlement-based check
            if (sm == GlobalDirector.StrategyMode.Survival || sm == GlobalDirector.StrategyMode.AllOutWar) { //if AIO or surv mode
                return false;
            }
            // Tight savings modes switch exploring off only after turn 10. Moderate savings does
            // so only after turn 30.
            if (GameController.CurrentTurn > 10) {
                if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Deep || aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Extreme) { //low on funds
                    return false;
                }
                if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Moderate && GameController.CurrentTurn > 30) {
                    return false;
                }
            }
            return true;
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set) {
            // Offers to split off the single unit that scores highest for exploring.
            GameUnit best = AIUtils.FindBestMax(set.Units, GetUnitValueForExploring);
            if (best != null) {
                return new List<GameUnit>(1){ best };
            }
            return null;
        }

        public override void AllocateSet(AIUnitList set) {
            base.AllocateSet(set);
        }

        /// <summary>
        /// returns last hex they were sent to
        /// </summary>
        private SPos AllocateStackToExplore(AIUnitList st, List<SPos> toExplore) {
            List<SPos> failed = new List<SPos>();
            
            // The search origin is shifted by a random Range(9) - 4 on each axis, so stacks
            // standing near one another need not rank the patches the same way.
            SPos u = st.Hex; u.X += aiPlayer.Random.Range(9) - 4; u.Y += aiPlayer.Random.Range(9) - 4;
            // At most three patches are tried; a patch with no path is marked failed and skipped
            // on later passes.
            for (int i = 0; i < 3; ++i) {
                int bestDist = int.MaxValue;
                SPos best = new SPos(-1, -1);
                
                foreach (SPos t in toExplore) {
                    if (failed.Contains(t)) continue;
                    // Distance is measured to a point offset by (2,2) from the patch coordinate
                    // rather than to the coordinate itself.
                    SPos tc = new SPos(t.X + 2, t.Y + 2);
                    int dist = u.Distance(tc);
                    if (dist < bestDist) {
                        bestDist = dist;
                        best = t;
                    }
                }
                if (best.X == -1) break;
                float dir;
                HexMovePath hmp = FindMoveHexTowardsPatch(st, best, out dir, 5);
                if (hmp == null) {
                    failed.Add(best);
                } else {
                    st.OrderMove(player, hmp, dir);
                    return best;
                }
            }
            return new SPos(-1, -1);
        }
        /// <summary>
        /// try 'numAttempts' times to move towards 'targetPatch' while remaining on map and stuff
        /// </summary>
        private HexMovePath FindMoveHexTowardsPatch(AIUnitList st, SPos targetPatch, out float facing, int numAttempts) {
            facing = 90f; //east
            SPos newTarget = new SPos(0, 0);
            HexMovePath ret = null;
            HexMovePath.MovementRestriction restr = HexMovePath.MovementRestriction.None;
            HexMoveCaps caps = new HexMoveCaps(st.Units);
            int range = caps.HexesPerTurn;
            // Each axis steps a full turn's range toward the patch, or not at all when already
            // level with it. With range 3 and the patch further along X, the X offset is +3 before
            // random spread.
            int xd = targetPatch.X > st.Hex.X ? range : targetPatch.X < st.Hex.X ? -range : 0;
            int yd = targetPatch.Y > st.Hex.Y ? range : targetPatch.Y < st.Hex.Y ? -range : 0;
            
            for(int i = 0; i < numAttempts; ++i){
                // Adds a random spread of Range(range*2+1) - range around the stepped point on
                // each axis.
                newTarget.X = st.Hex.X + xd + aiPlayer.Random.Range(range * 2 + 1) - range;
                newTarget.Y = st.Hex.Y + yd + aiPlayer.Random.Range(range * 2 + 1) - range;
                // Candidates equal to the stack's own hex, off the map, or not a legal end hex are
                // skipped without a path search; the first candidate with a path wins.
                if (newTarget == st.Hex) continue;
                if (!SMap.Current.OnMap(newTarget)) continue;
                if (!caps.CanEndIn(newTarget)) continue;
                ret = HexMovePath.GetPath(st.Hex, newTarget, player, caps, restr, int.MaxValue);
                if (ret == null) continue;
                break;
            }
            // When every attempt fails, null is returned and facing keeps its default.
            if (ret == null) return null;
            facing = ret.FinalStepFacing();
            return ret;
        }

        private float GetUnitValueForExploring(GameUnit gu) {
            if (gu.HasLeader && !ScoutWithLeader()) {
                return 0f;
            }
            // Units able to found settlements score 1, far below any other unit, which scores at
            // least 1000 after the cap below.
            if (gu.UnitType.Has(CapabilityType.FoundSettlement)) {
                return 1f;
            }
            float power = AIValuer.GetOffensiveCombatValue(gu);
            if (power > 99000) {
                power = 99000;
            }
            // Together with the next line this gives 100000 minus the capped power. Power 2000
            // scores 98000, and any power at or above 99000 scores 1000, so weaker units are
            // preferred.
            power = 1 - (power / 100000.0f); //prefer weak units.
            power *= 100000;
            return power;
        }

        internal override void OnDeserialized(AIPlayer ap) {
            base.OnDeserialized(ap);
        }
    }
}
