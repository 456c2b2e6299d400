/*
 * Runs the front-end main menu and is also where a saved game is loaded. Open creates three panels
 * once and then requests the FE_MainMenu screen, while UIManager's ScreenOpening event does the
 * showing and hiding, tracked by the static open flag. The Continue and Load buttons store a file
 * name in nameOfGameToLoad and request the Game screen. When that event arrives while the menu is
 * open, the menu hides itself and calls LoadGame. LoadGame reads the save and starts play, or
 * requests the main menu again if the read returns null.
 */
using System.Collections;
using System.IO;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd {
    class MainMenu {
        /// <summary>
        /// Written as-is into the bottom-right text label, without translation.
        /// </summary>
        const string buildIDString = "Beta Build September 9 2016";

        /// <summary>
        /// Set once Init finishes, and Open calls Init only while this is false. A direct second
        /// call to Init would load the panels and subscribe the handlers again.
        /// </summary>
        static bool initialized;
        static bool open;

        static GameObject bottomButtonPanel;
        static GameObject centerPanel;
        static GameObject bottomTextPanel;

        static UIButton singlePlayerButton;
        static UIButton multiPlayerButton;
        static UIButton continueButton;
        static UIButton quitButton;
        static UIButton loadButton;
        static UIButton optionsButton;

        /// <summary>
        /// Written only by ContinueButtonHandler and LoadGameCallback, and read only by LoadGame.
        /// It holds a file name that LoadGame combines with SaveGameFolder.
        /// </summary>
        static string nameOfGameToLoad;

        #region Public Functions

        public static void Open() {
            if (!initialized) Init();
            if (!open) UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
        }

        public static void Init() {
            LoadPrefabs();
            InitComponents();
            LinkToEvents();
            initialized = true;
        }

        #endregion

        #region Initialization

        static void LinkToEvents() {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        static void LoadPrefabs() {
            // The two button and logo panels are anchored centre-centre, and the text panel is
            // anchored bottom-right.
            string prefabLoadPath = "UI/Panels/UI_FrontEnd/Panel_BottomFE_Buttons";
            bottomButtonPanel = CreateHUD.LoadAndAttachPanel(prefabLoadPath, CreateHUD.anchor_CC);

            prefabLoadPath = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo";
            centerPanel = CreateHUD.LoadAndAttachPanel(prefabLoadPath, CreateHUD.anchor_CC);

            prefabLoadPath = "UI/Panels/UI_FrontEnd/Panel_BottomFE_Text";
            bottomTextPanel = CreateHUD.LoadAndAttachPanel(prefabLoadPath, CreateHUD.anchor_BR);
        }

        static void InitComponents() {
            // These child-name strings must match the prefab hierarchy exactly as written, and all
            // of them are searched under bottomButtonPanel.
            singlePlayerButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Single Player");
            multiPlayerButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Muliplayer");
            continueButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Continue");
            quitButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Quit");
            loadButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Load");
            optionsButton = ObjectHelper.GetComponentInChild<UIButton>(bottomButtonPanel, "Image Button Options");

            UILabel singlePlayerLabel = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Single Player)");
            singlePlayerLabel.text = TextManager.Translate("FE Single Player");
            UILabel multiPlayerLabel = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Multiplayer)");
            multiPlayerLabel.text = TextManager.Translate("FE Multiplayer");
            UILabel continueLabel = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Continue Campaign)");
            continueLabel.text = TextManager.Translate("FE Continue");
            UILabel quitLabel = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Quit)");
            quitLabel.text = TextManager.Translate("FE Quit");
            UILabel loadLabel = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Load)");
            loadLabel.text = TextManager.Translate("FE Load");
            UILabel optionsLabel = ObjectHelper.GetComponentInChild<UILabel>(bottomButtonPanel, "Label (Options)");
            optionsLabel.text = TextManager.Translate("FE Options");

            // The build label lives in the separate bottom text panel, not in the button panel.
            UILabel build = ObjectHelper.GetComponentInChild<UILabel>(bottomTextPanel, "Label");
            build.text = buildIDString;

            EventListenerEx.Get(singlePlayerButton.gameObject).onClick += SinglePlayerButtonHandler;
            EventListenerEx.Get(multiPlayerButton.gameObject).onClick += MultplayerButtonHandler;
            EventListenerEx.Get(continueButton.gameObject).onClick += ContinueButtonHandler;
            EventListenerEx.Get(quitButton.gameObject).onClick += QuitButtonHandler;
            EventListenerEx.Get(loadButton.gameObject).onClick += LoadButtonHandler;
            EventListenerEx.Get(optionsButton.gameObject).onClick += OptionButtonHandler;
        }

        #endregion

        #region State Management

        // Open in response to an event
        static void UIManager_ScreenOpening(UIManager.Screen next) {
            // On showing, the menu music set is started and the button tween reset runs as a
            // coroutine, so it finishes frames after this handler returns.
            if (next == UIManager.Screen.FE_MainMenu) {
                if (!open) {
                    EnablePanels(true);
                    UIManager.MapDisplayEnabled = false;
                    SoundManager.StartSetIfNotPlaying("OpenningMenu", true, false);
                    UIHelper.RunCoroutine(ResetButtonAnims());
                    open = true;
                }
            } else {
                // LoadGame runs only when the Game screen is requested while this menu is open.
                // For example, Continue requests Game, the event arrives with open still true, and
                // so the panels hide and LoadGame runs. If Game is requested while the menu is
                // closed, nothing is loaded here.
                if (open) {
                    EnablePanels(false);
                    open = false;
                    switch (next) {
                        case UIManager.Screen.Game:
                            LoadGame();
                            break;
                    }
                }
            }
        }

        #endregion

        #region Button Actions

        static void SinglePlayerButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            GameTypeSelectionScreen.Open();
        }

        static void QuitButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            Application.Quit();
        }

        static void OptionButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            SettingsScreen.OpenFromFrontEnd();
        }

        static void ContinueButtonHandler(GameObject go) {
            Sound2D.PlayUI("EndTurn");

            // Only the autosave's existence is checked here. LoadGame then builds its path from
            // SaveGameFolder and this fixed file name, not from AutosaveFilePath. If the file is
            // missing, only the sound plays.
            string autosaveFilePath = PathConfigManager.AutosaveFilePath;
            if (File.Exists(autosaveFilePath)) {
                nameOfGameToLoad = "Autosave.oesave";
                UIManager.ChangeScreen(UIManager.Screen.Game);
            }
        }

        static void LoadButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            // Opens the file picker for oesave files in the save folder, and the choice comes back
            // through LoadGameCallback.
            FileSelectionPanel.OpenForLoad(PathConfigManager.SaveGameFolder, "oesave", LoadGameCallback);
        }

        static void MultplayerButtonHandler(GameObject go) {
        }

        #endregion

        #region Private Methods

        static void EnablePanels(bool toggle) {
            FECommon.EnablePanels(toggle);

            NGUITools.SetActive(bottomButtonPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(bottomTextPanel, toggle);
            // The beta notice is looked up by name under uiRoot on every toggle, and it is skipped
            // when no such child exists.
            GameObject betaNotice = ObjectHelper.GetChildByName(CreateHUD.uiRoot, "Beta Notice");
            if (betaNotice != null) NGUITools.SetActive(betaNotice, toggle);
        }

        static void LoadGameCallback(string fileName) {
            // A null file name leaves the stored name and the current screen unchanged.
            if (fileName != null) {
                nameOfGameToLoad = fileName;
                UIManager.ChangeScreen(UIManager.Screen.Game);
            }
        }

        static void LoadGame() {
            // For example, if SaveGameFolder is Saves, a continue gives Saves/Autosave.oesave.
            string path = Path.Combine(PathConfigManager.SaveGameFolder, nameOfGameToLoad);
            SavedGame savedGame = SaveHelper.LoadGame(path);
            // The world is loaded before the camera moves to the saved position and the game
            // resumes, and the map display that the menu turned off is turned back on. If the load
            // returns null, the main menu is requested again, and since open is already false the
            // menu shows again.
            if (savedGame != null) {
                GameWorldController.LoadGame(savedGame);
                CameraController.Instance.MoveInstant(savedGame.CameraPosition, savedGame.CameraRotation.eulerAngles);
                GameController.ResumeGame();
                UIManager.MapDisplayEnabled = true;
                SoundManager.StartSetIfNotPlaying("Ambient", true, false);
            } else {
                UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
            }
        }

        /// <summary>
        /// Waits for two end-of-frame points so the reset applies after the panels enabled in the
        /// same handler have been active for a couple of frames.
        /// </summary>
        static IEnumerator ResetButtonAnims() {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            ResetButtonAnim(singlePlayerButton);
            ResetButtonAnim(multiPlayerButton);
            ResetButtonAnim(continueButton);
            ResetButtonAnim(quitButton);
            ResetButtonAnim(loadButton);
            ResetButtonAnim(optionsButton);
        }

        static void ResetButtonAnim(UIButton b) {
            // Looks for a UITweener on the button or its children. ResetToBeginning and then
            // Sample(0) put the tween at its start values immediately, and a button without a
            // tween is left as it is.
            UITweener tween = ObjectHelper.GetComponentInObjectOrChild<UITweener>(b.gameObject, false);
            if (tween != null) {
                tween.ResetToBeginning();
                tween.Sample(0f, false);
            }
        }

        #endregion
    }
}
