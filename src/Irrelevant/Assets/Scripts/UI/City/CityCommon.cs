/*
 * Drives the settlement management screen as one static controller. Start runs once: it loads four
 * NGUI panels, caches their widgets, wires click and tooltip handlers, subscribes to UIManager
 * screen events and starts the sub-panels. OpenForSettlement stores the chosen settlement in
 * CurrentSettlement, which the handlers and refresh methods read. It then either just moves the
 * camera, when the settlement screen is already up and the new settlement is near the old one, or
 * asks UIManager to change screen, whose opening handler shows the panels and runs the full
 * refresh. Mode changes go through SwitchMode, which closes the old sub-panel before opening the
 * new one; leaving the screen hides the panels and closes the open sub-panel.
 */
using Irrelevant.Assets.Scripts.CoreGame;

using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;

using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Custom.NGUI;

using System;
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using LabourType = Irrelevant.Assets.Scripts.CoreGame.Settlements.PopulationManager.LabourTask;

namespace Irrelevant.Assets.Scripts.UI.City
{

    internal static class CityCommon
    {

        /// <summary>
        /// Display groups for the labour bar. Their order is the order in which colours are laid
        /// onto the sorted sprites in UpdateLaborUseSprites, and Num sizes its arrays; several
        /// LabourTask values are folded into Building.
        /// </summary>
        private enum LabourUse { Farming = 0, Herding, Building, Military, Unemployed, Num };

        /// <summary>
        /// Which sub-panel is open within the settlement screen. Start sets None, and
        /// OpenForSettlement turns None into MapModification.
        /// </summary>
        public enum Mode : int { MapModification, Recruitment, Building, Details, None };

        /// <summary>
        /// Guards Start so that panels are loaded and handlers subscribed only once, even if Start
        /// is called again.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// The settlement being shown. It is set by OpenForSettlement and read by most methods
        /// here, so those must not run before a settlement has been opened.
        /// </summary>
        public static Settlement CurrentSettlement { get; private set; }
        /// <summary>
        /// Changed by Start, by OpenForSettlement and by SwitchMode, which closes the previous mode
        /// before storing the new one.
        /// </summary>
        public static Mode CurrentMode { get; private set; }

        // Panels
        private static GameObject exitButtonPanel;
        private static GameObject infoPanel;
        private static GameObject namePanel;
        /// <summary>
        /// Shown only in modes other than MapModification and only on tall screens; see
        /// ShowDecorativePanel.
        /// </summary>
        private static GameObject centerDecorativePanel;

        // Widgets
        private static UILabel settlementName;
        private static UIButton setLeftButton;
        private static UIButton setRightButton;
        /// <summary>
        /// FindComponents adds a ButtonColorHelper to this button, and UpdateDetails toggles it
        /// between normal and disabled colours. The button stays clickable, so DisbandButtonHandler
        /// rechecks the rules.
        /// </summary>
        private static UIButton disbandButton;
        private static UIButton automanageLeft;
        private static UIButton automanageRight;
        private static UILabel populationLabel;
        private static UILabel growthLabel;
        private static UILabel foodLabel;
        private static UILabel moneyLabel;
        private static UILabel peasantUnrestLabel;
        private static UILabel nobleUnrestLabel;
        private static UILabel siegeTurnsLabel;
        private static UILabel animalsLabel;
        private static UILabel automanageLabel;
        private static UISprite capitalIconLeft, capitalIconRight;
        /// <summary>
        /// Cells of the labour bar, sorted into column-then-row order by GetLabourUseSprites. The
        /// list length is the number of cells that UpdateLaborUseSprites shares out.
        /// </summary>
        private static List<UISprite> laborUseSprites = new List<UISprite>(100);
        /// <summary>
        /// Collider over the labour bar: a click opens the population details and hovering shows
        /// the labour breakdown tooltip.
        /// </summary>
        private static GameObject labourAreaCollider;

        // Buttons
        private static UIButton recruitButton, constructButton, moneyButton, 
                                foodButton, populationButton, growthButton,
                                nobleUnrestButton, peasantUnrestButton;

        // Position info
        private static float originalSetLeftX;
        private static float originalSetRightX;
        /// <summary>
        /// Name label width and arrow x positions as laid out in the prefab. UpdateLeftRightButtons
        /// moves the arrows outward from these when a renamed settlement's label grows wider.
        /// </summary>
        private static float originalNameWidth;

        /// <summary>
        /// Restored by NameChangeCallback when a blank name is submitted.
        /// </summary>
        private static string originalSettlementName;   // Used to change name back

        /// <summary>
        /// One-time setup. The panels and widgets must exist before the screen events are hooked,
        /// because those handlers use them. The sub-panels are started after the common panels, and
        /// the Escape handler is registered with the value 50.
        /// </summary>
        public static void Start()
        {
            if (initialized)
                return;

            LoadPanelPrefabs();

            LinkToEvents();

            CurrentMode = Mode.None;

            Recruitment.Start();
            InternalBuildings.Start();
            ImprovementTerrain.Start();
            DetailsPanel.Start();
            CapturedCityActionPanel.Start();

            InputManager.RegisterForHotKeyEvents(new UIHelper.ConditionalEscapeKeyHandler(EscKeyHandler), 50);
            initialized = true;
        }

        /// <summary>
        /// Opens the dialog and centres the map 
        /// </summary>
        public static void OpenForSettlement(Settlement set)
        {
            // Opens the settlement, always recentring
            OpenForSettlement(set, true);
        }

        /// <summary>
        /// When the settlement screen is already up and the new square is under 30 away from the
        /// old one, only the camera moves, with !forceRecenter passed as skipIfOnScreen. Otherwise
        /// UIManager.ChangeScreen fires the ScreenOpening handler, which does the full refresh.
        /// </summary>
        public static void OpenForSettlement(Settlement set, bool forceRecenter) {
            // Kept for ShowSettlementTabAndBanner and for the distance test below.
            Settlement oldSet = CurrentSettlement;
            CurrentSettlement = set;

            // The name input gets both value and defaultText set to the name, and the name is
            // saved so NameChangeCallback can restore it.
            originalSettlementName = set.Name;
            settlementName.GetComponent<UIInput>().value = set.Name;
            settlementName.GetComponent<UIInput>().defaultText = set.Name;

            // Moving between settlements on an open screen keeps the current mode, but any fresh
            // opening of the screen starts in MapModification.
            if (CurrentMode == Mode.None || UIManager.CurrentScreen != UIManager.Screen.Settlement)
            {
                CurrentMode = Mode.MapModification;
            }

            // Make sure the tab show the correct one and we track the camera properly
            if (UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                UIHelper.ShowSettlementTabAndBanner(oldSet, true);
            }

            // Example: a settlement 12 squares away only scrolls; one 45 away goes through
            // ChangeScreen and reloads the screen.
            if(UIManager.CurrentScreen == UIManager.Screen.Settlement && oldSet.Square.Distance(set.Square) < 30)
            {
                ScrollToSettlement(!forceRecenter);
            } else
            {
                UIManager.ChangeScreen(UIManager.Screen.Settlement);
            }

            // Help triggers fire only for the viewing player's own settlements.
            if(set.Owner == GameController.CurrentPlayer ) {
                TriggerHelper.OpenOwnSettlement(set);
            }
        }

