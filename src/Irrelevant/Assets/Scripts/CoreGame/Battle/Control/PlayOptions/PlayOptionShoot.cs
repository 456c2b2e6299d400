using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Option for missile units to shoot at one enemy unit, at most four at a time.
    /// </summary>
    public class PlayOptionShoot : PlayOption
    {        
        public BattleUnit TargetUnit;
        public DirBits AvailableSides;              // which sides of the unit are unoccupied by other PlayOptions        
        /// <summary>
        /// Sides are checked when scoring, but AssignUnit never claims one, so UnassignedSides
        /// stays as set.
        /// </summary>
        public DirBits UnassignedSides;             // which sides the are still available

        public PlayOptionShoot(BattleUnit target)
            : base(PlayType.Shoot)                    
        {            
            TargetUnit = target;
            AvailableSides = DirBits.All;
            UnassignedSides = AvailableSides;
        }

        internal override void OrderUnits()
        {
            foreach (var bu in AssignedUnits)
            {
                bu.ShootAtTarget(TargetUnit);                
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
            if (AssignedUnits.Count >= 4) return 0;

            const float base_pr = 200;          // a base priority

            float pr = base_pr;

            if (bu.CurrentPlan == UnitBattlePlan.Auto) {
                
                // On Auto, a shooter that outmatches the target in combat value or density drops
                // to 10 and is left for melee.
                if (bu.CombatValue >= TargetUnit.CombatValue || bu.CombatDensity > TargetUnit.CombatDensity)
                {
                    pr = 10;            // when auto, we only want to shoot stuff if we can't easily defeat it
                }
            }

            DirBits udirs = BattleUtils.CalcPossibleAttackDirs(bu, TargetUnit);
            udirs &= UnassignedSides;
            if (udirs == DirBits.None) return 0;                        // can't attack here
                        
            // The more broken the enemy is, the better to attack
            if (TargetUnit.Unit.Morale == MoraleRules.MoraleState.Broken) pr /= 4f;

            Vector3 toEnemy = TargetUnit.Unit.WorldPos - bu.Unit.WorldPos;
            Vector2 toEnemyXZ = GameUtils.ToPos2(toEnemy);
            float dist = toEnemyXZ.magnitude;

            // Floor gives the same closeness factor as attack: at most 1.0, 0.6 at 100 away.
            if (dist < 20f)                              // consider the dist as not less than 20
                dist = 20f;                                         // for troops particularly close to an enemy
            pr *= (0.5f + 10f / dist);          // prioritise closer units

            // let's not have ineffective units shoot
            float reqdFacing = GameUtils.Vec2ToFacing(toEnemyXZ);
            // A unit facing more than 15 degrees off the target is halved, since it must turn
            // before firing.
            bool notInFiringArc = Mathf.Abs(Mathf.DeltaAngle(bu.Unit.Facing, reqdFacing)) > 15;
            if (notInFiringArc) pr *= 0.5f;

            // encourage units already targeting it
            if (bu.TargetUnit == TargetUnit) pr *= 1.5f;

            return pr;
        }

        
        // See if this play is a suitable one to assign to.
        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled) return false;
            
            GameUnit mu = bu.Unit;

            if (!mu.OnSoldierGrid) return false;                 // can't shoot if Waiting or In Combat

            var ut = mu.UnitType;
            if (!ut.HasMissiles) return false;            // can't shoot without any!

            if (mu.AnyInCombat) return false;                           // if it's in combat, then it can't shoot

            // A maximum range of zero means the unit cannot shoot at all.
            if (bu.MaxShootingRange == 0f) return false;                // can't shoot without getting in range, maybe because of no sources

            // Units ruled by MovableShootingRange have to be within range of the target - which seems to work??
            if (ut.IsStaticInBattle)
            {
                Vector3 atToU = bu.Unit.WorldPos - TargetUnit.Unit.WorldPos;
                float dist = atToU.magnitude;
                if (dist > bu.MaxShootingRange) return false;
                // should really check that the target is within the fore-rear bounds of the missile                
                if (!BattleUtils.TargetUnitInFiringArc(TargetUnit.Unit, GameUtils.ToPos2(mu.WorldPos), mu.Facing, bu.DefaultAmmo.HalfFiringArcDegrees)) return false;                
            }            
			
			if (ut.IsNaval)
			{				
				// Naval units need a firing position reachable against this target.
				if (bu.GetPositionToShootAt(TargetUnit.Unit) == null) return false;			// not in range for a naval unit
			}                
            
            
            // If the target's in combat, then there has to be a  straight line or straight back line for it to shoot
            if (TargetUnit.Unit.AnyInCombat)
            {
                // Blocks a shot at a target in melee if any engaged unit stands roughly between: a
                // cosine over 0.34 means within about 70 degrees of the line of fire.
                Vector2 seToHit = TargetUnit.Unit.WorldPos2 - mu.WorldPos2;

                foreach (var en in TargetUnit.Unit.GetEngagedUnits())
                {
                    Vector2 seToEn = TargetUnit.Unit.WorldPos2 - en.WorldPos2;
                    float dot = Vector2.Dot(seToEn, seToHit);
                    dot /= seToEn.magnitude * seToHit.magnitude;
                    if (dot > 0.34f) return false;                                               
                }
            }
                                              
            if (!AllowedByBattlePlan(bu)) return false;
            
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


        internal void SetAvailableSides(DirBits freeSides)
        {
            this.AvailableSides = freeSides;
            this.UnassignedSides = freeSides;
        }

        public override string ToString()
        {
	        return "Shoot " + TargetUnit.Unit.UnitType.ID;
        }


        private bool AllowedByBattlePlan(BattleUnit bu)
        {
            UnitBattlePlan plan = bu.CurrentPlan;
            if (plan == UnitBattlePlan.Withdraw) return false;
            if (plan == UnitBattlePlan.Auto) return true;
            
            float dist = (TargetUnit.Unit.WorldPos2 - bu.Unit.WorldPos2).magnitude;

            switch (plan)
            {
                case UnitBattlePlan.Defend:     // Defend units will only shoot in immediate vicinity
                case UnitBattlePlan.Reserve:    // Reserve units will shoot in immediate vicinity                                    
                    // Defend and Reserve shooters only fire at targets inside 90% of their maximum
                    // range.
                    return dist < bu.MaxShootingRange * 0.9f;

                case UnitBattlePlan.Harass:     // Harass units always shoot because they're trying to annoy
                    return true;

                case UnitBattlePlan.Attack:     // Attack units shoot units that have been attacked - they're closing to finish them off                    
                    return true;

                case UnitBattlePlan.Ambush:     // Ambush units always shoot b/c they're guess the target that's just arrived                    
                    return true;

                case UnitBattlePlan.Outflank:
                    return true;		// needs to stay & kill a little longer b4 running to outflank spot
            }

            return true;            
        }
    }
}
