/*
 * Asks for exactly one unit able to found a settlement, placed at the recruitment hex nearest the
 * target position. Its requests are only submitted once that settler has actually been reserved.
 */
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.AI
{
    internal class SettlerRecruiter : RecruitmentPlannerBase
    {
        private SPos target;
        private int numRequired;

        public SettlerRecruiter(SPos targetPos, AIPlayer player, float priority) :  base(player,priority)
        {
            numRequired = 1;
            target = targetPos;
        }

        protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
        {
            // Every founder type scores the same, so which one is picked is left to the sort order
            // among equal scores.
            if (ut.Capabilities.Has(CapabilityType.FoundSettlement))
                return 1;
            return 0;
        }

        protected override bool IsDone()
        {
            return numRequired == 0;
        }

        protected override bool OkToProceed()
        {
            // If no founder could be placed, the requests are not handed to the player.
            return numRequired == 0;
        }
        
        protected override void UnitReserved(RecruitmentSource src, UnitType ut)
        {
            numRequired--;
        }

        protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
        {
            // Chooses the usable location closest to the intended settlement site.
            return GetClosestAvailableLocationIndex(src, unitTypeIndex, target);
        }
    }
}
