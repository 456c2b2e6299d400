using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreGame.Battle.Control.PlayOptions
{
    /// <summary>
    /// Placeholder play: units assigned here are held and given no orders.
    /// </summary>
    public class PlayOptionFormUp : PlayOption
    {
        public PlayOptionFormUp()
            : base(PlayType.FormUp)
        {
        }


        internal override void OrderUnits()
        {
        }


        /// <summary>
        /// Only records the assignment; OrderUnits issues nothing.
        /// </summary>
        internal override void AssignUnit(BattleUnit bu)
        {
            AssignedUnits.Add(bu);                      // add the unit to my list                      
            bu.AssignedTo = this;                       // flag the unit as assigned                        
        }


        internal override bool CanAssignUnit(BattleUnit bu)
        {
            return !Cancelled;
        }


        /// <summary>
        /// Bids nothing, so a real play always wins the unit.
        /// </summary>
        internal override float GetValueToAssign(BattleUnit u)
        {
            return 0;
        }


        // Nothing to wait for
        internal override bool MayProceed()
        {
            return true;
        }


        internal override float FailAmount()
        {
            return 0;
        }
    }
}
