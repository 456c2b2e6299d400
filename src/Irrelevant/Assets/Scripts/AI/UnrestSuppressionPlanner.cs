/*
 * Plans how an AI player deals with its settlements whose unsuppressed noble or peasant unrest is
 * above 50. Each resource-allocation round, PrepareForResourceAllocation throws away the previous
 * plans and builds one UnrestSuppressionPlan per troubled settlement, and each plan works out how
 * much suppression it needs. Demand, allocation and split requests for unit stacks are then passed
 * to those plans through the base-class helpers. Plans add up the suppression of the stacks given
 * to them, and RequestRecruitment starts an UnrestRecruiter for any plan still short, which rates
 * unit types by suppression per upkeep. OrderUnits then moves the allocated stacks toward their
 * settlements.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
    public class UnrestSuppressionPlanner : StackPlannerBase
    {
        #region Fields

        /// <summary>
        /// Rebuilt from scratch in every PrepareForResourceAllocation call, so a plan lasts only
        /// one allocation round.
        /// </summary>
        private List<UnrestSuppressionPlan> currentPlans = new List<UnrestSuppressionPlan>();

        #endregion

        public UnrestSuppressionPlanner(AIPlayer ap) : base(ap)
        {
        }

        #region Constructors

        protected UnrestSuppressionPlanner()
        {
        }

        #endregion

        /// <summary>
        /// Meant to run after stacks have been allocated: it reads each plan's remaining gap, so
        /// calling it before allocation would ask for the full need. Example: needed 25 and
        /// allocated 12 gives a recruiter asked for 13.
        /// </summary>
        public void RequestRecruitment()
        {
            foreach (var plan in currentPlans)
            {
                if (plan.HasSufficientResources()) continue;

                // The settlement's value becomes the recruiter's priority, so more valuable
                // settlements compete harder for recruits.
                var priority = AIValuer.ValueOfSettlement(plan.targetSettlement);
                // The float gap is truncated by the int cast below, so a gap of 0.6 asks for 0 and
                // the recruiter is done at once.
                var amountNeeded = plan.suppressionNeeded - plan.suppressionAllocated;

                // create a recruiter for this plan
                var recruiter = new UnrestRecruiter(aiPlayer, plan.targetSettlement, priority,
                    (int) amountNeeded, plan.suppressPeasants, plan.suppressNobles);
                recruiter.PlanRecruitment();
            }
        }

        public override void OrderUnits()
        {
            foreach (var plan in currentPlans)
            {
                plan.OrderUnits();
            }
        }

        public override float CalcDemandForStack(AIUnitList unitSet)
        {
            return CalcDemandForSetHelper(currentPlans, unitSet);
        }

        public override bool InterestedInExistingStacks()
        {
            if (currentPlans.Count == 0)
                return false;

            return true;
        }

        /// <summary>
        /// The base records the stack first, and then the helper hands it to the plans so they can
        /// add its suppression.
        /// </summary>
        public override void AllocateSet(AIUnitList set)
        {
            base.AllocateSet(set);

            AllocateSetHelper(currentPlans, set);
        }

        /// <summary>
        /// The list is rebuilt if it came back null, so the loop below has something to iterate;
        /// each plan is then re-linked to the player.
        /// </summary>
        internal override void OnDeserialized(AIPlayer ap)
        {
            if (currentPlans == null)
                currentPlans = new List<UnrestSuppressionPlan>();
            base.OnDeserialized(ap);

            foreach (var usp in currentPlans)
            {
                usp.OnDeserialized(ap);
            }
        }

        /// <summary>
        /// This must run before demand and allocation in a round, because it clears the plans, and
        /// each plan resets its allocated suppression to zero.
        /// </summary>
        public override void PrepareForResourceAllocation()
        {
            base.PrepareForResourceAllocation();
            currentPlans.Clear();

            // look through all settlements and see if any have a significant unrest
            foreach (var set in Settlement.OfPlayer(player))
            {
                var nobleTrouble = HasNobleUnrest(set);
                // A settlement can have both kinds of trouble; the plan then suppresses both and
                // needs the larger of the two amounts.
                var peasTrouble = HasPeasantUnrest(set);

                if (!nobleTrouble && !peasTrouble)
                    continue;

                const int unitsNeeded = 2;
                var set2 = new UnrestSuppressionPlan(aiPlayer, set, unitsNeeded, nobleTrouble, peasTrouble);
                currentPlans.Add(set2);
            }

            foreach (var usp in currentPlans)
            {
                usp.PrepareForResourceAllocation();
            }
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set)
        {
            return SplitSetHelper(currentPlans, set);
        }

        #region Unrest Settlements

        /// <summary>
        /// The test is strictly greater than 50, so unrest of exactly 50 does not create a plan.
        /// </summary>
        private static bool HasNobleUnrest(Settlement set)
        {
            return set.Unrest.UnsuppressedNobleUnrest() > 50;
        }

        private static bool HasPeasantUnrest(Settlement set)
        {
            return set.Unrest.UnsuppressedPeasantUnrest() > 50;
        }

        #endregion

        #region Recruitment

        /// <summary>
        /// Recruitment planner for a single settlement. It keeps reserving units until the
        /// suppression they add reaches the amount it was asked for.
        /// </summary>
        private class UnrestRecruiter : RecruitmentPlannerBase
        {
            #region Fields

            private readonly Settlement targetSettlement;
            private readonly SPos targetPos;
            private readonly int suppressionNeeded;
            /// <summary>
            /// Raised only by UnitReserved; once it reaches suppressionNeeded, IsDone is true and
            /// every unit type scores zero.
            /// </summary>
            private int suppressionAdded;
            private readonly bool suppressPeasants;
            private readonly bool suppressNobles;

            #endregion

            public UnrestRecruiter(AIPlayer player, Settlement target, float priority, int supToAdd, bool peasants,
                bool nobles) : base(player, priority)
            {
                targetSettlement = target;
                targetPos = targetSettlement.Square;
                suppressionNeeded = supToAdd;
                suppressNobles = nobles;
                suppressPeasants = peasants;
            }

            protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
            {
                // Among the available recruitment locations, the one closest to the troubled
                // settlement is chosen.
                return GetClosestAvailableLocationIndex(src, unitTypeIndex, targetPos);
            }

            protected override bool InterestedInLocation(RecruitmentSource rs)
            {
                // Only sources strictly fewer than 10 hexes from the target are considered.
                return (rs.Settlement.Square.Distance(targetPos) < 10);
            }

            /// <summary>
            /// A score of zero excludes a unit type. Non-combat, artillery, naval,
            /// settlement-founding and pool-less types are excluded, and so is any type whose pool
            /// would join the rebels being suppressed.
            /// </summary>
            protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
            {
                if (ut.NonCombat)
                    return 0f;

                if (suppressionAdded >= suppressionNeeded)
                    return 0f;

                if (ut.Category == UnitType.UnitCategory.Artillery || ut.Category == UnitType.UnitCategory.Naval)
                    return 0f;

                if (ut.RecruitmentPool == null)
                    return 0f;

                if (ut.Has(CapabilityType.FoundSettlement))
                    return 0f;

                if (suppressPeasants && ut.RecruitmentPool.WillJoingPeasentRebels)
                    return 0f;

                if (suppressNobles && ut.RecruitmentPool.WillJoingNobleRebels)
                    return 0f;

                var noble = 0;
                var peasant = 0;
                if (suppressNobles)
                {
                    noble = SettlementRules.GetNobleSuppressionValue(ut);
                }
                if (suppressPeasants)
                {
                    peasant = SettlementRules.GetPeasantSuppressionValue(ut);
                }

                // The larger of the enabled suppression values is used. Example: noble 3 and
                // peasant 5 gives 50 after the scaling; with upkeep 4 the integer sum 50*20/4
                // gives 250. Zero upkeep leaves 50.
                var val = noble > peasant ? noble : peasant;
                val *= 10;

                // prioritize cheaper units
                if (ut.UpkeepCost > 0)
                    val = val*20/ut.UpkeepCost;

                return val;
            }

            protected override bool IsDone()
            {
                return suppressionAdded >= suppressionNeeded;
            }

            protected override bool OkToProceed()
            {
                return true;
            }

            /// <summary>
            /// Uses the same larger-of-enabled-values rule as the scoring, but without the upkeep
            /// scaling, so the running total tracks real suppression.
            /// </summary>
            protected override void UnitReserved(RecruitmentSource src, UnitType ut)
            {
                var noble = suppressNobles ? SettlementRules.GetNobleSuppressionValue(ut) : 0;
                var peasant = suppressPeasants ? SettlementRules.GetPeasantSuppressionValue(ut) : 0;

                if (noble > peasant)
                {
                    suppressionAdded += noble;
                }
                else
                {
                    suppressionAdded += peasant;
                }
            }
        }

        #endregion

        /// <summary>
        /// Holds one settlement's suppression need and the stacks sent to it, and moves those
        /// stacks toward it.
        /// </summary>
        private class UnrestSuppressionPlan : StackPlannerBase
        {
            public bool suppressNobles;
            public bool suppressPeasants;
            public Settlement targetSettlement;
            public SPos targetPos;
            public float suppressionAllocated;
            public float suppressionNeeded;

            private int targetModifer = 1;

            public UnrestSuppressionPlan(AIPlayer aiPlayer, Settlement set, int numUnits, bool nobleTrouble,
                bool peasantTrouble) : base(aiPlayer)
            {
                suppressNobles = nobleTrouble;
                suppressPeasants = peasantTrouble;
                targetSettlement = set;
                targetPos = targetSettlement.Square;
            }

            protected UnrestSuppressionPlan()
            {
            }

            #region Acquisition

            /// <summary>
            /// Returns null when every unit is wanted and none has a leader. When every unit is
            /// wanted but some have leaders, it returns the units with leaders. Otherwise it
            /// returns the units that WantUnit accepts.
            /// </summary>
            public override List<GameUnit> WantToSplitSet(AIUnitList set)
            {
                Predicate<GameUnit> acq = x => !WantUnit(x);
                Predicate<GameUnit> acr = x => x.HasLeader;

                var hasUnwanted = set.Units.Exists(acq);
                var hasLeader = set.Units.Exists(acr);

                if (!hasUnwanted && !hasLeader) return null;

                if (!hasUnwanted && hasLeader)
                    return set.Units.FindAll(x => x.HasLeader);

                var splitList = new List<GameUnit>();

                foreach (var unit in set.Units)
                {
                    if (!WantUnit(unit)) continue;

                    splitList.Add(unit);
                }

                return splitList;
            }

            /// <summary>
            /// Demand is the wanted suppression, including that of any attached leader, divided by
            /// distance. It is zero once the need is covered.
            /// </summary>
            public override float CalcDemandForStack(AIUnitList unitList)
            {
                // if we have whatever we can stop
                if (suppressionAllocated >= suppressionNeeded)
                    return 0;

                float strength = 0;

                foreach (var unit in unitList.Units)
                {
                    if (!WantUnit(unit)) continue;

                    strength += SuppressionValue(unit);

                    if (unit.HasLeader)
                    {
                        var l = Leader.GetLeader(unit);
                        if (l != null)
                            strength += SuppressionValue(l);
                    }
                }

                // Distance is clamped to at least 4, so nearby stacks are not favoured without
                // limit. Example: strength 20 at distance 2 gives 5, and at distance 8 gives 2.5.
                var distance = targetPos.Distance(unitList.Hex);
                if (distance < 4)
                    distance = 4;

                strength /= distance;

                strength *= targetModifer;

                return strength;
            }

            /// <summary>
            /// Every unit in the stack adds to the allocated total, plus its leader's value when
            /// GetLeader returns one; WantUnit is not checked here.
            /// </summary>
            public override void AllocateSet(AIUnitList unitList)
            {
                base.AllocateSet(unitList);

                foreach (var unit in unitList.Units)
                {
                    suppressionAllocated += SuppressionValue(unit);

                    if (!unit.HasLeader) continue;

                    if (Leader.GetLeader(unit) is Leader l)
                        suppressionAllocated += SuppressionValue(l);
                }
            }

            #endregion

            /// <summary>
            /// The need is unrest above 40, which is below the 50 that creates a plan. Example:
            /// noble 65 and peasant 55 with both enabled gives max(25, 15) = 25.
            /// </summary>
            public override void PrepareForResourceAllocation()
            {
                base.PrepareForResourceAllocation();

                suppressionAllocated = suppressionNeeded = 0;

                if (suppressNobles)
                {
                    suppressionNeeded = targetSettlement.Unrest.UnsuppressedNobleUnrest() - 40f;
                }

                if (suppressPeasants)
                {
                    var peasNeeded = targetSettlement.Unrest.UnsuppressedPeasantUnrest() - 40f;

                    if (peasNeeded > suppressionNeeded)
                        suppressionNeeded = peasNeeded;
                }
            }

            public override void OrderUnits()
            {
                // order units to move into position
                foreach (var unitList in allocatedUnitSets)
                {
                    // A stack counts as in place on the settlement hex, or next to it when the
                    // garrison cannot take its units.
                    var done = unitList.Hex == targetPos;

                    if (!done)
                    {
                        if (!targetSettlement.GarrisonStack.CanAddUnits(unitList.Units) && 
                            SettlementHelper.DistanceToSettlement(targetSettlement, unitList.Hex) == 1)
                        {
                            done = true;
                        }
                    }

                    if (!done)
                    {
                        float cost;
                        // A stack with no path is released: its ID goes into unusedSetIDs. A stack
                        // already in place has its orders cancelled so it stays put.
                        var path = unitList.GetMovementPath(player, targetPos, out cost);

                        if (path != null)
                        {
                            unitList.OrderMove(player, path, cost);
                        }
                        else
                        {
                            // don't want it anymore
                            unusedSetIDs.Add(unitList.StackID);
                        }
                    }
                    else
                    {
                        unitList.CancelOrders();
                    }
                }
            }

            public override bool HasSufficientResources()
            {
                return suppressionAllocated >= suppressionNeeded;
            }

            public override bool InterestedInExistingStacks()
            {
                return true;
            }

            /// <summary>
            /// Units with a leader are always wanted, even ones that would join the rebels.
            /// Settlement founders are always rejected. Any other unit is rejected if its pool
            /// would join a rebel side that is being suppressed.
            /// </summary>
            private bool WantUnit(GameUnit gu)
            {
                if (gu.HasLeader) return true;

                var pool = gu.UnitType.RecruitmentPool;
                var bad = false;

                if (pool != null)
                {
                    if (suppressNobles)
                    {
                        if (pool.WillJoingNobleRebels)
                            bad = true;
                    }

                    if (suppressPeasants)
                    {
                        if (pool.WillJoingPeasentRebels)
                            bad = true;
                    }
                }

                if (gu.UnitType.Has(CapabilityType.FoundSettlement))
                    return false;

                return !bad;
            }

            /// <summary>
            /// Returns the larger of the enabled noble and peasant values, or 0 when neither kind
            /// is being suppressed.
            /// </summary>
            private float SuppressionValue(Leader ldr)
            {
                float pValue = 0;
                float nValue = 0;
                if (suppressNobles)
                    nValue = SettlementRules.GetNobleSuppressionValue(ldr);
                if (suppressPeasants)
                    pValue = SettlementRules.GetPeasantSuppressionValue(ldr);

                if (nValue > pValue)
                    return nValue;

                return pValue;
            }

            /// <summary>
            /// The same rule as the leader overload, applied to a unit.
            /// </summary>
            private float SuppressionValue(GameUnit gu)
            {
                float pValue = 0;
                float nValue = 0;
                if (suppressNobles)
                    nValue = SettlementRules.GetNobleSuppressionValue(gu);
                if (suppressPeasants)
                    pValue = SettlementRules.GetPeasantSuppressionValue(gu);

                if (nValue > pValue)
                    return nValue;

                return pValue;
            }
        }
    }
}
