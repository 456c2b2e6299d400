/*
 * Holds one game's scenario settings and outcome flags in the static Current instance, built from
 * a Scenario, given custom defaults, or taken whole from a SavedGame. GetSuggestedGameName builds
 * a save name from the viewing player and turn, or updates the turn number at the end of an
 * existing file name.
 */
using System;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Players;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    public class GameData
    {
        /// <summary>
        /// Replaced as a whole by SetCurrentFromScenario, CreateForCustom and LoadGame; read
        /// through GameData.Current, as GameController does.
        /// </summary>
        public static GameData Current;
        
        public string ScenarioName;
        public string ScenarioDescription;
        public float ResearchRate;
        public bool IsTutorial;
        public bool CanWinByDomination;
        public int TurnLimit;
        public int MaxTurnForRandomBandits;
        public DifficultyLevel DifficultyLevel = DifficultyLevel.Normal;

        public string FileName;
        
        /// <summary>
        /// Set once any player wins by the VP check, after which GameController stops checking for
        /// victory.
        /// </summary>
        public bool GameHasBeenWonOutright;
        public bool DontShowIdleStackWarning;

        /// <summary>
        /// With no FileName it uses the faction short name, the translated turn word and the turn.
        /// Otherwise the last occurrence of the turn word must be followed only by whitespace and
        /// at least one digit. For example, "Rome Turn 12" at turn 13 becomes "Rome Turn 13", while
        /// "Rome Turn 12b" is returned unchanged.
        /// </summary>
        public string GetSuggestedGameName()
        {
            if (FileName == null)
            {
                if (GameController.CurrentPlayer == null)
                    return "New Game";
                string turnName = TextManager.Translate("UI Turn");
                return GameController.CurrentPlayer.Faction.ShortName + " " + turnName + " " + GameController.CurrentTurn.ToString();
            }
            else
            {
                string turnName = TextManager.Translate("UI Turn");
                int turnNameIdx = FileName.LastIndexOf(turnName);
                if (turnNameIdx == -1) return FileName;
                int postIdx = turnNameIdx + turnName.Length;
                bool hasNumbers = false;
                bool postClear = true;
                for (; postIdx < FileName.Length; postIdx++)
                {
                    char c = FileName[postIdx];
                    
                    if (char.IsNumber(c))
                    {
                        hasNumbers = true;
                    }
                    else if (!char.IsWhiteSpace(c))
                    {
                        postClear = false;
                        break;
                    }
                }
                if (!postClear || !hasNumbers)
                    return FileName;
                string prefix = FileName.Substring(0, turnNameIdx);
                string returnValue = prefix + turnName + " " + GameController.CurrentTurn.ToString();
                return returnValue;
            }
        }

        /// <summary>
        /// Fields not copied keep their defaults: DifficultyLevel Normal, FileName null and both
        /// flags false.
        /// </summary>
        public static void SetCurrentFromScenario(Scenario scen)
        {
            Current = new GameData()
            {
                ScenarioName = scen.Name,
                ResearchRate = scen.ResearchRate,
                ScenarioDescription = scen.Description,
                IsTutorial = scen.Tutorial,
                CanWinByDomination = scen.CanWinByDomination,
                TurnLimit = scen.TurnLimit,
                MaxTurnForRandomBandits = scen.MaxTurnForRandomBandits,
            };
        }

        public static void CreateForCustom()
        {
            GameData gd = new GameData();
            gd.ScenarioName = "Custom";
            gd.ResearchRate = 1;
            gd.ScenarioDescription = null;
            gd.IsTutorial = false;
            gd.CanWinByDomination = true;
            // 999 makes the turn-limit victory check in GameController apply only at turn 999.
            gd.TurnLimit = 999;
            gd.MaxTurnForRandomBandits = 30;

            Current = gd;
        }

        #region Save and Load
        /// <summary>
        /// Stores Current itself in the SavedGame; LoadGame takes the saved object back as Current.
        /// </summary>
        public static void SaveGame(SavedGame sg)
        {
            sg.GameData = Current;
        }



        public static bool LoadGame(SavedGame sg)
        {
            Current = sg.GameData;
            return true;
        }
        #endregion
    }
}
