using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Neutronium;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// Takes stacks no other plan wants: disbands unneeded units, then sends the rest to encounters
    /// or friendly settlements and counts their idle turns.
    /// </summary>
    public class GatherUnusedUnitsPlanner : StackPlannerBase
    {
        private List<Pair<int, int>> unusedTurnCount = new List<Pair<int, int>>();

        public GatherUnusedUnitsPlanner(AIPlayer ap) : base(ap)
        {
        }

        protected GatherUnusedUnitsPlanner()
        {
        }

        public override void OrderUnits()
        {
            List<AIUnitList> actedOnUnitSets = new List<AIUnitList>();
            List<AIUnitList> toDisband = new List<AIUnitList>();

            // search for AI stacks that should be disbanded.
            foreach (AIUnitList unitSet in allocatedUnitSets)
            {
                // Check for disbanding units that are no longer useful.
                AIUnitList toD = GetSetToDisband(unitSet);
                if (toD != null)
                {
                    toDisband.Add(toD);
                }

                // When the whole set is disbanded it is skipped; a split-off part is disbanded
                // while the rest of the set moves on.
                if (toD == unitSet)
                {
                    // We've removed everything from this set that we wanted to disband
                    // So don't go on to try to send it somewhere help out.
                    continue;
                }

                actedOnUnitSets.Add(unitSet);
            }

            // Get rid of any units that should be disbanded
            foreach (AIUnitList unitSet in toDisband)
            {
                unitSet.Disband();
            }

            // Update all our turn counts
            UpdateUnusedTurnCounts(actedOnUnitSets);

            foreach (AIUnitList unitSet in actedOnUnitSets)
            {
                // see if unit stack is near an unexplored mapencounter
                if (unitSet.Units.Exists(unit => unit.HasLeader) && GoForEncounter(unitSet))
                {
                    continue;
                }

                // Don't move units inside a settlement
                if (Settlement.Map[unitSet.Hex])
                {
                    continue;
                }

                // If unit is in a friendly controlled square then send them to a settlement
                float ma;
                Settlement cs = ControlMap.ControllingSettlement(unitSet.Hex);
                if (cs != null && cs.Owner == player)
                {
                    // Units in a controlled square by us move to a settlement garrison
                    if (!cs.GarrisonStack.CanAddUnits(unitSet.Units))
                    {
                        continue;
                    }
                    HexMovePath goPath = unitSet.GetMovementPath(player, cs.Square, out ma);
                    if (goPath != null)
                    {
                        unitSet.OrderMove(player, goPath, ma);
                        continue;
                    }
                }

                // Send units to the closet friendly settlement
                Settlement closestSettlement = null;
                int closestDist = int.MaxValue;
                foreach (Settlement s in Settlement.OfPlayer(player))
                {
                    int dist = s.Square.Distance(unitSet.Hex);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closestSettlement = s;
                    }
                }

                if (closestSettlement != null)
                {
                    HexMovePath goPath = unitSet.GetMovementPath(player, closestSettlement.Square, out ma);
                    if (goPath != null)
                    {
                        unitSet.OrderMove(player, goPath, ma);
                        continue;
                    }
                }

                // We've tried everything, but cannot get the unit to go anywhere useful.
                // So, stop it from continuing along its current path
                unitSet.CancelOrders();
            }
        }

        private bool GoForEncounter(AIUnitList st)
        {
            // see if an mapencounter is close
            if (!MapEncounterInstance.Map.InRange(st.Hex, 12))
            {
                return false;
            }

            MapEncounterInstance encounter = null;
            int dist = int.MaxValue;
            List<MapEncounterInstance> meis = MapEncounterInstance.Map.GetAllInRange(st.Hex, 12);
            foreach (MapEncounterInstance mei in meis)
            {
                // Only encounters nobody has visited, on explored hexes, and not held by another
                // player's stack are candidates.
                if (mei.TurnFirstVisited != -1)
                {
                    continue;
                }
                int d = st.Hex.Distance(mei.Hex);
                if (d < dist)
                {
                    if (UnitStack.Map[mei.Hex])
                    {
                        UnitStack stack = UnitStack.GetStackAt(mei.Hex);
                        if (stack.Player != player)
                        {
                            continue;
                        }
                    }

                    if (!player.Knowledge.Explored(mei.Hex))
                    {
                        continue;
                    }

                    dist = d;
                    encounter = mei;
                }
            }

            if (encounter == null)
            {
                return false;
            }

            // Go for encounter
            float ma;
            HexMovePath hmp = st.GetMovementPath(player, encounter.Hex, out ma);
            if (hmp == null)
            {
                return false;
            }

            // Encounters more than 16 steps away are skipped even within the 12-hex range, since
            // terrain can make paths long.
            if (hmp.Steps.Count > 16)
            {
                return false;
            }

            st.OrderMove(player, hmp, ma);

            return true;
        }

        public override float CalcDemandForStack(AIUnitList unitList)
        {
            return 1;
        }

        public override bool InterestedInExistingStacks()
        {
            return true;
        }

        public override void AllocateSet(AIUnitList set)
        {
            base.AllocateSet(set);
        }

        internal override void OnDeserialized(AIPlayer ap)
        {
            base.OnDeserialized(ap);
            if (unusedTurnCount == null)
            {
                unusedTurnCount = new List<Pair<int, int>>();
            }
        }

        private AIUnitList GetSetToDisband(AIUnitList baseList)
        {
            // Bandits and peasant rebels never disband and keep no idle counters.
            if (player.Faction.IsBandit || player.Faction.IsPeasantRebel)
            {
                return null;
            }

            // Is there no more need to keep these units?
            Settlement cs = ControlMap.ControllingSettlement(baseList.Hex);
            bool isMine = cs != null && cs.Owner == player;

            if (!isMine)
            {
                // don't do anything with episodes with leaders oustide our own territory
                if (baseList.Units.Exists(x => x.HasLeader))
                {
                    return null;
                }
            }

            List<GameUnit> unitsToDisband = new List<GameUnit>();
            foreach (GameUnit gu in baseList.Units)
            {
                // Leader units and zero-upkeep units are never disbanded here.
                if (gu.HasLeader)
                {
                    continue;
                }

                if (gu.UnitType.UpkeepCost == 0) // allow them to preserve zero-upkeep units
                {
                    continue;
                }

                // In Deep or Extreme savings every other unit is disbanded wherever it is.
                if (aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Deep || 
                    aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Extreme)
                {
                    unitsToDisband.Add(gu);
                    continue;
                }

                if (isMine && gu.HomeSettlementID == cs.UniqueID && gu.UnitType.RecruitmentPool.DisbandedUnitsReturn)
                {
                    // Disband units that are here, from here, and are normally disbanded.
                    unitsToDisband.Add(gu);
                    continue;
                }

                // Outside our territory, units below experience 2 and under half strength are
                // dropped, e.g. 4 of 10 elements alive.
                if (!isMine && gu.ExperienceLevel < 2 && gu.NumLiveElements / (float)gu.NumElementsFullStrength < 0.5f)
                {
                    // Disband damaged, inexperienced units outside our territory
                    unitsToDisband.Add(gu);
                    continue;
                }

                int turnCounter = 0;
                Pair<int, int> counter = unusedTurnCount.Find(x => x.first == gu.UniqueID);
                if (counter != null)
                {
                    turnCounter = counter.second;
                }

                // In Moderate savings, a unit idle for even one counted turn is disbanded;
                // otherwise after more than 10 turns.
                if (turnCounter > 0 && aiPlayer.FinanceManager.SavingsMode == FinanceManager.SavingTypes.Moderate)
                {
                    unitsToDisband.Add(gu);
                    continue;
                }

                if (turnCounter > 10)
                {
                    // Disband units unused for over 10 turns
                    unitsToDisband.Add(gu);
                    continue;
                }
            }

            if (unitsToDisband.Count == 0)
            {
                return null;
            }

            if (unitsToDisband.Count == baseList.Units.Count)
            {
                return baseList;
            }

            // A partial disband splits the chosen units into a new set and leaves the rest in
            // baseList.
            return baseList.SplitOff(unitsToDisband);
        }

        private void UpdateUnusedTurnCounts(List<AIUnitList> unusedUnitSets)
        {
            if (player.Faction.IsBandit || player.Faction.IsPeasantRebel)
            {
                return;
            }

            List<GameUnit> unusedUnits = new List<GameUnit>();
            foreach (AIUnitList uls in unusedUnitSets)
            {
                unusedUnits.AddRange(uls.Units);
            }

            // delete disbanded units from our list, and create turn counters for new units
            unusedTurnCount.RemoveAll(x => !unusedUnits.Exists(y => y.UniqueID == x.first));

            foreach (Pair<int, int> turnCountPair in unusedTurnCount)
            {
                turnCountPair.second = turnCountPair.second + 1;
            }

            foreach (GameUnit gu in unusedUnits)
            {
                if (!unusedTurnCount.Exists(x => x.first == gu.UniqueID))
                {
                    unusedTurnCount.Add(new Pair<int, int>(gu.UniqueID, 0));
                }
            }
        }
    }
}
