/*
 * Shows the single-player game-type menu, which has a logo panel and three buttons, and hides it
 * when another screen opens. Open builds the panels once through Init and then asks UIManager to
 * change screen. The panels are actually shown or hidden in the ScreenOpening handler, which
 * receives the next screen, and the static open flag records that state between calls. Init must
 * run LoadPrefabs before InitComponents, because the button and label lookups search the loaded
 * menu panel. Clicks play a sound, and the first two buttons hand control to the faction or custom
 * map screens.
 */
using Irrelevant.Assets.Scripts.UI.NGUI;
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd {
    public class GameTypeSelectionScreen {
        /// <summary>
        /// Set once Init finishes, and Open calls Init only while this is false. Init does not
        /// check it, so each direct call to Init loads another pair of panels and adds another set
        /// of click and screen-event subscriptions.
        /// </summary>
        static bool initialized;
        /// <summary>
        /// True while this screen's panels are shown. It is set and cleared only in
        /// UIManager_ScreenOpening, so it changes when UIManager raises that event, not when Open
        /// returns.
        /// </summary>
        static bool open;

        static GameObject centerPanel;
        static GameObject menuPanel;

        static UIButton grandCampaignButton;
        static UIButton customGameButton;
        static UIButton loadScenarioButton;

        #region Public Functions

        /// <summary>
        /// If the screen is already open, no screen change is requested.
        /// </summary>
        public static void Open() {
            if (!initialized) Init();
            if (!open) UIManager.ChangeScreen(UIManager.Screen.FE_GameTypeSelect);
        }

        public static void Init() {
            LoadPrefabs();
            InitComponents();
            LinkToEvents();
            initialized = true;
        }

        #endregion

        #region Initialization

        /// <summary>
        /// The handler stays subscribed while the screen is hidden, because it must see the
        /// FE_GameTypeSelect request in order to reopen.
        /// </summary>
        static void LinkToEvents() {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        static void LoadPrefabs() {
            // Both panels are anchored centre-centre. The logo prefab path is the same one
            // MainMenu loads for its own center panel.
            string prefabLoadPath = "UI/Panels/UI_FrontEnd/Panel_BottomFE_ButtonsSinglePlayer";
            menuPanel = CreateHUD.LoadAndAttachPanel(prefabLoadPath, CreateHUD.anchor_CC);

            prefabLoadPath = "UI/Panels/UI_FrontEnd/Panel_CenterFE_Logo";
            centerPanel = CreateHUD.LoadAndAttachPanel(prefabLoadPath, CreateHUD.anchor_CC);
        }

        static void InitComponents() {
            // These child names must match the prefab hierarchy exactly. The lookups search
            // menuPanel, so LoadPrefabs must already have run.
            grandCampaignButton = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button GrandCampaign");
            customGameButton = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button CustomGame");
            loadScenarioButton = ObjectHelper.GetComponentInChild<UIButton>(menuPanel, "Image Button Scenario");

            // Each label's text is set once here from a TextManager translation key.
            UILabel grandCampaignLabel = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label (GrandCampaign)");
            grandCampaignLabel.text = TextManager.Translate("FE Game Grand Campaign");
            UILabel customGameLabel = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label (CustomGame)");
            customGameLabel.text = TextManager.Translate("FE Game Custom Game");
            UILabel loadScenarioLabel = ObjectHelper.GetComponentInChild<UILabel>(menuPanel, "Label (Scenario)");
            loadScenarioLabel.text = TextManager.Translate("FE Game Load Scenario");

            // Click handlers are attached through EventListenerEx on each button's GameObject and
            // receive that GameObject, which the handlers do not read.
            EventListenerEx.Get(grandCampaignButton.gameObject).onClick += GrandCampaignButtonHandler;
            EventListenerEx.Get(customGameButton.gameObject).onClick += CustomGameButtonHandler;
            EventListenerEx.Get(loadScenarioButton.gameObject).onClick += LoadScenarioButtonHandler;
        }

        #endregion

        #region State Management

        // Open in response to an event
        static void UIManager_ScreenOpening(UIManager.Screen next) {
            // For this screen, the panels are shown only if it is not already open, so repeated
            // requests do nothing. For any other screen, the panels are hidden only if it is open.
            // For example, moving on to faction select hides the panels and clears open, and a
            // second non-matching event then does nothing.
            if (next == UIManager.Screen.FE_GameTypeSelect) {
                if (!open) {
                    EnablePanels(true);
                    // The map display is turned off while this front-end menu is up.
                    UIManager.MapDisplayEnabled = false;
                    // Returns every button to its Normal look, so a button left highlighted from
                    // the last visit does not keep that look.
                    ResetButtonAnims();
                    open = true;
                }
            } else {
                if (open) {
                    EnablePanels(false);
                    open = false;
                }
            }
        }

        #endregion

        #region Button Actions

        static void GrandCampaignButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            // Grand Campaign forces fog of war on in the shared PlayerSettings before it opens
            // faction select with the mode name.
            PlayerSettings.Instance.fogOfWar = true;
            FactionSelectScreen.Open("Grand Campaign");
        }

        static void CustomGameButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
            CustomMapScreen.Open();
        }

        static void LoadScenarioButtonHandler(GameObject go) {
            Sound2D.PlayUI("DefaultButton");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// FECommon toggles the panels shared by the front-end screens, and this method then
        /// toggles the two panels that belong to this screen.
        /// </summary>
        static void EnablePanels(bool toggle) {
            FECommon.EnablePanels(toggle);

            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(menuPanel, toggle);
        }

        static void ResetButtonAnims() {
            ResetButtonAnim(grandCampaignButton);
            ResetButtonAnim(customGameButton);
            ResetButtonAnim(loadScenarioButton);
        }

        /// <summary>
        /// Sets the Normal state with the second argument true, which in NGUI makes the change
        /// immediate instead of tweened.
        /// </summary>
        static void ResetButtonAnim(UIButton b) {
            UIButtonColor color = b as UIButtonColor;
            if (color != null) {
                color.SetState(UIButtonColor.State.Normal, true);
            } else {
                b.SetState(UIButtonColor.State.Normal, true);
            }
        }

        #endregion
    }
}
