using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Projectiles;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Option for missile units to shoot at a structure; uses the same play type as
    /// PlayOptionShoot.
    /// </summary>
    public class PlayOptionShootStructure : PlayOption
    {        
        public BattleStructureTarget TargetStructure;

        public PlayOptionShootStructure(BattleStructureTarget target)
            : base(PlayType.Shoot)                    
        {            
            TargetStructure = target;            
        }

        
        internal override void OrderUnits()
        {
            foreach (var bu in AssignedUnits)
            {
                bu.ShootAtTarget(TargetStructure);                
            }
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);                      // add the unit to my list                      
            bu.AssignedTo = this;                       // flag the unit as assigned                        
        }


        internal override float GetValueToAssign(BattleUnit bu)
        {
            if (Cancelled) return 0;

            const float base_pr = 300;          // a base priority for structures; they're not as important as live targets            

            float pr = base_pr;

            // Walls score 400 against 300 for other structures.
            if (TargetStructure.TargetObject.IsWall) pr += 100;         // but walls are a bit more important            

            // There is no cap on units; from the fourth on the score is divided by their number, a
            // quarter at four.
            if (this.AssignedUnits.Count >= 4)
                pr /= AssignedUnits.Count;

            Vector3 toTarget = TargetStructure.WorldPos - bu.Unit.WorldPos;
            Vector2 toTargetXZ = GameUtils.ToPos2(toTarget);
            float dist = toTargetXZ.magnitude;

            if (dist < 20f) dist = 20f;                   // nearby structures are more important
            pr *= (0.5f + 10f / dist);          // prioritise structures closer to the shooting unit            
                                                
            // First shooting unit on target is very desirable  - but we don't want two units trying to be first
            if (bu.TargetStructure == TargetStructure) pr *= 1.5F;

            return pr;
        }

        
        // See if this play is a suitable one to assign to.
        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled) return false;

            var mu = bu.Unit;
            if (!mu.OnSoldierGrid) return false;                 // can't shoot w/ Waiting 

            var ut = mu.UnitType;
            if (!ut.HasMissiles) return false;            // can't shoot without any!

            if (mu.AnyInCombat) return false;                           // if it's in combat, then it can't shoot

            if (bu.MaxShootingRange == 0f) return false;                // can't shoot without getting in range, maybe because of no missiles                                    
            
            // A unit with no projectile that can hurt this structure is rejected.
            var projt = ProjectileManager.ChooseAmmo( mu.OwningPlayer, ut.FirstShootingElement.Projectile, 
                                                      TargetStructure.InitialHitPoints, 
                                                      TargetStructure.Burnable);
            if (projt == null) return false;

            // don't shoot structures "inside" the settlement
            Vector3 atToU = TargetStructure.WorldPos - bu.Unit.WorldPos;
            // Shots that travel within 45 degrees of the structure's own facing are refused; this
            // screens out structures inside the settlement.
            float structureVecY = GameUtils.Vec2ToFacing(GameUtils.ToPos2(atToU));
            float diff = Mathf.DeltaAngle( structureVecY, TargetStructure.TargetObject.Facing);
            bool pathDir = Mathf.Abs(diff) < 45f; 
            if (pathDir) return false;

            // Units ruled by MovableShootingRange have to be within range of the target - which seems to work??
            if (ut.IsStaticInBattle)
            {
                // Static engines must already have the structure in range and inside their firing
                // arc.
                float dist = (bu.Unit.WorldPos - TargetStructure.WorldPos).magnitude;
                if (dist > bu.MaxShootingRange) return false;
                // should really check that the target is within the fore-rear bounds of the missile
                if (!BattleUtils.PointInFiringArc(TargetStructure.WorldPos, GameUtils.ToPos2(mu.WorldPos), mu.Facing, projt.HalfFiringArcDegrees)) return false;
            }                                          
                        
            return true;
        }                    

        
        internal override bool MayProceed()
        {
            if (AssignedUnits.Count < 1)  return false;
                            
            return true;
        }


        internal override float FailAmount()
        {           // how close are we to launching?  how many uneassigned units do we have?
            return 1;
        }

        public override string ToString()
        {
            return "Shoot " + this.TargetStructure.TargetName;
        }
    }
}