        /// <summary>
        /// Refreshes every stat label, the capital icons, the labour bar and the disband button's
        /// colours from CurrentSettlement. Growth is formatted with P1, so 0.042 reads as 4.2
        /// percent.
        /// </summary>
        public static void UpdateDetails()
        {
            Settlement set = CurrentSettlement;

            settlementName.text = set.Name;
            UpdateLeftRightButtons();

            populationLabel.text = set.PopManager.TotalPopulation.ToString();
            growthLabel.text = set.PopManager.GetProjectedGrowthRate().ToString("P1");
            foodLabel.text = set.PopManager.GetProjectedFoodProduction().ToString("F2");
            int income = set.GetTotalIncome();
            moneyLabel.text = income.ToString();

            // Unrest is divided by 100 before P0 formatting, so a stored 37 is shown as 37 percent
            // rather than 3,700.
            float nobleUnrest = set.Unrest.NobleUnrest / 100f; 
            float peasantUnrest = set.Unrest.PeasantUnrest / 100f;
            peasantUnrestLabel.text = peasantUnrest.ToString("P0");
            nobleUnrestLabel.text = nobleUnrest.ToString("P0");

            // Both capital icons flank the name and show only when this settlement is its owner's
            // capital.
            capitalIconLeft.enabled = (set.Owner.Capital == set);
            capitalIconRight.enabled = (set.Owner.Capital == set);

            // The label named for siege turns shows the raw stored food; the turns estimate
            // appears only in SiegeTurnsTTHandler.
            siegeTurnsLabel.text = set.PopManager.FoodStored.ToString();

            animalsLabel.text = set.PopManager.Flocks.ToString();

            UpdateLaborUseSprites();

            // Only the colours follow CanDisbandSettlement; the button itself is not disabled.
            ButtonColorHelper disbandColors = disbandButton.GetComponent<ButtonColorHelper>();
            if ( CanDisbandSettlement()) {
                disbandColors.RestoreColors();
            } else {
                disbandColors.SetDisabledColors();
            }

            // Must be last!
            ListDisplay.UpdateSettlement(set);
            CreateHUD.UpdateMoneyDisplay(set.Owner);
        }

        /// <summary>
        /// Reallocates labour, then updates unrest for food and then for labour, so the unrest
        /// figures use the new allocation. No widget is touched here, so the labels stay stale
        /// until UpdateDetails runs.
        /// </summary>
        public static void UpdateSettlementAfterLaborChange() {
            Settlement oCurrentSettlement = CurrentSettlement;
            oCurrentSettlement.PopManager.AllocateLabour();
            oCurrentSettlement.Unrest.UpdateForFood();
            oCurrentSettlement.Unrest.UpdateForLabour();
        }

        #region GUI events
        /// <summary>
        /// A blank or whitespace-only name, such as three spaces, restores the name saved by
        /// OpenForSettlement. Any other text is stored as given, untrimmed. The list panel is
        /// refreshed so its entry shows the result.
        /// </summary>
        internal static void NameChangeCallback(string newName) {
            if(newName.Trim().Length == 0) {
                CurrentSettlement.Name = originalSettlementName;
            } else {
                CurrentSettlement.Name = newName;
            }
            ListDisplay.UpdateSettlement(CurrentSettlement);
        }

        /// <summary>
        /// Lets a sub-panel's close button return the screen to MapModification through
        /// PanelCloseButtonHandler.
        /// </summary>
        internal static void SetAsCloseCenterPanelButton(UIButton eb) {
            EventListenerEx.Get(eb.gameObject).onClick += PanelCloseButtonHandler;
        }

        /// <summary>
        /// Steps the auto-manage setting through the AutoManageSetting enum order and wraps at both
        /// ends. Stepping forward onto Num gives None, stepping back from None gives Culture, and
        /// stepping back from any other value takes the previous enum member. The label is then
        /// updated to match.
        /// </summary>
        internal static void ChangeAutoManage(bool incValue) {
            Settlement setCap = CurrentSettlement;
            AutoManageSetting setAutoManageSetting = setCap.AutoManagement;

            if (incValue == false) {
                if (setAutoManageSetting == AutoManageSetting.None) {
                    setAutoManageSetting = AutoManageSetting.Culture;
                } else {
                    --setAutoManageSetting;
                }
            } else {
                ++setAutoManageSetting;

                if (setAutoManageSetting == AutoManageSetting.Num) {
                    setAutoManageSetting = AutoManageSetting.None;
                }
            }

            setCap.AutoManagement = setAutoManageSetting;

            SetAutoManageLabel();
        }
        #endregion


