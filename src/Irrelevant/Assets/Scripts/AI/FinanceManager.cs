/*
 * Sets an AI player's spending limits each turn from last turn's income, expenses and treasury.
 * SetBudgets runs the steps in a fixed order: DecideSavingsNeeded sets targetTreasury and
 * savingsRate, which the construction and upkeep budgets then subtract. SetSavingsMode reads
 * ConsturctionBudget, so it must run after SetConstructionBudget. SetMoneySupplyRatio keeps a
 * history of surpluses that OffsetForFuture uses to discount costs paid in later turns.
 * ModifyAmountForFinancialPolicy lets callers scale a value by the savings mode that results.
 */
using System;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;

namespace Irrelevant.Assets.Scripts.AI
{
    public class FinanceManager
        {
            private AIPlayer aiPlayer;
            [NonSerialized]
            private CoreGame.Players.Player player;
            private RollingAverageF pastSurpluses = new RollingAverageF(10);
            /// <summary>
            /// Ratio of this turn's surplus to the recent average surplus, capped at 1.5; 0 means
            /// no growth is assumed.
            /// </summary>
            private float moneySupplyRatio;
            private int targetTreasury;
            private int savingsRate;

            public int ConsturctionBudget { get; private set; }
            public int UpkeepIncreaseBudget { get; private set; }
            public SavingTypes SavingsMode { get; protected set; }
            /// <summary>
            /// Overwritten on every SetBudgets call by the strategy mode: 2 in Opening, Survival
            /// and AllOutWar, 4 otherwise.
            /// </summary>
            public int MaxTurnsToSaveForItem = 4;

            public enum SavingTypes
            {
                None,
                Moderate,
                Deep,
                Extreme
            }

            public FinanceManager(AIPlayer ap)
            {
                aiPlayer = ap;
                player = ap.Player;
                // Seeds the surplus history with zeros. SetMoneySupplyRatio reads the average
                // before it adds the new value, so the first call sees only these zeros and sets
                // the ratio to 0.
                pastSurpluses.AddValue(0);
                pastSurpluses.AddValue(0);
                pastSurpluses.AddValue(0);
            }

            public void SetBudgets()
            {
                DecideSavingsNeeded();
                SetConstructionBudget();
                SetUpkeepIncreaseBudget();
                SetMoneySupplyRatio();
                SetSavingsMode();
                Monitor();
            }

            public void SetBudgetsForAutomanage()
            {
                // For automated civ we just want to drain every last drop of cash out of the treasury
                targetTreasury = 0;
                savingsRate = 0;
                MaxTurnsToSaveForItem = 2;
                moneySupplyRatio = 0;
                SavingsMode = SavingTypes.None;

                SetConstructionBudget();
                // Replaces the surplus-based result of the call above with the whole non-negative
                // treasury, scaled by the automation spending share; for example 500 money at 0.5
                // gives 250.
                ConsturctionBudget = Math.Max(player.Money + 0, 0);
                ConsturctionBudget = (int)(ConsturctionBudget * player.Automation.AutomanageSpending);

                SetUpkeepIncreaseBudget();
            }

