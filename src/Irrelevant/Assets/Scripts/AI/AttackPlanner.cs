/*
 * Keeps a list of SpecificAttackPlan objects and routes stack demand, allocation, splitting and
 * ordering through them. Each resource-allocation round drops every plan in Survival mode;
 * otherwise it prunes stale plans, adds plans against current enemies, then lets each plan
 * prepare. OrderUnits later forwards to each plan, and RequestRecruitment asks an AttackRecruiter
 * for units on behalf of any plan short of resources.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;
namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// This AIModule deals with attack planning and unit allocation to attack plans. etc
    /// </summary>
    public class AttackPlanner : StackPlannerBase
    {
        /// <summary>
        /// Plans stay here between calls; PrepareForResourceAllocation prunes and extends the list.
        /// </summary>
        List<SpecificAttackPlan> currentPlans = new System.Collections.Generic.List<SpecificAttackPlan>();

        public AttackPlanner(AIPlayer ap)
            : base(ap) {
        }
        protected AttackPlanner() : base() {
        }

        /// <summary>
        /// Only plans reporting insufficient resources trigger recruitment; settlement targets also
        /// pass the number of wall breachers needed, position targets do not.
        /// </summary>
        public void RequestRecruitment( float priority  ) {
            foreach (SpecificAttackPlan ap  in currentPlans) {
                if (!ap.HasSufficientResources()) {
                    if (ap.TargetSettlement != null) {
                        AttackRecruiter rec = new AttackRecruiter(aiPlayer, ap.TargetSettlement, priority, 6, ap.NumBreachersNeeded);
                        rec.PlanRecruitment();
                    } else {
                        AttackRecruiter rec = new AttackRecruiter(aiPlayer, ap.TargetPos, priority, 6);
                        rec.PlanRecruitment();
                    }
                }
            }
        }        

        #region AIStackPlanner override methods

        public override void OrderUnits() {
            foreach (SpecificAttackPlan ap in currentPlans) {
                ap.OrderUnits();
            }
        }

        public override float CalcDemandForStack(AIUnitList unitSet) {
            return CalcDemandForSetHelper<SpecificAttackPlan>(currentPlans, unitSet);
        }

        /// <summary>
        /// Existing stacks are only wanted while at least one plan exists.
        /// </summary>
        public override bool InterestedInExistingStacks() {
            if (currentPlans.Count == 0)
                return false;
            return true;
        }

        /// <summary>
        /// The base allocation runs first, then the helper hands the set to the plans.
        /// </summary>
        public override void AllocateSet(AIUnitList set) {
            base.AllocateSet(set);
            AllocateSetHelper<SpecificAttackPlan>(currentPlans, set);
        }

        /// <summary>
        /// The base is restored first, then each plan is re-linked to the AI player.
        /// </summary>
        internal override void OnDeserialized(AIPlayer ap) {
            base.OnDeserialized(ap);
            foreach (SpecificAttackPlan p in currentPlans)
                p.OnDeserialized(ap);
        }

        public override void PrepareForResourceAllocation() {
            base.PrepareForResourceAllocation();

            // In Survival mode every plan is dropped and none are made this round, so no stacks
            // are sought for attacks.
            if (this.aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival) {
                currentPlans.Clear();
                return;
            }

            // Pruning runs before creation, so the Exists checks below are not blocked by plans
            // about to be removed.
            RemoveUneededPlans();
            EnsurePlanForeachEnemy();

            foreach (SpecificAttackPlan sap in currentPlans)
                sap.PrepareForResourceAllocation();
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set) {
            return SplitSetHelper<SpecificAttackPlan>(currentPlans, set);
        }

        #endregion

        private void EnsurePlanForeachEnemy() {
            // Enemies are active enemies plus players in PrepareToAttack and AttackThisTurn,
            // merged through AddNonExistingItems.
            List<Player> enemies = new List<Player>( player.Relations.GetActiveEnemyList() );
            
            Neutronium.Utils.AddNonExistingItems<Player>(enemies, aiPlayer.AIRelations.PrepareToAttack);
            Neutronium.Utils.AddNonExistingItems<Player>(enemies, aiPlayer.AIRelations.AttackThisTurn);

            foreach (Player tp in enemies) {
                // Bandit players get only raid plans; others first get a plan for each threatened
                // settlement, and MakePlanAgainst runs only when no plan yet carries this player's
                // index.
                if (!player.Faction.IsBandit) {
                    MakeOpportunistPlansAgainst(tp);
                    if( !currentPlans.Exists(x => x.TargetPlayerIndex == tp.Index ))
                        MakePlanAgainst(tp); 
                }
                MakeRaidPlansAgainst(tp);
            }
        }

        private void MakePlanAgainst(Player tp) {
            // attack the settlement with the best population rating relative to its distance from our settlements.
            Settlement bestTarget = null;
            float bestRating = 0;
            foreach (Settlement tpSet in Settlement.OfPlayer(tp)) {
                // If this player owns no settlements, closest stays int.MaxValue and the rating is
                // tiny, yet still beats 0 when population is positive.
                int closest = int.MaxValue;
                foreach (Settlement set in Settlement.OfPlayer(player)) {
                    int dist = tpSet.Square.Distance(set.Square);
                    if (dist < closest)
                        closest = dist;
                }                
                // E.g. population 100 at distance 10 rates 10 / 10 = 1.0, and population 36 at
                // distance 3 is clamped to 6 and also rates 1.0.
                if (closest < 6)
                    closest = 6; // stop it becoming dominant

                float rating = UnityEngine.Mathf.Sqrt(tpSet.PopManager.TotalPopulation);
                rating /= closest;
                // The strict comparison keeps the first of equal ratings, and since bestRating
                // starts at 0, a settlement with zero population is never chosen; with no
                // candidate no plan is made.
                if (rating > bestRating )  {
                    bestRating = rating;
                    bestTarget = tpSet;
                }
            }

            if (bestTarget != null) {
                SpecificAttackPlan ap = new SpecificAttackPlan(aiPlayer, bestTarget);
                currentPlans.Add(ap);
            }
        }



        private void MakeOpportunistPlansAgainst( Player tp) {
            // make a plan for every settlement under threat
            var setsUnderThreat = tp.AIPlayer.IntellManager.SettlementsUnderModerateThreatFrom(player);
            foreach (Settlement oppTarget in setsUnderThreat) {
                // Checking by target settlement avoids a second plan for a settlement already
                // targeted by any plan.
                if (!currentPlans.Exists(x => x.TargetSettlement == oppTarget))
                {
                    SpecificAttackPlan op = new SpecificAttackPlan(aiPlayer, oppTarget);
                    currentPlans.Add(op);
                }
            }
        }

        private void MakeRaidPlansAgainst(Player tp) {
            // make a raid plan for every settlement under threat that has no plan yet
            var setsUnderThreat = tp.AIPlayer.IntellManager.SettlementsUnderModerateThreatFrom(player);
            foreach (Settlement oppTarget in setsUnderThreat) {
                // Settlements already targeted or without farm improvements are skipped; the raid
                // aims at a randomly chosen farm improvement position, not the settlement itself.
                if (!currentPlans.Exists(x => x.TargetSettlement == oppTarget)  && oppTarget.FarmImprovements.Count > 0) {
                    // Raid target
                    int ind  = aiPlayer.Random.Range(oppTarget.FarmImprovements.Count);
                    SPos target = oppTarget.FarmImprovements[ind];
                    SpecificAttackPlan op = new SpecificAttackPlan(aiPlayer, oppTarget.Owner, target );
                    op.IsRaid = true;
                    currentPlans.Add(op);
                }
            }
        }

        private void RemoveUneededPlans() {
            // Plans are collected first and removed afterwards, because removing from currentPlans
            // inside its foreach would throw.
            List<SpecificAttackPlan> removal = new System.Collections.Generic.List<SpecificAttackPlan>();
            foreach (SpecificAttackPlan ap in currentPlans) {
                // Remove plans against non-existant targets.
                if (!ap.TargetStillExists())
                    removal.Add(ap);
                // Remove plans against settlements that changed owner
                else if (ap.TargetSettlement != null && ap.TargetSettlement.Owner.Index != ap.TargetPlayerIndex)
                    removal.Add(ap);
                // Remove plans against factions we are no longer at war with or preparing to attack
                else {
                    // Remaining plans are kept only while at war with the target or while the
                    // target is listed in PrepareToAttack or AttackThisTurn.
                    Player tp = Player.Players[ap.TargetPlayerIndex];
                    if (!player.Relations.AtWar(tp) && !aiPlayer.AIRelations.PrepareToAttack.Contains(tp)
                    && !aiPlayer.AIRelations.AttackThisTurn.Contains(tp) )
                        removal.Add(ap);
                }
            }
            foreach (SpecificAttackPlan ap in removal)
                currentPlans.Remove(ap);
        }
    }
}