        #region Internals
        #region Setup
        /// <summary>
        /// Loads the four panel prefabs and attaches each to its anchor. Widget lookup, handler
        /// wiring and tooltips follow, so they run only after all four panels exist.
        /// </summary>
        private static void LoadPanelPrefabs() {
            string exitButtonPanelSrc = "UI/Panels/UI_Settlement_Management/Panel_RightBacktoGame";
            exitButtonPanel = CreateHUD.LoadAndAttachPanel(exitButtonPanelSrc, CreateHUD.anchor_BR);

            string namePanelSrc = "UI/Panels/UI_Settlement_Management/Panel_TopSettlementStats";
            namePanel = CreateHUD.LoadAndAttachPanel(namePanelSrc, CreateHUD.anchor_TC);

            string settlementPanelSrc = "UI/Panels/UI_Settlement_Management/Panel_BottomSettlementInfo";
            infoPanel = CreateHUD.LoadAndAttachPanel(settlementPanelSrc, CreateHUD.anchor_BC);
            
            string centerDecorativePanelSrc = "UI/Panels/UI_Settlement_Management/Panel_CenterDecorativePanel";
            centerDecorativePanel = CreateHUD.LoadAndAttachPanel(centerDecorativePanelSrc, CreateHUD.anchor_CC);

            FindComponents();
            LinkupControls();

            AddTooltips();
        }
        /// <summary>
        /// Shows or hides the three main panels together. The decorative panel is only ever hidden
        /// here; showing it is left to ShowDecorativePanel, which also checks the mode and the
        /// screen shape.
        /// </summary>
        private static void EnablePanels(bool toggle) {
            NGUITools.SetActive(exitButtonPanel, toggle);
            NGUITools.SetActive(infoPanel, toggle);
            NGUITools.SetActive(namePanel, toggle);
            if ( ! toggle) {
                NGUITools.SetActive(centerDecorativePanel, toggle);
            }
        }

        /// <summary>
        /// Caches widgets by their child names in the prefabs, so renaming a child in a prefab
        /// breaks the matching lookup here. The arrow positions and label width are captured before
        /// any settlement name has been put into the label.
        /// </summary>
        private static void FindComponents() {
            GameObject go = ObjectHelper.GetChildByName(namePanel, "Label SettlementName", true);
            settlementName = go.GetComponent<UILabel>();
            setLeftButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Image Button SettlementLeft", true);
            setRightButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Image Button SettlementRight", true);
            recruitButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Recruitment", true);
            constructButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Construction", true);
            moneyButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Money", true);
            foodButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Food", true);
            populationButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Population", true);
            growthButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button Growth", true);
            nobleUnrestButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button NobleUnrest", true);
            peasantUnrestButton = ObjectHelper.GetComponentInChild<UIButton>(namePanel, "Button PeasantUnrest", true);


            // Save these for later
            originalSetLeftX = setLeftButton.transform.localPosition.x;
            originalSetRightX = setRightButton.transform.localPosition.x;
            originalNameWidth = settlementName.width;

            disbandButton = ObjectHelper.GetComponentInChild<UIButton>(infoPanel, "Image Button Relocate", true);
            // The helper is added at runtime and records the button's starting colours, so
            // RestoreColors can return to them later.
            ButtonColorHelper disbandColours = disbandButton.gameObject.AddComponent<ButtonColorHelper>();
            disbandColours.GrabColors();
            automanageLeft = ObjectHelper.GetComponentInChild<UIButton>(infoPanel, "Image Button ManageLeft", true);
            automanageRight = ObjectHelper.GetComponentInChild<UIButton>(infoPanel, "Image Button ManageRight", true);
            populationLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Population", true);
            growthLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Growth", true);
            foodLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Food", true);
            moneyLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Money", true);
            // The peasant and noble unrest labels are bound to the children named Happiness and
            // Loyalty.
            peasantUnrestLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Happiness", true);
            nobleUnrestLabel = ObjectHelper.GetComponentInChild<UILabel>(namePanel, "Label Loyalty", true);
            siegeTurnsLabel = ObjectHelper.GetComponentInChild<UILabel>(infoPanel, "Label Siege", true);
            animalsLabel = ObjectHelper.GetComponentInChild<UILabel>(infoPanel, "Label Animals", true);
            automanageLabel = ObjectHelper.GetComponentInChild<UILabel>(infoPanel, "Label Management", true);

            capitalIconLeft = ObjectHelper.GetComponentInChild<UISprite>(namePanel, "Sprite (CapitalCity) Left", true);
            capitalIconRight = ObjectHelper.GetComponentInChild<UISprite>(namePanel, "Sprite (CapitalCity) Right", true);

            GetLabourUseSprites();
            // Looked up by name; its clicks and hovers are wired in LinkupControls and
            // AddTooltips.
            labourAreaCollider = ObjectHelper.GetChildByName(infoPanel, "Dummy_Farming_Collider", true);
        }
        /// <summary>
        /// Collects every info-panel sprite named "Sprite (Farming Counter)", including inactive
        /// ones. They are then sorted by position so the labour bar fills in screen order rather
        /// than hierarchy order.
        /// </summary>
        private static void GetLabourUseSprites() {
            UISprite[] sprites = infoPanel.GetComponentsInChildren<UISprite>(true);

            foreach ( UISprite sprite in sprites) {
                if (sprite.name == "Sprite (Farming Counter)") {
                    laborUseSprites.Add(sprite);
                }
            }

            // We *really* don't want them in the original order ! 
            laborUseSprites.Sort(
                (UISprite a, UISprite b) => {
                    // X values within 1 unit count as the same column, and sprites in a column are
                    // then ordered by ascending y. For example (10, 5) comes before (10.5, 20),
                    // which comes before (40, 0). The comparer never returns 0.
                    return a.transform.localPosition.x < b.transform.localPosition.x - 1f ? -1
                         : a.transform.localPosition.x > b.transform.localPosition.x + 1f ? 1
                         : a.transform.localPosition.y < b.transform.localPosition.y ? -1 : 1;
                });
        }
        /// <summary>
        /// Subscribes click handlers to the cached widgets. A missing tick button only logs a
        /// warning; the other lookups are used directly. All eight stat and mode buttons and the
        /// labour collider share ModeButtonHandler, which tells them apart by the clicked object.
        /// </summary>
        private static void LinkupControls() {
            GameObject tick = ObjectHelper.GetChildByName(exitButtonPanel, "Image Button Tick", true);
            if (tick != null) {
                EventListenerEx.Get(tick).onClick += ExitButtonHandler;
            } else {
                MyDebug.Warning("UI", "Image Button Tick not found");
            }

            EventListenerEx.Get(setLeftButton.gameObject).onClick += SetLeftButtonHandler;
            EventListenerEx.Get(setRightButton.gameObject).onClick += SetRightButtonHandler;

            // Name Changer
            UIInput inputField = settlementName.GetComponent<UIInput>();
            // Binds the input to the name label and hands the input to the label's
            // NameChangeListener, which reads name edits from it.
            inputField.label = settlementName;
            NameChangeListener ncListener = settlementName.GetComponent<NameChangeListener>();
            ncListener.input = inputField;

            // Mode buttons
            EventListenerEx.Get(constructButton.gameObject).onClick += ModeButtonHandler;
            EventListenerEx.Get(recruitButton.gameObject).onClick += ModeButtonHandler;
            EventListenerEx.Get(moneyButton.gameObject).onClick += ModeButtonHandler;
            EventListenerEx.Get(foodButton.gameObject).onClick += ModeButtonHandler;
            EventListenerEx.Get(populationButton.gameObject).onClick += ModeButtonHandler;
            EventListenerEx.Get(growthButton.gameObject).onClick += ModeButtonHandler;
            EventListenerEx.Get(nobleUnrestButton.gameObject).onClick += ModeButtonHandler;
            EventListenerEx.Get(peasantUnrestButton.gameObject).onClick += ModeButtonHandler;

            // Adjust screen visibility
            CommonHandlers.AddClickHandler(exitButtonPanel, "Image Button Tab Right", CommonHandlers.PanelSliderClicked);

            // AutoManage
            EventListenerEx.Get(automanageLeft.gameObject).onClick += AutoManageButtonHandler;
            EventListenerEx.Get(automanageRight.gameObject).onClick += AutoManageButtonHandler;

            // Other
            EventListenerEx.Get(labourAreaCollider).onClick += ModeButtonHandler;

            EventListenerEx.Get(disbandButton.gameObject).onClick += DisbandButtonHandler;
        }

