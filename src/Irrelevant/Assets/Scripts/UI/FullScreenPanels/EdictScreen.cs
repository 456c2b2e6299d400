/*
 * Drives a full-screen panel where the current player views, issues and cancels edicts. Start
 * subscribes to the UI manager's screen-change event. The prefab panels are loaded and wired only
 * the first time the Edicts screen opens. Each opening rebuilds the issued and available item
 * lists from the player's edict state, and switching to another screen releases them. Selecting an
 * item refreshes the title, description, cost, upkeep and effects list, and shows either the issue
 * or the cancel button. Issuing or cancelling, sometimes behind a yes/no confirmation, clears the
 * selection and rebuilds both lists.
 */
using System;
using System.Text;
using UnityEngine;
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    static class EdictScreen
    {
        /// <summary>
        /// Item currently highlighted in either list. Null means nothing is selected, which hides
        /// the issue panel and shows the "nothing selected" texts.
        /// </summary>
        static EdictItem selectedEdict = null;
        /// <summary>
        /// Set once Initialize has loaded and wired the panels, so later openings only rebuild the
        /// lists.
        /// </summary>
        static bool initialized = false;
        /// <summary>
        /// True from the Edicts screen opening until another screen opens. It lets the
        /// screen-change handler tear down only when this screen was showing, and lets Open skip a
        /// redundant change.
        /// </summary>
        static bool open = false;

        // UI Panels
        static GameObject titlePanel, centerPanel;
        static GameObject issuePanel;
        static GameObject descriptionPanel, effectsPanel;
        static GameObject availablePanel, issuedPanel;

        // UI Controls
        static UIButton issueButton, cancelButton;
        static UILabel edictTitle, edictDescription;

        /// <summary>
        /// Item n of a list is placed at initialPos + n * offset. The offset is the distance
        /// between two placeholder buttons in the prefab. For example, placeholders at y 100 and y
        /// 60 give an offset of -40, so the third item sits at y 20.
        /// </summary>
        static Vector3 availableInitialPos;
        static Vector3 availableOffset;
        static Vector3 issuedInitialPos;
        static Vector3 issuedOffset;

        // string db
        static string nothingSelectedTitleText;
                        
        /// <summary>
        /// The cost label, upkeep label and gold sprite live on the issue panel. Cost and sprite
        /// are hidden while an issued edict is selected.
        /// </summary>
        static UILabel edictCost, edictUpkeep;
        static UISprite edictCostSprite;

        /// <summary>
        /// Built once from the prefab's first label/text pair, then cleared and refilled on every
        /// selection change.
        /// </summary>
        static EffectsListPanel effectsListPanel;
        /// <summary>
        /// Items allocated for the lists currently shown. Membership in these lists is how the
        /// handlers tell whether the selection is issued or available.
        /// </summary>
        static List<EdictItem> issuedItems = new List<EdictItem>();
        static List<EdictItem> availableItems = new List<EdictItem>();

        /// <summary>
        /// Must run before the Edicts screen first opens, because all building happens in the
        /// screen-change handler it subscribes.
        /// </summary>
        public static void Start()
        {
            // Initial setup, but don't create the panels until the edict screen is actually opened.
            LinkToEvents();
        }

        /// <summary>
        /// Opens the screen.
        /// </summary>
        public static void Open()
        {
            // While the screen is already showing this does nothing. Otherwise it requests the
            // Edicts screen and closes the stack and leader displays.
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.Edicts);
                StackDisplay.Close();
                LeaderDisplay.Close();
            }
        }

        /// <summary>
        /// Selecting the item that is already selected does nothing, so the texts are not rebuilt.
        /// Passing null clears the selection.
        /// </summary>
        public static void EdictSelected(EdictItem ei)
        {
            if (selectedEdict != ei)
            {
                if (selectedEdict != null)
                    selectedEdict.IsSelected = false;

                selectedEdict = ei;

                if (selectedEdict != null)
                    selectedEdict.IsSelected = true;

                // Refreshes the description, the buttons and the effects list for the new
                // selection; ei equals selectedEdict at this point.
                SetTextForEdict(ei);
            }
        }

        #region UI Creation

        static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        /// <summary>
        /// The order matters. Panels must be loaded before FindComponents searches them. Buttons
        /// must be found before AddEventHandlers wires them. The item template must be loaded
        /// before the first CreateEdictLists allocates items.
        /// </summary>
        static void Initialize()
        {
            LoadPrefabPanels();

            FindComponents();
            TranslateText();
            AddEventHandlers();
            EdictItem.LoadTemplate();
            initialized = true;
        }

        /// <summary>
        /// The title panel is anchored top-centre; the background and issue panels are anchored
        /// centre.
        /// </summary>
        static void LoadPrefabPanels()
        {
            string path = "UI/Panels/UI_FullScreenEdicts/Panel_TopTitleEdicts";
            titlePanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_TC);

            path = "UI/Panels/UI_FullScreenEdicts/Panel_CenterEdictsBG";
            centerPanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);

            // create the issue edict panel
            path = "UI/Panels/UI_FullScreenEdicts/Panel_EdictIssueButton";
            issuePanel = CreateHUD.LoadAndAttachPanel(path, CreateHUD.anchor_CC);
        }

        static void FindComponents()
        {
            // Get the button
            issueButton = issuePanel.GetComponentInChild<UIButton>("Image Button IssueEdict");
            // Captures the button's current colours so SetTextForEdict can later restore them or
            // swap to disabled colours.
            var bc = issueButton.gameObject.AddComponent<ButtonColorHelper>();
            bc.GrabColors();

            cancelButton = issuePanel.GetComponentInChild<UIButton>("Image Button CancelEdict");
            bc = cancelButton.gameObject.AddComponent<ButtonColorHelper>();
            bc.GrabColors();

            // Description panel and effect panel
            descriptionPanel = centerPanel.GetChildByName("Description Scroll Panel");
            effectsPanel = centerPanel.GetChildByName("Effects Scroll Panel");

            // Lists of available and issued edicts
            availablePanel = centerPanel.GetChildByName("Available Scroll Panel");
            issuedPanel = centerPanel.GetChildByName("Issued Scroll Panel");

            // get the labels from the description panel
            edictTitle = descriptionPanel.GetComponentInChild<UILabel>("Label (Edict Name)");
            edictDescription = descriptionPanel.GetComponentInChild<UILabel>("Label (Edicts Description)");
            
            // and the costs/upkeep from the issue panel
            edictCost = issuePanel.GetComponentInChild<UILabel>("Label (Cost)");
            edictUpkeep = issuePanel.GetComponentInChild<UILabel>("Label (Upkeep)");
            edictCostSprite = issuePanel.GetComponentInChild<UISprite>("Sprite (Gold)");

            // Find the positioning for the available and issued panels.
            GameObject availableButton = availablePanel.gameObject.GetChildByName("Button_PositionAvailable_01");
            GameObject availableButton2 = availablePanel.gameObject.GetChildByName("Button_PositionAvailable_02");

            availableInitialPos = availableButton.transform.localPosition;
            availableOffset = availableButton2.transform.localPosition - availableInitialPos;

            // Hidden so the placeholders never appear as edicts in the list.
            availableButton.SetActive(false);
            availableButton2.SetActive(false);

            // Find the positioning for the issued panels.
            GameObject issuedButton = issuedPanel.gameObject.GetChildByName("Button_PositionIssued_01");
            GameObject issuedButton2 = issuedPanel.gameObject.GetChildByName("Button_PositionIssued_02");

            issuedInitialPos = issuedButton.transform.localPosition;
            issuedOffset = issuedButton2.transform.localPosition - issuedInitialPos;

            issuedButton.SetActive(false);
            issuedButton2.SetActive(false);

            // now create the effects panel.
            CreateEffectsPanel();
        }

        /// <summary>
        /// Measures line spacing from template labels in the effects panel. The line-1 label and
        /// text are kept as prefabs for EffectsListPanel, and the line-2 objects are destroyed
        /// because they were only needed for measuring.
        /// </summary>
        static void CreateEffectsPanel()
        {
            GameObject panelTitle = effectsPanel.GetChildByName("Label (Effects Title)");

            GameObject labelPrefab = effectsPanel.GetChildByName("Label (Effects Label Line 1)");
            GameObject textPrefab = effectsPanel.GetChildByName("Label (Effects Line 1)");
            GameObject labelPrefab2 = effectsPanel.GetChildByName("Label (Effects Label Line 2)");

            Vector3 firstItemPos = labelPrefab.transform.localPosition;
            // labelTextSpan is the y gap from a header label to its text. Example: label at y 0,
            // text at y -20 and second label at y -60 with text height 20 give labelTextSpan -20
            // and textLabelSpan (-60 - -20) + 20 = -20.
            float labelTextSpan = textPrefab.transform.localPosition.y - firstItemPos.y;
            float textLabelSpan = (labelPrefab2.transform.localPosition.y - textPrefab.transform.localPosition.y);

            textLabelSpan += textPrefab.GetComponent<UILabel>().height;

            // Detaching the templates keeps them alive for cloning while removing them from the
            // visible panel.
            labelPrefab.transform.parent = null;
            textPrefab.transform.parent = null;
            UnityEngine.Object.Destroy(labelPrefab2);
            UnityEngine.Object.Destroy(effectsPanel.GetChildByName("Label (Effects Line 2)"));

            effectsListPanel = new EffectsListPanel(
                effectsPanel,
                panelTitle,
                labelPrefab,
                textPrefab
            );
            effectsListPanel.SetSpacings(
                firstItemPos,
                labelTextSpan,
                textLabelSpan
            );
        }

        /// <summary>
        /// Runs once during Initialize. The "about" title is cached because SetNothingSelectedText
        /// reuses it on every reset.
        /// </summary>
        static void TranslateText()
        {
            var label = titlePanel.GetComponentInChild<UILabel>("Label (Imperial Edicts)");
            label.text = TextManager.Translate("UI Imperial Edicts");

            label = issuePanel.GetComponentInChild<UILabel>("Label (Issue Edict)");
            label.text = TextManager.Translate("UI Issue Edict");
            
            label = issuePanel.GetComponentInChild<UILabel>("Label (Cancel Edict)");
            label.text = TextManager.Translate("UI Cancel Edict");

            label = centerPanel.GetComponentInChild<UILabel>("Label (Available Edicts)");
            label.text = TextManager.Translate("UI Available Edicts");
            
            label = centerPanel.GetComponentInChild<UILabel>("Label (Issued Edicts)");
            label.text = TextManager.Translate("UI Issued Edicts");

            nothingSelectedTitleText = TextManager.Translate("UI About Edicts");
        }

        /// <summary>
        /// Initialize runs only once, so these handlers are never attached twice.
        /// </summary>
        static void AddEventHandlers()
        {
            EventListenerEx.Get(issueButton.gameObject).onClick += IssueButtonHandler;
            EventListenerEx.Get(issueButton.gameObject).onTooltip += IssueButtonTTHandler;

            EventListenerEx.Get(cancelButton.gameObject).onClick += CancelButtonHandler;
            EventListenerEx.Get(cancelButton.gameObject).onTooltip += CancelButtonTTHandler;
        }
        #endregion

        #region Generic Event Handlers

        /// <summary>
        /// Builds lazily on the first opening, then rebuilds the lists and resets the selection on
        /// every opening. Any other screen tears this one down, but only if it was showing.
        /// </summary>
        static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.Edicts)
            {
                if (!initialized)
                {
                    Initialize();
                }

                CreateEdictLists();

                // Assigned directly instead of through EdictSelected. This avoids touching an item
                // from an earlier opening that ClearEdicts has already passed to
                // EdictItem.Release.
                selectedEdict = null;
                SetTextForEdict(null);
                // EnablePanels shows the title and centre panels but always hides the issue panel
                // until something is selected.
                EnablePanels(true);

                SetNothingSelectedText();

                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Edicts_01");

                open = true;
            }
            else
            {
                // Skipping this when not open also keeps EnablePanels from running on panels that
                // were never loaded.
                if (open)
                {
                    EnablePanels(false);

                    ClearEdicts();

                    open = false;
                }
            }

        }

        /// <summary>
        /// The description tells the player whether an edict has already been issued this turn or
        /// that nothing is selected.
        /// </summary>
        static void SetNothingSelectedText()
        {
            string edict2;
            if (GameController.CurrentPlayer.Edicts.IssuedEdictThisTurn)
            {
                edict2 = TextManager.Translate("UI Edict already issued");
            }
            else
            {
                edict2 = TextManager.Translate("UI No Edict Selected");
            }

            edictTitle.text = nothingSelectedTitleText;
            edictDescription.text = edict2;
        }

        #endregion

        #region Control Event Handlers

        /// <summary>
        /// Three guards require a selection, an enabled item and membership in the available list.
        /// An edict that may be cancelled is issued immediately; one that may not asks for
        /// confirmation first.
        /// </summary>
        static void IssueButtonHandler(GameObject go)
        {
            if (selectedEdict == null)
                return;

            if (!selectedEdict.IsEnabled)
                return;

            if (!availableItems.Contains(selectedEdict))
                return;

            if (selectedEdict.Edict.MayBeCancellled)
                IssueEdict();
            else
                ConfirmationBox.OpenSmallYesNo(
                    selectedEdict.Edict.ScreenName,
                    TextManager.Translate("EDM Issue Confirmation Text"),
                    IssueConfirmationHandler
                );
        }

        static void IssueConfirmationHandler(bool confirmed)
        {
            if (confirmed)
                IssueEdict();
        }

        /// <summary>
        /// Requires a selected, enabled, issued item. An edict issued on the current turn is
        /// cancelled immediately; an older one asks for confirmation first.
        /// </summary>
        static void CancelButtonHandler(GameObject go)
        {
            if (selectedEdict == null)
                return;

            if (!selectedEdict.IsEnabled)
                return;

            if (!issuedItems.Contains(selectedEdict))
                return;

            if (GameController.CurrentPlayer.Edicts.GetTurnIssued(selectedEdict.Edict) == GameController.CurrentTurn)
                CancelEdict();
            else
                ConfirmationBox.OpenSmallYesNo(
                    selectedEdict.Edict.ScreenName,
                    TextManager.Translate("EDM Cancel Confirmation Text"),
                    CancelConfirmationHandler
                );
        }

        static void CancelConfirmationHandler(bool confirmed)
        {
            if (confirmed)
                CancelEdict();
        }

        /// <summary>
        /// Applies the edict to the player, reports it for achievements and refreshes the faction
        /// stats. The selection is cleared before the items are released, so no reference to a
        /// released item remains. The rebuilt lists then re-read the player's state, so enabled
        /// flags reflect the change.
        /// </summary>
        static void IssueEdict()
        {
            Sound2D.PlayUI("IssueEdict");

            GameController.CurrentPlayer.Edicts.IssueEdict(selectedEdict.Edict);
            Achievement.OnPlayerIssuesEdict(selectedEdict.Edict);
            CreateHUD.UpdateFactionStatsDisplay(GameController.CurrentPlayer);

            EdictSelected(null);

            ClearEdicts();
            CreateEdictLists();
        }

        /// <summary>
        /// Mirrors IssueEdict for cancelling: it updates the player, refreshes stats, clears the
        /// selection and then rebuilds both lists.
        /// </summary>
        static void CancelEdict()
        {
            Sound2D.PlayUI("CancelEdict");

            GameController.CurrentPlayer.Edicts.CancelEdict(selectedEdict.Edict);
            CreateHUD.UpdateFactionStatsDisplay(GameController.CurrentPlayer);

            EdictSelected(null);

            ClearEdicts();
            CreateEdictLists();
        }

        /// <summary>
        /// The disabled reasons follow the same order as CreateAvailableEdictsList. Having already
        /// issued an edict this turn is checked before affordability.
        /// </summary>
        static void IssueButtonTTHandler(GameObject go, bool show)
        {
            if (show)
            {
                string textCode;
                if (selectedEdict.IsEnabled)
                    textCode = "TT Issue Edict";
                else if (GameController.CurrentPlayer.Edicts.IssuedEdictThisTurn)
                    textCode = "TT Edict Already Issued";
                else
                    textCode = "TT Edict Cant Afford";

                OETooltip.ShowText(TextManager.Translate(textCode));
            }
            else
            {
                OETooltip.Hide();
            }
        }

        /// <summary>
        /// IsEnabled on an issued item comes from CanCancel, so it picks between the cancel hint
        /// and the cannot-cancel text.
        /// </summary>
        static void CancelButtonTTHandler(GameObject go, bool show)
        {
            if (show)
            {
                string textCode;
                if (selectedEdict.IsEnabled)
                    textCode = "TT Cancel Edict";
                else
                    textCode = "TT Cant Cancel Edict";

                OETooltip.ShowText(TextManager.Translate(textCode));
            }
            else
            {
                OETooltip.Hide();
            }
        }

        #endregion

        #region Edict creation and destruction

        static void CreateEdictLists()
        {
            CreateIssuedEdictsList();
            CreateAvailableEdictsList();
        }

        /// <summary>
        /// Each item goes back through EdictItem.Release before the lists are emptied. After that,
        /// membership tests fail for the old items.
        /// </summary>
        static void ClearEdicts()
        {
            foreach (EdictItem ri in issuedItems)
                EdictItem.Release(ri);

            foreach (EdictItem ai in availableItems)
                EdictItem.Release(ai);

            issuedItems.Clear();
            availableItems.Clear();
        }

        /// <summary>
        /// Items follow the player's issued order. An issued item is enabled only when the player's
        /// edict state says it can be cancelled.
        /// </summary>
        static void CreateIssuedEdictsList()
        {
            issuedItems.Clear();

            List<Edict> issued = GameController.CurrentPlayer.Edicts.IssuedEdicts;
            Vector3 pos = issuedInitialPos;

            foreach (Edict edict in issued)
            {
                var ei = EdictItem.Allocate(issuedPanel.gameObject, edict, pos);
                issuedItems.Add(ei);

                ei.IsEnabled = GameController.CurrentPlayer.Edicts.CanCancel(edict);

                pos += issuedOffset;
            }
        }

        /// <summary>
        /// Available edicts are sorted by EdictSorter before layout. An item is disabled when an
        /// edict was already issued this turn, or when it costs more than zero and the player
        /// cannot afford it. Zero-cost edicts skip the affordability check.
        /// </summary>
        static void CreateAvailableEdictsList()
        {
            availableItems.Clear();

            List<Edict> available = GameController.CurrentPlayer.Edicts.GetAvailableEdicts();
            available.Sort(EdictSorter);
            
            Vector3 pos = availableInitialPos;

            foreach (Edict edict in available)
            {
                var ei = EdictItem.Allocate(availablePanel.gameObject, edict, pos);

                // check if its enabled.
                if (GameController.CurrentPlayer.Edicts.IssuedEdictThisTurn)
                    ei.IsEnabled = false;
                else if (edict.Cost > 0 && !GameController.CurrentPlayer.CanAfford(edict.Cost))
                    ei.IsEnabled = false;
                else
                    ei.IsEnabled = true;


                availableItems.Add(ei);

                // Each item steps one offset further from the first placeholder position.
                pos += availableOffset;
            }
        }

        /// <summary>
        /// Orders by Area ascending, then by Index ascending; 0 only when both match. Example: Area
        /// 1 Index 5 sorts before Area 2 Index 0.
        /// </summary>
        static int EdictSorter(Edict x, Edict y)
        {
            if (x.Area != y.Area)
            {
                if (x.Area < y.Area)
                    return -1;
                else
                    return 1;
            }

            if (x.Index < y.Index)
                return -1;
            else if (x.Index > y.Index)
                return 1;
            else
                return 0;
        }

        #endregion

        /// <summary>
        /// The issue panel is always turned off here, whatever toggle says. SetTextForEdict turns
        /// it back on when an edict is selected.
        /// </summary>
        static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(titlePanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(issuePanel, false);
        }

        /// <summary>
        /// Updates the title, description and button for the selection, then rebuilds the effects
        /// list. Any selection not in availableItems is treated as issued. The shown button stays
        /// active even for disabled items: only its colours change, and the click handlers reject
        /// disabled items themselves.
        /// </summary>
        static void SetTextForEdict(EdictItem ei)
        {
            // reset the scroller.
            descriptionPanel.GetComponent<UIScrollView>().ResetPosition();

            if (selectedEdict != null)
            {
                effectsListPanel.SetHeaderText(TextManager.Translate("UI Effects Header"));
                
                edictDescription.text = ei.Edict.Description;
                edictTitle.text = ei.Edict.ScreenName;

                NGUITools.SetActive(issuePanel, true);

                if (availableItems.Contains(ei))
                {
                    // these things are in the available tab
                    NGUITools.SetActive(issueButton.gameObject, true);
                    NGUITools.SetActive(cancelButton.gameObject, false);

                    var bc = issueButton.gameObject.GetComponent<ButtonColorHelper>();
                    if (ei.IsEnabled) 
                        bc.RestoreColors();
                    else
                        bc.SetDisabledColors();               
                }
                else
                {
                    // these things are in the issue tab
                    NGUITools.SetActive(cancelButton.gameObject, true);
                    // Forced enabled so clicks and tooltips still reach the cancel handlers, which
                    // do their own IsEnabled check.
                    cancelButton.isEnabled = true;
                    NGUITools.SetActive(issueButton.gameObject, false);

                    var bc = cancelButton.gameObject.GetComponent<ButtonColorHelper>();
                    if (ei.IsEnabled) 
                        bc.RestoreColors();
                    else
                        bc.SetDisabledColors();               
                }
                
            }
            else
            {
                SetNothingSelectedText();
                effectsListPanel.SetHeaderText(string.Empty);
                NGUITools.SetActive(issuePanel, false);
            }

            // reset the scroller.
            descriptionPanel.GetComponent<UIScrollView>().ResetPosition();

            // Update the scrolling panel with the effects
            SetEffectsText();
        }

        /// <summary>
        /// Lists edicts that require the selected edict with RequireTrue and whose static
        /// requirements and non-edict requirements the player already meets. Their names are joined
        /// with newlines into one item, for example "A\nB".
        /// </summary>
        static void CreateUnlockedEdictsDescription()
        {
            if (selectedEdict == null)
                return;

            // loop through all edicts
            var items = new List<Edict>();
            foreach (Edict item in Edict.Edicts)
            {
                // check if this one is blocked by this edict
                if (item.Requirements.Exists(x => (x is RequireEdict) && ((x as RequireEdict).Item == selectedEdict.Edict) && (x as RequireEdict).RequireTrue == true) &&
                    item.StaticRequirements.Met(GameController.CurrentPlayer) &&
                    item.Requirements.MetExcluding(GameController.CurrentPlayer, typeof(RequireEdict)))
                {
                    // and add it if it is
                    items.Add(item);
                }
            }

            if (items.Count > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Unlocked Edicts Header"));
                string item = null;

                for (int i = 0; i < items.Count; i ++)
                {
                    if (i == 0)
                        item = items[i].ScreenName;
                    else
                        item = item + "\n" + items[i].ScreenName;
                }
                effectsListPanel.AddItem(item);
            }
        }

        /// <summary>
        /// Looks up each id in CancelsEdicts and joins the screen names with newlines into a single
        /// item under its header.
        /// </summary>
        static void CreateCancelledEdictsDescription()
        {
            if (selectedEdict == null || selectedEdict.Edict.CancelsEdicts.Count == 0)
                return;

            effectsListPanel.AddHeader(TextManager.Translate("UI Cancels Edicts Header"));
            string item = null;
            
            for (int i = 0; i < selectedEdict.Edict.CancelsEdicts.Count; i++)
            {
                var edict = Edict.GetFromID(selectedEdict.Edict.CancelsEdicts[i]);
                
                if (i == 0)
                    item = edict.ScreenName;
                else
                    item = item + "\n" + edict.ScreenName;
            }
            
            effectsListPanel.AddItem(item);
        }

        /// <summary>
        /// Covers only effects with zero Turns and a type other than None. Values are wrapped in
        /// [FF0000] or [00FF00] colour markup and closed by [-]. Per-turn effects get a localized
        /// suffix after the closing tag.
        /// </summary>
        static void CreateConstantEffectsDescription()
        {
            if (selectedEdict == null)
                return;

            var sb = new StringBuilder();
            foreach (Edict.Effect ef in selectedEdict.Edict.Effects)
            {
                if (ef.Turns != 0)
                    continue;

                if (ef.EffectType == EdictEffectType.None)
                    continue;

                if (sb.Length != 0)
                    sb.AppendLine();

                sb.Append(ef.ScreenName);
                sb.Append(" ");

                if (ef.NegativeEffect)
                    sb.Append("[FF0000]");      // red!
                else
                    sb.Append("[00FF00]");      // green!

                sb.Append(ef.GetFormattedValue());
                if (ef.PerTurn)
                {
                    sb.Append("[-] ");
                    sb.Append(Neutronium.StringDB.LOC[24]);
                }
                else
                {
                    sb.Append("[-]");
                }
            }

            if (sb.Length > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Permanent Effects Header"));
                effectsListPanel.AddItem(sb.ToString());
            }
        }

        /// <summary>
        /// turn is the turn the edict was issued, or the current turn for an unissued one, which
        /// makes turnsSoFar 0. Example: Turns 5, issued on turn 10, current turn 12 gives turnsLeft
        /// 3. Expired effects are skipped.
        /// </summary>
        static void CreateTemporaryEffectsDescription(int turn)
        {
            if (selectedEdict == null)
                return;

            var turnsSoFar = GameController.CurrentTurn - turn;
            var sb = new StringBuilder();
            foreach (Edict.Effect e in selectedEdict.Edict.Effects)
            {
                if (e.Turns == 0)
                    continue;

                if (e.EffectType == EdictEffectType.None)
                    continue;

                var turnsLeft = e.Turns - turnsSoFar;
                if (turnsLeft <= 0)
                    continue;

                if (sb.Length != 0)
                    sb.AppendLine();

                sb.Append(e.ScreenName);
                sb.Append(" ");

                if (e.NegativeEffect)
                    sb.Append("[FF0000]");      // red!
                else
                    sb.Append("[00FF00]");      // green!

                sb.Append(e.GetFormattedValue());
                sb.Append("[-] ");

                // A single remaining turn uses its own localized entry; larger counts are
                // formatted into another.
                if (turnsLeft == 1)
                    sb.Append(Neutronium.StringDB.LOC[22]);
                else
                    sb.Append(string.Format(Neutronium.StringDB.LOC[23], turnsLeft));
            }

            if (sb.Length > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Temporary Effects Header"));
                effectsListPanel.AddItem(sb.ToString());
            }
        }

        /// <summary>
        /// Lists every cancel effect, with a turn count only when Turns is above zero. It then
        /// appends at most one status note, checked in order: cannot be cancelled, repeating-edict
        /// turns, blocked by dependents, or cancel without penalty this turn.
        /// </summary>
        static void CreateCancellationEffectsDescription()
        {
            if (selectedEdict == null)
                return;

            Player p = GameController.CurrentPlayer;
            bool issued = issuedItems.Contains(selectedEdict);
            Edict edict = selectedEdict.Edict;
            var sb = new StringBuilder();

            foreach (Edict.Effect cEffect in edict.CancelEffects)
            {
                if (sb.Length != 0)
                    sb.AppendLine();

                var turnsLeft = cEffect.Turns;

                sb.Append(cEffect.ScreenName);
                sb.Append(" ");

                if (cEffect.NegativeEffect)
                    sb.Append("[FF0000]");      // red!
                else
                    sb.Append("[00FF00]");      // green!

                sb.Append(cEffect.GetFormattedValue());
                sb.Append("[-] ");

                if (turnsLeft > 0)
                {
                    if (turnsLeft == 1)
                        sb.Append(Neutronium.StringDB.LOC[22]);
                    else
                        sb.Append(string.Format(Neutronium.StringDB.LOC[23], turnsLeft));
                }
            }

            // check for non cancellable edict
            if (!selectedEdict.Edict.MayBeCancellled && edict.NumTurns == 0)
            {
                sb.Append(TextManager.Translate("UI Edict can not be cancelled"));
            }
            // for repeatable edicts, check for turns past and turn limit
            else if (edict.NumTurns > 0)
            {
                if (issued)
                {
                    // Remaining turns are turnIssued + NumTurns - currentTurn. For example, issued
                    // on turn 10 with NumTurns 4 at turn 12 gives 2.
                    int turnsLeft = (p.Edicts.GetTurnIssued(edict) + edict.NumTurns) - GameController.CurrentTurn;
                    sb.Append(TextManager.TranslateFormatted("UI Cannot cancel repeating", turnsLeft));
                }
                else
                {
                    sb.Append(TextManager.TranslateFormatted("UI Repeating Edict Turns", edict.NumTurns));
                }
            }
            // for issued edicts, check for dependents.
            else if (issued && !p.Edicts.CanCancel(selectedEdict.Edict))
            {
                if (sb.Length != 0)
                    sb.AppendLine();

                sb.Append(TextManager.Translate("UI Edict has dependents"));

                // The dependents listed are issued edicts with a RequireEdict on the selected one,
                // whatever that requirement's RequireTrue value is.
                foreach (Edict e in p.Edicts.IssuedEdicts)
                {
                    if (e.Requirements.Exists(x => x is RequireEdict && (x as RequireEdict).Item == selectedEdict.Edict))
                    {
                        sb.AppendLine();
                        sb.Append(e.ScreenName);
                    }
                }

            }
            // for issued, check if can cancel with no penalty.
            else if (issued && GameController.CurrentTurn == GameController.CurrentPlayer.Edicts.GetTurnIssued(selectedEdict.Edict))
            {
                if (sb.Length != 0)
                    sb.AppendLine();

                sb.Append(TextManager.Translate("UI Can Cancel No Penalty"));
            }

            if (sb.Length > 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate("UI Cancellation Effects Header"));
                effectsListPanel.AddItem(sb.ToString());
            }
        }

        /// <summary>
        /// Shows or hides the cost label and gold sprite together. The text is only written when
        /// shown, and it is empty when nothing is selected.
        /// </summary>
        static void SetCostText(bool show)
        {
            NGUITools.SetActive(edictCost.gameObject, show);
            NGUITools.SetActive(edictCostSprite.gameObject, show);

            if (!show)
                return;

            if (selectedEdict == null)
                edictCost.text = string.Empty;
            else
                edictCost.text = selectedEdict.Edict.Cost.ToString();
        }

        /// <summary>
        /// Upkeep is written for both issued and available edicts; it is empty with no selection.
        /// </summary>
        static void SetUpkeepText()
        {
            if (selectedEdict == null)
                edictUpkeep.text = string.Empty;
            else
                edictUpkeep.text = selectedEdict.Edict.Upkeep.ToString();
        }

        /// <summary>
        /// Fills the effects list in a fixed order: temporary, permanent, unlocked, cancelled, then
        /// cancellation effects. FinishContentUpdate must come after the last addition. An issued
        /// selection hides the cost, since cost only applies to issuing.
        /// </summary>
        static void SetEffectsText()
        {
            bool issued = (selectedEdict != null && issuedItems.Contains(selectedEdict));
            
            SetUpkeepText();

            if (issued)
                SetCostText(false);
            else
                SetCostText(true);

            effectsListPanel.Clear();

            // temporary effects
            if (issued)
            {
                // Passing the issue turn makes the remaining durations count down. The else branch
                // passes the current turn, so unissued edicts show their full durations.
                CreateTemporaryEffectsDescription(GameController.CurrentPlayer.Edicts.GetTurnIssued(selectedEdict.Edict));
            }
            else
            {
                CreateTemporaryEffectsDescription(GameController.CurrentTurn);
            }
            
            // constant effects: need these over the cancel effects.
            CreateConstantEffectsDescription();

            // unlocked edicts 
            CreateUnlockedEdictsDescription();

            CreateCancelledEdictsDescription();

            // finally, cancel effects
            CreateCancellationEffectsDescription();
            
            // refresh the text area so its recalculated
            effectsListPanel.FinishContentUpdate();
        }
    }
}
