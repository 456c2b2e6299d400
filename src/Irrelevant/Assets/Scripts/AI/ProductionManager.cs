/*
 * Goes through production requests from highest to lowest priority and starts each one that fits
 * both the remaining budget and the allowed upkeep increase, taking its cost and upkeep off both
 * ref values. A request that costs more than what is left, but could be saved for, instead
 * reserves a share of budget and upkeep through OffsetForFuture.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.AI
    {
    public class ProductionManager
        {
        public ProductionManager()
            {
            }

        public static void ApproveProduction(AIPlayer aiPlayer, List<ProductionRequest> requests, ref int budget, ref int upkeepIncrease)
            {
            float intialBudget = budget;
            // The comparison returns 1 when x has the lower priority, so the sort puts the highest
            // priority first.
            requests.Sort(delegate(ProductionRequest x, ProductionRequest y) { return x.Priority < y.Priority ? 1 : x.Priority > y.Priority ? -1 : 0; });
            for (int i = 0; i < requests.Count; i++)
                {
                ProductionRequest pr = requests[i];
                if (pr.Cost > budget)
                    {
                    // start cityworks on anything graph is within an order of magnitude of saving up for..
                    if (budget > 0 && pr.Upkeep <= upkeepIncrease
                                && pr.Cost < intialBudget * aiPlayer.FinanceManager.MaxTurnsToSaveForItem)
                        {
                        int offsetPayment = aiPlayer.FinanceManager.OffsetForFuture(pr.Cost, aiPlayer.FinanceManager.MaxTurnsToSaveForItem);
                        budget = budget - offsetPayment;
                        int offsetUpkeep = aiPlayer.FinanceManager.OffsetForFuture(pr.Upkeep, aiPlayer.FinanceManager.MaxTurnsToSaveForItem);
                        upkeepIncrease = upkeepIncrease - offsetUpkeep;
                        }
                    }
                else
                    {
                    // An affordable request whose upkeep exceeds what remains is skipped, and
                    // lower priorities still get their turn.
                    if (pr.Upkeep > upkeepIncrease)
                        continue;
                    pr.BeginProduction();
                    budget = budget - pr.Cost;
                    upkeepIncrease = upkeepIncrease - pr.Upkeep;
                    }
                }
            }
        }
    }
