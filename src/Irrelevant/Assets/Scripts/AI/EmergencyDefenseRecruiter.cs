/*
 * Recruits defenders for one threatened settlement, using only that settlement's own recruitment
 * source. Candidates are scored by defensive combat value until the requested number of units is
 * reserved, and placement favours the settlement's own square.
 */
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;

namespace Irrelevant.Assets.Scripts.AI
{
    internal class EmergencyDefenseRecruiter : RecruitmentPlannerBase
    {
        private Settlement target;
        private int unitsNeeded;

        public EmergencyDefenseRecruiter(Settlement set, AIPlayer player, float priority, int number) : base(player, priority)
        {
            target = set;
            unitsNeeded = number;
        }

        protected override bool InterestedInLocation(RecruitmentSource rs)
        {
            // Matches by reference, so only the source built for this exact settlement is
            // considered.
            return rs.Settlement == target;
        }

        protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
        {
            if (ut.NonCombat)
                return 0;
            // Once the quota is filled, all candidates score zero and are removed by the base
            // loop.
            if (unitsNeeded == 0)
                return 0;
            return AIValuer.GetDefensiveCombatValue(ut);
        }
        
        protected override bool IsDone()
        {
            return unitsNeeded == 0;
        }
        
        protected override void UnitReserved(RecruitmentSource src, UnitType ut)
        {
            // Decremented after each reservation, and IsDone checks this value before the next
            // pick.
            unitsNeeded--;
        }

        protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
        {
            // Prefers the settlement's own square when that hex is among the recruitment locations
            // and the unit can stand there. Otherwise the base class picks the first usable
            // location, or returns -1.
            for (int li = 0; li < src.AvailableLocations.Count; li++)
                if (src.AvailableLocations[li] == target.Square)
                    if (src.CanRecruitAt(unitTypeIndex, li))
                        return li;
            return base.GetFavouredLocationIndex(src, unitTypeIndex);
        }
    }
}
