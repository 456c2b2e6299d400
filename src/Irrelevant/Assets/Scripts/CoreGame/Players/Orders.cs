/*
 * Records player commands as order objects and later applies them to the game state. Each static
 * factory method builds an Orders instance and fills its general-purpose fields according to the
 * order type: hexes, an index, an int, a float or a string parameter, a unit list and a path. It
 * then passes the order to HandleNewOrder, which numbers it, appends it to the shared local list
 * and, depending on the current mode, also runs it at once or copies it to the temp list. Execute
 * dispatches on the type and resolves the player, settlement and stack from the stored indices and
 * hexes only when it runs. The only exception is a negotiation, which is held by reference.
 * SaveGame and LoadGame carry both lists and the mode.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Players
{
    using System;
    using System.Collections.Generic;

    using Irrelevant.Assets.Scripts.CoreGame;
    using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
    using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
    using Irrelevant.Assets.Scripts.CoreGame.Serialization;
    using Irrelevant.Assets.Scripts.CoreGame.Settlements;
    using Irrelevant.Assets.Scripts.CoreGame.Stacks;
    using Irrelevant.Assets.Scripts.CoreTypes;
    using Irrelevant.Assets.Scripts.Debugging;
    using Irrelevant.Assets.Scripts.Terrain;

    /// <summary>
    /// A single queued command plus the static queue that holds every command issued locally. Most
    /// fields are reused with different meanings per order type, so the factory method and the
    /// matching Execute method for a type must agree on which field carries what.
    /// </summary>
    class Orders
    {
        #region "Static interface"

        /// <summary>
        /// Controls what HandleNewOrder does with a new order beyond adding it to the local list.
        /// </summary>
        public enum Action
        {
            /// <summary>
            /// Only appends the order to the local list; it runs later through ExecuteAll.
            /// </summary>
            Queue,
            /// <summary>
            /// Appends the order and runs it immediately, marking it so ExecuteAll skips it.
            /// </summary>
            ExecuteAndQueue,
            /// <summary>
            /// Appends the order and also adds the same order object to the temp list.
            /// </summary>
            CopyToTemp
        }

        public enum Type
        {
            RecruitUnit, // second parameter is unit type index
            QueueInternalBuilding, // second is building type index
            ImproveHex, // direction is hex, second parm is improvement index
            MoveStack, // direction is overloaded here to be origin hex, end is in path
            CancelOrders,
            FoundSettlement, // second parameter is split
            StartTech, // str is the internal tech name
            IssueEdict, // str is the internal edict name
            QueueExternalBuilding,
            MoveNewUnits, // AI move order for just new units
            DisbandUnits,
            DestroyBuilding,
            MoveToAttack,
            SetSleep,
            SetAutoExplore,
            ChangeFacing,
            Embark,
            Disembark,
            AcceptEncounter,
            Negotiation // the response type is in intParam
        };

        /// <summary>
        /// Every order issued, in issue order; an order's orderIndex is its position here.
        /// </summary>
        private static List<Orders> localOrders = new List<Orders>();
        /// <summary>
        /// Receives orders only while the mode is CopyToTemp and is emptied each time that mode is
        /// entered.
        /// </summary>
        private static List<Orders> tempOrders = new List<Orders>();

        /// <summary>
        /// Persists across calls until a mode setter or LoadGame changes it, so it applies to every
        /// order issued in between.
        /// </summary>
        private static Action currentMode = Action.Queue;

        /// <summary>
        /// Empties only the local list; the temp list and the current mode are left as they are.
        /// </summary>
        public static void ClearOrders()
        {
            localOrders.Clear();
        }

        /// <summary>
        /// Runs the queued orders in the order they were issued. Orders already run in
        /// ExecuteAndQueue mode are skipped. Orders are not removed or marked here, and an
        /// exception in one order is caught inside Execute, so the loop continues to the next.
        /// </summary>
        public static void ExecuteAll()
        {
            foreach (Orders ord in localOrders)
            {
                if (ord.executedLocally == false)
                {
                    ord.Execute();
                }
            }
        }

        public static void SetImmediateOrderMode()
        {
            currentMode = Action.ExecuteAndQueue;
        }

        /// <summary>
        /// Clearing first means the temp list afterwards holds only orders issued from this point
        /// on.
        /// </summary>
        public static void SetTempCopyOrderMode()
        {
            tempOrders.Clear();
            currentMode = Action.CopyToTemp;
        }

        /// <summary>
        /// Stores the recruit position as actionHex, the unit type index as indexParam, the
        /// settlement square as cityHex and recPoolIndex as intParam; ExecuteRecruitUnit reads them
        /// back in that layout.
        /// </summary>
        public static void Recruit(Player p, Settlement set, UnitType ut, SPos pos, int recPoolIndex)
        {
            Orders ord = new Orders(Type.RecruitUnit, p, pos, ut.Index, set.Square, recPoolIndex);

            HandleNewOrder(ord);
        }

        public static void QueueBuilding(Player p, Settlement set, BuildingType bt)
        {
            // Uses the constructor without a position, so actionHex keeps its default value; the
            // building type goes in indexParam and the settlement in cityHex.
            Orders ord = new Orders(Type.QueueInternalBuilding, p, bt.Index, set.Square);

            HandleNewOrder(ord);
        }

        public static void QueueExternalBuilding(Player p, Settlement set, BuildingType bt, SPos hex)
        {
            Orders ord = new Orders(Type.QueueExternalBuilding, p, bt.Index, set.Square);
            // The target hex is set separately because this constructor has no position argument;
            // ExecuteQueueExternalBuilding passes it to the external build queue.
            ord.actionHex = hex;
            HandleNewOrder(ord);
        }


        /// <summary>
        /// The improvement's index is an index into ImprovementPotential.ImprovementsList, which
        /// ExecuteImproveHex range-checks before using it to choose a queue.
        /// </summary>
        internal static void ImproveHex(Player p, SPos improvPos, TerrainType.ImprovementPotential imp, Settlement set)
        {
            Orders ord = new Orders(Type.ImproveHex, p, improvPos, imp.Index, set.Square);

            HandleNewOrder(ord);
        }

        /// <summary>
        /// The stack is recorded only by its last map position, and it is looked up again by that
        /// hex when the order runs.
        /// </summary>
        internal static void FoundSettlement(Player p, UnitStack st, int split)
        {
            Orders ord = new Orders(Type.FoundSettlement, p);
            ord.indexParam = split;

            ord.stackHex = st.LastMapPos;
            HandleNewOrder(ord);
        }

        /// <summary>
        /// A split of -1 is stored unchanged in indexParam and passed to
        /// SettlementHelper.FoundSettlement at execution.
        /// </summary>
        internal static void FoundSettlement(Player p, SPos stackPos, int split = -1)
        {
            Orders ord = new Orders(Type.FoundSettlement, p);
            ord.indexParam = split;
            ord.stackHex = stackPos;
            HandleNewOrder(ord);
        }

        /// <summary>
        /// The unit IDs and the path are copied, so later changes to the caller's list or path do
        /// not change the queued order. A path whose start equals its end is logged as an error but
        /// still queued.
        /// </summary>
        internal static void MoveStack(Player p, SPos stackPos, List<int> unitIDs, HexMovePath path, float facing)
        {
            if (path.Start == path.End)
            {
                MyDebug.Error("AI", "AI moving stack to own hex " + stackPos);
            }
            Orders ord = new Orders(Type.MoveStack, p);
            ord.unitIDsOrTypeHashes = new List<int>(unitIDs);
            ord.stackHex = stackPos;
            ord.floatParam = facing;
            ord.path = new HexMovePath(path);

            HandleNewOrder(ord);
        }

        /// <summary>
        /// Built like MoveStack but with the MoveToAttack type; ExecuteAttack looks up the defender
        /// at path.End when the order runs.
        /// </summary>
        internal static void MoveStackToAttack(Player p, SPos stackPos, List<int> unitIDs, HexMovePath path, float facing)
        {
            if (path.Start == path.End)
            {
                MyDebug.Error("AI", "AI moving stack to own hex " + stackPos);
            }
            Orders ord = new Orders(Type.MoveToAttack, p);
            ord.unitIDsOrTypeHashes = new List<int>(unitIDs);
            ord.stackHex = stackPos;
            ord.floatParam = facing;
            ord.path = new HexMovePath(path);

            HandleNewOrder(ord);
        }

        /// <summary>
        /// Unlike the other move orders, the list holds hash codes of unit type IDs rather than
        /// unique unit IDs, because newly recruited units are matched by type and recruit turn at
        /// execution.
        /// </summary>
        internal static void MoveNewUnitStack(Player p, SPos stackPos, List<int> unitTypeHashes, HexMovePath path, float facing)
        {
            if (path.Start == path.End)
            {
                MyDebug.Error("AI", "AI moving stack to own hex " + stackPos);
            }
            // Logs an error if an earlier queued MoveNewUnits order has its stack hex at this
            // path's start; the new order is still added.
            if (localOrders.Exists(x => x.orderTtype == Type.MoveNewUnits && x.stackHex == path.Start))
            {
                MyDebug.Error("Orders", "Multiple orders to move new units issued for hex " + path.Start);
            }
            Orders ord = new Orders(Type.MoveNewUnits, p);
            ord.unitIDsOrTypeHashes = new List<int>(unitTypeHashes);
            ord.stackHex = stackPos;
            ord.floatParam = facing;
            ord.path = new HexMovePath(path);

            HandleNewOrder(ord);
        }


        internal static void CancelOrders(Player p, UnitStack st)
        {
            CancelOrders(p, st.LastMapPos);
        }

        internal static void CancelOrders(Player p, SPos stackPos)
        {
            Orders ord = new Orders(Type.CancelOrders, p);
            ord.stackHex = stackPos;
            HandleNewOrder(ord);
        }

        /// <summary>
        /// Cancels only the listed units; ExecuteCancelOrders keeps the rest of the stack on its
        /// current orders.
        /// </summary>
        internal static void CancelOrders(Player p, SPos stackPos, List<int> unitIDs)
        {
            Orders ord = new Orders(Type.CancelOrders, p);
            ord.stackHex = stackPos;
            ord.unitIDsOrTypeHashes = new List<int>(unitIDs);
            HandleNewOrder(ord);
        }

        internal static void BeginTechResearch(Player p, Technology tech)
        {
            Orders ord = new Orders(Type.StartTech, p);
            // Only the tech ID string is stored; the Technology is looked up again by ID at
            // execution.
            ord.stringParam = tech.ID;

            HandleNewOrder(ord);
        }

        internal static void IssueEdict(Player p, Edict ed)
        {
            Orders ord = new Orders(Type.IssueEdict, p);
            ord.stringParam = ed.ID;

            HandleNewOrder(ord);
        }

        internal static void AddDisbandUnitsOrder(Player player, SPos pos, List<GameUnit> units)
        {
            Orders ord = new Orders(Type.DisbandUnits, player);
            ord.stackHex = pos;
            ord.unitIDsOrTypeHashes = new List<int>();
            // Units are stored by UniqueID and resolved back to units in the stack at the same hex
            // when the order runs.
            units.ForEach(x =>
                {
                    ord.unitIDsOrTypeHashes.Add(x.UniqueID);
                });

            HandleNewOrder(ord);
        }

        internal static void AddDestroyBuildingsOrder(Player player, Settlement set, Facility f)
        {
            // The facility's type index goes into indexParam and the settlement into cityHex.
            // stackHex then tells ExecuteDestroyBuilding whether the building is internal (equal
            // to the settlement square) or external (the external building's square).
            Orders ord = new Orders(Type.DestroyBuilding, player, f.Type.Index, set.Square);
            if (f.ExtBuilding != null)
            {
                ord.stackHex = f.ExtBuilding.Square;
            }
            else
            {
                ord.stackHex = set.Square;
            }
            HandleNewOrder(ord);
        }


        internal static void SetAutoExplore(Player p, SPos stackPos, List<int> unitIDs, bool state)
        {
            Orders ord = new Orders(Type.SetAutoExplore, p);
            ord.unitIDsOrTypeHashes = new List<int>(unitIDs);
            ord.stackHex = stackPos;
            // The flag is encoded as 1 or 0; execution treats only 1 as true.
            ord.intParam = state ? 1 : 0;
            HandleNewOrder(ord);
        }


        /// <summary>
        /// Has no unit list, so it always applies to the whole stack at the hex.
        /// </summary>
        internal static void SetSleep(Player p, SPos stackPos, bool state)
        {
            Orders ord = new Orders(Type.SetSleep, p);
            ord.stackHex = stackPos;
            ord.intParam = state ? 1 : 0;
            HandleNewOrder(ord);
        }


        internal static void ChangeFacing(Player p, SPos stackPos, float facing)
        {
            Orders ord = new Orders(Type.ChangeFacing, p);
            ord.stackHex = stackPos;
            ord.floatParam = facing;
            HandleNewOrder(ord);
        }

        internal static void OrderDisembark(UnitStack st, List<GameUnit> units, SPos targetPos)
        {
            // The listed IDs are of units carried by units in the stack, not of the stack's own
            // units; ExecuteDisembark searches the carriers' embarked units for them.
            Orders ord = new Orders(Type.Disembark, st.Player);
            ord.stackHex = st.LastMapPos;
            ord.actionHex = targetPos;
            ord.unitIDsOrTypeHashes = new List<int>();
            units.ForEach(x =>
                {
                    ord.unitIDsOrTypeHashes.Add(x.UniqueID);
                });
            HandleNewOrder(ord);
        }

        internal static void OrderEmbark(UnitStack sourceStack, List<GameUnit> movingUnits, UnitStack targetStack)
        {
            Orders ord = new Orders(Type.Embark, sourceStack.Player);
            ord.stackHex = sourceStack.LastMapPos;
            // The target stack is recorded by hex only, so at execution whatever stack is then at
            // that hex is used, which may be none.
            ord.actionHex = targetStack.LastMapPos;
            ord.unitIDsOrTypeHashes = new List<int>();
            movingUnits.ForEach(x =>
                {
                    ord.unitIDsOrTypeHashes.Add(x.UniqueID);
                });
            HandleNewOrder(ord);
        }

        internal static void OrderAcceptEncounter(Player p, SPos hex)
        {
            Orders ord = new Orders(Type.AcceptEncounter, p);
            ord.stackHex = hex;
            HandleNewOrder(ord);
        }

        internal static void AddNegotiationOrder(Player p, Negotiation neg, Response.ResponseType answer)
        {
            Orders ord = new Orders(Type.Negotiation, p);
            // The negotiation is held by reference, and the answer is stored as the integer value
            // of the response type.
            ord.negotiation = neg;
            ord.intParam = (int)answer;
            HandleNewOrder(ord);
        }

        #endregion

        #region "Instance stuff"

        /// <summary>
        /// Zero-based position in localOrders at the moment the order was issued; shown in
        /// ToString.
        /// </summary>
        private int orderIndex;
        private Type orderTtype;
        /// <summary>
        /// Index into Player.Players, resolved by GetPlayer or directly when needed.
        /// </summary>
        private int playerIndex;
        private SPos actionHex; // the hex where the order is executed
        private SPos cityHex; // the city providing the recruit pool, production, etc
        private SPos stackHex; // if there is a stack involved, this is its position

        /// <summary>
        /// Holds a unit, building, improvement or facility type index, or the settlement split for
        /// FoundSettlement.
        /// </summary>
        private int indexParam;
        /// <summary>
        /// Holds the recruit pool index, a 1/0 flag for sleep and auto-explore, or the negotiation
        /// response as an int.
        /// </summary>
        private int intParam;
        private string stringParam;
        /// <summary>
        /// Facing passed to moves and attacks, or the new facing for ChangeFacing.
        /// </summary>
        private float floatParam;
        private HexMovePath path;
        private Negotiation negotiation;

        /// <summary>
        /// Unique unit IDs for most stack orders, type ID hash codes for MoveNewUnits. It is null
        /// when the order targets the whole stack.
        /// </summary>
        private List<int> unitIDsOrTypeHashes;
        /// <summary>
        /// Set after an immediate-mode execution so ExecuteAll does not run the order a second
        /// time.
        /// </summary>
        private bool executedLocally;

        #endregion

        private Orders()
        {

        }

        public Orders(Type type, Player p)
        {
            orderTtype = type;
            playerIndex = p.Index;
        }

        // for internal building: type is building, actionHex ignored
        // for improved hex: actionHex is improvement pos, indexParam is the index of improvement type in tt.improvements
        // for recruit unit: actionHex is where to recruit, indexParam is unittype
     
        public Orders(Type type, Player p, SPos pos, int index, SPos settlementPos, int param)
        {
            // Covers orders tied to a settlement plus a position, where the extra parameter is
            // copied into intParam.
            orderTtype = type;
            playerIndex = p.Index;
            actionHex = pos;
            indexParam = index;
            cityHex = settlementPos;
            intParam = param;
        }

        public Orders(Type type, Player p, SPos pos, int index, SPos settlementPos)
        {
            orderTtype = type;
            playerIndex = p.Index;
            actionHex = pos;
            indexParam = index;
            cityHex = settlementPos;
        }

        public Orders(Type type, Player p, int index, SPos settlementPos)
        {
            orderTtype = type;
            playerIndex = p.Index;
            indexParam = index;
            cityHex = settlementPos;
        }

        /// <summary>
        /// Stores both lists and the current mode on the saved game so a loaded game resumes with
        /// the same pending orders and mode.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.LocalOrders = localOrders;
            sg.TempOrders = tempOrders;
            sg.OrderAction = currentMode;
        }

        public static bool LoadGame(SavedGame sg)
        {
            // Replaces the current lists and mode outright with the saved ones; nothing here is
            // merged.
            localOrders = sg.LocalOrders;
            tempOrders = sg.TempOrders;
            currentMode = sg.OrderAction;

            // Each stored path's movement capabilities receive OnGameLoaded after loading, for
            // orders in both lists; orders without a path are skipped.
            foreach (Orders cord in localOrders)
            {
                if (cord.path != null)
                {
                    cord.path.MoveCaps.OnGameLoaded();
                }
            }

            foreach (Orders cord in tempOrders)
            {
                if (cord.path != null)
                {
                    cord.path.MoveCaps.OnGameLoaded();
                }
            }
            // Returns true in every case; nothing in this method reports a failed load.
            return true;
        }

        /// <summary>
        /// Runs this order by dispatching on its type to the matching Execute method. Lookup
        /// helpers throw ArgumentOutOfRangeException when a player, settlement or stack cannot be
        /// found. Any such exception is caught here and logged to both the Unity console and
        /// MyDebug, so a failing order does not stop the caller.
        /// </summary>
        void Execute()
        {
            try
            {
                switch (orderTtype)
                {
                    case Type.RecruitUnit:
                        ExecuteRecruitUnit();
                        break;

                    case Type.QueueInternalBuilding:
                        ExecuteQueueBuilding();
                        break;
                    case Type.QueueExternalBuilding:
                        ExecuteQueueExternalBuilding();
                        break;

                    case Type.ImproveHex:
                        ExecuteImproveHex();
                        break;

                    case Type.FoundSettlement:
                        ExecuteFoundSettlement();
                        break;

                    case Type.MoveStack:
                        ExecuteMoveStack();
                        break;
                    case Type.MoveNewUnits:
                        ExecuteMoveNewUnits();
                        break;

                    case Type.CancelOrders:
                        ExecuteCancelOrders();
                        break;
                    case Type.StartTech:
                        ExecuteStartTech();
                        break;
                    case Type.IssueEdict:
                        ExecuteIssueEdict();
                        break;
                    case Type.DisbandUnits:
                        ExecuteDisbandUnits();
                        break;
                    case Type.DestroyBuilding:
                        ExecuteDestroyBuilding();
                        break;
                    case Type.MoveToAttack:
                        ExecuteAttack();
                        break;
                    case Type.SetSleep:
                        ExecuteSleep();
                        break;
                    case Type.SetAutoExplore:
                        ExecuteSetAutoExplore();
                        break;
                    case Type.ChangeFacing:
                        ExecuteChangeFacing();
                        break;
                    case Type.Embark:
                        ExecuteEmbark();
                        break;
                    case Type.Disembark:
                        ExecuteDisembark();
                        break;
                    case Type.AcceptEncounter:
                        ExecuteAcceptEncounter();
                        break;
                    case Type.Negotiation:
                        // Concludes with true only for an Accept response; any other stored
                        // response concludes it with false.
                        negotiation.Conclude(intParam == (int)Response.ResponseType.Accept);
                        break;
                    default:
                        MyDebug.Error("Orders", "Unknown order type " + ToString());
                        break;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Exception processing order " + ToString() + "\n" + e.ToString());
                MyDebug.Error("Orders", "Exception processing order " + ToString() + "\n" + e.ToString());
                
            }
        }

        void ExecuteRecruitUnit()
        {
            // A null result for the stored index is logged and then thrown, aborting this order
            // through the catch in Execute.
            UnitType ut = UnitType.GetFromIndex(indexParam);
            if (ut == null)
            {
                MyDebug.Error("Orders", "Invalid unit type index " + indexParam);
                throw new ArgumentOutOfRangeException();
            }

            // intParam carries the recruit pool index that Recruit stored.
            SettlementHelper.RecruitUnit(GetSettlement(), GetPlayer(), actionHex, ut, intParam);
        }

        void ExecuteQueueBuilding()
        {
            Settlement s = GetSettlement();
            BuildingType bt = BuildingType.GetFromIndex(indexParam);
            if (bt == null)
            {
                MyDebug.Error("Orders", "Invalid building type index " + indexParam);
                throw new ArgumentOutOfRangeException();
            }
            s.InternalBuildQueue.AddToQueue(bt);
        }

        void ExecuteQueueExternalBuilding()
        {
            Settlement s = GetSettlement();
            BuildingType bt = BuildingType.GetFromIndex(indexParam);
            s.ExternalBuildQueue.AddToQueue(bt, actionHex);
        }


        void ExecuteImproveHex()
        {
            Settlement s = GetSettlement();
            // The index must lie in [0, Count) of ImprovementsList; for a list of 4 entries, 4 or
            // -1 are rejected and thrown.
            if (indexParam < 0 || indexParam >= TerrainType.ImprovementPotential.ImprovementsList.Count)
            {
                MyDebug.Error("Orders", "Invalid improvement type index " + indexParam);
                throw new ArgumentOutOfRangeException();
            }
            TerrainType.ImprovementPotential it = TerrainType.ImprovementPotential.ImprovementsList[indexParam];
            // The improvement's own type picks which of the settlement's queues receives it; an
            // unlisted type is logged and nothing is queued.
            switch (it.ImprovementType)
            {
                case TerrainImprovement.Type.Farm:
                    s.FarmImprovementQueue.AddToQueue(it, actionHex);
                    break;
                case TerrainImprovement.Type.Clearing:
                    s.ClearanceImprovementQueue.AddToQueue(it, actionHex);
                    break;
                case TerrainImprovement.Type.Building:
                    s.ExternalBuildQueue.AddToQueue(it, actionHex);
                    break;
                case TerrainImprovement.Type.Road:
                    s.RoadImprovementQueue.AddToQueue(it, actionHex);
                    break;
                default:
                    MyDebug.Error("Orders", "Unhandled improvement type " + it.ImprovementType);
                    break;
            }
        }

        void ExecuteFoundSettlement()
        {
            // If the player can no longer found a settlement at the stack's hex when the order
            // runs, the order does nothing and logs nothing.
            if (SettlementHelper.CanFoundSettlement(GetPlayer(), stackHex))
            {
                SettlementHelper.FoundSettlement(GetStack(), indexParam);
            }
        }

        void ExecuteMoveStack()
        {
            UnitStack st = GetStack();
            // A null split means the whole stack moves; otherwise only the split-off units take
            // the stored path and facing.
            StackSplit moving = GetSplitToMove(st);
            if (moving != null)
            {
                moving.OrderMove(path, floatParam);
            }
            else
            {
                st.OrderMove(path, floatParam);
            }
        }

        void ExecuteMoveNewUnits()
        {
            UnitStack st = GetStack();
            // Each stored hash claims one unit of the stack whose type ID hashes to it and that
            // was recruited this turn.
            List<GameUnit> newUnits = new List<GameUnit>(unitIDsOrTypeHashes.Count);
            for (int i = 0; i < unitIDsOrTypeHashes.Count; i++)
            {
                bool matched = false;
                for (int j = 0; j < st.Units.Count; j++)
                {
                    GameUnit testUnit = st.Units[j];
                    // new units are always delcared and are recruited this turn
                    if (testUnit.UnitType.ID.GetHashCode() == unitIDsOrTypeHashes[i]
                        && testUnit.TurnRecruited == GameController.CurrentTurn
                        && !newUnits.Contains(testUnit))
                    {
                        // Checking newUnits first means a repeated hash claims a different unit.
                        // Two equal hashes with three matching units in the stack select the first
                        // two found.
                        newUnits.Add(testUnit);
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                {
                    // An unmatched hash is logged and skipped, so fewer units than requested may
                    // move.
                    MyDebug.Error("Orders", "New unit not found in stack " + unitIDsOrTypeHashes[i]);
                }

            }
            StackSplit moving = st.PrepareToOrderSubset(newUnits);
            
            if (moving != null)
            {
                moving.OrderMove(path, floatParam);
            }
            else
            {
                st.OrderMove(path, floatParam);
            }
        }

        void ExecuteCancelOrders()
        {
            UnitStack st = GetStack();
            // A stack with no path has nothing to cancel, so the order returns without changing
            // anything.
            if (st.HexPath == null)
            {
                return;
            }
            // Only the count is compared, so a list as long as the stack is handled as a cancel
            // for the whole stack.
            if (unitIDsOrTypeHashes == null || unitIDsOrTypeHashes.Count == st.NumUnits)
            {
                st.CancelMove();
            }
            else // cancel orders for part of a stack
            {
                List<GameUnit> removed = GetUnitsFromIDs(st);
                // The units not named in the order are the ones that should keep moving. For a
                // stack of 5 where 2 are cancelled, 3 remain.
                List<GameUnit> remaining = new List<GameUnit>(st.Units);
                for (int i = 0; i < removed.Count; i++)
                {
                    remaining.Remove(removed[i]);
                }
                if (remaining.Count > 0)
                {
                    StackSplit torem = st.PrepareToOrderSubset(remaining);
                    if (torem != null)
                    {
                        // The remaining units get a copy of the stack's current orders before
                        // CancelMove is called on the stack.
                        torem.CopyOrdersFrom(st);
                    }
                    
                }
                st.CancelMove();
            }
        }

        void ExecuteStartTech()
        {
            Technology tech = Technology.GetItem(stringParam);
            if (tech == null)
            {
                // An unknown tech ID is only a warning, and the order returns without throwing.
                MyDebug.Warning("Orders", "Unkown tech item " + stringParam);
                return;
            }
            Player player = GetPlayer();
            player.TechManager.MakeActiveResearchItem(tech);
        }

        void ExecuteIssueEdict()
        {
            Edict edict = Edict.GetFromID(stringParam);
            if (edict == null)
            {
                MyDebug.Warning("Orders", "Unknown edict " + stringParam);
                return;
            }
            Player player = GetPlayer();
            player.Edicts.IssueEdict(edict);
        }

        void ExecuteDisbandUnits()
        {
            UnitStack st = GetStack();
            List<GameUnit> removed = GetUnitsFromIDs(st);
            // Units whose IDs are not in the stack were already logged and left out by
            // GetUnitsFromIDs.
            foreach (GameUnit gu in removed)
            {
                StackHelper.DisbandUnit(gu, true);
            }
            // Called once after all units are disbanded rather than after each one.
            StackHelper.AdjustStackAfterUnitsRemoved(st);
        }

        void ExecuteDestroyBuilding()
        {
            Settlement set = GetSettlement();
            if (stackHex == set.Square) // internal building
            {
                // AddDestroyBuildingsOrder stores the facility type index through the
                // constructor's index argument, which sets indexParam. This search compares
                // against indexParam.
                Facility f = set.Facilities.Find(x => { return x.Type.Index == indexParam; });
                if (f != null)
                {
                    set.DestroyBuilding(f);
                }
                else
                {
                    MyDebug.Error("Orders", "Ordering destruction of a building that doesn't exist at " + set.Name + " index " + indexParam);
                }
            }
            else // external building
            {
                // External buildings are identified by their square rather than by type, so the
                // facility whose external building sits at stackHex is destroyed.
                Facility f = set.Facilities.Find(x => { return x.ExtBuilding != null && x.ExtBuilding.Square == stackHex; });
                if (f != null)
                {
                    set.DestroyBuilding(f);
                }
                else
                {
                    MyDebug.Error("Orders", "Ordering destruction of external building that doesn't exist at " + set.Name + " at " + stackHex);
                }
            }
        }

        void ExecuteAcceptEncounter()
        {
            UnitStack st = GetStack();
            if (st != null)
            {
                // Accepting an encounter needs a leader in the stack; without one the order is
                // logged and dropped.
                Leader l = Leader.StackLeader(st);
                if (l == null)
                {
                    MyDebug.Error("Orders", "Attempting to accept encounter without a leader at " + st.LastMapPos);
                    return;
                }
                // The encounter is looked up at the stack's current position when the order runs,
                // not at issue time.
                MapEncounterInstance mei = MapEncounterInstance.GetEncounterInHex(st.LastMapPos);
                if (mei == null)
                {
                    MyDebug.Error("Orders", "Attempting to accept encounter, but none exists at " + st.LastMapPos);
                    return;
                }
                mei.AcceptOffer(l);
            }
        }



        void ExecuteDisembark()
        {
            UnitStack fromSt = GetStack();
            List<GameUnit> disembarking = new List<GameUnit>();
            // Checks every unit in the stack that carries others, collecting each carried unit
            // whose ID was listed in the order.
            foreach (GameUnit gu in fromSt.Units)
            {
                if (gu.NumEmbarkedUnits > 0)
                {
                    foreach (GameUnit embarked in gu.EmbarkedUnits)
                    {
                        if (unitIDsOrTypeHashes.Contains(embarked.UniqueID))
                        {
                            disembarking.Add(embarked);
                        }
                    }
                }
            }

            // The collected units go to actionHex; carried IDs that were not found are silently
            // left out.
            NavalHelper.DisembarkUnits(fromSt, disembarking, actionHex);
        }

        void ExecuteEmbark()
        {
            UnitStack sourceStack = GetStack();
            List<GameUnit> units = GetUnitsFromIDs(sourceStack);
            UnitStack targetStack = UnitStack.GetStackAt(actionHex);
            // targetStack can be null if:
            // - a naval transport seeks it
            // - another transport embarks units in between the seek order and the execution
            NavalHelper.Embark(sourceStack, units, targetStack);
        }

        void ExecuteSetAutoExplore()
        {
            UnitStack st = GetStack();
            // A null split means the flag is set on the whole stack; otherwise only the split-off
            // units get it.
            StackSplit sp = GetSplitToMove(st);
            if (sp != null)
            {
                sp.AutoExpore = (intParam == 1) ? true : false;
            }
            else
            {
                st.AutoExplore = (intParam == 1) ? true : false;
            }
        }

        void ExecuteSleep()
        {
            UnitStack st = GetStack();
            // Sleep has no unit list, so it always sets the flag on the whole stack.
            st.Sleep = (intParam == 1) ? true : false;
        }

        void ExecuteChangeFacing()
        {
            UnitStack st = GetStack();
            st.Facing = floatParam;
            // Changing the facing re-places the units so their formation matches the new
            // direction.
            st.PlaceUnitsInCurrentFormation();
        }

        void ExecuteAttack()
        {
            UnitStack st = GetStack();
            // The defender is looked up at the path's end when the order runs, not when it was
            // issued.
            UnitStack targetStack = UnitStack.GetStackAt(path.End);
            if (targetStack == null)
            {
                // enemy unit no longer there.  just walk    
                ExecuteMoveStack();
                return;
            }
    
            // When the defender is still there, the attack goes either to the split-off units or
            // to the whole stack, using the same rule as a move.
            StackSplit moving = GetSplitToMove(st);
            if (moving != null)
            {
                moving.Attack(path, floatParam, targetStack, true);
            }
            else
            {
                st.Attack(path, floatParam, targetStack, true);
            }

        }

        /// <summary>
        /// Gives the order its index, appends it to localOrders, then applies the current mode. The
        /// first order issued gets index 0 and the third gets index 2.
        /// </summary>
        static void HandleNewOrder(Orders ord)
        {
            ord.orderIndex = localOrders.Count;
            localOrders.Add(ord);


            if (currentMode == Action.ExecuteAndQueue)
            {
                Player forPlayer = Player.Players[ord.playerIndex];
                // Immediate execution is meant for the local human player; this asserts that
                // before running the order.
                MyDebug.Assert(forPlayer.IsHuman && forPlayer.IsLocal, "Orders", "Issued queue and execute for non local human");
                ord.Execute();
                // The flag is set after Execute returns; Execute catches its own exceptions, so
                // the flag is set even when the order fails.
                ord.executedLocally = true;
            }
            else if (currentMode == Action.CopyToTemp)
            {
                tempOrders.Add(ord);
            }

        }

        public override string ToString()
        {
            // Builds a summary used in error messages: index, type, faction short name, a hex, the
            // index parameter and the city hex.
            string plName = Player.Players[playerIndex].Faction.ShortName;
            string pos = actionHex.ToString();
            // These three types keep their hex in stackHex rather than actionHex, so that hex is
            // shown instead.
            if (orderTtype == Type.FoundSettlement || orderTtype == Type.MoveStack || orderTtype == Type.CancelOrders)
            {
                pos = stackHex.ToString();
            }
            string result = orderIndex.ToString() + " " + orderTtype.ToString() + " " + plName + " Hex " + pos +
                " Index " + indexParam + " aux hex " + cityHex.ToString();
            return result;
        }

        Settlement GetSettlement()
        {
            // A missing settlement at cityHex is logged and thrown, so the calling Execute method
            // stops there.
            Settlement s = Settlement.GetSettlementAt(cityHex);
            if (s == null)
            {
                MyDebug.Error("Orders", "Settlement not found at " + cityHex.ToString());
                throw new ArgumentOutOfRangeException();
            }
            return s;
        }

        UnitStack GetStack()
        {
            UnitStack st = UnitStack.GetStackAt(stackHex);
            if (st == null)
            {
                MyDebug.Error("Orders", "Stack not found at " + stackHex.ToString());
                throw new ArgumentOutOfRangeException();
            }
            // Logs an error when more than one stack shares the hex, but still returns the stack
            // that GetStackAt found.
            if (UnitStack.Map.GetNumberAt(stackHex) > 1)
            {
                MyDebug.Error("Orders", "Multiple stacks in order hex\n" + ToString() );
            }
            return st;
        }

        Player GetPlayer()
        {
            // Valid indices are 0 through Players.Count - 1; anything else is logged and thrown.
            if (playerIndex >= Player.Players.Count || playerIndex < 0)
            {
                MyDebug.Error("Orders", "Invalid Player Index " + playerIndex);
                throw new ArgumentOutOfRangeException();
            }
            return Player.Players[playerIndex];
        }

        /// <summary>
        /// Resolves each stored ID to the stack unit with that UniqueID, in the order the IDs are
        /// listed. IDs with no match are logged and skipped, so the result can be shorter than the
        /// ID list.
        /// </summary>
        List<GameUnit> GetUnitsFromIDs(UnitStack st)
        {
            List<GameUnit> toRem = new List<GameUnit>(unitIDsOrTypeHashes.Count);
            for (int i = 0; i < unitIDsOrTypeHashes.Count; i++)
            {
                GameUnit matchedGu = st.Units.Find(x => { return x.UniqueID == unitIDsOrTypeHashes[i]; });
                if (matchedGu != null)
                {
                    toRem.Add(matchedGu);
                }
                else
                {
                    MyDebug.Error("Orders", "Unit ordered to move, but not in stack " + unitIDsOrTypeHashes[i]);
                }
            }
            return toRem;
        }

        // returns null if the entire stack is being ordered
        StackSplit GetSplitToMove(UnitStack st)
        {
            // Only counts are compared here, so an ID list as long as the stack counts as the
            // whole stack.
            if (unitIDsOrTypeHashes == null || unitIDsOrTypeHashes.Count == st.NumUnits)
            {
                return null;
            }

            List<GameUnit> removed = GetUnitsFromIDs(st);
            // The stack is asked to prepare a split holding only the resolved units; callers treat
            // a null result as an order for the whole stack.
            return st.PrepareToOrderSubset(removed);
        }
    }
}
