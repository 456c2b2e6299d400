using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using System.Collections.Generic;
using System.Linq;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement
{
    static class HexAccessManager
    {
        /// <summary>
        /// Every unit stack is attached to a hex and if multiple stacks in hex this keeps track of them
        /// This is used soley by the hex movement code to control move order etc
        /// </summary>
        static Dictionary<int, List<UnitStack>> occupiedHexes;
        static Dictionary<int, List<WaitingStack>> waitingToEnter;
        static Dictionary<int, int> battleHexes;
        static SparseOccupationMap<UnitStack> movementTrackMap;
        static SparseOccupationMap<UnitStack> adjacentMoveTrackMap;
        private class WaitingStack
        {
            public UnitStack Stack;
            public SPos CurrentPos;
            public WaitingStack(UnitStack st, SPos pos)
            {
                Stack = st;
                CurrentPos = pos;
            }
        }


        /// <summary>
        ///  Called when starting to process a new game from scratch
        /// </summary>
        public static void Reset()
        {
            // movementTrackMap and adjacentMoveTrackMap are not reset here; they are built by
            // CreateMovePathMapForTurn.
            occupiedHexes = new Dictionary<int, List<UnitStack>>();
            waitingToEnter = new Dictionary<int, List<WaitingStack>>();
            battleHexes = new Dictionary<int, int>();

            // Must run after the dictionaries are replaced, because stacks claim their start hexes
            // into the new occupiedHexes.
            UnitStack.AllStacksClaimStartHex();
        }

        /// <summary>
        /// Called when we are about to destroy a map and want to release references to speed up gabage collection
        /// </summary>
        public static void ReleaseData()
        {
            occupiedHexes = null;
            waitingToEnter = null;
            battleHexes = null;
            movementTrackMap = null;
            adjacentMoveTrackMap = null;
        }

        /// <summary>
        /// Called immediately after a stack has successfully moved into a new hex
        /// </summary>
        public static void ClaimHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);
     
            List<UnitStack> stacksInHex;
            if (occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                // A duplicate claim is logged and ignored, so a stack is never listed twice in one
                // hex.
                if (stacksInHex.Contains(st))
                {
                    MyDebug.Error("Battle", "Adding duplicate army to occupied hex " + hex);
                    return;
                }

                stacksInHex.Add(st);
            }
            else
            {
                List<UnitStack> newHexStackList = new List<UnitStack>(4);
                newHexStackList.Add(st);
                occupiedHexes.Add(hash, newHexStackList);
            }
        }

        /// <summary>
        /// Called immediatly after a stack has left a hex
        /// </summary>
        public static void ReleaseHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);

            List<UnitStack> stacksInHex;
            if (occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                if (!stacksInHex.Contains(st))
                {
                    MyDebug.Error("Battle", "Removing army from hex it is not in " + hex);
                }
                // The hex entry stays even once its list is empty. IsClaimedByAny treats an
                // empty list as unclaimed.
                stacksInHex.Remove(st);
            }
            else
            {
                MyDebug.Error("Battle", "Removing army from empty hex");
            }

        }

        /// <summary>
        /// True if the specified stack is listed in the specified hex
        /// </summary>
        public static bool CheckStackClaimsHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);

            List<UnitStack> stacksInHex;
            if (occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                return stacksInHex.Contains(st);
            }

            return false;
        }



        /// <summary>
        /// Stack is waiting for the hex to become free
        /// </summary>
        public static void WaitForHex(UnitStack st, SPos currentPos, SPos targetPos)
        {
            int targetHash = GetPositionHash(targetPos);
            List<WaitingStack> alreadyWaitingList;
            if (waitingToEnter.TryGetValue(targetHash, out alreadyWaitingList))
            {
                MyDebug.Assert(!alreadyWaitingList.Exists(x => x.Stack == st), "Battle", "Adding duplicate to waiting list " + targetPos);
                // The stack's current hex is stored with it, so the deadlock check can match
                // stacks waiting to swap between two hexes.
                alreadyWaitingList.Add(new WaitingStack(st, currentPos));
            }
            else
            {
                List<WaitingStack> newWaitingList = new List<WaitingStack>(4);
                newWaitingList.Add(new WaitingStack(st, currentPos));
                waitingToEnter.Add(targetHash, newWaitingList);
            }
        }

        /// <summary>
        /// No longer waiting for the hex to become free 
        /// Stack probably going to follow some other course of action
        /// </summary>
        public static void ClearWaitingForHex(UnitStack st, SPos hex)
        {
            int hash = GetPositionHash(hex);
            List<WaitingStack> waitingInHex;
            if (waitingToEnter.TryGetValue(hash, out waitingInHex))
            {
                WaitingStack wStackObject = waitingInHex.Find(x => x.Stack == st);
                MyDebug.Assert(wStackObject != null, "Battle", "Removing army from hex it is not waiting for " + hex);
                // After a failed assert, Remove(null) finds nothing and leaves the list as it was.
                waitingInHex.Remove(wStackObject);
            }
            else
            {
                MyDebug.Error("Battle", "Removing army from empty waiting list");
            }
        }

        /// <summary>
        /// Decicion for how a stack should behave when moving into a particlaur hex in this situation
        /// </summary>
        public static EnterHexTestResult CanEnterHex(UnitStack movingStack, SPos currentPos, SPos targetPos)
        {
            // A hex holding a fleeing stack, or one a stack left while under a battle controller,
            // can never be entered; movers wait until it clears.
            if (IsRetreatPosition(targetPos))
            {
                return EnterHexTestResult.Wait;
            }

            int targetHash = GetPositionHash(targetPos);
            // A hex in the battle set whose battle cannot be found falls through to the normal
            // occupancy checks after logging an error.
            if(battleHexes.ContainsKey(targetHash))
            {
                BattleInstance battle = BattleManager.GetBattleContainingHex(targetPos);
                if (battle != null)
                {
                    if (battle.CanJoinBattle(movingStack))
                    {
                        return EnterHexTestResult.EnteredBattleHex;
                    }
                    else
                    {
                        return EnterHexTestResult.Wait;
                    }
                }
                else
                {
                    MyDebug.Error("Battles", "Hex marked as battle hex, but no battle contains it " + targetPos );
                }
            }

            List<UnitStack> stacksInTargetHex;
            if (occupiedHexes.TryGetValue(targetHash, out stacksInTargetHex) && stacksInTargetHex.Count > 0)
            {
                // A stack already listed in the target counts as entered, which stops it from
                // testing the same move again and again.
                if (stacksInTargetHex.Contains(movingStack))
                {
                    return EnterHexTestResult.Enter;    ///   stops same stack repeatedly checking if it can move first to the other hex
                }

                int numUnitsInHex = 0;
                // Only same-player stacks whose final hex this turn is the target count here;
                // stacks just passing through are left out.
                int numUnitsInHexFinalPos = 0;  /// Number of units that should come out the other end of the hex
                int minAllowedUnits = movingStack.GetMaxUnitsAllowed();
                // Smallest unit cap among the mover and every same-player stack here; a single
                // stack with a low cap limits the whole hex.
                foreach (UnitStack blockingStack in stacksInTargetHex)
                {
                    // deal here with situations that are always the case, regardless whether a stack owner belongs to your team and or they are an ally or what not

                    if (!blockingStack.CanBeAttacked())
                    {
                        return EnterHexTestResult.Wait;
                    }

                    if (blockingStack.UnderBattleController && !blockingStack.CurrentBattle.Over)
                    {
                        if (blockingStack.CurrentBattle.CanJoinBattle(movingStack))
                        {
                            return EnterHexTestResult.Fight;
                        }
                        else
                        {
                            return EnterHexTestResult.Wait;
                        }
                    }


                    // deal with same team
                    if (blockingStack.Player == movingStack.Player)
                    {
                        numUnitsInHex += blockingStack.NumUnits;
                        if (blockingStack.FinalHexThisTurn() == targetPos)
                        {
                            numUnitsInHexFinalPos += blockingStack.NumUnits;
                        }
                        int maxAllowed = blockingStack.GetMaxUnitsAllowed();
                        if (maxAllowed < minAllowedUnits)
                        {
                            minAllowedUnits = maxAllowed;
                        }
                        continue;
                    }

                    // An empty stack that is not a settlement does not block
                    if (blockingStack.NumUnits == 0)
                    {
                        Settlement s = Settlement.Map.Get(blockingStack.LastMapPos);
                        if (s == null)
                        {
                            continue;
                        }
                    }

                    if (IsOnlyNonCombatUnits(movingStack))
                    {
                        return EnterHexTestResult.Wait;
                    }

                    //  anything else is a blocking stack - if it is an enemy we may choose to attack it
                    if (!movingStack.AnyHaveOffensiveBattlePlans() && movingStack.TargetStack == null)
                    {
                        return EnterHexTestResult.Wait;
                    }

                    if (DipHelper.CanFight(movingStack, blockingStack.Player, targetPos))
                    {
                        if (IsRetreatPosition(blockingStack.LastMapPos))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        // Overstacking on either side stops an attack, so a battle never starts
                        // with more units in a hex than allowed.
                        if (HexOverstacked(targetPos)
                            || HexOverstacked(currentPos))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        if (!CanAttackAllStacksInHex(movingStack, stacksInTargetHex))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        if (!AllStacksInHexCouldJoinABattle(currentPos))
                        {
                            return EnterHexTestResult.Wait;
                        }

                        Settlement s = Settlement.Map.Get(targetPos);
                        if (s != null)
                        {
                            if (!SettlementHelper.CanAttackSettlement(s, movingStack))
                            {
                                return EnterHexTestResult.Stop;
                            }

                            // An empty, unwalled enemy settlement is taken by just moving in, with
                            // no battle.
                            if (blockingStack.NumUnits == 0 && s.WallLevel == 0)
                            {
                                return EnterHexTestResult.Enter;            /// kind of hacky..
                            }
                        }


                        return EnterHexTestResult.Fight;
                    }
                    else
                    {
                        return EnterHexTestResult.Wait;
                    }


                }


                // Check hex max units per hex
                if (numUnitsInHex + movingStack.NumUnits <= minAllowedUnits)
                {
                    return EnterHexTestResult.Enter;
                }
                else if (numUnitsInHexFinalPos + movingStack.NumUnits > minAllowedUnits)
                {
                    return EnterHexTestResult.MustPassThrough;
                }
                else if(TestAllowMoveToAvoidDeadlock(movingStack, currentPos, targetPos))
                {
                    return EnterHexTestResult.Enter;
                }
                else
                {
                    return EnterHexTestResult.Wait;
                }
            }

            // All hexes welcome settlements of our owner
            if (Settlement.Map[targetPos])
            {
                Settlement s = Settlement.Map.Get(targetPos);
                if (s.Owner == movingStack.Player)
                {
                    return EnterHexTestResult.Enter;
                }
            }

            // Add adjacent stack checks here (zone of control)
            EnterHexTestResult adjacentHexRes = NeedToFightAdjacentStacks(movingStack, targetPos);
            // An adjacent fight is turned down when the mover has no combat units, when its
            // current hex cannot fully join a battle, or when that hex is overstacked.
            if (adjacentHexRes == EnterHexTestResult.Fight)
            {
                if (IsOnlyNonCombatUnits(movingStack))
                {
                    return EnterHexTestResult.Wait;
                }

                if (!AllStacksInHexCouldJoinABattle(currentPos))
                {
                    return EnterHexTestResult.Wait;
                }

                if (HexOverstacked(currentPos))
                {
                    return EnterHexTestResult.Wait;
                }

            }
            else if(adjacentHexRes == EnterHexTestResult.Enter)
            {
                // we are entering a settlement site that has just been vacated - probably by a stack that was in a battle there - which is this one!
                // So just go ahead and take it
                if (Settlement.Map[targetPos])
                {
                    Settlement s = Settlement.Map.Get(targetPos);
                    if (!DipHelper.CanFight(movingStack.Player, s.Owner, targetPos))
                    {
                        return EnterHexTestResult.Stop;
                    }
                }
            }

            return adjacentHexRes;
        }


        /// <summary>
        /// Counts only stacks whose LastMapPos is this hex, but takes the smallest cap from every
        /// stack listed here, with 8 as the upper limit.
        /// </summary>
        public static bool HexOverstacked(SPos pos)
        {
            int hash = GetPositionHash(pos);
            List<UnitStack> stacksInHex;
            if (!occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                return false;
            }

            int numUnits = 0;
            int minAllowedUnits = 8;            // hard-code alert
            foreach(UnitStack st in stacksInHex)
            {
                if (st.LastMapPos == pos)
                {
                    numUnits += st.NumUnits;
                }
                int maxAllowed = st.GetMaxUnitsAllowed();
                if(maxAllowed < minAllowedUnits)
                {
                    minAllowedUnits = maxAllowed;
                }
            }

            if (numUnits > minAllowedUnits)
            {
                return true;
            }
            return false;
        }

        // Check if any combat troops in hex .. could do without this func and add it into the one below
        static bool AllStacksInHexCouldJoinABattle(SPos pos)
        {
            bool canFight = HexForcesFullBattle(pos);

            int hash = GetPositionHash(pos);
            List<UnitStack> stacksInHex;
            if (occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                foreach (UnitStack st in stacksInHex)
                {
                    if (!st.CanBeAttacked())
                    {
                        return false;
                    }

                    if (!st.ForceUseElements && canFight)
                    {
                        return false;
                    }

                }
            }

            return true;
        }


        /// <summary>
        /// Every defender must be attackable, must be in a battle the mover may join, and must be
        /// ready for a full battle if its hex is visible to a human.
        /// </summary>
        static bool CanAttackAllStacksInHex(UnitStack movingStack, List<UnitStack> targetStacks)
        {
            foreach (UnitStack blockingStack in targetStacks)
            {
                if (!blockingStack.CanBeAttacked())
                {
                    return false;
                }

                if (blockingStack.UnderBattleController && !blockingStack.CurrentBattle.CanJoinBattle(movingStack))
                {
                    return false;
                }

                if (!blockingStack.ForceUseElements && HexForcesFullBattle(blockingStack.LastMapPos))
                {
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// True if the hex position contains an army in battle retreat mode
        /// </summary>
        public static bool IsRetreatPosition(SPos pos)
        {
            List<UnitStack> occupying;
            int hash = GetPositionHash(pos);
            if (occupiedHexes.TryGetValue(hash, out occupying))
            {
                foreach (UnitStack st in occupying)
                {
                    if (st.Order == UnitStack.StackOrder.Flee)
                    {
                        return true;
                    }
                    // A stack under a battle controller that is listed here while its LastMapPos
                    // is elsewhere is treated as retreating through this hex.
                    if (st.UnderBattleController && pos != st.LastMapPos)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True if this arbitary hex position is claimed by any army or settlement
        /// (Only units that are part of the Hex Access Manager will be reporting claims)
        /// </summary>
        public static bool IsClaimedByAny(SPos pos)
        {
            List<UnitStack> occupying;
            int hash = GetPositionHash(pos);
            // ReleaseHex removes stacks but never removes the entry for the hex, so an empty
            // list means the hex is not claimed.
            if (occupiedHexes.TryGetValue(hash, out occupying) && occupying.Count > 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Debugging utils
        /// </summary>

        public static void PrintWaitingDebug()
        {
            foreach(KeyValuePair<int, List<WaitingStack>> kv in waitingToEnter)
            {
                int hash = kv.Key;
                SPos pos = PosFromHash(hash);
                List<WaitingStack> stacks= kv.Value;
                foreach(WaitingStack s in stacks)
                {
                    MyDebug.Info("Progress", "Stack at " + s.CurrentPos + " waiting for " + pos + " Units " + s.Stack.NumUnits);
                }
            }
        }


        /// <summary>
        /// Returns the live list, not a copy, so callers that change it change the occupancy
        /// records. Returns null for a hex that has never been claimed.
        /// </summary>
        public static List<UnitStack> StacksInHex(SPos hex)
        {
            int hash = GetPositionHash(hex);
            List<UnitStack> stacksInHex;
            if (occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                return stacksInHex;
            }
            return null;
        }

        /// <summary>
        /// Builds a new list, so the caller may change it. Returns null when neither the hex nor
        /// any neighbour was ever claimed.
        /// </summary>
        public static List<UnitStack> StacksInOrAdjacent(SPos hex)
        {
            // this one is slow because pannel sometimes querries imeadiately after battle finishes
            List<UnitStack> ones = null;

            int hash = GetPositionHash(hex);
            List<UnitStack> stacksInHex;
            if (occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                ones = new List<UnitStack>(stacksInHex);
            }

            foreach (SPos adj in hex.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                int hash2 = GetPositionHash(adj);
                List<UnitStack> stacksInHex2;
                if (occupiedHexes.TryGetValue(hash2, out stacksInHex2))
                {
                    if (ones == null)
                    {
                        ones = new List<UnitStack>(stacksInHex2);
                    }
                    else
                    {
                        ones.AddRange(stacksInHex2);

                    }
                }
            }

            return ones;
        }

        #region BattleHex

        public static void MarkBattleHex(SPos hex)
        {
            int hash = GetPositionHash(hex);
            if (battleHexes.ContainsKey(hash))
            {
                return;
            }
            battleHexes.Add(hash, hash);
        }
        public static void FreeBattleHex(SPos hex)
        {
            int hash = GetPositionHash(hex);
            if (!battleHexes.ContainsKey(hash))
            {
                return;
            }
            battleHexes.Remove(hash);
        }
        public static bool IsBattleHex(SPos p)
        {
            int hash = GetPositionHash(p);
            return battleHexes.ContainsKey(hash);
        }


        #endregion BattleHex
        #region MoveAwareness

        /// The Idea
        /// Reserve two M*N sparse item maps, one keeps track of where each army lands if it follows its move plans
        /// Another keeps track of of adjacent hexes to the the first map - important for adjacent stacking checks
        /// You calculate the first map at the start of the turn
        /// Then, when its time to move, you movein the armies in sequence,
        ///       removing each army current position and adding in the target position to the other map
        ///       as you go along.
        /// This allows you to query in real time each move whether it will land on a hex where an enemy will already be or move adjacent to.

        public static void CreateMovePathMapForTurn()
        {
            // Rebuilt from scratch each turn. Until this runs, the map queries below hit a null
            // map.
            movementTrackMap = new SparseOccupationMap<UnitStack>();
            adjacentMoveTrackMap = new SparseOccupationMap<UnitStack>();

            movementTrackMap.InitForNewMap();
            adjacentMoveTrackMap.InitForNewMap();

            // Find Claims
            foreach(UnitStack unit in UnitStack.Stacks)
            {
                // Each stack is added to the adjacency map for the hexes it moves through and for
                // their neighbours. The adjacency map is therefore a superset of the movement map.
                List<SPos> hexesForTurn = StackHelper.GetHexesStackWillOccupyThisTurn(unit);
                List<SPos> adjacentToHexesForTurn = SPos.GetAdjacentHexes(hexesForTurn, SMap.CurWidth, SMap.CurHeight);

                foreach(SPos p in hexesForTurn)
                {
                    movementTrackMap.AddItem(unit, p);
                    adjacentMoveTrackMap.AddItem(unit, p);
                }

                foreach (SPos p in adjacentToHexesForTurn)
                {
                    adjacentMoveTrackMap.AddItem(unit, p);
                }
            }
        }

        public static bool HexMayBeAdjacentToEnemy(SPos h, Player player)
        {
            if (!adjacentMoveTrackMap[h])
            {
                return false;
            }

            foreach (UnitStack unit in adjacentMoveTrackMap.GetAll(h))
            {
                if (unit.Player == player)
                {
                    continue;
                }
                // Only other players are checked; a stack never counts as its own enemy.
                if(DipHelper.CanFight(player, unit.Player))
                {
                    return true;
                }    
            }
            return false;
        }

        public static IEnumerable<UnitStack> GetAllMovingThrough(SPos h)
        {
            foreach(UnitStack st in movementTrackMap.GetAll(h))
            {
                yield return st;
            }
        }

        public static IEnumerable<UnitStack> GetAllMovingThroughOrAdjacent(SPos h)
        {
            foreach(UnitStack st in adjacentMoveTrackMap.GetAll(h))
            {
                yield return st;
            }
        }

        public static bool EnemyWillMoveThroughHex(Player player, SPos h)
        {
            foreach(UnitStack st in movementTrackMap.GetAll(h))
            {
                if (DipHelper.CanFight(st.Player, player))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any hex a human can see must be fought as a full battle, not as a quick one.
        /// </summary>
        public static bool HexForcesFullBattle(SPos p)
        {
            bool visible = VisibilityHelper.IsVisibleToAnyHuman(p);
            return visible;
        }

        public static bool HexOrAdjacentForcesFullBattle(SPos p)
        {
            if (HexForcesFullBattle(p))
            {
                return true;
            }

            foreach(SPos adj in p.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                if (HexForcesFullBattle(adj))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion MoveAwareness
        #region Util
        /// <summary>
        /// Hex keys depend on SPos.GetHashCode, and PosFromHash must undo it exactly. Two positions
        /// that give the same hash would share one entry.
        /// </summary>
        static int GetPositionHash(SPos sPos)
        {
            return sPos.GetHashCode();
        }

        static SPos PosFromHash(int h)
        {
            return SPos.FromHash(h);
        }

        /// <summary>
        /// Lets a stack enter a full hex when stacks in the two hexes are waiting on each other.
        /// For example, suppose 3 units stay in the current hex and a 4-unit stack in the target
        /// waits to come here. Then 5 places are free, so those 4 units count as freed. A 6-unit
        /// mover facing 6 units in the target needs 6 &lt;= 8 + 4 - 6, which holds.
        /// </summary>
        static bool TestAllowMoveToAvoidDeadlock(UnitStack st, SPos currentPos, SPos targetPos)
        {
            // A stack could deadlock the game - the units want to go between two hexes 
            // each one having partially filled it, so allow that up to the positins where the units of one stack will fill the next hex

            int hash = GetPositionHash(currentPos);
            List<HexAccessManager.WaitingStack> stacksWaitingInHex;
            // Returns false when nothing waits to enter the current hex, since no swap can then
            // free room in the target.
            if (!waitingToEnter.TryGetValue(hash,out stacksWaitingInHex))
            {
                return false;
            }


            int numUnits = GetUnitsInHexNotWaitingOnTarget(currentPos, targetPos);
            // Uses a fixed cap of 8 rather than the per-stack GetMaxUnitsAllowed values; this can
            // go negative, and then no waiting stack counts as freed.
            int unitsThatCanFit = 8 - numUnits;

            int unitsFreed = 0;

            List<SPos> anyWaitingToHex = new List<SPos>(stacksWaitingInHex.Count);
            foreach(WaitingStack s in stacksWaitingInHex)
            {
                // A stack waiting in the target hex to come here is counted only if it fits whole
                // into the room left; stacks are never split.
                if(s.CurrentPos == targetPos)
                {
                    if (s.Stack.NumUnits <= unitsThatCanFit - unitsFreed)
                    {
                        unitsFreed += s.Stack.NumUnits;
                    }
                }  
                else if(!anyWaitingToHex.Contains(s.CurrentPos))
                {
                    // Other hexes whose stacks wait on the current hex are kept once each; they
                    // are checked below for units that would leave the target towards them.
                    anyWaitingToHex.Add(s.CurrentPos);
                }
            }

            // Any exception drops all freed units to zero, so the move falls back to Wait and is
            // not wrongly allowed.
            try
            {
                foreach (SPos pos in anyWaitingToHex)
                {
                    int unitsNotWaitingOnMe = 8 - GetUnitsInHexNotWaitingOnTarget(pos, currentPos);
                    int freedUnits = FindNumUnitsFreedFromTarget(pos, targetPos, unitsNotWaitingOnMe);

                    unitsFreed += freedUnits;
                }
            }
            catch(System.Exception e)
            {
                MyDebug.Error("Units", "Exception thrown in move deadlock resolution " + e);
                unitsFreed = 0;
            }

            int actualUnitsInTarget = GetTotalUnitsInHex(targetPos);

            // Dont block when already in wait loop - we might need to eccape units from one hex to another
            if (st.NumUnits <= 8 + unitsFreed - actualUnitsInTarget)
            {
                return true;
            }
            return false;
        }

        static int FindNumUnitsFreedFromTarget(SPos source, SPos target, int maxAllowedIntoDest)
        {            
            int hash = GetPositionHash(source);
     
            if (!waitingToEnter.TryGetValue(hash,out List<HexAccessManager.WaitingStack> stacksWaitingInHex))
            {
                return 0;
            }

            int freed = 0;
            // Waiting stacks are taken in list order and each is freed only if it fits the room
            // still left, so the order of the list can change the total.
            foreach(WaitingStack s in stacksWaitingInHex)
            {
                if(s.CurrentPos == target)
                {
                    if (s.Stack.NumUnits <= maxAllowedIntoDest - freed)
                    {
                        freed += s.Stack.NumUnits;
                    }
                }
            }

            return freed;
        }

        /// <summary>
        /// Counts units in p that are not on the waiting list for waitTarget. Those units are
        /// expected to stay. A null list counts every stack.
        /// </summary>
        static int GetUnitsInHexNotWaitingOnTarget(SPos p, SPos waitTarget)
        {
            int targetHash = GetPositionHash(waitTarget);
            List<WaitingStack> stack;
            if (!waitingToEnter.TryGetValue(targetHash, out stack))
            {
                stack = null;
            }

            int hash = GetPositionHash(p);
            List<UnitStack> stacksInHex;
            if (!occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                return 0;
            }

            int numUnits = 0;
            foreach (UnitStack st in stacksInHex)
            {
                if (stack != null && stack.Exists(x => x.Stack == st))
                {
                    continue;
                }

                numUnits += st.NumUnits;
            }

            return numUnits;
        }

        static int GetTotalUnitsInHex(SPos p)
        {
            int hash = GetPositionHash(p);
            List<UnitStack> stacksInHex;
            if (!occupiedHexes.TryGetValue(hash, out stacksInHex))
            {
                return 0;
            }

            int numUnits = 0;
            foreach (UnitStack st in stacksInHex)
            {
                numUnits += st.NumUnits;
            }
            return numUnits;
        }


        static bool IsOnlyNonCombatUnits(UnitStack st)
        {
            foreach (GameUnit u in st.Units)
            {
                if (!u.UnitType.NonCombat)
                {
                    return false;
                }
            }
            return true;
        }

        static EnterHexTestResult NeedToFightAdjacentStacks(UnitStack movingStack, SPos targetPos)
        {
            bool needToGoToWar = false;
            bool canEnterAdjacentHex = true;


            // Human movers, and hexes a human can see at or next to the target, need a full
            // battle. Adjacent stacks without ForceUseElements are then not fought from next door.
            bool fullBattleRequired = movingStack.Player.IsHuman || HexOrAdjacentForcesFullBattle(targetPos);

            
            if (Settlement.Map[targetPos])
            {
                Settlement s = Settlement.Map.Get(targetPos);
                if (!SettlementHelper.CanAttackSettlement(s, movingStack))
                {
                    return EnterHexTestResult.Stop;
                }
            }

            bool movOnlyHasPeaceBattlePlan = !movingStack.AnyHaveOffensiveBattlePlans();

            foreach (SPos adjHex in targetPos.Neighbours(SMap.CurWidth, SMap.CurHeight))
            {
                // hexes adjacent to the hex we are exiting dont count
                if(adjHex == movingStack.LastMapPos)
                {
                    continue;
                }

                // adjacent hexes
                int hash = GetPositionHash(adjHex);
                List<UnitStack> stacksInHex;
                if (occupiedHexes.TryGetValue(hash, out stacksInHex))
                {
                    int numUnitsInHex = 0;
                    int minAllowedUnits = movingStack.GetMaxUnitsAllowed();
                    foreach (UnitStack blockingStack in stacksInHex)
                    {
                        // Only stacks whose LastMapPos is this hex count towards the stacking cap.
                        // Stacks that are only listed here while moving do not.
                        if (blockingStack.LastMapPos == adjHex)
                        {
                            numUnitsInHex += blockingStack.NumUnits;
                            int maxAllowed = blockingStack.GetMaxUnitsAllowed();
                            if (maxAllowed < minAllowedUnits)
                            {
                                minAllowedUnits = maxAllowed;
                            }
                        }

                        // an empty settleemnt acts as a marker, no need to attack it to go past it
                        if (blockingStack.NumUnits == 0 )
                        {
                            Settlement s = Settlement.Map.Get(adjHex);
                            // Empty stacks are skipped unless they are an empty garrison in a
                            // settlement with walls.
                            if (s == null || !blockingStack.InGarrison || s.WallLevel == 0)
                            {
                                continue;
                            }
                        }

                        // avoid fighitng with full battle until the player enters the hex (no adjacent battle)
                        if(!blockingStack.ForceUseElements && fullBattleRequired)
                        {
                            continue;
                        }

                        if (DipHelper.CanFight(movingStack, blockingStack.Player, adjHex))
                        {
                            if (!blockingStack.CanBeAttacked())
                            {
                                canEnterAdjacentHex = false;
                            }
                            else if (IsRetreatPosition(adjHex))
                            {
                                canEnterAdjacentHex = false;
                            }
                            else if (blockingStack.UnderBattleController && !blockingStack.CurrentBattle.CanJoinBattle(movingStack))
                            {
                                canEnterAdjacentHex = false;
                            }
                            else if (movOnlyHasPeaceBattlePlan && movingStack.TargetStack == null)
                            {
                                canEnterAdjacentHex = false;
                            }


                            // Once a fight is required it stays required. Later stacks can only
                            // make entry impossible, and the result then turns to Wait.
                            if(canEnterAdjacentHex && !needToGoToWar)
                            {
                                if (blockingStack.InGarrison)
                                {
                                    // for garrisons, this enemy is attacking it, so this attack counts as a halt to their movement
                                    if (Settlement.Map[targetPos])
                                    {
                                        // A garrison next to a settlement being entered is treated
                                        // as defending it, so a fight is required. Next to a plain
                                        // hex it does not force one.
                                        needToGoToWar = true;

                                        // actually attacked by a passing army - they will halt and start new attack
                                        // unless they cannnot fight
                                        if(!SettlementHelper.CanAttackSettlement(blockingStack.Settlement, movingStack))
                                        {
                                            canEnterAdjacentHex = false;        
                                        }
                                    }
                                }
                                else
                                {
                                    // A non-garrison enemy forces a fight only if it is not moving
                                    // away from the target hex.
                                    needToGoToWar = !blockingStack.IsMovingAwayFrom(targetPos);
                                }
                            }
                            else
                            {
                                needToGoToWar = true;
                            }
                        }
                    }
                    // An overfull neighbour blocks entry even if no enemy is present there.
                    if (numUnitsInHex > minAllowedUnits)
                    {
                        canEnterAdjacentHex = false;
                    }
                }
            }

            // Enter when no adjacent enemy demands a fight, Fight when one does and all can be
            // engaged, otherwise Wait.
            if (needToGoToWar == false)
            {
                return EnterHexTestResult.Enter;
            }
            else if (canEnterAdjacentHex)
            {
                return EnterHexTestResult.Fight;
            }
            else
            {
                return EnterHexTestResult.Wait;
            }
        }

        public enum EnterHexTestResult
        {
            Enter,
            MustPassThrough,
            Wait,
            Stop,     /// you cannot attack a settlement because it is protected
            EnteredBattleHex,
            Fight
        }


        #endregion Util
    }
}
