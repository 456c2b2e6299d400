/*
 * Shows and hides a modal pause panel that is built from its prefab on the first Open, not at
 * startup. Initialize loads the panel, fills its translated labels and wires the five buttons;
 * after that, each Open plays a sound and calls OpenPanel. OpenPanel pushes an Escape key handler
 * and dims the screen, and ClosePanel pops the handler and undims, so the two must stay paired.
 * The help screen and this menu close each other, so only one is ever visible. Each button handler
 * closes the panel first, then hands off to a file, settings or confirmation dialog.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.FrontEnd;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI;


namespace Irrelevant.Assets.Scripts.UI.Panels
{
    public class PauseMenu
    {
        private static bool initialized;
        private static GameObject pausePanel;
        private static UIButton loadButton;
        private static UIButton saveButton;
        private static UIButton settingsButton;
        private static UIButton quitButton;
        private static UIButton returnButton;

        /// <summary>
        /// Starts false, so Close does nothing until the panel has been opened at least once.
        /// </summary>
        public static bool IsOpen { get; private set; }

        public static void Open()
        {
            Sound2D.PlayUI("DefaultOpenPanel");
            // Initialize sets initialized only at its end, so the prefab is loaded and the
            // handlers are attached once, on the first Open.
            if( !initialized )
                Initialize();
            OpenPanel();
        }

        public static void Close()
        {
            if (IsOpen)
                ClosePanel();
        }

        private static KeyHandler keyHandler = new KeyHandler();

        /// <summary>
        /// Consumes only the PauseMenu hot key: it closes the panel and returns true; any other
        /// command returns false and is left for other consumers.
        /// </summary>
        private class KeyHandler : InputManager.IHotKeyConsumer
        {
            public bool OnKey(HotKey.HotKeyCommand command, bool down)
            {
                if (command == HotKey.HotKeyCommand.PauseMenu)
                {
                    Sound2D.PlayUI("DefaultClosePanel");
                    PauseMenu.ClosePanel();
                    return true;
                }
                return false;
            }
        }


        #region Open Close code
        private static void OpenPanel()
        {
            // Escape is routed to ClosePanel while the menu is up; ClosePanel's PopModalKeyHandler
            // removes this entry again.
            InputManager.AddModalKeyHandler( new UIHelper.EscapeKeyHandler(ClosePanel));
            ModalDimmer.Dim();
            NGUITools.SetActive(pausePanel, true);

            // Disable the save commnad if it's not the player's turn
            if (GameController.CurrentPhase != GameController.GamePhase.PlayerTurn)
                saveButton.isEnabled = false;
            else
                saveButton.isEnabled = true;
        
            IsOpen = true;

            // HelpScreen.Open closes this menu in turn, so opening either panel hides the other.
            if (HelpScreen.IsOpen)
                HelpScreen.Close();
         }

        private static void ClosePanel()
        {
            // Because of the IsOpen guard, a second call (for example Escape, then a button) does
            // not pop the key handler or undim the screen twice.
            if (IsOpen)
            {
                InputManager.PopModalKeyHandler();
                ModalDimmer.UnDim();
                NGUITools.SetActive(pausePanel, false);
                IsOpen = false;
                // Puts the Save button back to the state that matches the current phase, the same
                // rule OpenPanel uses.
                saveButton.isEnabled = GameController.CurrentPhase == GameController.GamePhase.PlayerTurn;
            }
        }
        #endregion

        #region Initalize
        private static void Initialize()
        {
            LoadPrefabPanels();
            AddEventHandlers();
            initialized = true;
        }

        private static void LoadPrefabPanels()
        {
            string prefabFile = "UI/Panels/UI_PauseMenu/Panel_PauseMenu";
            pausePanel = CreateHUD.LoadAndAttachPanel(prefabFile, CreateHUD.anchor_CC);
            pausePanel.GetComponent<UIPanel>().depth = 189;

            loadButton = pausePanel.GetComponentInChild<UIButton>("Image Button Load", true);
            saveButton = pausePanel.GetComponentInChild<UIButton>("Image Button Save", true);
            settingsButton = pausePanel.GetComponentInChild<UIButton>("Image Button Settings", true);
            quitButton = pausePanel.GetComponentInChild<UIButton>("Image Button Quit", true);
            returnButton = pausePanel.GetComponentInChild<UIButton>("Image Button ContinueGame", true);
            UILabel title = pausePanel.GetComponentInChild<UILabel>("Label Title", true);
            // Every visible string on the panel is a TextManager key, translated once when the
            // prefab is loaded.
            title.text = TextManager.Translate("PM Paused");

            loadButton.gameObject.GetComponentInChild<UILabel>("Label Load", false).text = TextManager.Translate("PM Load");
            saveButton.gameObject.GetComponentInChild<UILabel>("Label Save", false).text = TextManager.Translate("PM Save");
            settingsButton.gameObject.GetComponentInChild<UILabel>("Label Settings", false).text = TextManager.Translate("PM Settings");
            quitButton.gameObject.GetComponentInChild<UILabel>("Label Quit", false).text = TextManager.Translate("PM Quit");
            returnButton.gameObject.GetComponentInChild<UILabel>("Label ContinueGame", false).text = TextManager.Translate("PM Continue");
        }

        private static void AddEventHandlers()
        {
            EventListenerEx.Get(loadButton.gameObject).onClick += LoadButtonHandler;
            EventListenerEx.Get(saveButton.gameObject).onClick += SaveButtonHandler;
            EventListenerEx.Get(settingsButton.gameObject).onClick += SettingsButtonHandler;
            EventListenerEx.Get(quitButton.gameObject).onClick += QuitButtonHandler;
            EventListenerEx.Get(returnButton.gameObject).onClick += ContinueButtonHandler;
        }

        #endregion

        #region Panel Command Responses
        private static void LoadButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            // Closing first releases the modal key handler and the dimmer before the file
            // selection panel opens, and the chosen file goes to UIManager.LoadGameCallBack.
            ClosePanel();
            FileSelectionPanel.OpenForLoad(PathConfigManager.SaveGameFolder, "oesave", UIManager.LoadGameCallBack);

        }

        private static void SaveButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            ClosePanel();
            // The suggested name comes from the current game data and fills the save dialog in
            // advance.
            string gameName = GameData.Current.GetSuggestedGameName();
            FileSelectionPanel.OpenForSave(PathConfigManager.SaveGameFolder, "oesave", UIManager.SaveGameCallBack, gameName);
        }

        private static void SettingsButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            ClosePanel();
            SettingsScreen.OpenFromGame();
        }

        private static void QuitButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            // The pause menu is already gone while the yes/no box is shown, so answering "no"
            // returns to the game instead of the menu.
            ClosePanel();
            string title = "Quit Game";
            string body = "Quit game and return to main menu ?";
            // Open confirmation dialog
            ConfirmationBox.OpenSmallYesNo(title, body, QuitConfirmationHandler);
        }

        private static void ContinueButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            PauseMenu.ClosePanel();
        }
        #endregion

        #region Confirmation Dialog actions
        /// <summary>
        /// Receives the player's answer from the yes/no box; a false answer does nothing.
        /// </summary>
        private static void QuitConfirmationHandler(bool quit)
        {
            if (quit)
            {
                // close the game and go back to the main menu
                StackUIManager.SelectStack(null);

                LeaderDisplay.Close();
                // The autosave check that follows reads the GameController phase and InGame flag,
                // so it runs only if the quit was made during the player's turn in a game.
                UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);

                // Autosave if player initiated the quit.  The calling method runs in Unity's context so we should be on the main thread.
                if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && GameController.InGame)
                    CoreGame.Serialization.SaveHelper.DoAutosave();
            }
        }
        #endregion

    }
}
