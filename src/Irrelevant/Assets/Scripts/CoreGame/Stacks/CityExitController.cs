/*
 * Brings a stack's units out of a settlement one at a time. Each unit appears inside behind the
 * gate, walks out past it and then forms up at its own end position. The constructor copies the
 * units and a matching list of end positions, finds the gate nearest the target hex and sets the
 * inside start point. It queues every unit in the order given, then calls Update once so the first
 * unit leaves at once. Later Update calls start the next unit every 6 seconds of deltaTime, drop
 * idle units and return true when none are queued or moving.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
    using System.Collections.Generic;
    using UnityEngine;

    internal class CityExitController : StackMoveController
    {
        private Irrelevant.Assets.Scripts.Terrain.SPos outsideGateHex;
        private UnityEngine.Vector2 gatePosition;
        private UnityEngine.Vector2 gateOuterNormal;
        /// <summary>
        /// Inside point where each unit appears: 20 units behind the gate for level 0 settlements
        /// and 50 otherwise.
        /// </summary>
        private UnityEngine.Vector2 unitStartPos;

        private float gateWidth;

        private List<GameUnit> unitMoveQueue;
        private List<GameUnit> unitsInMotion;
        /// <summary>
        /// Parallel to finalPositions: the unit at index i ends at finalPositions[i]. Both are
        /// copies, so later changes to the caller's lists have no effect here.
        /// </summary>
        private List<GameUnit> unitsToMove;
        private List<GameUnit.Position> finalPositions;
        private GameUnit lastUnitToMove;
        private float timeUntilNexUnit;

        public CityExitController(UnitStack st, Irrelevant.Assets.Scripts.Terrain.SPos targetHex, List<GameUnit> units, List<GameUnit.Position> unitPositions)
        {
            this.unitsToMove = new List<GameUnit>(units);
            this.finalPositions = new List<GameUnit.Position>(unitPositions);
            
            Settlements.Settlement settlement = Irrelevant.Assets.Scripts.CoreGame.Players.ControlMap.ControllingSettlement(targetHex);
            // Unlike on entry, the gate is the one nearest the target hex, not the stack's
            // position.
            this.outsideGateHex = Settlements.SettlementHelper.FindNearestOutsideGatePos(settlement, targetHex);
            this.gatePosition = GameUtils.ToPos2(settlement.GetGateWorldPos(this.outsideGateHex));
            this.gateOuterNormal = GameUtils.ToPos2(settlement.GetGateWorldNormal(this.outsideGateHex));
            this.gateWidth = 4f;

            if (settlement.SettlementDescription.Level == 0)
            {
                this.unitStartPos = this.gatePosition - this.gateOuterNormal * 20f;
            }
            else
            {
                this.unitStartPos = this.gatePosition - this.gateOuterNormal * 50f;
            }

            this.unitMoveQueue = new List<GameUnit>(8);
            this.unitsInMotion = new List<GameUnit>(8);
            this.lastUnitToMove = null;

            // No unit is filtered out or sorted here, so units leave in the order the caller gave.
            foreach (GameUnit u in unitsToMove)
            {
                // add to the end of the queue
                this.unitMoveQueue.Add(u);
            }
            this.Update(0f);
        }

        public override bool Update(float deltaTime)
        {
            bool startNextMove = false;
            if (this.lastUnitToMove == null)
            {
                startNextMove = true;
            }
            else
            {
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
                // Gap before the next unit may start, shorter than the 9 used on entry.
                this.timeUntilNexUnit = 6f;

                // Units face along the outward normal, out of the settlement.
                float gateFacing = GameUtils.Vec2ToFacing(this.gateOuterNormal);

                // The unit is formed up and placed at the inside start point at once, then shown
                // and reported to its stack before it gets any move.
                u.ChangeFormation(new GameUnit.Position(unitStartPos, gateFacing), gateWidth, true);
                u.SetPositionImmediate(new GameUnit.Position(unitStartPos, gateFacing));
                u.Hidden = false;
                u.Stack.UnitBecameVisible(u);
                
                // First walk to 20 units outside the gate, then change formation to this unit's
                // own end position.
                Vector2 outsideGateTarget = this.gatePosition + this.gateOuterNormal * 20f;
                u.SetDestination(new GameUnit.Position(outsideGateTarget, gateFacing));
                
                // IndexOf returns the first match, so each unit should appear once, and
                // finalPositions must be at least as long as the unit list.
                int unitIndex = unitsToMove.IndexOf(u);
                GameUnit.Position finalDestination = finalPositions[unitIndex];
                u.ChangeFormation(finalDestination, gateWidth, false);
            }
            // Idle units count as done; nothing is hidden along the way, unlike on entry.
            this.unitsInMotion.RemoveAll(x => x.CurrentAction == UnitControl.UnitAction.Idle);

            if (this.unitsInMotion.Count == 0 && this.unitMoveQueue.Count == 0)
            {
                return true;
            }

            return false;
        }
    
        public override void FinaliseForNoElements()
        {
            // Shows every unit without moving it or telling the stack.
            foreach (GameUnit u in this.unitsToMove)
            {
                u.Hidden = false;
            }
        }
        
    }

}
