using System;
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Option to attack one enemy unit; units are spread over the target's free sides, and at most
    /// four are wanted (GetValueToAssign returns 0 from the fourth on).
    /// </summary>
    public class PlayOptionAttackUnit : PlayOption
    {       // An option to attack the specified unit        
        public BattleUnit TargetUnit;
        public DirBits AvailableSides;      // which sides of the unit are unoccupied by other PlayOptions        
        public DirBits UnassignedSides;     // which sides are still available
                
        /// <summary>
        /// One entry per assigned unit, in assignment order, holding the side(s) that unit may
        /// still attack from; entries with more than one bit are undecided.
        /// </summary>
        List<DirBits> assignedUnitDirs = new List<DirBits>();

        public PlayOptionAttackUnit(BattleUnit target)
            : base(PlayType.AttackUnit)                    
        {            
            TargetUnit = target;
            AvailableSides = DirBits.All;
            UnassignedSides = AvailableSides;
        }

        internal override void OrderUnits()
        {
            foreach (var bu in AssignedUnits)
            {
                bu.SetTargetUnit( TargetUnit);
            }
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);                      // add the unit to my list                      
            bu.AssignedTo = this;                       // flag the unit as assigned                        
            // The unit's possible sides are narrowed to those not held by other options and not
            // already claimed by a unit here.
            DirBits udirs = BattleUtils.CalcPossibleAttackDirs(bu, TargetUnit);
            udirs &= AvailableSides;
            udirs &= UnassignedSides;
            int numDirs = BattleUtils.CountDirections(udirs);
            // With exactly one side left the unit is committed to it, and every earlier undecided
            // unit sharing that side is pushed off it.
            if (numDirs == 1)
            {              // only one choice of direction
                // add the direction to the list of unavailable dirs
                UnassignedSides &= ~udirs;
                DirectionTaken(udirs);                 // mark dir as unavailable
            }
            else
            {                                    // multiple choice of direction
                // With several sides, a previous unit holding the identical set splits with this
                // one: the earlier unit gets Right if the set has Right, else Left, and this unit
                // keeps the rest.
                for (int n = 0; n < this.assignedUnitDirs.Count; n++)
                {                      // go thru units previously assigned
                    if (assignedUnitDirs[n] == udirs)
                    {               // it's been assigned to the same side as me
                        DirBits newDir;
                        if ((udirs & DirBits.Right) != 0)
                        {                                                                                               // it's on our right
                            newDir = DirBits.Right;                                                       // it's on our right
                        }
                        else
                        {
                            newDir = DirBits.Left;                                                        // our previous unit is on the left
                        }
                        assignedUnitDirs[n] = newDir;                  // assign a new direction for previous unit

                        // The shared set is removed as a whole from UnassignedSides, so a third
                        // unit cannot be offered these sides.
                        UnassignedSides &= ~udirs;
                        udirs &= ~newDir;                              // this unit is on the other                                                           
                        break;
                    }                    
                }
            }
            // Added even when the set has several or zero bits; DirectionTaken later narrows it.
            assignedUnitDirs.Add(udirs);                                // save unit's assigned direction
        }


        // The specified direction has been taken up. Update any units that have been assigned to that direction,
        // so that they are defintively reassigned to the opposite direction
        private void DirectionTaken(DirBits takenDir)
        {
            // Recursive: forcing one unit to a single side can force another, so sides cascade
            // until nothing changes. Units already on one side are never altered.
            for (int n = 0; n < assignedUnitDirs.Count; n++)
            {
                DirBits udirs = assignedUnitDirs[n];
                if ( ((udirs & takenDir) != 0) && BattleUtils.CountDirections(udirs) > 1)
                {                                                              // unit previously assigned to taken dir & has other choices                                                                                                                                                                            
                    udirs &= ~takenDir;                                        // remove the taken direction from its available list                    
                    assignedUnitDirs[n] = udirs;                               // save it   
                    if ( BattleUtils.CountDirections(udirs) == 1)
                    {                                                           // Unit's forced to go one way, cascade it down the line                        
                        UnassignedSides &= ~udirs;
                        DirectionTaken(udirs);
                    }
                }
            }
        }


        // How much value would there be by allocating this unit to me?
        // 0 indicates no need or ability to attack
        internal override float GetValueToAssign(BattleUnit u)
        {
            if (Cancelled) return 0;
            // Caps the attack at four units; a fifth gets value 0.
            if (AssignedUnits.Count >= 4) return 0;

            DirBits udirs = BattleUtils.CalcPossibleAttackDirs(u, TargetUnit);
            udirs &= UnassignedSides;
            if (udirs == DirBits.None) return 0;                        // can't attack here

            float pr = 100f;            // a priority value

            // The more broken the enemy is, the better to attack
            if (TargetUnit.Unit.Morale == MoraleRules.MoraleState.Broken) pr /= 4f;

            float dist = (u.Unit.WorldPos - TargetUnit.Unit.WorldPos).magnitude;
            // Distance is floored at 20 so the closeness factor tops out at 0.5 + 10/20 = 1.0; at
            // 100 away it is 0.6.
            if (dist < 20f) dist = 20f;
            pr *= (0.5f + 10f / dist);              // prioritise closer units
            // Diminishing returns: the second unit gets half, the third a third of the score.
            pr /= (1 + this.AssignedUnits.Count);     // reduce value if I've already got units

            if (u.TargetUnit == TargetUnit)
            {                                    // if our target unit has been attacked before, then
                pr *= 1.5f;                                 //   encourage other units to attack it
            }

            // Both bonuses stack, so a unit already targeting an enemy that is also attacking it
            // gets 100 * 1.5 * 1.5 = 225 before other factors.
            if (TargetUnit.TargetUnit == u)
            {                                    // are we the person the unit's attacking?
                // it's they who are attacking me....
                pr *= 1.5f;                                 //   encourage other units to attack it too.  Same as above?
            }

            if (u.Unit.UnitType.HasMissiles) pr *= 0.5f;        // I don't want lots of missile units attacking   
            return pr;
        }


        // See if this play is a suitable one to assign to.
        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled) return false;

            if (!bu.Unit.OnSoldierGrid) return false;                 // can't attack w/ Waiting

            var ut = bu.Unit.UnitType;
            if (ut.IsStaticInBattle || ut.NonCombat) return false;            // can only be non-static non-noncombat units

            if (TargetUnit.Unit.UnitType.IsNaval) return false;               // Leave naval battles alone
            if (ut.IsNaval) return false;                                     // leave naval battles alone
            // Melee needs both units on the same side of the settlement wall.
            if (bu.Unit.InsideSettlement != TargetUnit.Unit.InsideSettlement) return false;   // should be both inside or outside

            if (!AllowedByBattlePlan(bu)) return false;

            return true;
        }


        internal override bool MayProceed()
        {
            if (AssignedUnits.Count < 1) return false;

            return true;
        }


        /// <summary>
        /// 100 with no units, 50 with one, 0 with two and negative beyond.
        /// </summary>
        internal override float FailAmount()
        {           // how close are we to launching?  how many uneassigned units do we have?
            return 100 - (this.AssignedUnits.Count * 50);
        }

        /// <summary>
        /// Resets the unassigned sides too, so call it before any units are assigned or their
        /// claims are lost.
        /// </summary>
        internal void SetAvailableSides(DirBits freeSides)
        {
            this.AvailableSides = freeSides;
            this.UnassignedSides = freeSides;
        }


        public override string ToString()
        {
            return "Attack " + TargetUnit.Unit.ToString();
        }


        private bool AllowedByBattlePlan(BattleUnit bu)
        {
            UnitBattlePlan plan = bu.CurrentPlan;
            if (plan == UnitBattlePlan.Withdraw) return false;
            if (plan == UnitBattlePlan.Auto) return true;

            if (plan == UnitBattlePlan.Harass)
            {
                if (bu.Unit.UnitType.HasMissiles) return false;
                // Harass melee units only attack targets with at most half their combat value.
                if (bu.CombatValue < TargetUnit.CombatValue * 2f) return false;
            }

            float dist = (TargetUnit.Unit.WorldPos2 - bu.Unit.WorldPos2).magnitude;

            switch (plan)
            {
                case UnitBattlePlan.Defend:     // Defend units will only attack in their immediate vincinity
                    return dist < 20f;                           
                case UnitBattlePlan.Harass:     // Harass units always attack because that's the point of the harass plan
                    return true;                
                case UnitBattlePlan.Attack:     // Attack units will wait until things are set up first
                    // Attack-plan units close in freely once released, otherwise only on targets
                    // within 30.
                    if (bu.ReleasedToAttack) return true;
                    return dist < 30f;    
                case UnitBattlePlan.Reserve:    // Reserve units will only attack in their immediate vincinity                
                    // Reserve units widen their reach from 20 to 50 once the target, or the unit
                    // it targets, is in melee.
                    if (TargetUnit.Unit.AnyInCombat) return dist < 50f;
                    if ((TargetUnit.TargetUnit != null) && TargetUnit.TargetUnit.Unit.AnyInCombat) return dist < 50f;
                    return dist < 20f;                      // Until something's happened, only attack if immediately near the target                   
                case UnitBattlePlan.Ambush:     // I think ambush should react just like attack
                    return true;                   
                case UnitBattlePlan.Outflank:   // Don't attack when Outflank is specified - stick to the plan
                    return dist < 20f;   
                default:
                    return true;
            }                        
        }
        
    }
}