        /// <summary>
        /// Most tooltips are fixed text keys. The disband, stored-food, auto-manage and labour
        /// tooltips use handlers because their text depends on the current settlement at hover
        /// time.
        /// </summary>
        private static void AddTooltips() {
            OETooltip.AddSimpleToolTipToObject(setLeftButton.gameObject, "TT Previous Settlement");
            OETooltip.AddSimpleToolTipToObject(setRightButton.gameObject, "TT Next Settlement");
            OETooltip.AddSimpleToolTipToObject(settlementName.gameObject, "TT Change Name");
            OETooltip.AddSimpleToolTipToButton(exitButtonPanel, "Image Button Tick", "TT Return to Map");
            OETooltip.AddSimpleToolTipToObject(recruitButton.gameObject, "TT Recruitment");
            OETooltip.AddSimpleToolTipToObject(constructButton.gameObject, "TT City Buildings");
            UIEventListener.Get(disbandButton.gameObject).onTooltip += DisbandButtonTTHandler;
            OETooltip.AddSimpleToolTipToObject(automanageLeft.gameObject, "TT Settlement Change Auto Manage");
            OETooltip.AddSimpleToolTipToObject(automanageRight.gameObject, "TT Settlement Change Auto Manage");
            OETooltip.AddSimpleToolTipToLabel(populationLabel, "TT Settlement Population");
            OETooltip.AddSimpleToolTipToLabel(growthLabel, "TT Settlement Growth");
            OETooltip.AddSimpleToolTipToLabel(foodLabel, "TT Settlement Food");
            OETooltip.AddSimpleToolTipToLabel(moneyLabel, "TT Settlement Income");
            OETooltip.AddSimpleToolTipToLabel(peasantUnrestLabel, "TT Settlement Unrest Peasants");
            OETooltip.AddSimpleToolTipToLabel(nobleUnrestLabel, "TT Settlement Unrest Nobles");
            OETooltip.AddSimpleToolTipToLabel(animalsLabel, "TT Settlement Flocks");
            UIEventListener.Get(siegeTurnsLabel.gameObject).onTooltip += SiegeTurnsTTHandler;
            UIEventListener.Get(automanageLabel.gameObject).onTooltip += AutomanageTTHandler;

            OETooltip.AddSimpleToolTipToObject(moneyButton.gameObject, "TT Money Details Button");
            OETooltip.AddSimpleToolTipToObject(growthButton.gameObject, "TT Growth Details Button");
            OETooltip.AddSimpleToolTipToObject(foodButton.gameObject, "TT Food Details Button");
            OETooltip.AddSimpleToolTipToObject(populationButton.gameObject, "TT Population Details Button");
            OETooltip.AddSimpleToolTipToObject(nobleUnrestButton.gameObject, "TT Noble Unrest Details Button");
            OETooltip.AddSimpleToolTipToObject(peasantUnrestButton.gameObject, "TT Peasant Unrest Details Button");
            
            EventListenerEx.Get(labourAreaCollider).onTooltip += LabourIconsTTHandler;
            OETooltip.AddTooltipHandler(exitButtonPanel, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);
        }
        #endregion

        #region Ongoing changes

        // Button state changes
        static private void UpdateLeftRightButtons()
        {
            // Counts the settlements with the same owner. The arrows are enabled only when there
            // is at least one other settlement to cycle to.
            int numSettlementsUnderControl = 0;

            foreach (Settlement set in Settlement.Settlements)
            {
                if (set.Owner == CurrentSettlement.Owner)
                {
                    ++numSettlementsUnderControl;
                }
            }

            NGUIUtils.SetButtonState(setLeftButton, numSettlementsUnderControl > 1);
            NGUIUtils.SetButtonState(setRightButton, numSettlementsUnderControl > 1);

            // The name can be changed, which may move the buttons away from the middle - or inside - the name label
            int nameWidth = settlementName.width;

            // Example: an original width of 200 and a renamed width of 260 gives 30, so the left
            // arrow moves 30 left and the right arrow 30 right. A width of 200 or less puts both
            // back at their saved positions.
            if (nameWidth <= originalNameWidth) {
                ObjectHelper.SetLocalX(setLeftButton.gameObject, originalSetLeftX);
                ObjectHelper.SetLocalX(setRightButton.gameObject, originalSetRightX);
            } else {
                // Share the extra we've added amongst the two buttons
                float half = (nameWidth - originalNameWidth) / 2.0f;
                ObjectHelper.SetLocalX(setLeftButton.gameObject, originalSetLeftX - half);
                ObjectHelper.SetLocalX(setRightButton.gameObject, originalSetRightX + half);
            }

        }
        #endregion

        /// <summary>
        /// Hooks the screen-change events so that panel visibility and camera mode follow
        /// UIManager, whichever code changed the screen.
        /// </summary>
        static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
            UIManager.ScreenOpened += UIManager_ScreenOpened;
        }


