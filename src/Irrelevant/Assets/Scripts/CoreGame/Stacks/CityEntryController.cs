/*
 * Walks a stack's units one by one through a settlement gate and hides them once they are inside.
 * The constructor finds the gate and its outward normal, and sets an end point inside. It queues
 * the non-static units nearest the gate first, then calls Update once so the first unit starts at
 * once. Each later Update counts down the gap between starts and gives the next queued unit its
 * three moves. It also hides advancing units and drops idle ones, returning true once nothing is
 * queued or moving.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Base for controllers that drive a stack's units over many frames; in both subclasses Update
    /// returns true once no unit is queued or moving.
    /// </summary>
    internal abstract class StackMoveController
    {
        public abstract bool Update(float deltaTime);
        /// <summary>
        /// Does nothing by default; both city controllers override it to set every unit's hidden
        /// flag without moving anyone.
        /// </summary>
        public virtual void FinaliseForNoElements()
        {
        }
    }

    internal class CityEntryController : StackMoveController
    {
        private Irrelevant.Assets.Scripts.Terrain.SPos outsideGateHex;
        private UnityEngine.Vector2 gatePosition;
        private UnityEngine.Vector2 gateOuterNormal;
        /// <summary>
        /// End point inside the settlement, placed behind the gate on the inward side of the
        /// normal.
        /// </summary>
        private UnityEngine.Vector2 settlementEntryFinalPos;

        private float gateWidth;
        
        /// <summary>
        /// The move queue holds units still waiting, in start order; allUnits keeps every unit
        /// passed in, including static ones that are never queued.
        /// </summary>
        private List<GameUnit> unitMoveQueue;
        private List<GameUnit> unitsInMotion;
        private List<GameUnit> allUnits;

        /// <summary>
        /// Null until the first unit starts, which lets the first Update start a unit with no wait.
        /// </summary>
        private GameUnit lastUnitToMove;
        /// <summary>
        /// Seconds of deltaTime left before the next queued unit may start; counted down only once
        /// some unit has started.
        /// </summary>
        private float timeUntilNexUnit;

        public CityEntryController(UnitStack st, Irrelevant.Assets.Scripts.Terrain.SPos targetHex, List<GameUnit> unitsToMove)
        {
            // The gate used is the one nearest the stack's last map position, not the target hex.
            Settlements.Settlement settlement = Irrelevant.Assets.Scripts.CoreGame.Players.ControlMap.ControllingSettlement(targetHex);
            this.outsideGateHex = Settlements.SettlementHelper.FindNearestOutsideGatePos(settlement, st.LastMapPos);
            this.gatePosition = GameUtils.ToPos2(settlement.GetGateWorldPos(this.outsideGateHex));
            this.gateOuterNormal = GameUtils.ToPos2(settlement.GetGateWorldNormal(this.outsideGateHex));
            this.gateWidth = 4f;
            this.allUnits = new List<GameUnit>(unitsToMove);

            // Level 0 puts the end point 20 units inside the gate, other levels 50; a gate at
            // (100, 0) with normal (1, 0) gives (80, 0) or (50, 0).
            if (settlement.SettlementDescription.Level == 0)
            {
                this.settlementEntryFinalPos = this.gatePosition - this.gateOuterNormal * 20f;
            }
            else
            {
                this.settlementEntryFinalPos = this.gatePosition - this.gateOuterNormal * 50f;
            }
            
            this.unitMoveQueue = new List<GameUnit>(8);
            this.unitsInMotion = new List<GameUnit>(8);
            this.lastUnitToMove = null;
            
            foreach (GameUnit u in unitsToMove)
            {
                // Units whose type is static in battle never walk in; only FinaliseForNoElements
                // touches them.
                if (u.UnitType.IsStaticInBattle )
                    continue;
                unitMoveQueue.Add(u);
            }
            // units nearest to the gate walk first
            unitMoveQueue.Sort((x, y) =>
                               {
                                   float xdist = (x.WorldPos2 - gatePosition).sqrMagnitude;
                                   float ydist = (y.WorldPos2 - gatePosition).sqrMagnitude;
                                   return Comparer<float>.Default.Compare(xdist, ydist);
                               });
            // Starts the first queued unit straight away, since lastUnitToMove is still null.
            this.Update(0f);
        }

        public override bool Update(float deltaTime)
        {
            // Rally point 20 units outside the gate along its outward normal.
            Vector2 outsideGateTarget = this.gatePosition + this.gateOuterNormal * 20f;
            bool startNextMove = false;
            
            if (this.lastUnitToMove == null)
            {
                startNextMove = true;
            }
            else
            {
                // With the 9 second gap and a deltaTime of 0.5, the next unit starts on the
                // eighteenth call after the last one.
                this.timeUntilNexUnit -= deltaTime;
                startNextMove = this.timeUntilNexUnit <= 0f;
            }

            if (startNextMove && this.unitMoveQueue.Count != 0)
            {
                // start next unit off into the new world
                GameUnit u = this.unitMoveQueue[0];
                this.unitMoveQueue.RemoveAt(0);
                this.unitsInMotion.Add(u);
                
                this.lastUnitToMove = u;
                this.timeUntilNexUnit = 9f;
                
                // Reversing the outward normal's facing turns units to face into the settlement.
                float movementFacing = GameUtils.ReverseFacing(GameUtils.Vec2ToFacing(gateOuterNormal));
                // Each unit gets three steps in order: reach the outside rally point, form up 3
                // units in front of the gate at the gate width, then go on to the inside end
                // point.
                u.SetDestination(new GameUnit.Position(outsideGateTarget, movementFacing));
                
                Vector2 beforeGatePos = this.gatePosition + this.gateOuterNormal * 3f;
                u.ChangeFormation(new GameUnit.Position(beforeGatePos, movementFacing), gateWidth, false);
                
                u.SetNextDestination(new GameUnit.Position(this.settlementEntryFinalPos, movementFacing));
            }

            foreach (GameUnit u in this.unitsInMotion)
            {
                // Runs on every update, so a unit is hidden and its avatar released again for as
                // long as it stays in Advance.
                if (u.CurrentAction == UnitControl.UnitAction.Advance)
                {
                    u.Hidden = true;
                    u.ReleaseAvatar();
                }
            }
            // Idle units count as arrived and leave the moving list.
            this.unitsInMotion.RemoveAll(x => x.CurrentAction == UnitControl.UnitAction.Idle);

            if (this.unitsInMotion.Count == 0 && this.unitMoveQueue.Count == 0)
            {
                return true;
            }
            
            return false;
        }

        public override void FinaliseForNoElements()
        {
            // Hides every unit given to the constructor, static ones included.
            foreach (GameUnit u in this.allUnits)
            {
                u.Hidden = true;
            }
        }
    }
}
