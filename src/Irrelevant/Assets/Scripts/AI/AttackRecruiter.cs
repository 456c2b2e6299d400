/*
 * Plans recruitment for an attack on either an enemy settlement or a bare map position. It scores
 * unit types near the target so that the army gets a spread of roles. Mounted units get a boost,
 * missile units get extra weight until about half the force has them, and units able to breach
 * walls are favoured while breachers are still needed. Units that could defect to rebels are
 * excluded. UnitReserved updates the allocation counters after each reservation, and the base
 * planner re-scores every candidate afterwards, so the scores keep shifting as the army fills.
 */
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.AI
{
    internal class AttackRecruiter : RecruitmentPlannerBase
    {
        private Settlement targetSettlement;
        private SPos targetPos;
        private int numNeeded;
        private int numBreachersNeeded;
        private int numBurnersNeeded;
        private int projectileAllocated;
        private int meleeAllocated;
        private int mountedAllocated;
        private int totalAllocated;

        /// <summary>
        /// Settlement target: the burner count starts equal to the breacher count, and both only
        /// matter when the settlement has walls.
        /// </summary>
        public AttackRecruiter(AIPlayer player, Settlement target, float priority, int num, int numBreachers) : base(player, priority)
        {
            targetSettlement = target;
            targetPos = targetSettlement.Square;
            numNeeded = num;
            numBreachersNeeded = numBurnersNeeded = numBreachers;
        }

        
        /// <summary>
        /// Position target: targetSettlement stays null and both breacher counts stay zero, so the
        /// wall and rebel checks are skipped and the looser mounted rule at the else branch
        /// applies.
        /// </summary>
        public AttackRecruiter(AIPlayer player, SPos pos, float priority, int num) : base(player, priority)
        {
            targetSettlement = null;
            targetPos = pos;
            numNeeded = num;
        }

        protected override int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
        {
            return GetClosestAvailableLocationIndex(src, unitTypeIndex, targetPos);
        }

        protected override bool InterestedInLocation(RecruitmentSource rs)
        {
            // Only sources whose settlement lies under 30 distance units from the target can
            // contribute.
            return rs.Settlement.Square.Distance(targetPos) < 30;
        }
        
        protected override float GetInterestForUnit(UnitType ut, RecruitmentSource rs)
        {
            if (ut.NonCombat)
                return 0;
            // Once enough units have been reserved, every candidate drops to zero, and
            // ReserveUnits removes zero-scored entries.
            if (numNeeded == 0)
                return 0;
            int interest = AIValuer.GetOffensiveCombatValue(ut);
            
            // Require projectiles for less than half the units (and specf cav/chariots)
            if (projectileAllocated < totalAllocated / 2)
                interest += AIValuer.GetProjectileCombatValue(ut);
            
            if(ut.Category == UnitType.UnitCategory.Chariot || ut.Category==UnitType.UnitCategory.Cavalry)
            {
                // The tripling applies after the projectile bonus, so a chariot scoring 10 becomes
                // 30, or 60 if the doubling below also applies.
                if (ut.Category == UnitType.UnitCategory.Chariot)
                    interest *= 3;

                // We don't want attacking armies to turn around due to lack of cav/chariot in campaign maps
                if (targetSettlement != null)
                {
                    // Against a settlement, the doubling only helps until the first mounted unit
                    // is in, and only once at least two units are allocated.
                    if (mountedAllocated == 0 && totalAllocated > 1)
                        interest *= 2;
                }
                else
                {
                    // Against a position, mounted units stay doubled while they are at most half
                    // the force, e.g. 2 mounted of 4 allocated still qualifies.
                    if (mountedAllocated <= totalAllocated / 2)
                        interest *= 2;
                }
            }

            // With walls present and breachers still wanted, units passing the check with false
            // get a large flat bonus. The else branch is considered only when this first condition
            // fails.
            if (numBreachersNeeded > 0 && targetSettlement.WallLevel>0)
            {
                if (SettlementHelper.CanBreachWalls(targetSettlement, ut, aiPlayer.Player, false))
                {
                    interest += 500;
                }
            }
            else if(numBurnersNeeded>0 && targetSettlement.WallLevel > 0)
            {
                if (SettlementHelper.CanBreachWalls(targetSettlement, ut, aiPlayer.Player, true))
                {
                    interest += 200;
                }
            }
            // A zero here causes the unit type to be dropped from the candidate list after the
            // next re-score.
            if(targetSettlement != null)
            {
                // Never send units that might join rebels against a settlement held by such rebels
                if (targetSettlement.Owner.Faction.IsPeasantRebel && ut.RecruitmentPool.WillJoingPeasentRebels)
                    interest = 0;
                if (targetSettlement.Owner.Faction.IsNobleRebel && targetSettlement.Owner.Faction.RebellionAgainst == aiPlayer.Player.Faction
                    && ut.RecruitmentPool.WillJoingNobleRebels)
                    interest = 0;
            }
            
            return interest;
        }

        protected override bool IsDone()
        {
            return numNeeded == 0;
        }

        protected override bool OkToProceed()
        {
            return true;
        }

        protected override void UnitReserved(RecruitmentSource src, UnitType ut)
        {
            // numNeeded reaching zero makes IsDone true, which stops the reservation loop in the
            // base class.
            numNeeded--;
            totalAllocated++;
            // Each unit is counted in exactly one role, and the mounted role takes precedence over
            // missiles.
            if (ut.Category == UnitType.UnitCategory.Cavalry || ut.Category == UnitType.UnitCategory.Chariot)
                mountedAllocated++;
            else if (ut.HasMissiles)
                projectileAllocated++;
            else
                meleeAllocated++;
            
            // A unit counted as a breacher also lowers the burner count. A unit that passes the
            // check with true is then checked again below.
            if (numBreachersNeeded>0 && SettlementHelper.CanBreachWalls(targetSettlement, ut, aiPlayer.Player, false))
            {
                numBreachersNeeded--;
                if (numBurnersNeeded > 0)
                    numBurnersNeeded--;
            }
            if (numBurnersNeeded > 0 && SettlementHelper.CanBreachWalls(targetSettlement, ut, aiPlayer.Player, true))
            {
                numBurnersNeeded--;
            }
        }
    }
}
