/*
 * Drives an AI player's settlers by keeping one founding plan per settler unit, either aimed at a
 * candidate site or wandering at random. Each resource round, PrepareForResourceAllocation
 * recounts settlers, drops finished or failed plans and creates new ones. CalcDemandForStack and
 * AllocateSet then send each settler stack to the plan that bids most for it, and OrderUnits lets
 * each plan move or settle its stacks. Candidate sites start from the faction's AI hints. A plan
 * claims its site by removing it from the pool, and the site goes back into the pool when that
 * plan becomes invalid.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System.Collections.Generic;

namespace Irrelevant.Assets.Scripts.AI
{
// Handles settler production and unit grouping into settling planners.
    // Settler Recruitment after that is handled by SettlerRecruiter
	public class ColonizationPlanner : StackPlannerBase
	{
        /// <summary>
        /// Number of individual settler units the player owns, recounted at the start of every
        /// resource round; PrepareForResourceAllocation creates plans until there are at least this
        /// many.
        /// </summary>
        public int NumSettlers;
        /// <summary>
        /// Pool of candidate founding hexes that no plan has claimed yet. It is null after the
        /// deserialization constructor until PrepareForResourceAllocation rebuilds it.
        /// </summary>
        private List<SPos> targetAreas;
        /// <summary>
        /// Live founding plans; each plan accepts at most one settler stack per round.
        /// </summary>
        private List<FoundSettlementPlan> currentPlans = new List<FoundSettlementPlan>();

		public ColonizationPlanner (AIPlayer ap) : base (ap)
		{
            InitTargetAreas();
		}

        protected ColonizationPlanner() //for De-serialization only
        {
        }

        public override void OrderUnits()
        {
            foreach (FoundSettlementPlan plan in currentPlans)
            {
                // Each plan moves or settles only the stacks it was given in AllocateSet.
                plan.OrderUnits();
            }
        }

        // Work out maximum demand from this planner.
        public override float CalcDemandForStack(AIUnitList unitList)
        {
            // Stacks with no settler get zero demand, so fighting units are never drawn into
            // colonization.
            bool isSettlerSet = unitList.Units.Exists(x => x.UnitType.Capabilities.Has(CapabilityType.FoundSettlement));

            if (isSettlerSet)
            {
                // The bid is the best single plan's demand; since plans bid only Priority or
                // Priority/(dist+4), this is never negative.
                float maxPrior = 0.0f;
                foreach (FoundSettlementPlan fap in currentPlans)
                {
                    float demand  = fap.CalcDemandForStack(unitList);
                    if (demand > maxPrior)
                    {
                        maxPrior = demand;
                    }
                }
                return maxPrior;
            }
            else
            {
                return 0.0f;
            }
        }

        // We allocate new sets to them to always have the best path for each unit.
        public override bool InterestedInExistingStacks()
        {
            return true;
        }

        public override void AllocateSet(AIUnitList set)
        {
            // Registers the set with the base planner first. If every plan bids zero, the set
            // stays with this planner but no plan receives it.
            base.AllocateSet(set);

            FoundSettlementPlan best = null;
            float bestDemand = 0.0f;
            //look for best plan
            foreach (FoundSettlementPlan fap in currentPlans)
            {
                float demand = fap.CalcDemandForStack(set);
                // A strict comparison means that on equal bids the earlier plan in currentPlans
                // wins.
                if (demand > bestDemand)
                {
                    best = fap;
                    bestDemand = demand;
                }
            }
            //allocate
            if (best != null)
            {
                best.AllocateSet(set);
            }
        }

        public override void PrepareForResourceAllocation ()
		{
            base.PrepareForResourceAllocation();

            // The deserialization constructor does not call InitTargetAreas, so the pool is
            // rebuilt lazily here.
            if (targetAreas == null)
            {
                InitTargetAreas();
            }

            //unregister dead settler stacks and count live ones
            CountCurrentSettlers();
            
            // Child plans must prepare before the loop below, because that is where they clear
            // settlerAllocated and set Invalid when their site can no longer be founded.
            foreach (FoundSettlementPlan plan in currentPlans)
            {
                plan.PrepareForResourceAllocation();
            }

            foreach (FoundSettlementPlan plan in currentPlans)
            {
                //kill failed plans and re-draw settling areas
                if (plan.Invalid)
                {
                    // A plan that founded its settlement is also Invalid, so its area goes back
                    // into the pool too; MakeNewPlan later skips areas where founding is no longer
                    // allowed.
                    SPos settleArea = plan.TargetArea;
                    // Random plans have no real area. The Contains check stops the pool from
                    // getting duplicate entries.
                    if (plan.Random == false && targetAreas.Contains(settleArea) == false)
                        targetAreas.Add(settleArea);
                }
            }

            //remove invalid plans
            currentPlans.RemoveAll((x) => { return x.Invalid; });

            //make new plans for existing settler stacks until we have enough plans for live ones
            while (NumSettlers > currentPlans.Count)
            {
                // Each success adds one plan and removes one area, so the loop stops once there
                // are enough plans or the pool yields no site with positive priority.
                if (!MakeNewPlan())
                {
                    // Unable to find valid targets, fall back on random wandering
                    MakeRandomPlan();
                    // At most one random plan is added per round, even if several settlers still
                    // have no plan.
                    break;
                }
            }
        }

        public override List<GameUnit> WantToSplitSet(AIUnitList set)
        {
            // Returning null means the stack is not split.
            if (!set.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement))) return null;

            // Only the first settler is split off. A stack with two settlers gives up one of them
            // this call.
            GameUnit unit = set.Units.Find(x => x.UnitType.Has(CapabilityType.FoundSettlement));
            return new List<GameUnit>(1) { unit };
        }

        internal void RequestRecruitment()
        {
            // In survival strategy no settlers are requested at all.
            if (aiPlayer.GlobalDirector.StrategicMode == GlobalDirector.StrategyMode.Survival)
            {
                return;
            }

            // Culture is halved with integer division. Example: authority 3 and culture 5 give
            // 3+2=5, plus 2 is 7, and before turn 20 plus 2 is 9.
            int settlerMax = player.GetAuthority() + player.GetCulture() / 2;
            settlerMax += 2; // more aggressive expansion for more land
            if (GameController.CurrentTurn < 20)
            {
                settlerMax += 2; // and even more expansion during early turns
            }
            int numExisting = player.Stats.GetValue(CoreGame.Players.StatsRecorder.Stat.Settlements);
            // With a cap of 9, six settlements plus two settlers (8) would still pass this check,
            // but the next check stops at two settlers.
            if (numExisting + NumSettlers >= settlerMax) return;

            if (NumSettlers >= 2)
            {
                return;
            }

            // With no capital, recruitment is centred on hex (0,0).
            SPos hex = new SPos(0, 0);
            if (player.Capital != null)
            {
                hex = player.Capital.Square;
            }
            // The recruiter is created with a fixed priority of 100 and asked to plan immediately.
            SettlerRecruiter rec = new SettlerRecruiter(hex, aiPlayer, 100.0f);
            rec.PlanRecruitment();
        }

        internal override void OnDeserialized(AIPlayer ap)
        {
            base.OnDeserialized(ap);
            foreach (FoundSettlementPlan plan in currentPlans)
            {
                // Nested plans hold their own reference to the AI player, which must be restored
                // after loading as well.
                plan.OnDeserialized(ap);
            }
        }

        private void InitTargetAreas()
        {
            Faction.AIData aiHints = aiPlayer.Player.Faction.AIHints;
            List<SPos> locations = aiHints == null ? null : aiHints.FoundingLocations;
            if (locations != null)
            {
                // The faction's list is copied, so removing claimed areas from targetAreas leaves
                // the hints themselves untouched.
                targetAreas = new List<SPos>(locations);
            }
            else
            {
                targetAreas = new List<SPos>();
            }
        }

        /// <summary>
        /// Chooses one of six random nearby hexes for a settler stack on a random plan and orders
        /// the move. Hexes where a settlement can be founded are preferred first, and hexes farther
        /// from the player's settlements second.
        /// </summary>
        private static void MoveSettlerStackRandomly(AIPlayer aiPlayer, AIUnitList st)
        {
            Player player = aiPlayer.Player;
            SPos targetHex = new SPos(0, 0);
            HexMovePath bestPath = null;
            HexMovePath.MovementRestriction bestRestriction = HexMovePath.MovementRestriction.None;
            HexMoveCaps moveCaps = new HexMoveCaps(st.Units);
            // HexesPerTurn sets the half-width of the square window that random destinations are
            // drawn from.
            int maxMoveIncome = moveCaps.HexesPerTurn;
            int bestDistance = 0;
            bool bestCanFoundSettlement = false;

            //examine 6 random hexes around the settler, choose the one furthest from our settlements
            for (int i = 0; i < 6; i++)
            {
                // The offset is Range(2m+1) minus m, which centres the window on the stack's hex
                // in both X and Y.
                int hexX = st.Hex.X + aiPlayer.Random.Range(maxMoveIncome * 2 + 1) - maxMoveIncome;
                int hexY = st.Hex.Y + aiPlayer.Random.Range(maxMoveIncome * 2 + 1) - maxMoveIncome;
                SPos dest = new SPos(hexX, hexY);

                if (dest == st.Hex)
                {
                    continue;
                }

                //check that map bounds
                if(!SMap.Current.OnMap(dest))
                {
                    continue;
                }

                //check that dest could be reached
                if (!moveCaps.CanEndIn(dest))
                {
                    continue;
                }

                //check there is a path to it
                HexMovePath path = HexMovePath.GetPath(st.Hex, dest, player, moveCaps, bestRestriction, int.MaxValue);
                // The path search has no turn limit, so distant but reachable hexes still count.
                if (path == null)
                {
                    continue;
                }

                bool canFoundSettlement = SettlementHelper.CanFoundSettlement(aiPlayer.Player, dest);

                // Once a foundable hex has been kept, hexes where founding is not allowed are
                // skipped without further checks.
                if (bestCanFoundSettlement && !canFoundSettlement)
                {
                    continue;
                }

                // If the player has no settlements, this stays int.MaxValue, so each later
                // candidate with the same foundability replaces the current best.
                int distanceToNearestSett = int.MaxValue;

                foreach (Settlement setl in Settlement.OfPlayer(player))
                {
                    int dist = dest.Distance(setl.Square);
                    if (dist < distanceToNearestSett)
                        distanceToNearestSett = dist;

                    // Once any settlement is nearer than the current best distance, this candidate
                    // cannot win, so the scan stops early.
                    if (dist < bestDistance && canFoundSettlement == bestCanFoundSettlement)
                    {
                        break;
                    }
                }

                //improving choice just because you can found a city in that spot?
                if (distanceToNearestSett < bestDistance && canFoundSettlement == bestCanFoundSettlement)
                {
                    // Equal distances do not hit this continue, so ties go to the later sample. A
                    // foundable hex replaces a non-foundable best even when it is nearer.
                    continue;
                }

                bestCanFoundSettlement = canFoundSettlement;

                bestDistance = distanceToNearestSett;
                bestPath = path;
                targetHex = dest;
            }

            // Six failed samples leave the stack where it is for this turn.
            if (bestPath == null)
            {
                //wait..this settler is doomed, dont move it
                return;
            }

            st.OrderMove(player, bestPath, bestPath.FinalStepFacing());
        }

        private void CountCurrentSettlers()
        {
            // Units are counted, not stacks, so a stack carrying two settlers adds two.
            NumSettlers = 0;
            foreach (UnitStack stack in UnitStack.OfPlayer(player))
            {
                foreach (GameUnit unit in stack.Units)
                {
                    if (unit.UnitType.Has(CapabilityType.FoundSettlement))
                    {
                        NumSettlers++;
                    }
                }
            }
        }

        //we have settlers without plans, make a plan for them.
        private bool MakeNewPlan()
        {
            // Find all settler groups
            List<SPos> allyPositions = new List<SPos>();
            // Plans are scored against where settlers stand now, falling back to settlements
            // below.
            foreach (UnitStack stack in UnitStack.OfPlayer(player))
            {
                if (stack.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement)))
                {
                    allyPositions.Add(stack.LastMapPos);
                }
            }

            // Or settlements if there were none
            if (allyPositions.Count == 0)
            {
                foreach (Settlement setl in Settlement.OfPlayer(player))
                {
                    allyPositions.Add(setl.Square);
                }
            }

            // These start at (0,0). They are only used when a candidate area scores above zero.
            SPos bestTargetArea = new SPos(0, 0);
            SPos bestTargetPos = new SPos(0, 0);
            float bestAreaPrior = float.MinValue;
            float bestAreaPriority = float.MinValue;

            //Find nearest ally to each of the starting locations
            foreach (SPos area in targetAreas)
            {
                SPos testPos;
                float priority;

                //Get or estimate the best position for a settlement and its priority for current area.
                if (GetBestPosAndPriorityForArea(area, out testPos, out priority) == false)
                {
                    continue;
                }

                //try to find nearest settler/settlement
                int distanceToAlly = int.MaxValue;
                foreach (SPos ally in allyPositions)
                {
                    int dist = testPos.Distance(ally);
                    if (dist < distanceToAlly)
                        distanceToAlly = dist;
                }
                // For more practical calculations we need this actual prior
                float areaPrior = priority;

                //value hexes that have allies near to them really highly
                // priority is efficiency, higher better
                priority /= distanceToAlly + 4;

                // fuzz the priorities
                float rand = aiPlayer.Random.NextFloat() + 0.5f;

                priority *= rand;

                if (priority > bestAreaPriority)
                {
                    bestAreaPriority = priority;
                    // The plan stores the unscaled area priority; the distance scaling is redone
                    // per stack in FoundSettlementPlan.CalcDemandForStack.
                    bestAreaPrior = areaPrior;
                    bestTargetPos = testPos;
                    bestTargetArea = area;
                }
            }

            if (bestAreaPriority > 0.0f)
            {
                FoundSettlementPlan foundPlan = new FoundSettlementPlan(aiPlayer, bestTargetPos, bestTargetArea, bestAreaPrior);
                currentPlans.Add(foundPlan);
                //remove from list of settling areas
                targetAreas.Remove(bestTargetArea);
                return true;
            }

            return false;
        }
        private bool GetBestPosAndPriorityForArea(SPos targetArea, out SPos testPos, out float priority)
        {
            // The area hex itself is the proposed site. Its priority is a flat 1000 when founding
            // is allowed there, and -1 with a false result otherwise.
            testPos = targetArea;

            if (!SettlementHelper.CanFoundSettlement(player, targetArea))
            {
                priority = -1.0f;
                return false;
            }

            priority = 1000f;
            return true;
        }
        private void MakeRandomPlan()
        {
            // A random plan has no target or area, so both stay at their default (0,0).
            FoundSettlementPlan foundPlan = new FoundSettlementPlan(aiPlayer, 1000f);
            currentPlans.Add(foundPlan);
        }

        /// <summary>
        /// Plan to bring a single settler stack either to TargetPos and found a settlement there,
        /// or, when Random is set, to wander and settle opportunistically.
        /// </summary>
        private class FoundSettlementPlan : StackPlannerBase
        {
            public SPos TargetPos;
            public SPos TargetArea;
            public float Priority;
            /// <summary>
            /// Set once the target can no longer be founded or a settlement has been founded; the
            /// outer planner removes the plan on its next round.
            /// </summary>
            public bool Invalid;
            public bool Random;
            /// <summary>
            /// Cleared each round in PrepareForResourceAllocation, so a plan takes at most one
            /// settler stack per round.
            /// </summary>
            private bool settlerAllocated;

            public FoundSettlementPlan(AIPlayer aiPlayer, SPos target, SPos area, float priority) : base (aiPlayer)
            {
                TargetPos = target;
                TargetArea = area;
                Priority = priority;
            }
            public FoundSettlementPlan(AIPlayer aiPlayer, float priority) : base(aiPlayer)
            {
                Priority = priority;
                Random = true;
            }

            protected FoundSettlementPlan() { } //for De-serialization only

            public override float CalcDemandForStack(AIUnitList unitList)
            {
                // only one settler stack per plan
                if (settlerAllocated)
                {
                    return 0f;
                }

                //if haven't enough resources, find any Settler
                if (!settlerAllocated)
                {
                    bool isSettlerSet = unitList.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement));
                    if (!isSettlerSet) return 0.0f;                        
                }

                float prior = Priority;
                if (!Random)
                {
                    //measure distance
                    int dist = TargetPos.Distance(unitList.Hex);
                    if (dist < 4) dist = 4;//avoid [0;+) range..
                    prior /= (dist + 4);
                }

                // Random plans bid the full Priority, e.g. 1000, which beats any targeted plan of
                // the same Priority, since those top out at Priority/8.
                return prior;
            }

            public override void AllocateSet(AIUnitList unitList)
            {
                base.AllocateSet(unitList);

                if (settlerAllocated == false)
                {
                    // Sets with no settler can be allocated too, but they do not use up the plan's
                    // one slot.
                    settlerAllocated = unitList.Units.Exists(x => x.UnitType.Has(CapabilityType.FoundSettlement));
                }
            }

            public override void PrepareForResourceAllocation()
            {
                base.PrepareForResourceAllocation();
                settlerAllocated = false;

                // Random plans have no real TargetPos, so they are exempt from this check.
                if (!Random && !SettlementHelper.CanFoundSettlement(player, TargetPos))
                {
                    Invalid = true;
                }
            }

            public override void OrderUnits()
            {
                if (Random)
                {
                    OrderUnitsRandomly();
                    return;
                }

                foreach (AIUnitList set in allocatedUnitSets)
                {
                    //if not at the target yet
                    if (set.Hex != TargetPos)
                    {
                        //get settler there eventually
                        float turns;
                        // GetMovementPath also returns the estimated turn count, which OrderMove
                        // receives.
                        HexMovePath path = set.GetMovementPath(player, TargetPos, out turns);
                        if (path != null)
                        {
                            set.OrderMove(player, path, turns);
                        }
                        else
                        {
                            // An unreachable target makes the plan record the stack ID in
                            // unusedSetIDs instead of moving it.
                            unusedSetIDs.Add(set.StackID);
                        }
                    }
                    //if it is, build the settlement if we can
                    else
                    {
                        // A stack already on the target waits without orders if founding there has
                        // become impossible; PrepareForResourceAllocation then marks the plan
                        // invalid.
                        if (SettlementHelper.CanFoundSettlement(player, set.Hex))
                        {
                            Orders.FoundSettlement(player, set.Hex);
                            // Marking the plan invalid makes the outer planner drop it on the next
                            // round.
                            Invalid = true;
                        }
                    }
                }
            }

            private void OrderUnitsRandomly()
            {
                if(allocatedUnitSets.Count == 0)
                {
                    return;
                }

                foreach (AIUnitList set in allocatedUnitSets)
                {
                    // Settle on the spot most of the time if possible
                    bool settleTarget = false;
                    // When founding is allowed here, the stack settles with a chance of about two
                    // in three and otherwise keeps wandering.
                    if (SettlementHelper.CanFoundSettlement(player, set.Hex)
                        && aiPlayer.Random.NextFloat() < 0.67f)
                    {
                        settleTarget = true;
                    }

                    if (settleTarget)
                    {
                        Orders.FoundSettlement(player, set.Hex);
                        Invalid = true;
                    }
                    else
                    {
                        MoveSettlerStackRandomly(aiPlayer, set);
                    }
                }
            }

            public override bool HasSufficientResources()
            {
                // True only after a set containing a settler has been allocated this round.
                return settlerAllocated;
            }
        }

    }
}
