using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    // All AI units are controlled by PlayOptions.  PlayOption classes are special cases
    // which the units are passed to

    internal class PlayOptionSallyOut : PlayOption
    {        
        public SPos GateOuterPos;                       // position just outside the relevant gate
        public Vector2 GateWorldPos;
        public float GateFacing;
        public float GateWidth;
                
        /// <summary>
        /// Enemy distances are measured once, when the option is built, and not refreshed.
        /// </summary>
        float closestEnemyDist;                         // the closest enemy to the gate
        int enemyClose;                                 // how enemy units are clos
        BattlePlayerController controller;

        public PlayOptionSallyOut(SettlementDescription.Gate gate, SPos gPos,
                                BattleInstance bi, BattlePlayerController bc)
            : base(PlayType.SallyOut)
        {            
            GateOuterPos = gPos;      
            this.controller = bc;
            var settlement = bi.Settlement;
            Vector3 gateWorldPos = settlement.GetGateWorldPos(gPos);
            GateWorldPos = GameUtils.ToPos2(gateWorldPos);
            Vector3 gateVect = gate.OutwardNormal[settlement.WallLevel];
            GateFacing = GameUtils.Vec2ToFacing( GameUtils.ToPos2(gateVect));
            // Fixed exit width passed to ExitGate.
            GateWidth = 4;

            var enemyTeam = controller.IsAttacker ? bi.Defenders : bi.Attackers;
            closestEnemyDist = float.MaxValue;
            enemyClose = 0;
            foreach (var bu in enemyTeam.BattleUnits())
            {
                float d = (bu.Unit.WorldPos2 - GateWorldPos).magnitude;
                if (d < closestEnemyDist) closestEnemyDist = d;
                // Counts enemy units within 50 of the gate.
                if (d < 50)
                {
                    ++enemyClose;
                }
            }            
        }

        internal override void OrderUnits()
        {
            foreach (var bu in AssignedUnits)
            {
                bu.ExitGate(GateWorldPos, GateFacing, GateWidth);        
            }
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);                      // add the unit to my list                      
            bu.AssignedTo = this;                       // flag the unit as assigned                        
        }


        internal override bool CanAssignUnit(BattleUnit bu)
        {
            GameUnit u = bu.Unit;

            // Only units both hidden and inside the settlement may sally.
            if (!u.Hidden || !u.InsideSettlement) return false;   

            // Garrison units and stacks with no movement left stay inside.
            if (u.Stack.InGarrison || ! u.Stack.HasMoreHexesToMove()) return false;

            var ut = u.UnitType;
            if (ut.IsStaticInBattle || ut.NonCombat) return false;            // can only be non-static non-noncombat units

            return true;
        }


        internal override float GetValueToAssign(BattleUnit bu)
        {
            // One unit per sally; a second scores 0.
            if (AssignedUnits.Count > 0) return 0;           // don't double up onsally - should be enough to set 1
                        
            // With four or more enemy near the gate and another unit already sallying, no further
            // sally is scored.
            if (enemyClose >= 4 && controller.AnyUnitSallying)  // lots of enemy and someone else is attcking - don't add to it!
                return 0;

            var ut = bu.Unit.UnitType;
            
            float pr;
            
            // Against distant enemies, mounted and missile units keep full value; others are
            // halved.
            if (closestEnemyDist > 100f)
            {                                // enemy is far away
                pr = Mathf.Max(bu.CombatValue, bu.ShootingValue);
                if (ut.Category != UnitType.UnitCategory.Cavalry && ut.Category != UnitType.UnitCategory.Chariot && ut.Category != UnitType.UnitCategory.Missile)
                    pr /= 2f;                                                        // non-missile nnon mounted units are better used elsewhere
            }
            else
            {
                // Against nearby enemies, size counts and foot units are preferred; a mounted
                // missile unit is quartered.
                pr = bu.CombatDensity;          // units with more men will have greater impact
                if (bu.Unit.UnitType.HasMissiles) pr /= 2f;
                if (bu.Unit.UnitType.Category != UnitType.UnitCategory.Infantry) pr /= 2f;       // close by, we want foot units
            }
            
            if (bu.Unit.HasLeader) pr /= 4f;                                // send general stuff later

            // Four or more enemy near the gate cut the score to a third, on top of any leader
            // penalty.
            if (enemyClose >= 4) pr /= 3f;          // don't want to sally out if there's approaching enemy
            
            return pr;                                                
        }


        internal override bool MayProceed()
        {           
            return AssignedUnits.Count > 0;
        }

        
        internal override float FailAmount()
        {
            // Large fail amount against the 1 used by most other options.
            return 100;                             // always proceed
        }


        public override string ToString()
        {
            return "Sally From " + GateOuterPos.ToString();
        }

    }
}
