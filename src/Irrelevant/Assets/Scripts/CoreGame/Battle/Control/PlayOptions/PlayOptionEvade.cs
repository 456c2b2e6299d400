using System;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using static Irrelevant.Assets.Scripts.CoreGame.Rules.MovementRules;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    // A unit which has not yet been in combat or otherwise committed can evade enemy movements
    // if they are currently aimed in its direction, by moving away from them.

    // This PlayOption is not passed back to player control - it's entirely an AI thing

    public class PlayOptionEvade : PlayOption
    {        
        public BattleUnit EvadingUnit;                  // the unit that will evade       
        public GameUnit.Position evadePosition;         // where the unit is to be ordered to go


        public PlayOptionEvade(BattleUnit bu, GameUnit.Position ep)
            : base(PlayType.Evade)                    
        {            
            EvadingUnit = bu;
            evadePosition = ep;
        }

        internal override void OrderUnits()
        {            
            // Orders EvadingUnit directly rather than iterating AssignedUnits.
            EvadingUnit.Evade(evadePosition);                
        }

        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);                      // add the unit to my list                      
            bu.AssignedTo = this;                       // flag the unit as assigned                        
        }

        internal override bool CanAssignUnit(BattleUnit bu)
        {
            return EvadingUnit == bu;
        }


        internal override float GetValueToAssign(BattleUnit u)
        {            
            // Fixed high value so evading wins over any other option for this unit.
            return 10000f;
        }


        // never cancelled
        internal override bool MayProceed()
        {
            return true;
        }

        internal override float FailAmount()
        {
            // Zero fail amount; MayProceed always holds.
            return 0;
        }


        #region statics

        public static bool CanEvade(BattleUnit bu)
        {            
            GameUnit u = bu.Unit;            

            var ut = u.UnitType;
            if (! ut.CanEvade) return false;

            if (u.InsideSettlement || u.Hidden) return false;

            UnitBattlePlan bp = bu.CurrentPlan;

            // Units on Auto, Defend or Ambush plans hold their ground and never evade.
            if (bp == UnitBattlePlan.Auto || bp == UnitBattlePlan.Defend || bp == UnitBattlePlan.Ambush) return false;

            if (u.AnyInCombat) return false;

            return true;
        }



        // See if there is an enemy unit that's close, and moving towards this unit
        public static BattleUnit EnemyToEvadeFrom(BattleUnit bu)
        {
            GameUnit u = bu.Unit;                        

            BattleUnit evEnemy = null;                      // best enemy so far
            float evDistSqr = float.MaxValue;               // .. and distance

            foreach (BattleUnit eu in bu.Controller.EnemyUnits)
            {
                GameUnit eg = eu.Unit;

                // Returns the nearest enemy within DistanceToTriggerEvade that is heading roughly
                // at this unit, or null.
                if (eg.Morale == MoraleRules.MoraleState.Broken) continue;          // fleeing units are not a threat

                if (eg.Hidden || eg.InsideSettlement || eg.AnyInCombat) continue;   // hidden or in-melee units wn't trigger evasions

                Vector2 enToUnit = u.WorldPos2 - eg.WorldPos2;
                float distSqr = enToUnit.sqrMagnitude;

                // Is this one close enough?
                if (distSqr > CombatRules.DistanceToTriggerEvade * CombatRules.DistanceToTriggerEvade) continue;

                // Heading is taken from the destination, not the facing, so a unit just turned
                // round is judged by where it is going.
                if (eg.Destination == null) continue; // not yet decided where it's going

                // The potential evadee's not already winding up for a charge, is it?                
                Vector2 unitDest = eg.Destination.Pos2 - eu.Unit.WorldPos2;     // which direction is unit moving in? (not its current direction - may have just been turned around)

                // Integer division: with a trigger distance of 31, cls is 15.
                int cls = CombatRules.DistanceToTriggerEvade / 2;
                // An enemy whose destination is under half the trigger distance away is treated as
                // charging, and is not evaded.
                if (unitDest.sqrMagnitude < cls * cls)  
                    continue;                                               // up close, they're probablky winding up an attack, so I won't run from them

                float dot = Vector2.Dot(unitDest, enToUnit);
                dot /= unitDest.magnitude * enToUnit.magnitude;

                // Cosine of 45 degrees is about 0.707, so the enemy must be heading within 45
                // degrees of straight at this unit.
                if (dot < Mathf.Cos(45f * Mathf.Deg2Rad)) continue;         // enemy's not looking this way                


                // OK, this looks good.  See if this is the closest one so far
                if ((evEnemy == null) || distSqr < evDistSqr)
                {
                    evDistSqr = distSqr;
                    evEnemy = eu;
                }                
            }
            return evEnemy;
        }



        // The unit has been ordered to evade, and we've determined which way its headed - so
        // where's the position for it to head to?    
        // We lay a corridor aways from the enemy's current position, then work backwards to its
        // destination, and where it intercepts that corridor is the intercept position. 
        public static GameUnit.Position GetEvadePosition(BattleUnit bu, BattleUnit ebu)
        {
            GameUnit u = bu.Unit;   
            GameUnit eu = ebu.Unit;

            // If the two units share a position this is a zero vector and Normalize leaves it
            // zero, so the evade point stays put.
            Vector2 enToUnit = u.WorldPos2 - eu.WorldPos2;          // direction from enemy to unit
            enToUnit.Normalize();

            Vector2 evpPos = u.WorldPos2 + enToUnit * CombatRules.MinEvadeDistance;      // position to evade to
                        
            
            if (eu.Destination != null)
            {   
                Vector2 enDir = eu.Destination.Pos2 - eu.WorldPos2;
                enDir.Normalize();

                // we want the evasion position to be relative to the direction that the enemy is actually facing in relative
                // to the evasion direction ie standing still = 0 advancement, attacking unit = max advancement                
                float advance = Vector2.Dot(enToUnit, enDir);       // get the difference in direction
                
                float v = eu.FirstLiveElement().Velocity.magnitude;                

                // Adds distance in proportion to enemy speed: speed 3 head-on pushes the point 30
                // further out.
                evpPos += enToUnit * v * advance * 10f;           // try using a non-square corridor               

            }
            // Returns null when the point is off the map, on impassable or crossing-only terrain,
            // or outside the battle area and cannot be added.
            SPos siteSq = SMap.WorldToSquare(evpPos.x, evpPos.y);        

            if (!SMap.Current.OnMap(siteSq))
            {
                MyDebug.Error("Battle", "Evade position off map " + evpPos.ToString());
                return null;        // pos is off map!!
            }
                                 
            // is the evade position valid?  don't want to evade into impassable terrain
            int evpSqMoveClass = SMap.Current.GetTerrain(siteSq).MoveClassIndex;     
            MovementClass mc = u.UnitType.MoveClass;
            // A cost of -1 or int.MaxValue marks terrain this move class cannot enter.
            bool validPos = mc.TerrainCosts[evpSqMoveClass] != -1 && mc.TerrainCosts[evpSqMoveClass] != int.MaxValue
                                && (! mc.CrossingOnly[evpSqMoveClass]);

            if (!validPos)
                return null;
            

            
            // the position to evade to can be outside the battle map - so check it's on the map and make sure we include it into the map

            if (!bu.Controller.Battle.Includes(siteSq))
            {
                if (bu.Controller.CanAddHexToBattle(siteSq))
                {
                    bu.Controller.Battle.IncludeHex(siteSq);   
                }
                else
                {
                    return null;            // refused to add hex - don't allow the unit to evade here!
                }
            }
            // Keeps the unit's current facing rather than turning it away.
            GameUnit.Position evp = new GameUnit.Position(evpPos, u.Facing);          // as u has now been targeted

            return evp;
        }
        #endregion
    }
}