            private void DecideSavingsNeeded()
            {
                switch (aiPlayer.GlobalDirector.StrategicMode)
                {
                    case GlobalDirector.StrategyMode.Opening:
                    case GlobalDirector.StrategyMode.Survival:
                    case GlobalDirector.StrategyMode.AllOutWar:
                        targetTreasury = 0;
                        savingsRate = 0;
                        MaxTurnsToSaveForItem = 2;
                        break;
                    case GlobalDirector.StrategyMode.PreparingForWar:
                        // Early in the game (before turn 100) the war reserve is half a turn of
                        // steady income; after that it is one full turn, e.g. 300 income gives a
                        // target of 150 or 300.
                        if (GameController.CurrentTurn < 100)
                        {
                            targetTreasury = player.IncomeLastTurn.SteadyTotal / 2;
                        }
                        else
                        {
                            targetTreasury = player.IncomeLastTurn.SteadyTotal;
                        }
                        if (player.Money < targetTreasury)
                        {
                            // Saving continues only while money is below the target, at a
                            // fifteenth of steady income per turn, e.g. 300 / 15 = 20.
                            savingsRate = player.IncomeLastTurn.SteadyTotal / 15;
                        }
                        else
                        {
                            savingsRate = 0;
                        }
                        MaxTurnsToSaveForItem = 4;
                        break;
                    // StrategyMode.Normal has the same value as First, so the normal peacetime
                    // mode lands here and aims for a reserve of two turns of income (three from
                    // turn 100 on).
                    case GlobalDirector.StrategyMode.First:
                        if (GameController.CurrentTurn < 100)
                        {
                            targetTreasury = player.IncomeLastTurn.SteadyTotal * 2;
                        }
                        else
                        {
                            targetTreasury = player.IncomeLastTurn.SteadyTotal * 3;
                        }
                        if (player.Money < targetTreasury)
                        {
                            savingsRate = player.IncomeLastTurn.SteadyTotal / 15;
                        }
                        else
                        {
                            savingsRate = 0;
                        }
                        MaxTurnsToSaveForItem = 4;
                        break;
                    default:
                        MyDebug.Assert(false, "AI", "Unknown ai strategy mode " + player.AIPlayer.GlobalDirector.StrategicMode);
                        // An unknown mode falls back to the normal-mode rules after the assert, so
                        // targetTreasury and savingsRate are always set.
                        goto case GlobalDirector.StrategyMode.First;
                }
                // Negative steady income makes the integer division negative; this clamp keeps the
                // budgets below from being raised by a negative saving.
                if (savingsRate < 0)
                {
                    savingsRate = 0;
                }
            }

            private void SetConstructionBudget()
            {
                // The budget is last turn's net surplus minus the saving, floored at 0, then
                // raised to the money above the target if that is larger. Example: 400 income, 300
                // expenses and 20 saving give 80; with 1000 money and a 600 target it becomes 400.
                ConsturctionBudget = player.IncomeLastTurn.Total - player.ExpensesLastTurn.Total;
                ConsturctionBudget -= savingsRate;

                ConsturctionBudget = Math.Max(ConsturctionBudget, 0);

                if (player.Money - targetTreasury > ConsturctionBudget)
                {
                    ConsturctionBudget = player.Money - targetTreasury;
                }
            }

            private void SetUpkeepIncreaseBudget()
            {
                // Find our non-discretionary costs
                int nonDisc = player.ExpensesLastTurn.GetTotal(CoreGame.Players.ExpenseSummary.Category.FacilitiesUpkeep)
                              + player.ExpensesLastTurn.GetTotal(CoreGame.Players.ExpenseSummary.Category.NavalUpkeep)
                              + player.ExpensesLastTurn.GetTotal(CoreGame.Players.ExpenseSummary.Category.ArmyUpkeep);
                nonDisc += player.Relations.GetTotalRegularPaymentsWeOwe();
                nonDisc += player.Edicts.GetCostOfEdicts();

                // Upkeep that is already committed, plus the saving, is taken off income before
                // the new-upkeep allowance is worked out.
                int nondiscTreasuryTarget = nonDisc + savingsRate;

                // Our upkeep budget is what's left
                UpkeepIncreaseBudget = (int)((player.IncomeLastTurn.Total - nondiscTreasuryTarget) * 0.9);

                // More if we're above our target treasury
                if (player.Money > targetTreasury && GameController.CurrentTurn > 1)
                {
                    // Spreads the excess treasury over fifteen turns, e.g. 1000 money with a 600
                    // target adds 26.
                    UpkeepIncreaseBudget += (player.Money - targetTreasury) / 15;
                }

                if (UpkeepIncreaseBudget < 0)
                {
                    UpkeepIncreaseBudget = 0;
                }

                // For first turn we need to set a fixed value
                if (GameController.CurrentTurn == 1)
                {
                    // On turn 1 there is no real income history, so the formula is replaced by a
                    // fifth of the starting money.
                    UpkeepIncreaseBudget = player.Money / 5;
                }
            }

