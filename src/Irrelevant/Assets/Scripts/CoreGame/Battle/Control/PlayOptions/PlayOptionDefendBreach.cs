/*
 * Sends units inside a settlement to hold a breached gate or wall. CanAssignUnit admits only
 * mobile, combat-capable, non-naval units inside the settlement, GetValueToAssign bids to pick the
 * defender, and OrderUnits tells each assigned unit to defend the breach.
 */
using Irrelevant.Assets.Scripts.CoreTypes;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    public class PlayOptionDefendBreach : PlayOption
    {        
        public BuildingCollisionObject Breach;          // the gate / wall being breached

        public PlayOptionDefendBreach(BuildingCollisionObject bco) 
            : base(PlayType.DefendBreach)                    
        {            
            Breach = bco;
        }

        internal override void OrderUnits()
        {
            foreach (var bu in AssignedUnits)
            {
                bu.DefendBreach(Breach);
            }
        }


        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);                      // add the unit to my list                      
            bu.AssignedTo = this;                       // flag the unit as assigned                        
        }


        internal override bool CanAssignUnit(BattleUnit bu)
        {
            if (Cancelled) return false;

            var ut = bu.Unit.UnitType;
            if (ut.IsStaticInBattle || ut.NonCombat || ut.IsNaval)
                return false;

            if (!bu.Unit.InsideSettlement) return false;

            return true;
        }

        internal override float GetValueToAssign(BattleUnit u)
        {
            // Once any unit is assigned this bids zero, so bidding can only win one defender for
            // the breach.
            if (AssignedUnits.Count > 0) return 0;

            float pr;

            if (Breach.IsGate) pr = 600f;
            else pr = 1000;         // very important to plug the biggest hole

            float dist = (u.Unit.WorldPos - Breach.Pos3).magnitude;
            // Flooring distance at 50 caps the distance factor at 1.0; at 100 it is 0.75. A 50-man
            // infantry unit 100 away from a wall breach bids 1000 × 0.75 × 1 = 750.
            if (dist < 50f) dist = 50f;
            pr *= (0.5f + 25f / dist);              // prioritise closer units

            // Scales linearly with live men: a 25-man unit bids half of what a 50-man one does.
            pr *= (u.Unit.NumLiveElements / 50f);                             // largest units first

            // These halvings stack, so mounted missile units with a leader bid an eighth.
            if (u.Unit.UnitType.Category != UnitType.UnitCategory.Infantry) pr *= 0.5f;     // prefer foot units
            if (u.Unit.HasLeader) pr *= 0.5f;                                // send general stuff later
            if (u.Unit.UnitType.HasMissiles) pr *= 0.5f;                     // missile units later too              
            return pr;
        }


        internal override bool MayProceed()
        {
            return AssignedUnits.Count > 0;
        }

        internal override float FailAmount()
        {
            return 1;
        }
    }
}
