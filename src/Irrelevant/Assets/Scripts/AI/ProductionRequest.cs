/*
 * Describes one pending production order: either a building, to be placed inside a settlement or
 * on a given hex, or a list of units to recruit at one hex. Each request carries its total cost,
 * upkeep and priority. BeginProduction turns the request into game orders and then invokes the
 * optional callback with the request itself.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
{
    public class ProductionRequest
    {
        public int Cost;
        public int Upkeep;
        public float Priority;
        public BuildingType Building;
        public List<UnitType> UnitList;
        public Settlement Settlement;
        public SPos Hex;
        public delegate void ProductionGranted(ProductionRequest rq);
        /// <summary>
        /// May be null; BeginProduction uses a null-conditional call.
        /// </summary>
        private readonly ProductionGranted callback;

        public ProductionRequest(Settlement set, BuildingType bt, float priority, ProductionGranted cb)
        {
            Settlement = set;
            callback = cb;
            Priority = priority;
            Building = bt;
            Cost = bt.ConstructionCost;
            Upkeep = bt.Upkeep;
        }

        /// <summary>
        /// Used for buildings placed outside the settlement, where Hex gives the target position.
        /// </summary>
        public ProductionRequest(Settlement set, BuildingType bt, float priority, SPos position, ProductionGranted cb)
        {
            Settlement = set;
            callback = cb;
            Priority = priority;
            Hex = position;
            Building = bt;
            Cost = bt.ConstructionCost;
            Upkeep = bt.Upkeep;
        }

        /// <summary>
        /// Cost and upkeep are sums over the list, so an empty list gives zero for both.
        /// RecruitmentPlannerBase creates requests this way and then grows them with AddUnit.
        /// </summary>
        public ProductionRequest(List<UnitType> units, Settlement set, SPos hex, float priority, ProductionGranted cb)
        {
            Settlement = set;
            callback = cb;
            
            Priority = priority;
            UnitList = units;
            Hex = hex;
            foreach (UnitType ut in units)
            {
                Cost += ut.RecruitmentCost;
                Upkeep += ut.UpkeepCost;
            }
        }

        private ProductionRequest()
        {
		    
        }

        public void BeginProduction()
        {
            // A building takes precedence: if Building is set, UnitList is ignored.
            if (Building != null)
            {
                // In-settlement buildings need no position. Others are queued at Hex.
                if (Building.InSettlement)
                {
                    Orders.QueueBuilding(Settlement.Owner, Settlement, Building);
                    MyDebug.Info("AI", Settlement.Owner.Faction.FullName + " builds " + Building.ScreenName + " at " +
                                       Settlement.Name);
                }
                else
                {
                    Orders.QueueExternalBuilding(Settlement.Owner, Settlement, Building, Hex);
                    MyDebug.Info("AI",
                        Settlement.Owner.Faction.FullName + " builds " + Building.ScreenName + " at " + Settlement.Name +
                        " hex " + Hex.ToString());
                }
            }
            else if (UnitList != null)
            {
                Player p = Settlement.Owner;
                foreach (UnitType ut in UnitList)
                {
                    // Each unit is recruited from the pool its type belongs to, one order per
                    // unit, all at the same hex.
                    int pool = ut.RecruitmentPool.Index;
                    Orders.Recruit(p, Settlement, ut, Hex, pool);
                    MyDebug.Info("AI", p.Faction.FullName + " recruits " + ut.ID + " at " + Settlement.Name);
                }
            }

            // The callback runs after the orders are queued, even when neither a building nor a
            // unit list was set.
            callback?.Invoke(this);
        }
        public void AddUnit(UnitType ut)
        {
            // Requires UnitList to be non-null, which only the unit-list constructor guarantees.
            // Cost and upkeep are kept in step with the list.
            UnitList.Add(ut);
            Cost += ut.RecruitmentCost;
            Upkeep += ut.UpkeepCost;
        }
    }
}
