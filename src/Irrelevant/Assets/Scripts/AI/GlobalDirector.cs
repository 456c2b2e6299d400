/*
 * Chooses an AI player's strategic mode and active strategy each turn. DoTurn calls DetectMode,
 * which compares enemy and own war strength with thresholds that depend on the current mode, so a
 * mode tends to persist. The mode then sets ConsiderCultureVP and MaxArmyUpkeepProportion, and
 * other components such as the finance manager read StrategicMode. When the mode changes,
 * strategies that don't support it are swapped for related ones or a new one is picked with a
 * weighted, random tie-break. BuildDefensiveCulturePoints decides whether to build culture points
 * to slow a leader's culture victory.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.AI
{
    public class GlobalDirector
    {
        public enum StrategyMode
        {
            First,
            /// <summary>
            /// Normal shares its value with First, so either name refers to the same peacetime
            /// mode.
            /// </summary>
            Normal = First,
            Opening,
            Survival,
            AllOutWar,
            PreparingForWar,
            /// <summary>
            /// Marks the count of distinct mode values rather than a usable mode.
            /// </summary>
            Num
        }

        public StrategyMode StrategicMode { get; set; }
        public AIStrategy Strategy { get; private set; }

        // Params
        public float MaxArmyUpkeepProportion;
        public bool ConsiderCultureVP { get; private set; }
        public bool BuildCultureVPToPreventOtherWin { get; private set; }


        // Internal shiz
        private AIPlayer aiPlayer;
        private Player player;

        private List<AIStrategy> currentStrategies;
        /// <summary>
        /// Every strategy that has been current is stored here, and SelectNewStrategy halves its
        /// weight when it is picked again.
        /// </summary>
        private List<AIStrategy> previousStrategies = new List<AIStrategy>();

        public GlobalDirector(AIPlayer ap)
        {
            aiPlayer = ap;
            player = ap.Player;

            StrategicMode = StrategyMode.Opening;

            currentStrategies = new List<AIStrategy>();
            Strategy = AIStrategy.Default;
        }

        internal void OnDeserialized(AIPlayer ap)
        {
            aiPlayer = ap;
            player = ap.Player;
        }

        private GlobalDirector()
        {
        }

        public void DoTurn()
        {
            // Update strategy mode
            StrategyMode previousMode = StrategicMode;
            StrategicMode = DetectMode();

            DoSettingsForMode();

            // Only the very first turn, or a remap that left nothing, reaches a fresh selection; a
            // current strategy is otherwise kept while the mode is unchanged.
            if (currentStrategies.Count == 0)
            {
                SelectNewStrategy();
                MakeCurrentStrategy();
            }
            else if (StrategicMode != previousMode)
            {
                // Change the current strategies if they aren't suitable
                List<AIStrategy> newStrats = new List<AIStrategy>();

                foreach (AIStrategy st in currentStrategies)
                {
                    // A strategy that lists the new mode is kept as it is.
                    if (st.Modes.Contains(StrategicMode))
                    {
                        newStrats.Add(st);       
                        continue;
                    }

                    AIStrategy newStrat = null;
                    if (st != AIStrategy.Default)
                    {
                        // Look for a stategy of the same base type with a similar mode
                        newStrat = AIStrategy.Strategies.Find(x => x.BaseType == st && x.Modes.Contains(StrategicMode));
                    }

                    if (newStrat != null)
                    {
                        // Found one, so add it to the new strategies
                        newStrats.Add(newStrat);
                    }
                    else if (st.BaseType != null && st.BaseType.Modes.Contains(StrategicMode) && st.BaseType != AIStrategy.Default)
                    {
                        // No substrat, but we found one of the same basetype with the new mode
                        newStrats.Add(st.BaseType);
                    }
                }

                currentStrategies = newStrats;

                if (currentStrategies.Count == 0)
                {
                    SelectNewStrategy();
                }
                MakeCurrentStrategy();
            }

            
            // Update important paramaters
            SetMaxArmyUpkeepAllowed();
            BuildCultureVPToPreventOtherWin = BuildDefensiveCulturePoints();
        }

        private StrategyMode DetectMode()
        {
            // Are we at war?
            bool atWar = player.Relations.NumActiveEnemies() > 0;

            if (atWar)
            {
                // If we have a large disparity in power, then we're trying to survive
                RelationshipManager.WarStrength strength = new RelationshipManager.WarStrength(player);
                // Enemy-to-own strength ratios, economic and military, with 1 added to our side so
                // zero strength cannot divide by zero. Example: enemy 300 against our 99 gives 3.
                float eecRatio = strength.enemyTotalAgainstUsEc / (float) (strength.ourStrengthEc + 1);
                float emilRatio = strength.enemyTotalAgainstUsMil / (float) (strength.ourStrengthMil + 1);

                // enforce a 'change in mode' conditions
                if (StrategicMode == StrategyMode.Survival)
                {
                    // Entering Survival needs both ratios above 2, but staying in it needs only
                    // both above 1.5, so the mode doesn't flicker around one threshold.
                    if (eecRatio > 1.5f && emilRatio > 1.5f)
                    {
                        return StrategyMode.Survival;
                    }
                }
                else
                {
                    if (eecRatio > 2.0f && emilRatio > 2.0f)
                    {
                        return StrategyMode.Survival;
                    }
                }

                // all or nothing
                if (StrategicMode == StrategyMode.AllOutWar)
                {
                    // Staying in all-out war needs only one ratio above 0.8, while entering needs
                    // both above 0.8.
                    if (eecRatio > 0.8f || emilRatio > 0.8f)
                    {
                        return StrategyMode.AllOutWar;
                    }
                }
                else
                {
                    if (eecRatio > 0.8f && emilRatio > 0.8f)
                    {
                        return StrategyMode.AllOutWar;
                    }
                }

                // Preparing for war uses the same hysteresis: both ratios above 0.5 to enter and
                // above 0.4 to stay. A war with weaker enemies falls through to the peacetime
                // checks below.
                if (StrategicMode == StrategyMode.PreparingForWar)
                {
                    if (eecRatio > 0.4f && emilRatio > 0.4f)
                    {
                        return StrategyMode.PreparingForWar;
                    }
                }
                else
                {
                    if (eecRatio > 0.5f && emilRatio > 0.5f)
                    {
                        return StrategyMode.PreparingForWar;
                    }
                }

                
            }

            // Before turn 25 the mode is Opening unless a war check above returned first.
            if (GameController.CurrentTurn < 25)
            {
                return StrategyMode.Opening;
            }

            // Planned attacks from the AI relations put the player into PreparingForWar even when
            // it is not yet at war.
            if (aiPlayer.AIRelations.PrepareToAttack.Count > 0 || aiPlayer.AIRelations.AttackThisTurn.Count > 0)
            {
                return StrategyMode.PreparingForWar;
            }

            return StrategyMode.First;
        }

        private bool BuildDefensiveCulturePoints()
        {
            // Ranks above 2 in conquest, SOH and glory mean no other victory is close, so culture
            // is not worth defending.
            if (aiPlayer.Player.VPCounter.ConquestRank > 2 && aiPlayer.Player.VPCounter.SOHRank > 2 && aiPlayer.Player.VPCounter.GloryRank > 2)
            {
                // Ah, we're not even in the running for any other VP
                return false;
            }

            Player opponent = Player.Players.Find(x => x.VPCounter.CultureRank == 1);
            if (opponent == aiPlayer.Player || opponent.Faction.IsNobleRebel || opponent.Faction.IsPeasantRebel || opponent.Faction.IsBandit)
            {
                // No opponent
                return false;
            }

            // Opponents below half the required culture VP are ignored.
            if (opponent.VPCounter.CultureVPS < GeneralRules.CultureVPSRequired * 0.5f)
            {
                // Opponent not interestest in culture (yet)
                return false;
            }

            Player secondPlace = Player.Players.Find(x => x.VPCounter.CultureRank == 2);
            if (secondPlace == null)
            {
                // No second place
                return false;
            }

            // Look at ratio of opponent to 2nd place
            float ratioOpp = secondPlace.VPCounter.CultureVPS != 0
                ? (float) opponent.VPCounter.CultureVPS / secondPlace.VPCounter.CultureVPS
                : 1000f;

            // If opponent isn't far enough ahead, out of danger for now
            if (ratioOpp - 1 < (GeneralRules.CultureVictoryMargin - 1) * 0.5f)
            {
                return false;
            }

            // Look at ratio of opponent to us
            float ratioMe = aiPlayer.Player.VPCounter.CultureVPS != 0
                ? (float) opponent.VPCounter.CultureVPS / aiPlayer.Player.VPCounter.CultureVPS
                : 1000f;

            // If he's not close to our tally, then we don't need to build either
            if (ratioMe > GeneralRules.CultureVictoryMargin * 2)
            {
                return false;
            }

            // We've passed the tests. So we should build up culture VP to stop our opponent from biding down the price.
            return true;
        }

        private void DoSettingsForMode()
        {
            // Culture victory is ignored while the player is opening, surviving or fighting
            // all-out.
            switch (StrategicMode)
            {
                case StrategyMode.Opening:
                case StrategyMode.Survival:
                case StrategyMode.AllOutWar:
                    ConsiderCultureVP = false;
                    break;

                default:
                    ConsiderCultureVP = true;
                    break;
            }
        }

        private void SelectNewStrategy()
        {
            // Record all 
            foreach (AIStrategy st in currentStrategies)
            {
                if (!previousStrategies.Contains(st))
                {
                    previousStrategies.Add(st);
                }
            }


            List<AIStrategy> candidateStrategies = new List<AIStrategy>();
            foreach (AIStrategy st in AIStrategy.Strategies)
            {
                if (st.SuitableFor(StrategicMode, true))
                {
                    candidateStrategies.Add(st);
                }
            }

            // Pick the most probable strategy

            float prob = 0.0f;
            List<AIStrategy> pickedStrategies = new List<AIStrategy>();
            // Each candidate starts at weight 1, doubled if the faction favours it and halved if
            // used before. Example: a favoured, used strategy scores 1.0 and ties with a plain
            // unused one; both go into pickedStrategies.
            foreach (AIStrategy st in candidateStrategies)
            {
                float stratProb = 1.0f;

                // Favored ?
                if (player.Faction.AIStrategies.Contains(st.ID))
                {
                    stratProb *= 2.0f;
                }

                // Penalize strats that have been used before
                if (previousStrategies.Contains(st))
                {
                    stratProb *= 0.5f;
                }

                if (stratProb > prob)
                {
                    prob = stratProb;
                    pickedStrategies.Clear();
                    pickedStrategies.Add(st);
                }
                else if (stratProb == prob)
                {
                    pickedStrategies.Add(st);
                }
            }

            AIStrategy choice;
            if (pickedStrategies.Count == 1)
            {
                choice = pickedStrategies[0];
            }
            else if (pickedStrategies.Count == 0)
            {
                // With no suitable candidate the first listed strategy is used, so there is always
                // exactly one current strategy.
                choice = AIStrategy.Strategies[0];
            }
            else
            {
                // Ties at the top weight are broken by the AI player's random generator.
                int select = aiPlayer.Random.Range(pickedStrategies.Count);
                choice = pickedStrategies[select];
            }

            currentStrategies.Clear();
            currentStrategies.Add(choice);
        }

        private void MakeCurrentStrategy()
        {
            // Exactly one current strategy is expected; only the first entry becomes Strategy.
            MyDebug.Assert(currentStrategies.Count == 1, "AI", "More than one strategy. NEED TO FIX");

            Strategy = currentStrategies[0];
        }

        public bool ShouldRaid()
        {
            return Strategy.RaidActions;
        }

        private void SetMaxArmyUpkeepAllowed()
        {
            // The default case covers the normal mode (First) and sets the lowest cap, 40.
            switch (StrategicMode)
            {
                case StrategyMode.Opening:
                    MaxArmyUpkeepProportion = 50f;
                    break;

                case StrategyMode.Survival:
                    MaxArmyUpkeepProportion = 90f;
                    break;

                case StrategyMode.PreparingForWar:
                    MaxArmyUpkeepProportion = 70f;
                    break;

                case StrategyMode.AllOutWar:
                    MaxArmyUpkeepProportion = 80f;
                    break;

                default:
                    MaxArmyUpkeepProportion = 40f;
                    break;
            }
        }
    }
}
