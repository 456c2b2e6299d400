/*
 * Wraps a group of AI units that are either existing GameUnits copied from a UnitStack or
 * UnitTypes not yet recruited, so planners can path, order, split and rate both kinds alike. Paths
 * come from the group's combined movement capabilities. OrderMove, CancelOrders and Disband turn
 * the group into Orders calls keyed by the stack found at Hex and the units' unique IDs, while a
 * type-only group moves through MoveNewUnitStack instead. SplitOff moves units out of this group
 * into a new group for the same stack.
 */
using Irrelevant.Assets.Scripts.AI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
    /// <summary>
    /// Consistantly interface between different unit units, which may or may not be actual units yet.
    /// </summary>
    public class AIUnitList
    {
        /// <summary>Only one of Unit and UnitType is ever defined at any one time.</summary>
        [System.NonSerialized]
        public System.Collections.Generic.List<GameUnit> Units;
        /// <summary>Only one of Unit and UnitType is ever defined at any one time.</summary>
        public System.Collections.Generic.List<UnitType> UnitTypes;
        /// <summary>
        /// Map position of the group; every order looks up the stack here, so it must still match
        /// where the units stand.
        /// </summary>
        public SPos Hex;
        public bool InGarrison;
        public int StackID; // -1 if unit type

        public AIUnitList(UnitStack st)
            : this(st, st.Units)
        {
        }

        /// <summary>
        /// The unit list is copied, so SplitOff removing units changes only this group and not the
        /// stack's own list.
        /// </summary>
        public AIUnitList(UnitStack st, System.Collections.Generic.List<GameUnit> units)
        {
            this.StackID = st.UniqueID;
            this.Units = new System.Collections.Generic.List<GameUnit>(units);
            this.Hex = st.LastMapPos;
            this.InGarrison = st.InGarrison;
        }

        internal HexMovePath GetMovementPath(Player p, SPos targetPos, out float facing) {
            return GetMovementPath(p, targetPos, out facing, false);
        }

        internal HexMovePath GetMovementPath(Player p, SPos targetPos, out float facing, bool allowUnexplored) {
            HexMovePath.MovementRestriction movRestriction = allowUnexplored ? HexMovePath.MovementRestriction.AllowUnexplored
                : HexMovePath.MovementRestriction.None;
            HexMoveCaps caps = new HexMoveCaps(Units);
            // The path search gets a buffer of GoodGoingTime times 100, e.g. a GoodGoingTime of 3
            // gives 300.
            int buffer = caps.GoodGoingTime * 100;
            HexMovePath path = HexMovePath.GetPath(Hex, targetPos, p, caps, movRestriction, buffer);
            // With no path, facing is set to 0 and null is returned, so callers must check the
            // path before passing it to OrderMove.
            if (path == null) {
                facing = 0;
                return null;
            }
            facing = path.FinalStepFacing();
            return path;
        }

        internal void OrderMove(Player player, HexMovePath path, float facing) {
            // Existing units move by their unique IDs; otherwise each unit type's ID hash code
            // stands in for it and a new stack is moved from Hex. With neither list set, nothing
            // is ordered.
            if (Units != null) {
                UnitStack st = UnitStack.GetStackAt(Hex);
                var ids = new System.Collections.Generic.List<int>(Units.Count);
                foreach (GameUnit u in Units)
                    ids.Add(u.UniqueID);
                Orders.MoveStack(player, st.LastMapPos, ids, path, facing);
            }
            else if (UnitTypes != null) {
                var ids = new System.Collections.Generic.List<int>(UnitTypes.Count);
                foreach (UnitType ut in UnitTypes)
                    ids.Add(ut.ID.GetHashCode());
                Orders.MoveNewUnitStack(player, Hex, ids, path, facing);
            }
        }

        internal void CancelOrders() {
            // Only existing units can have orders cancelled; a type-only group is ignored.
            if (Units != null) {
                UnitStack st = UnitStack.GetStackAt(Hex);
                var ids = new System.Collections.Generic.List<int>(Units.Count);
                foreach (GameUnit u in Units)
                    ids.Add(u.UniqueID);
                Orders.CancelOrders(st.Player, st.LastMapPos, ids );
            }
        }

        /// <summary>
        /// Orders the units to be disbanded.
        /// </summary>
        internal void Disband() {
            // A type-only group is not disbanded.
            if (Units != null) {
                UnitStack st = UnitStack.GetStackAt(Hex);
                System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>(Units.Count);
                Orders.AddDisbandUnitsOrder(st.Player,st.LastMapPos,Units);
            }
        }

        internal AIUnitList SplitOff(System.Collections.Generic.List<GameUnit> units) {
            // Remove units from original split, and return a new AIUnitList with the units that were split out.
            foreach (GameUnit u in units) {
                // A missing unit is logged and Remove is still called, which then leaves the list
                // unchanged for that unit.
                if (!Units.Contains(u))
                    Debugging.MyDebug.Error("AI", "Splitting off unit not in unit set " + u); // but lets move on regardless; hopefully the same unit hasn't appeared twice.
                Units.Remove(u);
            }
            UnitStack st = UnitStack.GetStackAt(Hex);
            // The new group is built from the stack at Hex, so it shares this group's Hex, StackID
            // and garrison flag but holds only the given units.
            AIUnitList help = new AIUnitList(st, units);
            return help;
        }

        internal int CountUnitsCanBreachWalls(Settlement set, Player attacker, bool countBurningGate) {
            int num = 0;
            // Existing units are checked on their own; a type-only group also passes the attacker
            // to CanBreachWalls.
            if (Units != null) {
                foreach (GameUnit u in Units)
                    if (SettlementHelper.CanBreachWalls(set, u, countBurningGate))
                        num++;
            } else {
                foreach (UnitType ut in UnitTypes)
                    if (SettlementHelper.CanBreachWalls(set, ut, attacker, countBurningGate))
                        num++;
            }
            return num;
        }        
    }
}