        /// <summary>
        /// Runs before a screen change. Entering the settlement screen shows the panels, refreshes
        /// everything for CurrentSettlement and puts the camera into settlement mode on its square.
        /// Leaving it hides the panels and closes the open sub-panel but leaves CurrentMode
        /// unchanged.
        /// </summary>
        static private void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.Settlement)
            {
                EnablePanels(true);
                SetDisplayForSettlement();
                CameraController.Instance.SetSettlementMode(CurrentSettlement.Square, true, false);
            }
            else
            {
                EnablePanels(false);
                ExitMode(CurrentMode);
            }


            // Revert to normal mode form settlement mode if this screen isnt the settlement one
            if (CameraController.Instance != null &&
                CameraController.Instance.CurrentMode == CameraController.Mode.Settlement &&
                next != UIManager.Screen.Settlement)
            {
                // On leaving settlement camera mode, the camera is pointed back at the
                // settlement's world position and keeps its current rotation.
                CameraController.Instance.SetNormalMode();
                CameraController.Instance.LookAt(CurrentSettlement.WorldPos, CameraController.Instance.gameObject.transform.eulerAngles, 400);

            }
        }

        /// <summary>
        /// Hex markers are hidden once the settlement screen has finished opening.
        /// </summary>
        static private void UIManager_ScreenOpened(UIManager.Screen current)
        {
            if (current == UIManager.Screen.Settlement)
            {
                MarkerManager.HideAllHexMarkers();
            }
        }


        #region GUI event handlers
        /// <summary>
        /// Ignores clicks unless the settlement screen is the current screen.
        /// </summary>
        private static void ExitButtonHandler(GameObject go)
        {
            if (UIManager.CurrentScreen == UIManager.Screen.Settlement)
            {
                Sound2D.PlayUI("CloseSettlementScreen");
                CloseScreen();
            }
        }

        /// <summary>
        /// Returns to the game screen, restores the map-view widgets and clears the list selection.
        /// </summary>
        private static void CloseScreen()
        {
            UIManager.ChangeScreen(UIManager.Screen.Game);

            LeaderDisplay.Close();
            CreateHUD.ShowStatsDisplay(true);
            ListDisplay.SelectSettlement(null);
            ListDisplay.UpdateStacks();

            // Outside a game, the settlement is also handed to ObjectEditor.FinishSettlementEdit.
            if (!GameController.InGame) {
                ObjectEditor.FinishSettlementEdit(CurrentSettlement);
            }
        }

        /// <summary>
        /// Escape closes the screen only when it is fully open and no change to another screen is
        /// pending, that is, when NextScreen equals the current screen. The handler returns true
        /// only when it acted.
        /// </summary>
        private static bool EscKeyHandler()
        {
            if(UIManager.CurrentScreen == UIManager.Screen.Settlement && UIManager.CurrentScreen == UIManager.NextScreen) {
                Sound2D.PlayUI("DefaultClosePanel");
                CloseScreen();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the clicked widget to a mode and, for details, a page; the labour collider is
        /// matched by its GameObject. Senders it does not recognise leave Mode.None and nothing
        /// happens. A click on the mode already open is ignored, except Details, which is
        /// re-entered so another page can be shown, as when Food is clicked while Money is open.
        /// </summary>
        private static void ModeButtonHandler(GameObject go) {
            Mode mode = Mode.None;
            DetailsPanel.DetailSet ds = DetailsPanel.DetailSet.Money;

            UIButton eb = go.GetComponent<UIButton>();

            if (eb == recruitButton) {
                mode = Mode.Recruitment;
            } else if (eb == constructButton) {
                mode = Mode.Building;
            } else if (eb == moneyButton) {
                mode = Mode.Details;
                ds = DetailsPanel.DetailSet.Money;
            } else if (eb == foodButton) {
                mode = Mode.Details;
                ds = DetailsPanel.DetailSet.Food;
            } else if (eb == populationButton || go == labourAreaCollider) {
                mode = Mode.Details;
                ds = DetailsPanel.DetailSet.Population;
            } else if( eb == growthButton) {
                mode = Mode.Details;
                ds = DetailsPanel.DetailSet.Growth;
            } else if( eb == nobleUnrestButton) {
                mode = Mode.Details;
                ds = DetailsPanel.DetailSet.NobleUnrest;
            } else if( eb == peasantUnrestButton) {
                mode = Mode.Details;
                ds = DetailsPanel.DetailSet.PeasantUnrest;
            }

            if (mode == Mode.None || (mode == CurrentMode && mode != Mode.Details))
                return;

            Sound2D.PlayUI("DefaultOpenPanel");
            SwitchMode(mode);   // Switch even detail requests as changing from construction to see what you can build has changed the camera position

            // The page is chosen only after SwitchMode has opened the details panel.
            if (mode == Mode.Details)
                DetailsPanel.SetPageAndSection(ds);
        }

        /// <summary>
        /// Opens the next settlement with the same owner after the current one in
        /// Settlement.Settlements, wrapping to the start. With owned entries at indices 2, 5 and 9
        /// and the current one at 9, the forward search finds nothing and the wrap picks 2. If the
        /// current settlement is the only one owned, nothing opens.
        /// </summary>
        private static void SetRightButtonHandler(GameObject go)
        {
            List<Settlement> setCurrent = Settlement.Settlements;
            int currentIndex = setCurrent.IndexOf(CurrentSettlement);
            Settlement setOpen = null;

            for (int i = currentIndex + 1; i < setCurrent.Count; ++i)
            {
                if (setCurrent[i].Owner == CurrentSettlement.Owner)
                {
                    setOpen = setCurrent[i];
                    break;
                }
            }

            if (setOpen == null)
            {
                for (int i = 0; i < currentIndex; ++i)
                {
                    if (setCurrent[i].Owner == CurrentSettlement.Owner)
                    {
                        setOpen = setCurrent[i];
                        break;
                    }
                }
            }

            if (setOpen != null)
            {
                Sound2D.PlayUI("DefaultOpenPanel");
                OpenForSettlement(setOpen);
            }
        }

        /// <summary>
        /// Mirrors SetRightButtonHandler but searches backward and then wraps from the end; with
        /// owned indices 2, 5 and 9 and the current one at 2, it picks 9.
        /// </summary>
        private static void SetLeftButtonHandler(GameObject go)
        {
            List<Settlement> setCurrent = Settlement.Settlements;
            int currentIndex = setCurrent.IndexOf(CurrentSettlement);
            Settlement setOpen = null;

            for (int i = currentIndex - 1; i >= 0; --i)
            {
                if (setCurrent[i].Owner == CurrentSettlement.Owner)
                {
                    setOpen = setCurrent[i];
                    break;
                }
            }

            if (setOpen == null)
            {
                for (int i = setCurrent.Count - 1; i > currentIndex; --i)
                {
                    if (setCurrent[i].Owner == CurrentSettlement.Owner)
                    {
                        setOpen = setCurrent[i];
                        break;
                    }
                }
            }

            if (setOpen != null)
            {
                Sound2D.PlayUI("DefaultOpenPanel");
                OpenForSettlement(setOpen);
            }
        }

        /// <summary>
        /// The left arrow steps the setting backward; any other sender steps it forward.
        /// </summary>
        private static void AutoManageButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            if (go == automanageLeft.gameObject)
            {
                ChangeAutoManage(false);
            }
            else
            {
                ChangeAutoManage(true);
            }
        }

        /// <summary>
        /// Shows the translated description of the current setting. For any setting other than
        /// None, the generic auto-manage text is appended after a blank line.
        /// </summary>
        private static void AutomanageTTHandler(GameObject go, bool show)
        {
            if (!show)
            {
                OETooltip.Hide();
            }
            else
            {
                string text;

                switch (CurrentSettlement.AutoManagement)
                {
                    case AutoManageSetting.None:
                        text = "TT AM None";
                        break;
                    case AutoManageSetting.Culture:
                        text = "TT AM Culture";
                        break;
                    case AutoManageSetting.Defense:
                        text = "TT AM Defense";
                        break;
                    case AutoManageSetting.Growth:
                        text = "TT AM Growth";
                        break;
                    case AutoManageSetting.Income:
                        text = "TT AM Income";
                        break;
                    case AutoManageSetting.Military:
                        text = "TT AM None";
                        break;
                    default:
                        text = "Unknown";
                        break;
                }

                text = TextManager.Translate(text);
                if (CurrentSettlement.AutoManagement != AutoManageSetting.None)
                    text += "\n\n" + TextManager.Translate("TT AM Generic Text");

                OETooltip.ShowText(text);
            }
        }

        /// <summary>
        /// Appends a turns estimate only when both stored and needed food are positive.
        /// </summary>
        private static void SiegeTurnsTTHandler(GameObject go, bool show)
        {
            if (!show)
            {
                OETooltip.Hide();
            }
            else
            {
                string text = TextManager.Translate("TT Settlement Stored Food");

                if (CurrentSettlement.PopManager.FoodStored > 0 && CurrentSettlement.PopManager.FoodNeeded > 0)
                {
                    // Estimate is stored food over food needed per turn. For example, 30 stored
                    // and 8 needed is 3.75, shown as 4; 6 stored and 10 needed is 0.6, shown with
                    // one decimal because it is below 1.
                    float turns = (float)CurrentSettlement.PopManager.FoodStored / CurrentSettlement.PopManager.FoodNeeded;
                    string turnsText = (turns < 1) ? turns.ToString("F1") : turns.ToString("F0");
                    text += "\n" + TextManager.TranslateFormatted("TT Settlement Siege Turns", turnsText);
                }

                OETooltip.ShowText(text);
            }
        }

        /// <summary>
        /// Shows why disbanding is blocked, or the normal disband text when ReasonCantDisband
        /// returns null.
        /// </summary>
        private static void DisbandButtonTTHandler(GameObject go, bool show) {
            if (show == false) {
                OETooltip.Hide();
            } else {
                string tooltip = ReasonCantDisband();

                if(tooltip == null) {
                    tooltip = TextManager.Translate("TT Settlement Disband");
                }

                OETooltip.ShowText(tooltip);
            }
        }

        /// <summary>
        /// Shows the owner faction's full name while hovered and clears the text otherwise.
        /// </summary>
        private static void factionIconTTHandler(GameObject go, bool show) {
            if (show == true) {
                string text = CurrentSettlement.Owner.Faction.FullName;
                OETooltip.ShowText(text);
            } else {
                OETooltip.ShowText(null);
            }
        }

        private static void eventIconTTHandler(GameObject go, bool show) {
            if (show == true) {
                OETooltip.ShowText("### Unknown Event ###");
            } else {
                OETooltip.ShowText(null);
            }
        }

        /// <summary>
        /// Registered on sub-panel close buttons through SetAsCloseCenterPanelButton; closing any
        /// of them returns to MapModification.
        /// </summary>
        private static void PanelCloseButtonHandler(GameObject go)
        {
            Sound2D.PlayUI("DefaultButton");
            SwitchMode(Mode.MapModification);
        }

        /// <summary>
        /// Builds one line per labour group with a non-zero count, in the order farming, herding,
        /// military, building, unemployed. Each line comes from a translated format string with the
        /// count as its argument, and a newline precedes every line but the first. Building sums
        /// the same five tasks as UpdateLaborUseSprites; 40 farming and 5 idle give two lines.
        /// </summary>
        private static void LabourIconsTTHandler(GameObject go, bool show) {
            if (show == true) {
                StringBuilder sb = new StringBuilder();

                short[] labourPools = CurrentSettlement.PopManager.GetLaborAllocation();
                short farming = labourPools[(int)LabourType.Farming];
                short herding = labourPools[(int)LabourType.Grazing];
                short military = labourPools[(int)LabourType.MilitaryService];
                short idle = labourPools[(int)LabourType.None];
                int construction = labourPools[(int)LabourType.FarmImprovements] + labourPools[(int)LabourType.Clearing]
                                    + labourPools[(int)LabourType.ExternalConstruction] + labourPools[(int)LabourType.InternalConstruction]
                                    + labourPools[(int)LabourType.RoadConstruction];

                if (farming > 0) {
                    sb.AppendFormat(TextManager.Translate("TT Labor Farming"), farming); 
                }

                if (herding > 0) {
                    if (sb.Length > 0) {
                        sb.AppendLine();
                    }
                    sb.AppendFormat(TextManager.Translate("TT Labor Herding"), herding);  
                }

                if (military > 0) {
                    if (sb.Length > 0) {
                        sb.AppendLine();
                    }
                    sb.AppendFormat(TextManager.Translate("TT Labor Military"), military);  
                }

                if (construction > 0) {
                    if (sb.Length > 0) {
                        sb.AppendLine();
                    }
                    string str = TextManager.Translate("TT Labor Building");
                    sb.AppendFormat(str, construction);  
                }

                if (idle > 0) {
                    if (sb.Length > 0) {
                        sb.AppendLine();
                    }
                    sb.AppendFormat(TextManager.Translate("TT Labor Unemployed"), idle);  
                }


                OETooltip.ShowText(sb.ToString());
            } else {
                OETooltip.ShowText(null);
            }
        }

        /// <summary>
        /// Rechecks the rules because the button is only recoloured. The settler count is computed
        /// now for the confirmation message; the disband itself happens in
        /// DisbandConfirmationHandler.
        /// </summary>
        private static void DisbandButtonHandler(GameObject go) {
            if (!CanDisbandSettlement())
                return;

            Sound2D.PlayUI("DefaultButton");

            int settlers = SettlementHelper.NumSettlersFromDisbandingSettlement(CurrentSettlement);

            string title = TextManager.Translate("UI Confirm Disband Settlement Title");
            string message = TextManager.TranslateFormatted("UI Confirm Disband Settlement Msg", settlers);

            ConfirmationBox.OpenLargeYesNo(title, message, DisbandConfirmationHandler);
        }
        #endregion

        #region mode handlers

        /// <summary>
        /// Closes the old mode's sub-panel before storing and opening the new one, so two
        /// sub-panels are never open together. freshOpen is false because the screen itself stays
        /// open.
        /// </summary>
        private static void SwitchMode(Mode newMode) {
            ExitMode(CurrentMode);
            CurrentMode = newMode;
            EnterMode(newMode, false);
        }

        /// <summary>
        /// SetDisplayForSettlement passes freshOpen as true. MapModification also shows the capture
        /// or turmoil notices and hides the decorative panel; the other modes request it. Mode.None
        /// opens nothing.
        /// </summary>
        private static void EnterMode(Mode newMode, bool freshOpen) {
            switch (newMode) {
                case Mode.Recruitment:
                    Recruitment.Open(freshOpen);
                    ShowDecorativePanel(true);
                    break;
                case Mode.Building:
                    InternalBuildings.Open(freshOpen);
                    ShowDecorativePanel(true);
                    break;
                case Mode.MapModification:
                    ImprovementTerrain.Open(freshOpen);
                    OpenSpecialMessages();
                    ShowDecorativePanel(false);
                    break;

                case Mode.Details:
                    DetailsPanel.Open(freshOpen);
                    ShowDecorativePanel(true);
                    break;
            }
        }

        /// <summary>
        /// Closes the sub-panel for a mode without changing CurrentMode; Mode.None closes nothing.
        /// </summary>
        private static void ExitMode(Mode oldMode) {
            switch (oldMode) {
                case Mode.Recruitment:
                    Recruitment.Close();
                    break;
                case Mode.Building:
                    InternalBuildings.Close();
                    break;
                case Mode.MapModification:
                    ImprovementTerrain.Close();
                    CloseSpecialMessages();
                    break;

                case Mode.Details:
                    DetailsPanel.Close();
                    break;
            }
        }
        /// <summary>
        /// Shows at most one notice, in priority order. An undecided capture opens the capture
        /// action panel, a destruction shows its remaining turns, and otherwise any remaining
        /// turmoil turns are shown.
        /// </summary>
        private static void OpenSpecialMessages()
        {
            SettlementCaptureAction action = CurrentSettlement.CaptureAction;

            if (action == SettlementCaptureAction.Undecided)
            {
                CapturedCityActionPanel.Open(CurrentSettlement);
                return;
            }
            else if (action == SettlementCaptureAction.Destroy || action == SettlementCaptureAction.StartDestroying)
            {
                string title = TextManager.Translate("CCP Ongoing Destruction Title");
                string msg = TextManager.Translate("CCP Ongoing Destruction");

                // StartDestroying adds one turn: if GetTurnsToDestroy gives 3, the message reports
                // 4.
                int turns = SettlementHelper.GetTurnsToDestroy(CurrentSettlement, CurrentSettlement.GarrisonStack);
                if (action == SettlementCaptureAction.StartDestroying)
                {
                    ++turns;
                }
                string msgText = string.Format(msg, turns);
                
                ConfirmationBox.OpenOk(title, msgText, null);
                return;
            } else if( CurrentSettlement.TurmoilTurnsLeft > 0) {
                string title = TextManager.Translate("CCP Turmoil Title");
                string msg = TextManager.Translate("CCP Turmoil");
                string msgText = string.Format(msg, CurrentSettlement.TurmoilTurnsLeft);
                ConfirmationBox.OpenOk(title, msgText, null);
                return;
            }
        }

        /// <summary>
        /// Closes the capture panel opened by OpenSpecialMessages. It runs on leaving
        /// MapModification and before every refresh in SetDisplayForSettlement.
        /// </summary>
        private static void CloseSpecialMessages()
        {
            CapturedCityActionPanel.Close();
        }

        /// <summary>
        /// The decorative panel appears only when requested and QualityManager.TallScreen is true;
        /// every other case hides it.
        /// </summary>
        private static void ShowDecorativePanel(bool toggle) {
            if (toggle == true && QualityManager.TallScreen == true) {
                NGUITools.SetActive(centerDecorativePanel, toggle);
            } else {
                NGUITools.SetActive(centerDecorativePanel, false);
            }
        }
        #endregion

        #region Disband
        /// <summary>
        /// Disbanding is allowed exactly when ReasonCantDisband finds no blocking reason.
        /// </summary>
        private static bool CanDisbandSettlement()
        {
            return ReasonCantDisband() == null;
        }

        /// <summary>
        /// Returns the first translated reason that applies, or null if none does. The checks run
        /// in order: a capital without Nomadism, population above the rule maximum, turmoil turns
        /// left, then no settlers produced.
        /// </summary>
        private static string ReasonCantDisband()
        {
            Player player = CurrentSettlement.Owner;

            if (CurrentSettlement == player.Capital  &&  ! player.Capabilities.Has(CapabilityType.Nomadism)) {
                return TextManager.Translate("DS Cant Disband Capital");
            }

            // Only a population strictly above the maximum blocks, so a settlement exactly at the
            // maximum passes this test.
            if(CurrentSettlement.PopManager.TotalPopulation > SettlementRules.MaxPopForDisbandedSettlement) { 
                return TextManager.TranslateFormatted("DS Cant Disband Too Large", SettlementRules.MaxPopForDisbandedSettlement);
            }

            if( CurrentSettlement.TurmoilTurnsLeft > 0) {
                return TextManager.Translate("DS Cant Disband If Turmoil");
            }

            if(SettlementHelper.NumSettlersFromDisbandingSettlement(CurrentSettlement) == 0) {
                return TextManager.Translate("DS No Space For Settlers");
            }
            return null;
        }

        /// <summary>
        /// Does nothing if the player declines. After disbanding, the screen changes straight to
        /// the game screen.
        /// </summary>
        private static void DisbandConfirmationHandler(bool confirmed) {
            if(!confirmed) {
                return;
            }

            SettlementHelper.DisbandSettlement(CurrentSettlement);

            UIManager.ChangeScreen(UIManager.Screen.Game);
        }

        #endregion

        /// <summary>
        /// Opens the leader display for the garrison stack's leader, or closes it when the garrison
        /// has none.
        /// </summary>
        private static void UpdateLeaderDetails() {
            Leader ldr = Leader.StackLeader(CurrentSettlement.GarrisonStack);

            if (ldr != null) {
                LeaderDisplay.Open(ldr);
            } else {
                LeaderDisplay.Close();
            }
        }

        /// <summary>
        /// Colours the labour bar cells in proportion to labour use. Each group's share of total
        /// population is floored to whole cells, and leftover cells go one at a time to the group
        /// whose share most exceeds the cells it already has. Colours are then laid out in
        /// LabourUse order across the sorted cells.
        /// </summary>
        private static void UpdateLaborUseSprites() {
            float[] percentages = new float[(int)LabourUse.Num];
            int[] rounded = new int[(int)LabourUse.Num];

            // Get proportions
            PopulationManager pm = CurrentSettlement.PopManager;
            short[] pools = pm.GetLaborAllocation();
            float pop = pm.TotalPopulation;

            // Arrays are indexed by LabourUse, while the pools are read by LabourTask.
            percentages[(int)LabourUse.Farming] = pools[(int)LabourType.Farming] / pop;
            percentages[(int)LabourUse.Herding] = pools[(int)LabourType.Grazing] / pop;
            percentages[(int)LabourUse.Military] = pools[(int)LabourType.MilitaryService] / pop;

            // Improvements, clearing, construction and roads are all shown together
            // as Building. The tooltip in LabourIconsTTHandler groups them the same way.
            int def = pools[(int)LabourType.FarmImprovements] + pools[(int)LabourType.Clearing] +
                    pools[(int)LabourType.ExternalConstruction] + pools[(int)LabourType.InternalConstruction] +
                    pools[(int)LabourType.RoadConstruction];
            percentages[(int)LabourUse.Building] = def / pop;
            percentages[(int)LabourUse.Unemployed] = pools[(int)LabourType.None] / pop;

            // Convert to indexes order - rounding oddities
            int numUsed = 0;

            for(int i = 0; i < percentages.Length; ++i) {
                // Example with 10 cells and shares 0.57, 0.23 and 0.2: the floors give 5, 2 and 2,
                // so 9 cells are used.
                int use = Mathf.FloorToInt(percentages[i] * laborUseSprites.Count);
                numUsed += use;
                rounded[i] = use;
            }

            // Handle any rounding errors
            while (numUsed < laborUseSprites.Count) {
                int largest = -1;
                float diff = float.MinValue;

                for(int i = 0; i < percentages.Length; ++i) {
                    float val = percentages[i] - rounded[i] / (float)laborUseSprites.Count;
                    if (val > diff) {
                        diff = val;
                        largest = i;
                    }
                }

                ++rounded[largest];
                ++numUsed;
            }

            int curPos = 0;
            UISettings uis = UISettings.Instance;
            for(int i = 0; i < percentages.Length; ++i) {
                Color col = i == (int)LabourUse.Farming ? uis.LabourUseColour_Farming
                            : i == (int)LabourUse.Herding ? uis.LabourUseColour_Herding
                            : i == (int)LabourUse.Military ? uis.LabourUseColour_Military
                            : i == (int)LabourUse.Building ? uis.LabourUseColour_Building
                            : uis.LabourUseColour_Unemployed;

                // curPos carries on across groups, so each group's cells follow the previous
                // group's in sorted sprite order.
                for (int j = 0; j < rounded[i]; ++j) { 
                    laborUseSprites[curPos++].color = col;
                }
            }
        }

        // Change panel visibility :
        static void ScrollToSettlement(bool skipIfOnScreen)
        {
            // Used when moving between nearby settlements on the open screen. The display is
            // refreshed for CurrentSettlement, then the camera is moved to its square with
            // skipIfOnScreen passed through.
            SetDisplayForSettlement();
            CameraController.Instance.SetSettlementMode(CurrentSettlement.Square, false, skipIfOnScreen);
        }
 
        /// <summary>
        /// Full refresh for CurrentSettlement, shared by the screen-opening handler and
        /// ScrollToSettlement. The capture panel is closed first, so the one MapModification opens
        /// belongs to this settlement. The map stats display and field stack banners stay hidden
        /// while this screen shows, and CloseScreen shows the stats display again.
        /// </summary>
        static void SetDisplayForSettlement() {
            CloseSpecialMessages();

            EnterMode(CurrentMode, true);

            UpdateDetails();
            SetAutoManageLabel();
            UpdateLeaderDetails();
            CreateHUD.ShowStatsDisplay(false);
            UIHelper.ShowAllFieldStackBanners(false);
            UIHelper.ShowSettlementTabAndBanner(CurrentSettlement, false);

            // Change screen text
            ListDisplay.SelectSettlement(CurrentSettlement);
        }

        /// <summary>
        /// Shows the translated name of the current auto-manage setting. It runs after each change
        /// and on every refresh.
        /// </summary>
        static void SetAutoManageLabel() 
        {
            string text = "Unknown";

            switch (CurrentSettlement.AutoManagement)
            {
                case AutoManageSetting.None:
                    text = "AM None";
                    break;
                case AutoManageSetting.Growth:
                    text = "AM Growth";
                    break;
                case AutoManageSetting.Income:
                    text = "AM Income";
                    break;
                case AutoManageSetting.Defense:
                    text = "AM Defense";
                    break;
                case AutoManageSetting.Military:
                    text = "AM Military";
                    break;
                case AutoManageSetting.Culture:
                    text = "AM Culture";
                    break;
                default:
                    text = "Unknown Automanage type";
                    break;

            }

            automanageLabel.text = TextManager.Translate(text);
        }
        #endregion
    }
}
