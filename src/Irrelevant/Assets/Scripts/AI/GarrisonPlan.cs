/*
 * Plans to garrison a settlement with a set number of units. PrepareForResourceAllocation resets
 * the allocated-unit count. CalcDemandForStack then scores nearby combat stacks, and AllocateSet
 * adds each accepted stack's units to the count. OrderUnits moves allocated stacks to the
 * settlement square, and RequestRecruitment asks for the units still missing.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
    public class GarrisonPlan : StackPlannerBase
    {
        public CoreGame.Settlements.Settlement targetSettlement;
        public SPos targetPos;
        public int numUnitsNeeded;
        protected int unitsAllocated;
        /// <summary>
        /// Multiplier on the combat demand; it stays at 1 unless set elsewhere.
        /// </summary>
        protected float targetModifer = 1;

        public GarrisonPlan(AIPlayer aiPlayer, CoreGame.Settlements.Settlement set, int numUnits)
            : base(aiPlayer)
        {
            targetSettlement = set;
            targetPos = set.Square;
            numUnitsNeeded = numUnits;
        }

        protected GarrisonPlan()
        {
        }

        public override float CalcDemandForStack(AIUnitList unitList)
        {
            // Demand drops to zero once enough units are allocated. The count is in units, so the
            // last stack accepted can take it past numUnitsNeeded.
            if (unitsAllocated >= numUnitsNeeded)
            {
                return 0;
            }

            int dist = targetPos.Distance(unitList.Hex);
            if (dist > 4)
            {
                return 0;
            }

            // Get combat worth
            float demand = 0;
            // Non-combat units and units that stay static in battle add nothing. A stack of only
            // such units therefore scores 0.
            foreach (GameUnit unit in unitList.Units)
            {
                if (unit.UnitType.NonCombat || unit.UnitType.IsStaticInBattle)
                {
                    continue;
                }

                demand += AIValuer.GetCombatValue(unit);
            }

            demand *= targetModifer;

            // Reduce demand based on location
            if (dist != 0)
            {
                // Stacks farther away are worth less. Example: combat value 30 at distance 2 gives
                // 30 / 3 = 10, while a stack already on the square keeps its full 30.
                demand /= (dist+1);
            }

            return demand;
        }

        public override void AllocateSet(AIUnitList unitList)
        {
            base.AllocateSet(unitList);
            unitsAllocated += unitList.Units.Count;
        }

        public override bool InterestedInExistingStacks()
        {
            return true;
        }

        public override void PrepareForResourceAllocation()
        {
            base.PrepareForResourceAllocation();
            unitsAllocated = 0;
        }

        public override void OrderUnits()
        {
            foreach (AIUnitList unitSet in allocatedUnitSets)
            {
                bool arrived = unitSet.Hex == targetPos;
                // If the garrison cannot take this stack, waiting on an adjacent hex counts as
                // arrival, so the stack stops instead of trying to enter.
                if (!arrived && !targetSettlement.GarrisonStack.CanAddUnits(unitSet.Units) 
                    && CoreGame.Settlements.SettlementHelper.DistanceToSettlement(targetSettlement, unitSet.Hex) == 1)
                {
                    arrived = true;
                }

                if (!arrived)
                {
                    float cost;
                    CoreGame.HexMovement.HexMovePath path = unitSet.GetMovementPath(player, targetPos, out cost);
                    if (path != null)
                    {
                        unitSet.OrderMove(player, path, cost);
                    }
                    else
                    {
                        // Stacks with no path are recorded in unusedSetIDs rather than being
                        // moved.
                        unusedSetIDs.Add(unitSet.StackID);
                    }
                    continue;
                }

                // We are there, so cancel orders
                unitSet.CancelOrders();
            }
        }

        public override bool HasSufficientResources()
        {
            return unitsAllocated > 0;
        }

        public void RequestRecruitment()
        {
            if (unitsAllocated < numUnitsNeeded)
            {
                // Look for new units
                int localPrio = targetSettlement.PopManager.TotalPopulation * 3 + 100;
                EmergencyDefenseRecruiter ra = new EmergencyDefenseRecruiter(targetSettlement, aiPlayer,
                    localPrio, numUnitsNeeded - unitsAllocated);
                ra.PlanRecruitment();
            }
        }
    }
}
