using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Sends Outflank-plan units to a point beside an enemy battle group, facing its flank.
    /// </summary>
    public class PlayOptionOutflank : PlayOption
    {
        // Units are ordered to move to the specified location and face the
        // specified direction - ie, a flank of an enemy.
        Vector2 targetPos;
        float targetFacing;
        float baseValue;
        BattleGroup targetBG;
        bool leftSide;      // is this a left or right side flank?

        public PlayOptionOutflank(Vector2 target, float facing, BattleGroup targetBG, bool left)
            : base(PlayType.Outflank)
        {            
            this.targetPos = target;
            this.targetFacing = facing;
            // Value scales with target size: a five-unit group gives 250.
            this.baseValue = 50 * targetBG.Units.Count;
            this.targetBG = targetBG;
            this.leftSide = left;
        }

        internal override void OrderUnits()
        {
            foreach (var bu in AssignedUnits)
            {
                Vector2 enemyPos = targetBG.Center;                     // where the enemy is
                
                Vector2 enDir = enemyPos - bu.Unit.WorldPos2;
                Vector2 enDirNormed = enDir;
                enDirNormed.Normalize();

                Vector2 flankDir = targetPos - bu.Unit.WorldPos2;
                Vector2 flankDirNormed = flankDir;
                flankDirNormed.Normalize();
                                

                // If the flank point is further than the enemy centre, the unit is on the far side
                // and first swings round.
                if (flankDir.sqrMagnitude >                     // am I travelling further than the target is because I'm on the wrong side
                    enDir.sqrMagnitude)
                {
                    // Weights the flank direction double against the enemy direction, bending the
                    // path away from the enemy; the unit moves 50 that way each time orders are
                    // issued.
                    Vector2 finalDir =  flankDirNormed * 2 - enDirNormed; 
                    finalDir.Normalize();

                    Vector2 intPos = bu.Unit.WorldPos2 + finalDir * 50;         // this'll be an intermediate position that gets me around the enemy by
                                                                                // travelling in a semi-square (ish)                    
                    bu.MoveToIfNotThere( intPos, GameUtils.Vec2ToFacing(finalDir), 10f, 10f);
                }
                else
                {                                                               // otherwise get to where I should be
                    bu.MoveToIfNotThere( targetPos, targetFacing, 10f, 10f);                        
                }
            }
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);                      // add the unit to my list                      
            bu.AssignedTo = this;                       // flag the unit as assigned                        
        }


        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (bu.CurrentPlan != UnitBattlePlan.Outflank) return false;

            float dist = targetBG.Distance(bu);
            // Units within 15 of the group are left for attack and defend options.
            if (dist < 15f) return false;               // prevent overlaps with orders to defend / attack etc;
                        
            float distFromOutflankPoint = (this.targetPos - bu.Unit.WorldPos2).magnitude;
            // A unit more than twice as far from the flank point as from the group is not used.
            if (distFromOutflankPoint > 2 * dist) return false;     //too far away from where I want to myself to be

            return true;
        }

        
        internal override float GetValueToAssign(BattleUnit u)
        {
            float pr = baseValue;       

            pr /= (1 + AssignedUnits.Count);

            // how prioritisable am I?  
            float dist = (u.Unit.WorldPos2 - targetPos).magnitude;

            pr = ModifyPriorityForDistance(pr, dist, 1, 30);
            
            // If I belong to a similar outflank command, consider that a sign that I should
            // be part of this outflank command                                                
            if (u.LastAssignedTo != null && u.LastAssignedTo is PlayOptionOutflank)
            {
                Vector2 otoTarg = ((PlayOptionOutflank)u.LastAssignedTo).targetPos;

                if ((this.targetPos - otoTarg).magnitude < 20)
                {
                    pr *= 1.5f;
                }
            }

            return pr;
        }


        // never cancelled
        internal override bool MayProceed()
        {
            return true;
        }

        internal override float FailAmount()
        {
            return 1;
        }

        /// <summary>
        /// Arrived means within 5 of the point and within 10 degrees of the target facing.
        /// </summary>
        public bool HasArrived(BattleUnit bu)
        {
            Vector2 toTarget = targetPos - bu.Unit.WorldPos2;
            if (toTarget.magnitude > 5f) return false;         // not close enough

            // check the facing
            float angDiff = Mathf.Abs(Mathf.DeltaAngle(targetFacing, bu.Unit.Facing));
            if (angDiff > 10f) return false;

            return true;
        }


        public override string ToString()
        {
            return "Outflank BG " + targetBG.UniqueID + (leftSide ? " Left" : " Right");
        }


        #region statics
        // See if we can create a flank command to outflank the specified BG.
        // Returns a list of two commands if eligible, one for each side.                                                 
        // A BG can only be flanked if it's not all fleeing.
        // No point in flanking a vastly powerful unit
        public static List<PlayOptionOutflank> CreateOutflankOptions(BattleGroup source, BattleGroup target)
        {
            // Returns null, or one or two options: left first if its point is valid, then right.
            if (!source.Units.Exists(
                    x => x.CurrentPlan == UnitBattlePlan.Outflank))     return null;
            

            // formation outflanking.
            // Only a front attacking unit can outflank the side of a target BG.
            float enFace = GameUtils.ReverseFacing(target.Facing);      // the direction that the enemy's facing            
            // Only a group roughly facing the target, within 45 degrees of head-on, may flank it.
            if (Mathf.Abs(Mathf.DeltaAngle(enFace, source.Facing)) > 45f)
                return null;
            
            // Skipped when every target unit is fleeing.
            if (!target.Units.Exists(
                    x => x.Unit.CurrentAction != UnitControl.UnitAction.Flee))
                return null;
            
            List<PlayOptionOutflank> cmds = null;            
            
            float facingToEnemy = GameUtils.Vec2ToFacing(source.Center - target.Center);
            float leftSideDir = GameUtils.AdjustFacing(facingToEnemy, -90f);
            float rightSideDir = GameUtils.AdjustFacing(facingToEnemy, 90);

            Vector2 outflLeftDir = GameUtils.FacingToVec2(leftSideDir);       // we want unit to position itself to outflank - eg, right of enemy.
            // Flank points sit 40 beyond the target's radius, at right angles to the line between
            // the groups; each faces the opposite perpendicular, back toward the enemy.
            Vector2 leftFlankPos = target.Center + (target.Radius + 40f) * outflLeftDir;  

            if (PlayOption.PositionValid(leftFlankPos))
            {
                PlayOptionOutflank op = new PlayOptionOutflank(leftFlankPos, rightSideDir, target, true); 
                cmds = new List<PlayOptionOutflank>(2);
                cmds.Add(op);
            }

            Vector2 outflRightDir = GameUtils.FacingToVec2(rightSideDir);              // and ditto for left flank
            Vector2 rightFlankPos = target.Center + (target.Radius + 40f) * outflRightDir;            

            if (PlayOption.PositionValid(rightFlankPos))
            {
                PlayOptionOutflank op = new PlayOptionOutflank(rightFlankPos, leftSideDir, target, false);
                if (cmds == null) cmds = new List<PlayOptionOutflank>(1);
                cmds.Add(op);
            }


            return cmds;
        }

        #endregion
    }
}
