/*
 * Shows the end-of-game screen for three outcomes: the local player won, another player won, or
 * the local player was eliminated. The public entry points store the outcome and ask UIManager for
 * the VictoryDefeat screen. The ScreenOpening handler then builds the panels on first use, fills
 * them for the stored outcome, shows them and hides the map. Changing to any other screen hides
 * them again, and the map comes back only if Continue was chosen. Start or LinkToEvents must run
 * before any outcome is reported, or the handler never sees the screen change and nothing appears.
 */
using System.IO;

using UnityEngine;

using Custom.NGUI;

using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.FrontEnd;

using PathConfig = Irrelevant.Assets.Scripts.Data_Management.PathConfigManager;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    using Sound = Irrelevant.Assets.Scripts.Sound.Sound2D;
    internal static class VictoryDefeatScreen
    {
        /// <summary>
        /// Set true when an outcome opens the screen and false by Quit or Continue; the Stats
        /// button leaves it true.
        /// </summary>
        public static bool Active
        {
            get;
            private set;
        }

        /// <summary>
        /// Picks which SetData variant fills the panels and which tooltip text the Continue button
        /// shows.
        /// </summary>
        private enum OpenType
        {
            PlayerVictory,
            OtherVictory,
            Eliminated,
        }

        /// <summary>
        /// Guards the one-time Initialize call in the ScreenOpening handler, so the prefabs are
        /// loaded and wired only once.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// True from the VictoryDefeat screen opening until the next screen change; it blocks a
        /// second Open and gates the hide path.
        /// </summary>
        private static bool open = false;
        private static GameObject buttonPanel;
        private static GameObject textPanel;
        private static GameObject topPanel;
        private static GameObject picturePanel;
        private static GameObject effectsPanel;

        private static UILabel titleText;
        private static UILabel descriptionText;

        private static UIButton quitButton;
        private static UIButton continueButton;
        private static UIButton statsButton;

        private static UITexture pictureTexture;

        private static GameObject factionSymbol;

        // variables used to initialize panel
        private static OpenType openType;

        /// <summary>
        /// Read by both victory variants, and by Continue to clear the turn limit after a Points
        /// victory.
        /// </summary>
        private static VPCounter.VictoryType victoryType;
        /// <summary>
        /// Only read by the other-victory variant, for the title suffix and faction symbol.
        /// </summary>
        private static Player winningPlayer;

        /// <summary>
        /// Decides, when the screen is left, whether the map display is turned back on; only
        /// Continue sets it true.
        /// </summary>
        private static bool continuePlaying;

        public static void Start()
        {
            LinkToEvents();
        }

        /// <summary>
        /// Leaves victoryType unchanged; the eliminated variant does not read it.
        /// </summary>
        public static void PlayerEliminated()
        {
            Open(OpenType.Eliminated);
        }

        public static void PlayerVictory(VPCounter.VictoryType vt)
        {
            victoryType = vt;
            Open(OpenType.PlayerVictory);
        }

        public static void OtherPlayerVictory(Player p, VPCounter.VictoryType vt)
        {
            winningPlayer = p;
            victoryType = vt;
            Open(OpenType.OtherVictory);
        }

        public static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }


        /// <summary>
        /// Order matters: panels must exist before FindComponents searches them, and the buttons
        /// must be found before their labels are translated and their handlers attached.
        /// </summary>
        private static void Initialize()
        {
            LoadPrefabPanels();
            FindComponents();
            TranslateText();
            AddEventHandlers();

            initialized = true;
        }


        /// <summary>
        /// All five panels come from one prefab path and are anchored bottom-centre, top-centre or
        /// centre.
        /// </summary>
        private static void LoadPrefabPanels()
        {
            const string path = "UI/Panels/UI_EndingScreens";

            buttonPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_BottomEndingButtons", CreateHUD.anchor_BC);
            textPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_BottomEndingText", CreateHUD.anchor_BC);
            topPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_TopEndingHeadline", CreateHUD.anchor_TC);
            picturePanel = CreateHUD.LoadAndAttachPanel(path, "Panel_Center_Defeat", CreateHUD.anchor_CC);
            effectsPanel = CreateHUD.LoadAndAttachPanel(path, "Panel_Center_Effects", CreateHUD.anchor_CC);
        }

        private static void FindComponents()
        {
            titleText = topPanel.GetComponentInChild<UILabel>(true);
            descriptionText = textPanel.GetComponentInChild<UILabel>(true);

            pictureTexture = picturePanel.GetComponentInChild<UITexture>(true);

            quitButton = buttonPanel.GetComponentInChild<UIButton>("Image Button Finish Game", true);
            continueButton = buttonPanel.GetComponentInChild<UIButton>("Image Button Carry on Playing", true);
            statsButton = buttonPanel.GetComponentInChild<UIButton>("Image Button View Stats", true);

            // create faction symbol
            Transform symbolPos = textPanel.GetChildByName("Sprite (FactionSymbolPosition)", true).transform;
            // The placeholder sprite only marks a spot: a generated hex symbol is placed at its
            // local position under the same parent, and the placeholder is then destroyed so only
            // the hex remains.
            factionSymbol = FactionSymbolTemplate.CreateHex(symbolPos.parent.gameObject, symbolPos.localPosition);
            GameObject.Destroy(symbolPos.gameObject);
        }


        private static void AddEventHandlers()
        {
            UIEventListener.Get(quitButton.gameObject).onClick += QuitButtonHandler;
            UIEventListener.Get(continueButton.gameObject).onClick += ContinueButtonHandler;
            UIEventListener.Get(statsButton.gameObject).onClick += StatsButtonHandler;

            OETooltip.AddSimpleToolTipToObject(quitButton.gameObject, "TT End Quit Button");
            OETooltip.AddSimpleToolTipToObject(statsButton.gameObject, "TT End Stats Button");

            // Continue gets a live tooltip handler instead of a fixed one because its text depends
            // on openType when the pointer hovers.
            UIEventListener.Get(continueButton.gameObject).onTooltip += ContinueButtonToolTipHandler;
        }


        private static void TranslateText()
        {
            UILabel quitLabel = quitButton.gameObject.GetComponentInChild<UILabel>(true);
            quitLabel.text = TextManager.Translate("UI End Quit Button");

            UILabel contLabel = continueButton.gameObject.GetComponentInChild<UILabel>(true);
            contLabel.text = TextManager.Translate("UI End Continue Button");

            UILabel statLabel = statsButton.gameObject.GetComponentInChild<UILabel>(true);
            statLabel.text = TextManager.Translate("UI End Stats Button");
        }

        /// <summary>
        /// Runs on every screen change. For VictoryDefeat it initializes if needed, fills and shows
        /// the panels, and hides the map. For any other screen it acts only if this screen was
        /// open.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.VictoryDefeat)
            {
                if (!initialized)
                    Initialize();

                SetData();
                EnablePanels(true);

                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Charts_01");
                UIManager.MapDisplayEnabled = false;
                open = true;
            }
            else
            {
                if (open)
                {
                    EnablePanels(false);
                    open = false;
                    // Quit and Stats set continuePlaying false, so after them the map stays
                    // hidden; only Continue restores it.
                    if (continuePlaying)
                        UIManager.MapDisplayEnabled = true;
                }
            }
        }

        private static void QuitButtonHandler(GameObject go)
        {
            Sound.PlayUI("DefaultButton");
            Active = false;
            continuePlaying = false;

            UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
        }

        private static void ContinueButtonHandler(GameObject go)
        {
            Sound.PlayUI("DefaultButton");
            Active = false;
            continuePlaying = true;
            // Only after a Points victory is the game's TurnLimit set to 0 before returning to the
            // game screen.
            if (victoryType == VPCounter.VictoryType.Points)
            {
                GameData.Current.TurnLimit = 0;
            }
            UIManager.ChangeScreen(UIManager.Screen.Game);
        }

        /// <summary>
        /// Active stays true here. The one-time next screen makes leaving the chart screen return
        /// to VictoryDefeat, which triggers SetData and shows the panels again.
        /// </summary>
        private static void StatsButtonHandler(GameObject go)
        {
            Sound.PlayUI("DefaultButton");
            continuePlaying = false;

            ChartScreen.Open();
            FullScreenCommon.OneTimeNextScreen = UIManager.Screen.VictoryDefeat;
        }

        private static void ContinueButtonToolTipHandler(GameObject go, bool show)
        {
            if (!show)
            {
                // Passing null clears the tooltip when the pointer leaves.
                OETooltip.ShowText(null);
                return;
            }
            else
            {
                string txt;

                // Another player's victory uses the "D" text key; every other open type uses the
                // "V" key.
                if (openType == OpenType.OtherVictory)
                    txt = "TT End Continue Button D";
                else
                    txt = "TT End Continue Button V";

                OETooltip.ShowText(TextManager.Translate(txt));
            }
        }

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(textPanel, toggle);
            NGUITools.SetActive(picturePanel, toggle);
            NGUITools.SetActive(buttonPanel, toggle);
            NGUITools.SetActive(effectsPanel, toggle);
            // Also toggles the shared front-end panels, leaving the background picture as it is.
            FECommon.EnablePanelsExceptBackground(toggle);
        }

        private static void Open(OpenType ot)
        {
            if (open)
                return; // do not allow to open a new victory screen while one is open

            Active = true;
            openType = ot;
            UIManager.ChangeScreen(UIManager.Screen.VictoryDefeat);
            // The stack and leader displays are closed after the screen change is requested.
            StackDisplay.Close();
            LeaderDisplay.Close();
        }

        private static void SetData()
        {
            var scroll = textPanel.GetComponentInChild<UIScrollView>(true);
            // The scroll view is reset before and again after the text is replaced, so it starts
            // at the top for the new text's length.
            scroll.ResetPosition();

            // Eliminated and other-victory are tested explicitly; any other value falls through to
            // the player-victory variant.
            if (openType == OpenType.Eliminated)
                SetDataEliminated();
            else if (openType == OpenType.OtherVictory)
                SetDataOtherVictory();
            else
                SetDataPlayerVictory();

            scroll.ResetPosition();
        }

        private static void SetDataOtherVictory()
        {
            LoadPicture("OE_FE_Defeat_NotEliminated_01");

            // If victoryType matches no case, title stays null and the result below is just " : "
            // plus the faction name, because a null string concatenates as empty.
            string title = null;

            switch (victoryType)
            {
                case VPCounter.VictoryType.Conquest:
                    title = TextManager.Translate("UI Victory Conquest Title");
                    descriptionText.text = TextManager.Translate("UI Victory Other Conquest Text");
                    break;
                case VPCounter.VictoryType.Culture:
                    title = TextManager.Translate("UI Victory Culture Title");
                    descriptionText.text = TextManager.Translate("UI Victory Other Culture Text");
                    break;
                case VPCounter.VictoryType.SonOfHeaven:
                    title = TextManager.Translate("UI Victory SOH Title");
                    descriptionText.text = TextManager.Translate("UI Victory Other SOH Text");
                    break;
                case VPCounter.VictoryType.Points:
                    title = TextManager.Translate("UI Victory Points Title");
                    descriptionText.text = TextManager.Translate("UI Victory Other Points Text");
                    break;
            }

            // For example, a Conquest title "T" with the winner's faction full name "F" becomes "T
            // : F".
            title += " : " + winningPlayer.Faction.FullName;

            titleText.text = title;

            // The symbol uses the winning player's symbol set, not the local player's.
            FactionSymbolTemplate.CustomizeHex(factionSymbol, winningPlayer.SymbolSet);

            // Continue is enabled for either victory; it is disabled only for elimination.
            continueButton.isEnabled = true;
        }

        private static void SetDataPlayerVictory()
        {
            switch (victoryType)
            {
                case VPCounter.VictoryType.Conquest:
                    LoadPicture("OE_FE_VictoryConquest_01");
                    titleText.text = TextManager.Translate("UI Victory Conquest Title");
                    // The conquest text depends on whether the current player has the Pastoralism
                    // capability: nomad text if so, settled text otherwise.
                    if (GameController.CurrentPlayer.Capabilities.Has(CapabilityType.Pastoralism))
                        descriptionText.text = TextManager.Translate("UI Victory Conquest Text Nomad");
                    else
                        descriptionText.text = TextManager.Translate("UI Victory Conquest Text Settled");
                    break;
                case VPCounter.VictoryType.Culture:
                    LoadPicture("OE_FE_VictoryCultural_01");
                    titleText.text = TextManager.Translate("UI Victory Culture Title");
                    descriptionText.text = TextManager.Translate("UI Victory Culture Text");
                    break;
                case VPCounter.VictoryType.SonOfHeaven:
                    LoadPicture("OE_FE_Victory_01");
                    titleText.text = TextManager.Translate("UI Victory SOH Title");
                    descriptionText.text = TextManager.Translate("UI Victory SOH Text");
                    break;
                case VPCounter.VictoryType.Points:
                    LoadPicture("OE_FE_VictoryPoints_01");
                    titleText.text = TextManager.Translate("UI Victory Points Title");
                    descriptionText.text = TextManager.Translate("UI Victory Points Text");
                    break;
            }

            FactionSymbolTemplate.CustomizeHex(factionSymbol, GameController.CurrentPlayer.SymbolSet);

            continueButton.isEnabled = true;
        }

        private static void SetDataEliminated()
        {
            LoadPicture("OE_FE_Defeat_Eliminated_01");
            titleText.text = TextManager.Translate("UI Victory Eliminated Title");
            descriptionText.text = TextManager.Translate("UI Victory Eliminated Text");

            FactionSymbolTemplate.CustomizeHex(factionSymbol, GameController.CurrentPlayer.SymbolSet);

            // Continue is disabled because an eliminated player has no game to return to; only
            // Quit and Stats remain.
            continueButton.isEnabled = false;
        }

        /// <summary>
        /// The picture path combines the streaming-assets folder, the FrontEnd and Low_Resolution
        /// subfolders, the picture name and the png extension. UIHelper turns that into a file path
        /// and loads it into pictureTexture.
        /// </summary>
        private static void LoadPicture(string picName)
        {
            string streamFolder = PathConfig.StreamingAssetsFolder;
            string infoFolder = Path.Combine(streamFolder, "FrontEnd");
            infoFolder = Path.Combine(infoFolder, "Low_Resolution");

            string path = UIHelper.GetWWWFilePath(infoFolder, picName, "png");
            UIHelper.LoadTextureInBackground(path, pictureTexture, true);

        }


    }
}
