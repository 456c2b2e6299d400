/*
 * Greedy recruitment planner shared by the AI recruiters. PlanRecruitment scores every available
 * unit type in RecruitmentSource.Sources through the subclass hooks, which must have been filled
 * by InitForPlayerTurn first. It then repeatedly takes the highest-scored candidate, reserves it
 * in its source and groups it into a ProductionRequest per hex. The subclass counters are updated
 * and every remaining candidate is re-scored. When the subclass reports done, or no candidates
 * remain, the requests go to the AIPlayer, provided OkToProceed agrees.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.AI
{
    internal abstract class RecruitmentPlannerBase
    {
        /// <summary>
        /// Pairs a unit type in a source with its current score. LocationIndex -1 means no hex has
        /// been chosen yet.
        /// </summary>
        private class RecruitmentInterest
        {
            public RecruitmentInterest(RecruitmentSource rs, int unitTypeIndex, float interest)
            {
                Source = rs;
                TypeIndex = unitTypeIndex;
                Unit = rs.AvailableTypes[unitTypeIndex];
                Interest = interest;
            }
            
            public RecruitmentSource Source;
            public UnitType Unit;
            public int TypeIndex;
            public float Interest;
            public int LocationIndex = -1;
        }
        
        protected float ProductionPriority;
        
        /// <summary>
        /// One request per hex, filled unit by unit in ReserveUnits.
        /// </summary>
        private List<ProductionRequest> productionRequests = new List<ProductionRequest>();
        
        protected AIPlayer aiPlayer;
        
        /// <summary>
        /// Stays null until some unit type scores above zero, and PlanRecruitment treats null as
        /// nothing to recruit.
        /// </summary>
        private List<RecruitmentInterest> recruitmentInterests;

        public RecruitmentPlannerBase(AIPlayer player, float pri)
        {
            ProductionPriority = pri;
            aiPlayer = player;
        }

        public void PlanRecruitment()
        {
            FindPossibleResources();
            if(recruitmentInterests==null)
                return; 
            ReserveUnits();
            // The reservations already made in the sources stay in place even when this is false.
            // Only the hand-off of requests to the player is skipped.
            if (OkToProceed())
            {
                foreach (ProductionRequest request in productionRequests)
                {
                    aiPlayer.AddProductionRequest(request);
                }
            }
        }

        protected abstract float GetInterestForUnit(UnitType ut, RecruitmentSource rs);
        protected virtual bool InterestedInLocation(RecruitmentSource rs) => true;
        protected virtual bool IsDone() => false;
        protected virtual bool OkToProceed() => true;
        protected virtual void UnitReserved(RecruitmentSource src, UnitType ut) {}

        /// <summary>
        /// Default placement: the first location index where the unit can be recruited, or -1 if
        /// there is none.
        /// </summary>
        protected virtual int GetFavouredLocationIndex(RecruitmentSource src, int unitTypeIndex)
        {
            for (int li = 0; li < src.AvailableLocations.Count; li++)
                if (src.CanRecruitAt(unitTypeIndex, li))
                    return li;
            return -1;
        }

        /// <summary>
        /// Returns the index of the usable location with the smallest distance to target. On ties
        /// the lower index wins, and it returns -1 if no location can take the unit.
        /// </summary>
        protected int GetClosestAvailableLocationIndex(RecruitmentSource src, int unitTypeIndex, SPos target)
        {
            int  access = -1;
            int bDist = int.MaxValue;
            for (int li = 0; li < src.AvailableLocations.Count; li++)
            {
                if(src.CanRecruitAt(unitTypeIndex, li))
                {
                    int d = target.Distance(src.AvailableLocations[li]);
                    if(d<bDist)
                    {
                        bDist = d;
                        access = li;
                    }
                }
            }
            return access;
        }

        /// <summary>
        /// Builds the candidate list from types still available in their pool and population,
        /// keeping only strictly positive scores.
        /// </summary>
        private void FindPossibleResources()
        {
            for (int ri = 0; ri < RecruitmentSource.Sources.Count; ri++)
            {
                RecruitmentSource rs = RecruitmentSource.Sources[ri];
                if(!InterestedInLocation(rs))
                    continue;
                for (int i = 0; i < rs.AvailableTypes.Count; i++)
                {
                    if (!rs.AnyAvailable(i))
                        continue;
                    UnitType ut = rs.AvailableTypes[i];
                    float interest = GetInterestForUnit(ut, rs);
                    if (interest > 0)
                    {
                        if(recruitmentInterests==null)
                            recruitmentInterests = new List<RecruitmentInterest>();
                        recruitmentInterests.Add(new RecruitmentInterest(rs, i, interest));
                    }
                }
            }
        }

        private void ReserveUnits()
        {
            bool sortNeeded = true;

            while (!IsDone() && recruitmentInterests.Count > 0)
            {
                if(sortNeeded)
                    recruitmentInterests.Sort(RISorter);

                RecruitmentInterest best = recruitmentInterests[0];
                // Re-picks a location when none is cached or the cached one can no longer take the
                // unit, for example because its free slots ran out.
                if (best.LocationIndex == -1 || !best.Source.CanRecruitAt(best.TypeIndex, best.LocationIndex))
                {
                    best.LocationIndex = GetFavouredLocationIndex(best.Source, best.TypeIndex);
                }
                if (best.LocationIndex == -1) //no available positions
                {
                    recruitmentInterests.Remove(best);
                    continue;
                }
                
                // Lowers the source's free slots, population and pool counts, so later checks and
                // other planners see what is left.
                best.Source.ReserveUnit(best.TypeIndex, best.LocationIndex);
                SPos hex = best.Source.AvailableLocations[best.LocationIndex];
                // Units reserved for the same hex are merged into one request, sharing the
                // planner's priority and having no callback.
                ProductionRequest request = productionRequests.Find(x => x.Hex == hex);
                if (request==null)
                {
                    request = new ProductionRequest(new List<UnitType>(), best.Source.Settlement, hex, ProductionPriority, null);
                    productionRequests.Add(request);
                }
                request.AddUnit(best.Unit);
                // The subclass counters are updated before the re-scoring below, so the new scores
                // reflect this reservation.
                UnitReserved(best.Source, best.Unit);
                float oldInterest = best.Interest;

                // We want to update all other valuations if the unit we are recruiting threatens to make them negative, 
                // because the list may no longer be sorted
                foreach (RecruitmentInterest ri in recruitmentInterests)
                {
                    // Exhausted types, including the one just reserved if its pool or population
                    // ran out, are zeroed so the RemoveAll below drops them.
                    if (!ri.Source.AnyAvailable(ri.TypeIndex))
                    {
                        ri.Interest = 0;
                    }
                    else
                    {
                        ri.Interest = GetInterestForUnit(ri.Unit, ri.Source);
                    }
                }
                if (best.Interest != oldInterest)
                    sortNeeded = true; // Re-sorting only needed if this changed something
                
                // Also removes anything the subclass now scores at zero or below. The loop ends
                // once IsDone is true or no candidates remain.
                recruitmentInterests.RemoveAll(x=>x.Interest<=0);
            }
        }

        /// <summary>
        /// Orders by descending interest: scores 5, 9, 2 sort to 9, 5, 2.
        /// </summary>
        private static int RISorter(RecruitmentInterest x, RecruitmentInterest y)
        {
            return x.Interest > y.Interest ? -1 : x.Interest < y.Interest ? 1 : 0;
        }
    }
}