            private void SetMoneySupplyRatio()
            {
                int surplus = player.IncomeLastTurn.SteadyTotal - player.ExpensesLastTurn.Total;
                // The average is read before the new surplus is added, so the current surplus is
                // compared with the previous turns only.
                float averageSurplus = pastSurpluses.Average;
                pastSurpluses.AddValue(surplus);
                if (averageSurplus <= 0 || surplus <= 0)
                {
                    moneySupplyRatio = 0;
                }
                else
                {
                    // Example: a surplus of 150 against an average of 100 gives 1.5. A surplus of
                    // 200 gives 2, which the cap below cuts to 1.5. There is no lower cap, so a
                    // falling surplus gives a ratio between 0 and 1.
                    moneySupplyRatio = surplus / averageSurplus;
                }
                if (moneySupplyRatio > 1.5f)
                {
                    moneySupplyRatio = 1.5f;
                }
            }

            /// <summary>
            /// Divides amount by the geometric sum 1 + r + r² + … + r^turns, where r is
            /// moneySupplyRatio. Example: 1000 over 2 turns with r = 0.5 gives 1000 / 1.75 = 571.
            /// Zero or negative turns, or a ratio of 0, return the amount unchanged.
            /// </summary>
            public int OffsetForFuture(int amount, int turns)
            {
                // the money supply ratio is the factor by which the 
                // money supply increases per turn.
                if (turns == 0 || moneySupplyRatio == 0)
                {
                    return amount;
                }

                //Sum a geometric series
                float denominator = 1;
                float factor = moneySupplyRatio;
                for (int i = 0; i < turns; i++)
                {
                    denominator += factor;
                    factor *= moneySupplyRatio;
                }
                return (int)(amount / denominator);
            }

            private void SetSavingsMode()
            {
                int surplus = player.IncomeLastTurn.SteadyTotal - player.ExpensesLastTurn.Total;
                float moneyInTurns;
                if (player.IncomeLastTurn.SteadyTotal > 0)
                {
                    // The treasury is measured in turns of steady income, e.g. 150 money on 100
                    // income is 1.5 turns, which falls in Moderate below.
                    moneyInTurns = player.Money / (float)player.IncomeLastTurn.SteadyTotal;
                }
                else
                {
                    // With no positive income, turn 1 counts as unlimited money, which gives
                    // Moderate or None. Later turns use float.MinValue, the most negative float,
                    // which gives Extreme when the surplus is not positive and otherwise Moderate.
                    moneyInTurns = GameController.CurrentTurn == 1 ? float.MaxValue : float.MinValue;
                }
                // Extreme and Deep need both a debt of more than 10 or 3 turns of income and no
                // surplus. Example: -1200 money on 100 income is -12 turns, which gives Extreme.
                if (moneyInTurns < -10 && surplus <= 0)
                {
                    SavingsMode = SavingTypes.Extreme;
                }
                else if (moneyInTurns < -3 && surplus <= 0)
                {
                    SavingsMode = SavingTypes.Deep;
                }
                else if (moneyInTurns < 2 || ConsturctionBudget == 0)
                {
                    SavingsMode = SavingTypes.Moderate;
                }
                else
                {
                    SavingsMode = SavingTypes.None;
                }
            }

            private void Monitor()
            {}

            /// <summary>
            /// Scales a value up as savings pressure grows: ×2 for Extreme, ×1.5 for Deep, ×1.2 for
            /// Moderate, unchanged for None.
            /// </summary>
            internal float ModifyAmountForFinancialPolicy(float val)
            {
                switch (SavingsMode)
                {
                    case SavingTypes.Extreme:
                        val = val * 2;
                        return val;

                    case SavingTypes.Deep:
                        return val * 1.5f;

                    case SavingTypes.Moderate:
                        return val * 1.2f;

                    case SavingTypes.None:
                        return val;

                    default:
                        MyDebug.Assert(false, "AI", "Unknown savings mode ");
                        return val;
                }
            }

            /// <summary>
            /// Leaves aiPlayer and player unset; OnDeserialized must supply them before any budget
            /// method runs.
            /// </summary>
            private FinanceManager()
            {
            }

            internal void OnDeserialized(AIPlayer ap)
            {
                aiPlayer = ap;
                player = ap.Player;
            }
        }
}
