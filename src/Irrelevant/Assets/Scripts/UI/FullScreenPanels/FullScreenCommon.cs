/*
 * Supplies the shared frame around full-screen panels: borders, corner buttons, a background
 * picture and, for diplomacy, a leader portrait built from head and body images. Start must run
 * first, because it counts the portrait files, sets their folder paths, subscribes to
 * UIManager.ScreenOpening, starts the individual screens and registers the Esc handler. The panel
 * prefabs are only loaded later, by Initialize, the first time a common screen opens or a
 * background setter is called. Each screen change passes through UIManager_ScreenOpening, which
 * shows or hides the panels and the map. The back button and Esc both go through
 * ReturnToPreviousScreen, which reads OneTimeNextScreen and FinalReturnScreen to choose the
 * destination.
 */
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using System;
using System.IO;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    class FullScreenCommon
    {
        /// <summary>
        /// Set only by Initialize. It makes the prefab loading happen once, however many entry
        /// points trigger it.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// True while a common full-screen is showing. UIManager_ScreenOpening uses it to tell
        /// entering, switching and leaving apart, and EscKeyHandler acts only while it is true.
        /// </summary>
        private static bool open = false;
        private static GameObject bottomBorderPanel;
        private static GameObject topBorderPanel;
        private static GameObject backgroundPanel;
        private static GameObject backToGamePanel;
        private static GameObject topLeftPanel;
        private static GameObject topRightPanel;
        private static GameObject bgPicturePanel;
        private static GameObject centerEffectsPanel;
        private static GameObject centerDecorativePanel;
        private static GameObject notificationPanel;
        private static GameObject characterPanel;
        /// <summary>
        /// Holds whichever of the four diplomacy backgrounds SetDiplomacyBackground picked last. It
        /// stays null until that runs, which is why EnablePanels checks it first.
        /// </summary>
        private static GameObject negotiationBackgroundPanel;

        private static GameObject basicBackgroundPanel;
        private static GameObject standardBackgroundPanel;
        private static GameObject grandBackgroundPanel;
        private static GameObject nomadBackgroundPanel;

        /// <summary>
        /// Filled by CountHeadsAndBodies and used as modulo divisors in SetHeadAndBody, so each
        /// must be at least one before a portrait is requested.
        /// </summary>
        private static int numHeads = 0, numBodies = 0;
        private static string bodyPath, headPath;
        /// <summary>
        /// The last portrait paths requested. LoadHead and LoadBody compare against them to skip
        /// reloading the same picture.
        /// </summary>
        private static string currentHeadFile, currentBodyFile;
        private static UITexture bodyTexture, headTexture;

        private static UIButton backToGameButton;
        private static UIButton helpButton;
        private static UIButton pauseMenuButton;
        private static UIToggle advisorButton;
        private static UISprite speechBubble;
        private static UITexture backgroundPic;
        /// <summary>
        /// Shared by SetBackgroundPicture and SetDiplomacyBackgroundPicture, because both draw into
        /// the same backgroundPic texture.
        /// </summary>
        private static string currentBackgroundPicPath;
        private static string backgroundPicturePath, diplomacyPicturePath;

        /// <summary>
        /// A single-use destination for the back action. ReturnToPreviousScreen resets it to None
        /// every time it runs.
        /// </summary>
        public static UIManager.Screen OneTimeNextScreen = UIManager.Screen.None;
        /// <summary>
        /// The fallback destination for the back action. SetReturnToGameOrSettlement sets it, and
        /// ReturnToPreviousScreen never clears it.
        /// </summary>
        public static UIManager.Screen FinalReturnScreen = UIManager.Screen.None;

        public enum PictureType
        {
            Friendly,
            Neutral,
            Hostile
        }

        public static void Start()
        {
            //Count the available head and body pictures and cache the counts
            CountHeadsAndBodies();

            LinkToEvents();

            //Initialise each screen
            EdictScreen.Start();
            TechScreen.Start();
            DiplomacyScreen.Start();
            NegotiationScreen.Start();
            ChartScreen.Start();
            FinanceScreen.Start();
            PlayerSummaryScreen.Start();
            VictoryDefeatScreen.Start();

            InputManager.RegisterForHotKeyEvents(new UIHelper.ConditionalEscapeKeyHandler(EscKeyHandler), 50);
        }

        /// <summary>
        /// The order matters: FindComponents searches inside the loaded prefabs, and
        /// SetEventHandlers needs the buttons that FindComponents found.
        /// </summary>
        private static void Initialize()
        {
            LoadPanelPrefabs();
            FindComponents();
            SetEventHandlers();
            SetFolderPath();

            initialized = true;
        }

        /// <summary>
        /// Each prefab is loaded and attached at the anchor given. The five diplomacy panels all
        /// come from one prefab path, each picked out by its child name.
        /// </summary>
        private static void LoadPanelPrefabs()
        {
            string fileLocationGrowOrden = "UI/Panels/UI_FullScreenHud/Panel_BottomBorder";
            bottomBorderPanel = CreateHUD.LoadAndAttachPanel(fileLocationGrowOrden, CreateHUD.anchor_BC);

            string fileLocationBgPicture = "UI/Panels/UI_FullScreenHud/Panel_CenterBG";
            bgPicturePanel = CreateHUD.LoadAndAttachPanel(fileLocationBgPicture, CreateHUD.anchor_CC);

            string fileLocationHaloe = "UI/Panels/UI_FullScreenHud/Panel_OuterPanel";
            backgroundPanel = CreateHUD.LoadAndAttachPanel(fileLocationHaloe, CreateHUD.anchor_CC);

            string fileLocationWheel = "UI/Panels/UI_FullScreenHud/Panel_RightBacktoGame";
            backToGamePanel = CreateHUD.LoadAndAttachPanel(fileLocationWheel, CreateHUD.anchor_BR);

            string fileLocationEraAge = "UI/Panels/UI_FullScreenHud/Panel_TopBorder";
            topBorderPanel = CreateHUD.LoadAndAttachPanel(fileLocationEraAge, CreateHUD.anchor_TC);

            string fileLocationTimeResource = "UI/Panels/UI_FullScreenHud/Panel_HudLeftCorner";
            topLeftPanel = CreateHUD.LoadAndAttachPanel(fileLocationTimeResource, CreateHUD.anchor_TL);

            string fileLocationExitHelpButton = "UI/Panels/UI_FullScreenHud/Panel_HudRightCorner";
            topRightPanel = CreateHUD.LoadAndAttachPanel(fileLocationExitHelpButton, CreateHUD.anchor_TR);

            string fileLocationCenterEffects = "UI/Panels/UI_FullScreenHud/Panel_CenterEffects";
            centerEffectsPanel = CreateHUD.LoadAndAttachPanel(fileLocationCenterEffects, CreateHUD.anchor_CC);

            string fileLocationCenterExtensionEffects = "UI/Panels/UI_FullScreenHud/Panel_CenterExtensionPanel";
            centerDecorativePanel = CreateHUD.LoadAndAttachPanel(fileLocationCenterExtensionEffects, CreateHUD.anchor_CC);

            string fileLocationHighLightUnitSprite = "UI/Panels/UI_FullScreenHud/Panel_CenterNotifyText";
            notificationPanel = CreateHUD.LoadAndAttachPanel(fileLocationHighLightUnitSprite, CreateHUD.anchor_CC);

            //Diplomacy backgrounds and character panel
            string fileLocationDiplo = "UI/Panels/UI_FullScreenDiplomacyTrade";
            basicBackgroundPanel = CreateHUD.LoadAndAttachPanel(fileLocationDiplo, "Panel_BGBasic", CreateHUD.anchor_CC);
            standardBackgroundPanel = CreateHUD.LoadAndAttachPanel(fileLocationDiplo, "Panel_BGStandard", CreateHUD.anchor_CC);
            grandBackgroundPanel = CreateHUD.LoadAndAttachPanel(fileLocationDiplo, "Panel_BGGrand", CreateHUD.anchor_CC);
            nomadBackgroundPanel = CreateHUD.LoadAndAttachPanel(fileLocationDiplo, "Panel_BGNomad", CreateHUD.anchor_CC);
            characterPanel = CreateHUD.LoadAndAttachPanel(fileLocationDiplo, "Panel_CharacterHighRes", CreateHUD.anchor_CC);
        }

        /// <summary>
        /// Each lookup searches the named child of a panel that LoadPanelPrefabs loaded, so it only
        /// works after that method has run.
        /// </summary>
        private static void FindComponents()
        {
            //Put reference to Labels, Images and buttons
            backToGameButton = ObjectHelper.GetComponentInChild<UIButton>(backToGamePanel, "Image Button Tick", true);
            helpButton = ObjectHelper.GetComponentInChild<UIButton>(topRightPanel, "Image Button Info", true);
            pauseMenuButton = ObjectHelper.GetComponentInChild<UIButton>(topRightPanel, "Image Button Pause", true);
            advisorButton = ObjectHelper.GetComponentInChild<UIToggle>(topLeftPanel, "Checkbox Button Map", true);
            speechBubble = ObjectHelper.GetComponentInChild<UISprite>(topLeftPanel, "Dummy_SpeachBubble", true);
            backgroundPic = ObjectHelper.GetComponentInChild<UITexture>(bgPicturePanel, "Texture (BGImagePosition)", true);
            bodyTexture = ObjectHelper.GetComponentInChild<UITexture>(characterPanel, "Texture_BGBody", true);
            headTexture = ObjectHelper.GetComponentInChild<UITexture>(characterPanel, "Texture_BGHead", true);
        }

        private static void SetEventHandlers()
        {
            //Set up event handlers for Back, Pause Menu and Help buttons
            EventListenerEx.Get(backToGameButton.gameObject).onClick += ExitButtonHandler;
            EventListenerEx.Get(pauseMenuButton.gameObject).onClick += PauseButtonHandler;
            EventListenerEx.Get(helpButton.gameObject).onClick += HelpButtonHandler;

            //Tooltips
            OETooltip.AddSimpleToolTipToObject(helpButton.gameObject, "TT Help");
            OETooltip.AddSimpleToolTipToObject(pauseMenuButton.gameObject, "TT Pause Menu");
            OETooltip.AddSimpleToolTipToObject(backToGameButton.gameObject, "TT Return to Map");
        }

        /// <summary>
        /// VictoryDefeat is not in this list. Opening it therefore counts as leaving the common
        /// frame, even though VictoryDefeatScreen is started alongside the others.
        /// </summary>
        public static bool IsCommonFullScreen(UIManager.Screen sc)
        {
            if (sc == UIManager.Screen.Edicts ||
                sc == UIManager.Screen.Tech ||
                sc == UIManager.Screen.Diplomacy ||
                sc == UIManager.Screen.Negotiation ||
                sc == UIManager.Screen.PlayerSummary ||
                sc == UIManager.Screen.Charts ||
                sc == UIManager.Screen.Finance)
                return true;
            return false;
        }

        /// <summary>
        /// Builds the file path from the background folder, for example picName "X" becomes
        /// backgroundPicturePath/X.png. If that path matches the current picture, it returns
        /// without loading anything, so repeated calls are cheap.
        /// </summary>
        public static void SetBackgroundPicture(string picName)
        {
            if (!initialized)
                Initialize();

            string newBackgroundPicturePath = UIHelper.GetWWWFilePath(backgroundPicturePath, picName, ".png");
            if (newBackgroundPicturePath == currentBackgroundPicPath)
                return;

            currentBackgroundPicPath = newBackgroundPicturePath;

            UIHelper.LoadTextureInBackground(newBackgroundPicturePath, backgroundPic, true);
        }

        public static void SetStandardBackgroundPicture()
        {
            // Pastoralism is checked before era, so a Civ3 player with that capability gets the
            // Nomad picture. Having no current player, or any era other than Civ1 and Civ3, gives
            // Standard.
            if (GameController.CurrentPlayer == null)
                SetBackgroundPicture("OE_BGScreen_Standard_Wide_01");
            else if (GameController.CurrentPlayer.Capabilities.Has(CapabilityType.Pastoralism))
                SetBackgroundPicture("OE_BGScreen_Nomad_Wide_01");
            else if (GameController.CurrentPlayer.CurrentEra == Era.Civ1)
                SetBackgroundPicture("OE_BGScreen_Basic_Wide_01");
            else if (GameController.CurrentPlayer.CurrentEra == Era.Civ3)
                SetBackgroundPicture("OE_BGScreen_Grand_Wide_01");
            else
                SetBackgroundPicture("OE_BGScreen_Standard_Wide_01");
        }

        /// <summary>
        /// Works like SetBackgroundPicture but reads from the diplomacy backgrounds folder. It also
        /// calls Initialize, which matters because SetDiplomacyBackground depends on the panels it
        /// loads.
        /// </summary>
        public static void SetDiplomacyBackgroundPicture(string picName)
        {
            if (!initialized)
                Initialize();

            string newBackgroundPicturePath = UIHelper.GetWWWFilePath(diplomacyPicturePath, picName, ".png");
            if (newBackgroundPicturePath == currentBackgroundPicPath)
                return;

            currentBackgroundPicPath = newBackgroundPicturePath;

            UIHelper.LoadTextureInBackground(newBackgroundPicturePath, backgroundPic, true);
        }

        /// <summary>
        /// Picks a picture and matching panel from the player's capability and era. Here Civ2 maps
        /// to Standard and every other era to Grand, unlike SetStandardBackgroundPicture, where the
        /// remaining eras get Standard. backgroundPlayer must not be null.
        /// </summary>
        public static void SetDiplomacyBackground(Player backgroundPlayer)
        {
            if (backgroundPlayer.Capabilities.Has(CapabilityType.Pastoralism))
            {
                SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Nomad_01");
                negotiationBackgroundPanel = nomadBackgroundPanel;
            }
            else if (backgroundPlayer.CurrentEra == Era.Civ1)
            {
                SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Basic_01");
                negotiationBackgroundPanel = basicBackgroundPanel;
            }
            else if (backgroundPlayer.CurrentEra == Era.Civ2)
            {
                SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Standard_01");
                negotiationBackgroundPanel = standardBackgroundPanel;
            }
            else
            {
                SetDiplomacyBackgroundPicture("OE_DiplomacyBG_Grand_01");
                negotiationBackgroundPanel = grandBackgroundPanel;
            }
            // The chosen panel stays active until EnablePanels hides it, either on a screen other
            // than Negotiation or PlayerSummary, or when the frame closes.
            NGUITools.SetActive(negotiationBackgroundPanel, true);
        }

        /// <summary>
        /// Chooses image numbers by cycling the player index through the counted files. For
        /// example, with Index 7 and numHeads 5 the head is 1 + 7 % 5 = 3, giving Leader_Head_03.
        /// Head and body wrap independently, so they can differ.
        /// </summary>
        internal static void SetHeadAndBody(Player player, PictureType attitude)
        {
            //Set head and body - wrap around if player.Index is greater than number of bodies
            int currentHead = 1 + player.Index % numHeads;
            LoadHead(currentHead, attitude);
            int currentBody = 1 + player.Index % numBodies; ;
            LoadBody(currentBody, attitude);
        }

        /// <summary>
        /// Counts consecutive numbered files starting from 01 and stops at the first gap: with 01,
        /// 02 and 04 present, the count is 2. Only the Friendly body and Friendly_Mid head files
        /// are probed, not the Neutral or Hostile ones.
        /// </summary>
        private static void CountHeadsAndBodies()
        {
            numHeads = 0;
            numBodies = 0;

            string streamingAssetsPath = PathConfigManager.StreamingAssetsFolder;

            string diplomacyPath = Path.Combine(streamingAssetsPath, "Diplomacy");

            // These paths are also what LoadHead and LoadBody use, which is another reason Start
            // must run before any portrait is shown.
            bodyPath = Path.Combine(diplomacyPath, Path.Combine("Character_Bodies", "Low_Resolution"));
            headPath = Path.Combine(diplomacyPath, Path.Combine("Character_Heads", "Low_Resolution"));

            int i = 1;
            string bLookFor;
            string bFullFilename;
            while (true)
            {
                bLookFor = "Leader_Body_" + i.ToString("D2") + "_Friendly";
                // The name has no extension yet, so ChangeExtension simply appends .png, for
                // example Leader_Body_01_Friendly.png.
                bLookFor = Path.ChangeExtension(bLookFor, "png");
                bFullFilename = Path.Combine(bodyPath, bLookFor);
                if (File.Exists(bFullFilename) == false)
                    break;
                numBodies = i;
                i++;
            }

            i = 1;
            string hLookFor;
            string hFullFilename;
            while (true)
            {
                hLookFor = "Leader_Head_" + i.ToString("D2") + "_Friendly_Mid";
                hLookFor = Path.ChangeExtension(hLookFor, "png");
                hFullFilename = Path.Combine(headPath, hLookFor);
                if (File.Exists(hFullFilename) == false)
                    break;
                numHeads = i;
                i++;
            }

            MyDebug.Info("Progress", "Diplomacy parts found: Heads : " + numHeads + " Bodies : " + numBodies);
        }

        /// <summary>
        /// Builds the head name from the number and the attitude, for example index 3 with Neutral
        /// gives Leader_Head_03_Neutral_Mid.png. Any value other than Friendly or Neutral takes the
        /// Hostile branch.
        /// </summary>
        private static void LoadHead(int index, PictureType attitude)
        {
            //Format : "Leader_Head_" + index.ToString("D2") + "_Hostile_Mid";
            string lookFor = "Leader_Head_" + index.ToString("D2");
            if (attitude == PictureType.Friendly)
                lookFor += "_Friendly_Mid";
            else if (attitude == PictureType.Neutral)
                lookFor += "_Neutral_Mid";
            else
                lookFor += "_Hostile_Mid";

            string newHeadFile = UIHelper.GetWWWFilePath(headPath, lookFor, ".png");

            // The texture loads in the background, so the cached path is updated first; asking
            // again for the same file then does nothing.
            if (newHeadFile != currentHeadFile)
            {
                currentHeadFile = newHeadFile;

                UIHelper.LoadTextureInBackground(newHeadFile, headTexture, true);
            }
        }

        /// <summary>
        /// Same scheme as LoadHead but without the _Mid suffix, for example index 2 with Hostile
        /// gives Leader_Body_02_Hostile.png.
        /// </summary>
        private static void LoadBody(int index, PictureType attitude)
        {
            //Format : "Leader_Body_" + index.ToString("D2") + "_Hostile";
            string lookFor = "Leader_Body_" + index.ToString("D2");
            if (attitude == PictureType.Friendly)
                lookFor += "_Friendly";
            else if (attitude == PictureType.Neutral)
                lookFor += "_Neutral";
            else
                lookFor += "_Hostile";

            string newBodyFile = UIHelper.GetWWWFilePath(bodyPath, lookFor, ".png");

            if (newBodyFile != currentBodyFile)
            {
                currentBodyFile = newBodyFile;
                UIHelper.LoadTextureInBackground(newBodyFile, bodyTexture, true);
            }
        }

        /// <summary>
        /// This hides the whole back-to-game panel. EscKeyHandler checks that the button is
        /// activeInHierarchy, so disabling it also turns off Esc.
        /// </summary>
        internal static void EnableCloseButton(bool state)
        {
            NGUITools.SetActive(backToGamePanel, state);
        }

        /// <summary>
        /// Writes the text into the first UILabel found in the panel. The next EnablePanels call
        /// hides the panel again.
        /// </summary>
        internal static void ShowNotificationPanel(string s)
        {
            NGUITools.SetActive(notificationPanel, true);
            UILabel notificationLabel = ObjectHelper.GetComponentInChild<UILabel>(notificationPanel, true);
            notificationLabel.text = s;
        }

        private static void ExitButtonHandler(GameObject go)
        {
            // Ignores clicks while a screen change is still pending, which is when CurrentScreen
            // differs from NextScreen. The pause and help handlers use the same check.
            if (UIManager.CurrentScreen != UIManager.NextScreen)
                return;
            Sound2D.PlayUI("DefaultClosePanel");
            ReturnToPreviousScreen();
        }

        private static void PauseButtonHandler(GameObject go)
        {
            if (UIManager.CurrentScreen != UIManager.NextScreen)
                return;
            PauseMenu.Open();
        }

        private static void HelpButtonHandler(GameObject go)
        {
            if (UIManager.CurrentScreen != UIManager.NextScreen)
                return;
            HelpScreen.Open();
        }

        /// <summary>
        /// Handles three cases. Coming from a non-common screen, it initializes if needed, turns
        /// off the map and marks the frame open. Between two common screens, it only re-runs
        /// EnablePanels to swap the background and portrait. Leaving for a non-common screen, it
        /// hides everything and turns the map back on. The check reads UIManager.NextScreen, while
        /// the panels are chosen from the next argument.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (IsCommonFullScreen(UIManager.NextScreen))
            {
                if (!open)
                {
                    // We were not already open, so initialize if necessary and prepare for opening
                    if (!initialized)
                        Initialize();
                    //Disable Map display
                    UIManager.MapDisplayEnabled = false;
                    open = true;
                }
                EnablePanels(next, true);
            }
            else if (open) // A different window was requested from a common window
            {
                EnablePanels(next, false);
                // VictoryDefeat keeps the map hidden after the frame closes.
                if (next != UIManager.Screen.VictoryDefeat)
                    UIManager.MapDisplayEnabled = true;
                open = false;
            }
        }

        public static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        /// <summary>
        /// The notification panel is always hidden here, whichever way the frame is toggled.
        /// Negotiation and PlayerSummary show the character portrait instead of the outer
        /// background and decorative panel. Every other screen hides the portrait and the current
        /// diplomacy background.
        /// </summary>
        private static void EnablePanels(UIManager.Screen next, bool toggle)
        {
            NGUITools.SetActive(bottomBorderPanel, toggle);
            NGUITools.SetActive(topBorderPanel, toggle);
            NGUITools.SetActive(topRightPanel, toggle);
            NGUITools.SetActive(backToGamePanel, toggle);
            NGUITools.SetActive(centerEffectsPanel, toggle);
            NGUITools.SetActive(bgPicturePanel, toggle);
            NGUITools.SetActive(notificationPanel, false);

            if (next == UIManager.Screen.Negotiation || next == UIManager.Screen.PlayerSummary)
            {
                NGUITools.SetActive(backgroundPanel, false);
                ShowDecorativePanel(false);
                NGUITools.SetActive(characterPanel, toggle);
            }
            else
            {
                NGUITools.SetActive(backgroundPanel, toggle);
                ShowDecorativePanel(toggle);

                if (negotiationBackgroundPanel != null)
                    NGUITools.SetActive(negotiationBackgroundPanel, false);

                NGUITools.SetActive(characterPanel, false);
            }

            // When closing, all four diplomacy backgrounds are hidden, not just the current one.
            if (toggle == false)
            {
                NGUITools.SetActive(basicBackgroundPanel, false);
                NGUITools.SetActive(standardBackgroundPanel, false);
                NGUITools.SetActive(grandBackgroundPanel, false);
                NGUITools.SetActive(nomadBackgroundPanel, false);
            }
        }

        /// <summary>
        /// The decorative panel appears only when the frame is being shown and
        /// QualityManager.TallScreen is true; otherwise it is hidden.
        /// </summary>
        private static void ShowDecorativePanel(bool toggle)
        {
            if (toggle && QualityManager.TallScreen)
                NGUITools.SetActive(centerDecorativePanel, true);
            else
                NGUITools.SetActive(centerDecorativePanel, false);
        }
        
        /// <summary>
        /// Sets the two picture folders: StreamingAssets/Background_Screens/Low_Resolution and
        /// StreamingAssets/Diplomacy/Backgrounds/Low_Resolution.
        /// </summary>
        private static void SetFolderPath()
        {
            string streamingAssetsPath = PathConfigManager.StreamingAssetsFolder;
            backgroundPicturePath = Path.Combine(streamingAssetsPath, "Background_Screens");
            backgroundPicturePath = Path.Combine(backgroundPicturePath, "Low_Resolution");
            string diplomacyPath = Path.Combine(streamingAssetsPath, "Diplomacy");
            diplomacyPicturePath = Path.Combine(diplomacyPath, "Backgrounds");
            diplomacyPicturePath = Path.Combine(diplomacyPicturePath, "Low_Resolution");
        }

        private static void ReturnToPreviousScreen()
        {
            // OneTimeNextScreen is skipped when it is None or is the current screen. In that case
            // it goes to FinalReturnScreen, or to Game when that is None. For example, with
            // OneTimeNextScreen Tech while on Diplomacy, the destination is Tech.
            if (OneTimeNextScreen == UIManager.CurrentScreen || OneTimeNextScreen == UIManager.Screen.None)
            {
                if (FinalReturnScreen == UIManager.Screen.None)
                    UIManager.ChangeScreen(UIManager.Screen.Game);
                else
                    UIManager.ChangeScreen(FinalReturnScreen);
            }
            else
                UIManager.ChangeScreen(OneTimeNextScreen);
            // Cleared after every return, so a one-time destination never applies twice.
            OneTimeNextScreen = UIManager.Screen.None;
        }

        /// <summary>
        /// Only Game or Settlement is recorded. Called from any other screen, it keeps the earlier
        /// value.
        /// </summary>
        internal static void SetReturnToGameOrSettlement()
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Game || UIManager.CurrentScreen == UIManager.Screen.Settlement)
                FinalReturnScreen = UIManager.CurrentScreen;
        }

        /// <summary>
        /// Returns true only when it handled Esc: the frame must be open, the back button visible
        /// and no screen change pending. Otherwise it returns false so other handlers can take the
        /// key.
        /// </summary>
        private static bool EscKeyHandler()
        {
            if (open && backToGameButton.gameObject.activeInHierarchy && UIManager.CurrentScreen == UIManager.NextScreen)
            {
                Sound2D.PlayUI("DefaultClosePanel");
                ReturnToPreviousScreen();
                return true;
            }
            return false;
        }
    }
}
