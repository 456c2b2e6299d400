using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.AI
{
    public class DefensePlanner : StackPlannerBase
    {
        private class ThreatGroup
        {
            public List<UnitStack> stacks = new List<UnitStack>();

            public ThreatGroup(UnitStack primary)
            {
                stacks.Add(primary);
            }

            public void AddStack(UnitStack st)
            {
                stacks.Add(st);
            }
        }

        /// <summary>
        /// Rebuilt from scratch every PrepareForResourceAllocation, so plans last only one turn.
        /// </summary>
        private List<StackPlannerBase> currentPlans = new List<StackPlannerBase>();

        public DefensePlanner(AIPlayer ap)
            : base(ap)
        {
        }

        protected DefensePlanner() { } //for De-serialization only

        public void RequestRecruitment(float priority)
        {
            foreach (StackPlannerBase plan in currentPlans)
            {
                // Attack plans without enough units request recruits around the target, with a
                // search radius of 5.
                if (plan is SpecificAttackPlan)
                {
                    SpecificAttackPlan storedPlan = plan as SpecificAttackPlan;
                    if (!storedPlan.HasSufficientResources())
                    {
                        // 4 step search radius was too short for the rest of the AI
                        // Number increased to 5 as a band-aid fix for now
                        AttackRecruiter recruiter = new AttackRecruiter(aiPlayer, storedPlan.TargetPos, priority, 5);
                        recruiter.PlanRecruitment();
                    }
                }
                else if (plan is GarrisonPlan)
                {
                    GarrisonPlan storedPlan = plan as GarrisonPlan;
                    storedPlan.RequestRecruitment();
                }
            }
        }

        public override void OrderUnits()
        {
            foreach (StackPlannerBase plan in currentPlans)
            {
                if (plan is SpecificAttackPlan)
                {
                    // Both branches call OrderUnits. Only underresourced attack plans first move
                    // TargetPos onto the settlement that controls it.
                    if(plan.HasSufficientResources())
                    {
                        plan.OrderUnits();
                        continue;
                    }
                    else
                    {
                        // We've went from fort to city -- scan settlement and update target attack
                        // This is the only way to do this without stroring the settlement id (not in every plan)
                        SpecificAttackPlan storedPlan = plan as SpecificAttackPlan;
                        Settlement set = ControlMap.ControllingSettlement(storedPlan.TargetPos);
                        if (set != null)
                        {
                            storedPlan.TargetPos = set.Square;
                        }

                        plan.OrderUnits();
                        continue;
                    }
                }

                plan.OrderUnits();
            }
        }

        public override float CalcDemandForStack(AIUnitList unitList)
        {
            //should respond to demand from any units. so return max prior among all plans
            float maxPrior = 0.0f;

            foreach (StackPlannerBase plan in currentPlans)
            {
                float demand = plan.CalcDemandForStack(unitList);
                if (demand > maxPrior)
                {
                    maxPrior = demand;
                }
            }

            return maxPrior;
        }

        public override bool InterestedInExistingStacks()
        {
            // Without any threat plans, existing stacks are not offered to this planner.
            return currentPlans.Count > 0;
        }

        public override void AllocateSet(AIUnitList set)
        {
            base.AllocateSet(set);

            StackPlannerBase best = null;
            // Strict comparison, so the first plan wins ties and a set with demand 0 everywhere is
            // not placed in any plan.
            float bestDemand = 0;
            foreach (StackPlannerBase plan in currentPlans)
            {
                float demand = plan.CalcDemandForStack(set);
                if (demand > bestDemand)
                {
                    best = plan;
                    bestDemand = demand;
                }
            }
            //allocate
            if (best != null)
            {
                best.AllocateSet(set);
            }
        }

        public override void PrepareForResourceAllocation()
        {
            base.PrepareForResourceAllocation();

            //Reset
            currentPlans.Clear();

            //Create plans to fend each threat
            foreach (IntellManager.SettlementThreatSummary summary in aiPlayer.IntellManager.ThreatsToSettlements)
            {
                // For now we only calc units close to the settlements
                bool isThreat = summary.ThreatenForces.Exists(x => x.CloseStrength > 0);
                if (isThreat)
                {
                    // Can return null when the ID is gone. Such summaries are skipped.
                    Settlement set = Settlement.FindFromID(summary.SettlementID, false);
                    if (set == null)
                        continue;
                    //analize threat and make up the plan
                    List<ThreatGroup> threatGroups = FindThreatGroups(set);

                    //first plan atacks based on threat groups
                    bool planedAttack = AddPlansToConfrontThreatGroups(threatGroups);

                    //next plan sufficient garrison in case attack fails, but atackers will still be near.
                    int garrisonNeeded = DetermineGarrisonNeeded(set, threatGroups, planedAttack);

                    if (garrisonNeeded != 0)
                    {
                        AddGarrisionPlan(set, garrisonNeeded);
                    }
                }
            }

            foreach (StackPlannerBase plan in currentPlans)
            {
                plan.PrepareForResourceAllocation();
            }
        }

        internal override void OnDeserialized(AIPlayer ap)
        {
            base.OnDeserialized(ap);
            foreach (StackPlannerBase plan in currentPlans)
            {
                plan.OnDeserialized(ap);
            }
        }

        private List<ThreatGroup> FindThreatGroups(Settlement settlement)
        {
            //Find, sort and separate.
            List<ThreatGroup> threatGroups = new List<ThreatGroup>();

            List<UnitStack> allThreateningStacks = new List<UnitStack>();
            AICommonAnalysis.ThreatData threatData = AICommonAnalysis.GetThreatToSettlement(settlement.UniqueID);
            // Close threats are taken regardless of diplomacy, while distant stacks count only
            // when their owner is at war with this settlement's owner.
            allThreateningStacks.AddRange(threatData.CloseThreats);
            foreach (UnitStack stack in threatData.DistantThreats)
            {
                if (settlement.Owner.Relations.AtWar(stack.Player))
                {
                    allThreateningStacks.Add(stack);
                }
            }

            // Largest stacks come first, so each group is led by the biggest remaining stack.
            allThreateningStacks.Sort(StackThreatSorter);

            while (allThreateningStacks.Count > 0)
            {
                UnitStack primary = allThreateningStacks[0];
                allThreateningStacks.Remove(primary);
                ThreatGroup group = new ThreatGroup(primary);
                threatGroups.Add(group);

                // Stacks within 4 hexes that can fight alongside the primary join its group and
                // leave the pool. They may include stacks outside the threat list.
                foreach (UnitStack actor in UnitStack.Map.EnumerateAllInRange(primary.LastMapPos, 4))
                {
                    if (actor == primary) continue;
                    if (!DipHelper.CanFightTogether(primary.Player, actor.Player)) continue;
                    group.AddStack(actor);
                    allThreateningStacks.Remove(actor);
                }
            }

            return threatGroups;
        }

        private static int StackThreatSorter(UnitStack x, UnitStack y)
        {
            if (x.NumUnits < y.NumUnits)
                return 1;

            if (x.NumUnits == y.NumUnits)
                return 0;

            return -1;
        }

        /// <summary>
        /// Creates attack plans to destroy nearby dangers
        /// </summary>
        private bool AddPlansToConfrontThreatGroups(List<ThreatGroup> threatGroups)
        {
            bool res = false;
            foreach (ThreatGroup group in threatGroups)
            {
                UnitStack primaryTarget = group.stacks[0];
                // Groups this player cannot fight at the primary's position get no attack plan.
                if (!DipHelper.CanFight(player, primaryTarget.Player, primaryTarget.LastMapPos))
                    continue;

                // No second attack plan is made for a target next to an existing plan's target.
                if (!currentPlans.Exists(x => x is SpecificAttackPlan && (x as SpecificAttackPlan).TargetPos.IsAdjacent(primaryTarget.LastMapPos)))
                {
                    SpecificAttackPlan atkPlan = new SpecificAttackPlan(aiPlayer, primaryTarget.Player, primaryTarget.LastMapPos);
                    currentPlans.Add(atkPlan);
                    res = true;
                }
            }

            return res;
        }

        private int DetermineGarrisonNeeded(Settlement settlement, List<ThreatGroup> threatGroups, bool haveAttackPlan)
        {
            //first, see what kind of forces are near. see if a lone attack plan can cope with them.
            int garrison = 0;

            //higher garrison vs attack forces if first attack wave failed and the enemy is building siege units
            bool canBreach = false;
            // Without walls, the garrison is always sized by unit count.
            if (settlement.WallLevel == 0) //if no walls, enemy can always breach, and catapults no longer autbuilt
                canBreach = true;

            foreach (ThreatGroup group in threatGroups)
            {
                foreach (UnitStack stack in group.stacks)
                {
                    foreach (GameUnit unit in stack.Units)
                    {
                        if (unit.UnitType.NonCombat)
                            continue;

                        //this follows assess forces logic of large-fort vs larger-number
                        if (haveAttackPlan
                            && unit.UnitType.MovementUnitType != null
                            && SettlementHelper.DistanceToSettlement(settlement, stack.LastMapPos) > 2)
                            //AI is too weak to eliminate all the sieges, but usually breaches can still repel them
                            //AI gets near-annihilated as defender because of too little distant garrison, usually
                            //ignoring such small but fast armies everything is normal, there are no annihilations
                            continue;

                        //should always have 1 defender for each
                        garrison++;

                        //search for breachers
                        if (!canBreach && unit.UnitType.HasMissiles && CanBreachWall(settlement, unit))
                        {
                            canBreach = true;
                        }
                    }
                }
            }

            // Zero means no garrison plan at all, because the caller skips 0.
            if (garrison == 0)
            {
                // No combat units
                return 0;
            }

            // When the walls cannot be breached, the garrison matches the number of damaged
            // sections plus one, capped at 8. For example, 3 damaged sections give 4. Intact walls
            // need no garrison.
            if (!canBreach)
            {
                if (settlement.DamagedWallSections.Count == 0)
                {
                    return 0;
                }

                //rebuild broken walls
                int damages = settlement.DamagedWallSections.Count + 1;
                Utils.ClampMax(ref damages, 8);
                return damages;
            }

            //cap defenses complete - will not be changed to avoid unrealistical macro of defenses
            if (garrison >= 8)
                return 8;

            return garrison;
        }

        private bool CanBreachWall(Settlement settlement, GameUnit gu)
        {
            // firstTime is never cleared, so every projectile element is queried with true.
            bool firstTime = true;
            foreach (UnitType.Element element in gu.UnitType.Elements)
            {
                if (element.Projectile != null)
                {
                    // The unit counts as a breacher if any of its elements can pick ammo against
                    // the current wall hit points.
                    ProjectileType bulletType = ProjectileManager.ChooseAmmo(gu.OwningPlayer, element.Projectile, settlement.WallHitPoints, firstTime);
                    if (bulletType != null)
                        return true;
                }
            }

            return false;
        }

        private void AddGarrisionPlan(Settlement settlement, int garrisonNeeded)
        {
            GarrisonPlan garrPlan = new GarrisonPlan(aiPlayer, settlement, garrisonNeeded);
            currentPlans.Add(garrPlan);
        }
    }
}
