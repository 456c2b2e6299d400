/*
 * Drives the full-screen technology screen as a static singleton: it loads its NGUI panels on the
 * first opening, lays out the current player's tech cards for the chosen branch tab, and draws
 * grey link lines and era bands between them. Control enters through UIManager's ScreenOpening
 * event, which Start subscribes to; the handler initializes once, refreshes the bottom research
 * summary and branch bonuses, then picks a tab, whose change handler rebuilds the card grid. A
 * TechDisplayFormatter gives the layout in rows and columns, which GetXPos and GetYPos turn into
 * pixels using spacings measured from marker sprites in the prefab. Cards and era objects are
 * reused across rebuilds, while link sprites are destroyed each time. The select button makes the
 * clicked card the player's active research.
 */
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using System;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 1591

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    internal static class TechScreen
    {
        #region Initialized fields
        /// <summary>
        /// One era name and gradient band per era, created on the first AddEraNameItems call and
        /// repositioned on every rebuild after that.
        /// </summary>
        static GameObject[] eraNameObjects;

        // Constants
        const int itemsAcross = 7;
        /// <summary>
        /// Column index the formatter uses for cards outside the regular grid columns; such cards
        /// are placed at the topRightPos x and are never marked current.
        /// </summary>
        const int FOREIGN_COLUMN = 7;

        // Flags
        static bool initialized;
        /// <summary>
        /// True between a Tech screen opening and the next opening of another screen; it stops Open
        /// from reopening and tells the opening handler whether the panels need hiding.
        /// </summary>
        static bool open;

        // Panels and objects
        static GameObject topPanel;
        static GameObject bottomPanel;
        static GameObject centerPanel;
        static GameObject selectionButtonPanel;

        /// <summary>
        /// Dummy object cloned four times into the bottom panel, once per branch summary icon.
        /// </summary>
        static GameObject activeItemTemplate;
        static GameObject eraNameTemplate;
        #endregion

        #region Global/shared fields
        // Cached components
        static UIButton selectionButton;

        // Tab stuff
        static TabSet tabs;
        /// <summary>
        /// Tab whose branch is shown; null until the first tab change, so the opening handler uses
        /// it to tell a first opening from a later one.
        /// </summary>
        static UITabBase activeTab;
        static UITabBase knowledgeTab;
        static UITabBase thoughtTab;
        static UITabBase craftTab;
        static UITabBase powerTab;
        static UILabel thoughtBonusLabel;
        static UILabel knowledgeBonusLabel;
        static UILabel craftBonusLabel;
        static UILabel powerBonusLabel;

        // Item Scroll panel stuff
        static GameObject itemScrollPanel;

        // Item stuff
        static List<TechItemCard> activeCards = new List<TechItemCard>();
        /// <summary>
        /// The card the player last clicked; cleared on every rebuild and every opening because the
        /// cards it points to are released to the pool.
        /// </summary>
        static TechItemCard selectedItem = null;

        /// <summary>
        /// Local position of the first card slot, read from a marker sprite; every card and era y
        /// position is built from it.
        /// </summary>
        static Vector3 topLeftItemPos;
        /// <summary>
        /// Local position of the extra column marker; only its x is used as is, y is always
        /// recomputed by GetYPos.
        /// </summary>
        static Vector3 topRightPos;
        /// <summary>
        /// Distance between neighbouring card slots, measured from marker sprites: itemSpacingX
        /// from the second slot in the top row and itemSpacingY from the slot below the first.
        /// </summary>
        static float itemSpacingX;
        static float itemSpacingY;

        // Description panel stuff
        static GameObject descriptionScrollPanel;
        static UILabel selectedItemTitle;
        static UILabel selectedItemDescription;
        static UILabel selectedItemEffects1;
        static UILabel selectedItemEffects2;

        // Effects
        static EffectsListPanel effectsListPanel;

        // Bottom panel
        static UILabel[] activeItemLabels = new UILabel[4];
        /// <summary>
        /// The summary arrays are all indexed by (int)Technology.Branch, so slot i always belongs
        /// to the same branch in the labels, icons, turn counts and fill sprites.
        /// </summary>
        static Vector3[] activeItemPositions = new Vector3[4];
        static UISprite[] activeItemSprites = new UISprite[4];
        static UILabel[] activeItemsTurns = new UILabel[4];
        static UISprite[] activeFillSprites = new UISprite[4];

        // Positions of the era separators
        static float eraSeperatorHeight;
        /// <summary>
        /// Extra gap added around each era separator, in pixels; fixed at 16 in FindComponents
        /// rather than measured.
        /// </summary>
        static float eraVerticalSpacing;
        /// <summary>
        /// For each era e, entry e+1 holds the half-row just below that era's last card; entry 0
        /// stays 0, and GetYPos shifts any half-row at or past an era's start down by one
        /// separator.
        /// </summary>
        static int[] eraHalfRows;

        // Tech To Display After Initialization
        static Technology.Branch branchToOpen = Technology.Branch.Num;
        #endregion

        #region Public methods
        /// <summary>
        /// Called from Awake on the UIManager
        /// </summary>
        public static void Start()
        {
            // Only the event is linked here; the panels are not loaded until the Tech screen first
            // opens.
            LinkToEvents();
        }

        /// <summary>
        /// Open the screen
        /// </summary>
        public static void Open()
        {
            // Branch.Num means no particular branch, so the screen keeps whatever tab was active
            // last time.
            Open(Technology.Branch.Num);
        }

        /// <summary>
        /// Open the screen to the specified branch
        /// </summary>
        /// <param name="branchToShow">The branch to show</param>
        public static void Open(Technology.Branch branchToShow)
        {
            if (!open)
            {
                // Stored before ChangeScreen so it is in place when the ScreenOpening handler
                // reads it to pick the tab.
                branchToOpen = branchToShow;
                UIManager.ChangeScreen(UIManager.Screen.Tech);
                StackDisplay.Close();
                LeaderDisplay.Close();
            }
        }

        /// <summary>
        /// Selects a tech item for use by the cards
        /// </summary>
        /// <param name="tc">The item to select</param>
        public static void SelectItem(TechItemCard tc)
        {
            // The previous card is deselected first so only one card shows the selection
            // highlight.
            if (selectedItem != null)
            {
                selectedItem.Select(false);
            }

            selectedItem = tc;

            if (selectedItem != null)
            {
                tc.Select(true);
                Sound2D.PlayUI("TileClick");
            }

            // The select button is usable only for a card that can be researched now, is not
            // already the current research and does not come from another branch.
            SetDetails(selectedItem.Item, selectedItem.Available && !selectedItem.Current && !selectedItem.ForeignItem);
        }

        /// <summary>
        /// Get the xPos of an object at a particular column in pixels
        /// </summary>
        public static float GetXPos(int halfCol, int offset)
        {
            // Same as the three-argument overload with no connection offset.
            return GetXPos(halfCol, offset, 0);
        }

        /// <summary>
        /// Get the xPos of an object at a particular column in pixels
        /// </summary>
        public static float GetXPos(int halfCol, int offset, int connectionPosition)
        {
            // Works in half columns so links can sit between cards: for halfCol 3, itemSpacingX
            // 100 and topLeftItemPos.x -300, the result is 150 - 300 - 1 = -151 before the
            // connection offset.
            float ret = halfCol * itemSpacingX / 2 + topLeftItemPos.x - 1;

            // Connection positions move the point left (negative) or right (positive) of the
            // column centre, by a quarter card width for 1 and an eighth for 2; any other value,
            // including 0, leaves it unchanged.
            switch (connectionPosition)
            {
                case -1: ret -= TechItemCard.CardWidth / 4; break;
                case -2: ret -= TechItemCard.CardWidth / 8; break;
                case 1: ret += TechItemCard.CardWidth / 4; break;
                case 2: ret += TechItemCard.CardWidth / 8; break;
            }

            // Rounded before the offset is added so positions land on whole pixels; the offset
            // then moves the point in steps of 3 pixels.
            ret = Mathf.Round(ret);

            ret += offset * 3;

            return ret;
        }

        /// <summary>
        /// Get the yPos of an object at a particular row in pixels
        /// </summary>
        public static float GetYPos(int halfRow, int offset)
        {
            // Starts from the plain grid position, then shifts down once for every era boundary
            // the half-row has reached or passed.
            float ret = halfRow * itemSpacingY / 2 + topLeftItemPos.y;
            // Era 0 has no separator above it, so the loop starts at 1; for halfRow 6 with
            // eraHalfRows[1] = 4 and eraHalfRows[2] = 10, only one separator height plus spacing
            // is subtracted.
            for (int i = 1; i < GeneralRules.NumEras; i++)
            {
                if (halfRow >= eraHalfRows[i])
                {
                    // Subtracting lowers the point, since NGUI y grows upward; this keeps cards
                    // clear of the era bands drawn by AddEraNameItems.
                    ret -= eraSeperatorHeight + eraVerticalSpacing;
                }
            }

            ret = Mathf.Round(ret);

            ret += offset * 3;

            return ret;
        }
        #endregion

        #region Event methods
        #region Linking
        public static void LinkToEvents()
        {
            // The handler both lazily initializes the screen and hides it again when another
            // screen opens.
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }
        #endregion
        #endregion

        #region Initialization
        /// <summary>
        /// Called the first time the screen is added (i.e. when the game starts the first time).
        /// Instantiate panels and cache components here.
        /// </summary>
        private static void Initialize()
        {
            // The order matters: components can only be found once the prefabs are loaded, text
            // needs the tabs found there, and handlers need the select button.
            LoadPrefabPanels();
            FindComponents();

            TranslateText();
            AddEventHandlers();

            // Destroys every child of the item scroll panel, including the position marker sprites
            // whose positions FindComponents has just read.
            ClearItemPanel(true);

            initialized = true;
        }

        /// <summary>
        /// Loads the actual panel prefabs in to the scene
        /// </summary>
        private static void LoadPrefabPanels()
        {
            const string topTitlePanelName = "UI/Panels/UI_FullScreenTech/Panel_TopTitleTech";
            // The four visible panels are attached at their screen anchors; the two template
            // panels below are only loaded so that a child dummy can be cloned from each.
            topPanel = CreateHUD.LoadAndAttachPanel(topTitlePanelName, CreateHUD.anchor_TC);

            const string bottomPanelName = "UI/Panels/UI_FullScreenTech/Panel_BottomTechSummary";
            bottomPanel = CreateHUD.LoadAndAttachPanel(bottomPanelName, CreateHUD.anchor_BC);

            const string centerPanelName = "UI/Panels/UI_FullScreenTech/Panel_CenterTechBG";
            centerPanel = CreateHUD.LoadAndAttachPanel(centerPanelName, CreateHUD.anchor_CC);

            const string selectionPanelName = "UI/Panels/UI_FullScreenTech/Panel_TechSelectButton";
            selectionButtonPanel = CreateHUD.LoadAndAttachPanel(selectionPanelName, CreateHUD.anchor_CC);

            const string techSummaryName = "UI/Panels/UI_FullScreenTechSummary_Template/Panel_TechSummaryTemplate";
            GameObject go = CreateHUD.LoadTemplatePanel(techSummaryName);
            activeItemTemplate = ObjectHelper.GetChildByName(go, "Dummy_TechSummaryTemplate", false);

            const string eraNamePanelName = "UI/Panels/UI_FullScreenTech/Panel_TechEra";
            GameObject eraPanel = CreateHUD.LoadTemplatePanel(eraNamePanelName);
            eraNameTemplate = ObjectHelper.GetChildByName(eraPanel, "Dummy_CenterTechEra", false);

            // Cards are created from the pool that TechItemCard keeps, so it is set up here before
            // any card is allocated.
            TechItemCard.Init();
        }

        /// <summary>
        /// Finds the components which we need to cache once the panels are loaded into the scene
        /// </summary>
        private static void FindComponents()
        {
            // Find stuff in the tab panel
            CreateTabSet();

            // Find stuff in the center panel
            itemScrollPanel = ObjectHelper.GetChildByName(centerPanel, "Item Scroll Panel", true);
            descriptionScrollPanel = ObjectHelper.GetChildByName(centerPanel, "Description Scroll Area", true);

            // Get the positions for our tech items
            Transform upperLeftPos = ObjectHelper.GetTransformByName(itemScrollPanel, "Sprite (TechCardPosition01", true);
            Transform topRow2TechCardPos = ObjectHelper.GetTransformByName(itemScrollPanel, "Sprite (TechCardPosition02", true);
            Transform techCardPosition01_vert01 = ObjectHelper.GetTransformByName(itemScrollPanel, "Sprite (TechCardPosition01_Vert01", true);
            Transform upperRightPos = ObjectHelper.GetTransformByName(itemScrollPanel, "Sprite (TechCardPosition08", true);

            // Marker positions are copied into fields because the markers themselves are destroyed
            // when Initialize clears the item panel.
            topLeftItemPos = upperLeftPos.localPosition;
            topRightPos = upperRightPos.localPosition;
            // Example: with the first slot at x -300 and the second at x -200, itemSpacingX is
            // 100; itemSpacingY is found the same way from the slot below the first.
            itemSpacingX = topRow2TechCardPos.localPosition.x - topLeftItemPos.x;
            itemSpacingY = techCardPosition01_vert01.localPosition.y - topLeftItemPos.y;

            selectedItemTitle = descriptionScrollPanel.GetComponentInChild<UILabel>("Label (Tech Name)");
            selectedItemDescription = descriptionScrollPanel.GetComponentInChild<UILabel>("Label (Tech Description)");
            selectedItemEffects1 = descriptionScrollPanel.GetComponentInChild<UILabel>("Label (Tech Effect 1)");
            selectedItemEffects2 = descriptionScrollPanel.GetComponentInChild<UILabel>("Label (Tech Effect 2)");

            // Find stuff in the bottom panel
            activeItemLabels[(int)Technology.Branch.Power] = bottomPanel.GetComponentInChild<UILabel>("Label (Power)");
            activeItemLabels[(int)Technology.Branch.Craft] = bottomPanel.GetComponentInChild<UILabel>("Label (Craft)");
            activeItemLabels[(int)Technology.Branch.First] = bottomPanel.GetComponentInChild<UILabel>("Label (Thought)");
            activeItemLabels[(int)Technology.Branch.Knowledge] = bottomPanel.GetComponentInChild<UILabel>("Label (Knowledge)");

            activeItemPositions[(int)Technology.Branch.Power] =
                ObjectHelper.GetTransformByName(bottomPanel, "Sprite (SummaryPosition1)", true).localPosition;
            activeItemPositions[(int)Technology.Branch.Craft] =
                ObjectHelper.GetTransformByName(bottomPanel, "Sprite (SummaryPosition2)", true).localPosition;
            activeItemPositions[(int)Technology.Branch.First] =
                ObjectHelper.GetTransformByName(bottomPanel, "Sprite (SummaryPosition3)", true).localPosition;
            activeItemPositions[(int)Technology.Branch.Knowledge] =
                ObjectHelper.GetTransformByName(bottomPanel, "Sprite (SummaryPosition4)", true).localPosition;

            // The summary markers are only needed for their positions, so they are hidden once
            // those are stored.
            NGUITools.SetActive(ObjectHelper.GetChildByName(bottomPanel, "Sprite (SummaryPosition1)", true), false);
            NGUITools.SetActive(ObjectHelper.GetChildByName(bottomPanel, "Sprite (SummaryPosition2)", true), false);
            NGUITools.SetActive(ObjectHelper.GetChildByName(bottomPanel, "Sprite (SummaryPosition3)", true), false);
            NGUITools.SetActive(ObjectHelper.GetChildByName(bottomPanel, "Sprite (SummaryPosition4)", true), false);

            // Must run after activeItemPositions is filled, as each clone is placed at its
            // branch's stored position.
            CreateActiveItemIcons();

            // Find stuff in the selection button panel
            selectionButton = selectionButtonPanel.GetComponentInChild<UIButton>("Image Button Select tech");

            // Find stuff that is just used to extract measurements
            UISprite tempSeparator = eraNameTemplate.GetComponentInChild<UISprite>("SlicedSprite (TechButtonBG)");
            // The band height is read from the era template so GetYPos can leave exactly that much
            // room between eras.
            eraSeperatorHeight = tempSeparator.height;
            eraVerticalSpacing = 16;

            // Create effects panel
            CreateEffectsPanel();
        }

        /// <summary>
        /// Creates the the effects panel by taking the child labels from the description panel
        /// and turning them into a new panel
        /// </summary>
        private static void CreateEffectsPanel()
        {
            GameObject effectsScrollPanel = ObjectHelper.GetChildByName(centerPanel, "Effects Scroll Panel", true);
            GameObject effectsHeader = ObjectHelper.GetChildByName(centerPanel, "Label (Effects Title)", true);

            GameObject effectsLabel = ObjectHelper.GetChildByName(effectsScrollPanel, "Label (Effects Label Line 1)", true);
            GameObject effectsText = ObjectHelper.GetChildByName(effectsScrollPanel, "Label (Effects Line 1)", true);
            GameObject extraLabel = ObjectHelper.GetChildByName(effectsScrollPanel, "Label (Effects Label Line 2)", true); // destroy
            
            // the positions will be reused
            Vector3 templateObjectPosition = effectsLabel.transform.localPosition;
            // Measured from the prefab layout before the objects are moved: yPosChange is the gap
            // from the effects header line to its text line.
            float yPosChange = effectsText.transform.localPosition.y - templateObjectPosition.y;
            float yPosChange2 = extraLabel.transform.localPosition.y - effectsText.transform.localPosition.y;

            // We calculate our label height based on the 
            // position of our text label, as the label widget can't
            // be trusted to be valid until after awake
            yPosChange2 += effectsText.GetComponent<UILabel>().height;

            // detach the objects from the description panel
            effectsLabel.transform.parent = null;
            effectsText.transform.parent = null;

            // destroy the obsolete one
            UnityEngine.Object.Destroy(extraLabel);

            // delete the duplicate
            UnityEngine.Object.Destroy(ObjectHelper.GetChildByName(effectsScrollPanel, "Label (Effects Line 2)", true));

            // From here on the effects section is built only through effectsListPanel.
            effectsListPanel = new EffectsListPanel(effectsScrollPanel, effectsHeader, effectsLabel, effectsText);
            effectsListPanel.SetSpacings(templateObjectPosition, yPosChange, yPosChange2);
        }

        private static void CreateActiveItemIcons()
        {
            // One icon per branch; the loop index is cast to Technology.Branch for the tint, so it
            // must line up with the branch indices used for activeItemPositions.
            for (int i = 0; i < 4; i++)
            {
                GameObject go = NGUITools.AddChild(bottomPanel, activeItemTemplate);
                activeItemSprites[i] = go.GetComponentInChild<UISprite>("Sprite (TechIcon)");
                activeItemsTurns[i] = go.GetComponentInChild<UILabel>("Label (Turns)");
                activeFillSprites[i] = go.GetComponentInChild<UISprite>("Sprite (TechProgressTint)");
                go.transform.localPosition = activeItemPositions[i];

                activeItemSprites[i].color = UISettings.GetIconColorTechForBranch((Technology.Branch)i);
            }
        }

        /// <summary>
        /// Let the text manager do the necessary replacements
        /// </summary>
        private static void TranslateText()
        {
            // Static labels are translated once, at initialization, and never updated afterwards.
            UILabel titleLabel = topPanel.GetComponentInChild<UILabel>("Label (Technology)");
            titleLabel.text = TextManager.Translate("UI Tech Screen Title");

            UILabel selectTechLabel = selectionButtonPanel.GetComponentInChild<UILabel>("Label (Select Tech)");
            selectTechLabel.text = TextManager.Translate("UI Select Tech");

            UILabel thoughtLabel = thoughtTab.gameObject.GetComponentInChild<UILabel>("Label (Thouhgt)", false);
            thoughtLabel.text = TextManager.Translate("Tech Field Thought");
            UILabel knowledgeLabel = knowledgeTab.gameObject.GetComponentInChild<UILabel>("Label (Knowledge)", false);
            knowledgeLabel.text = TextManager.Translate("Tech Field Knowledge");
            UILabel craftLabel = craftTab.gameObject.GetComponentInChild<UILabel>("Label (Craft)", false);
            craftLabel.text = TextManager.Translate("Tech Field Craft");
            UILabel powerLabel = powerTab.gameObject.GetComponentInChild<UILabel>("Label (Power)", false);
            powerLabel.text = TextManager.Translate("Tech Field Power");
        }

        private static void CreateTabSet()
        {
            // The change handler is subscribed before any tab is added, so any ActiveChanged the
            // TabSet raises while adding tabs is also handled.
            tabs = new TabSet();
            tabs.ActiveChanged += tabs_ActiveChanged;
            activeTab = null;

            knowledgeTab = centerPanel.GetComponentInChild<UIColorTab>("Tab Knowledge");
            thoughtTab = centerPanel.GetComponentInChild<UIColorTab>("Tab Thought");
            craftTab = centerPanel.GetComponentInChild<UIColorTab>("Tab Craft");
            powerTab = centerPanel.GetComponentInChild<UIColorTab>("Tab Power");

            tabs.AddTab(knowledgeTab, null);
            tabs.AddTab(thoughtTab, null);
            tabs.AddTab(craftTab, null);
            tabs.AddTab(powerTab, null);

            // Each tab has its own bonus label, which SetBranchBonusDetails shows or hides on
            // every opening.
            thoughtBonusLabel = thoughtTab.gameObject.GetComponentInChild<UILabel>("Label (Bonus)", false);
            knowledgeBonusLabel = knowledgeTab.gameObject.GetComponentInChild<UILabel>("Label (Bonus)", false);
            craftBonusLabel = craftTab.gameObject.GetComponentInChild<UILabel>("Label (Bonus)", false);
            powerBonusLabel = powerTab.gameObject.GetComponentInChild<UILabel>("Label (Bonus)", false);
        }
        #endregion

        #region Utility methods
        private static void AddEventHandlers()
        {
            // Clicks reach SelectionButtonHandler through the NGUI event listener on the button
            // object.
            UIEventListener.Get(selectionButton.gameObject).onClick += SelectionButtonHandler;
        }
        #endregion

        #region Event handlers
        #region Screen change handlers
        /// <summary>
        /// Called before the tech screen is opened, so we get the chance to update everything
        /// before it becomes visible.
        /// It would obviously be nice if the transition animation had some way to tell us when it
        /// was done, so that we could do updates when the panels were totally invisible... maybe
        /// later.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            // Every screen change passes through here; only the Tech screen is set up, and any
            // other screen just hides this one if it was showing.
            if (next == UIManager.Screen.Tech)
            {
                if (!initialized)
                {
                    Initialize();
                }

                // Make sure the panels are visible in case "Close" was pressed
                EnablePanels(true);

                // Make sure we don't still have an item selected
                selectedItem = null;
                // Cards from the last opening may be gone or reused, so the selection and the
                // details panel are reset before the grid is rebuilt.
                SetDetails(null, false);

                // Bonuses and the research summary are refreshed each opening because buildings,
                // capabilities and research can change between visits.
                SetBranchBonusDetails();
                UpdateSelectedItems();

                // A requested branch switches tabs, and the rebuild is left to tabs_ActiveChanged.
                if (branchToOpen != Technology.Branch.Num)
                {
                    switch (branchToOpen)
                    {
                        case Technology.Branch.Power:
                            tabs.SetActiveTab(powerTab);
                            break;
                        case Technology.Branch.Craft:
                            tabs.SetActiveTab(craftTab);
                            break;
                        case Technology.Branch.Knowledge:
                            tabs.SetActiveTab(knowledgeTab);
                            break;
                        case Technology.Branch.First:
                            tabs.SetActiveTab(thoughtTab);
                            break;
                    }
                }
                else
                {
                    // With no tab chosen yet the Power tab is the default; otherwise the
                    // background is reapplied because FullScreenCommon shares it with other
                    // screens.
                    if (activeTab == null)
                    {
                        tabs.SetActiveTab(powerTab);
                    }
                    else
                    {
                        SetBackground();
                    }

                    // Rebuilds the grid for the active tab so it shows the player's current
                    // research state.
                    SetItems();
                }

                open = true;
            }
            else
            {
                if (open)
                {
                    // When going back from The tech screen, disable all of the components.
                    EnablePanels(false);
                    open = false;
                }
            }

        }
        #endregion

        #region Tab handlers
        private static void tabs_ActiveChanged()
        {
            // Every tab switch keeps activeTab in step with the TabSet, swaps the background and
            // rebuilds the grid.
            activeTab = tabs.ActiveTab;
            SetBackground();
            SetItems();
        }
        #endregion

        #region Button handlers
        private static void SelectionButtonHandler(GameObject go)
        {
            // The button does nothing without a selected card.
            if (selectedItem != null)
            {
                // There is only one current item in the current branch. The other branches don't
                // get highlighted.
                TechItemCard tc = activeCards.Find((x) => { return x.Current; });

                if (tc != null)
                {
                    tc.SetCurrent(false);
                }

                Sound2D.PlayUI("DefaultButton");
                // Research is switched in the tech manager first so that UpdateSelectedItems shows
                // the new item in the bottom summary.
                GameController.CurrentPlayer.TechManager.MakeActiveResearchItem(selectedItem.Item);
                UpdateSelectedItems();
                selectedItem.SetCurrent(true);
            }
        }
        #endregion
        #endregion

        #region Internal methods
        private static void SetItems()
        {
            // Maps the active tab to its branch; with no tab active nothing is rebuilt.
            if (activeTab == powerTab)
            {
                SetItems(Technology.Branch.Power);
            }
            else if (activeTab == craftTab)
            {
                SetItems(Technology.Branch.Craft);
            }
            else if (activeTab == thoughtTab)
            {
                SetItems(Technology.Branch.First);
            }
            else if(activeTab == knowledgeTab)
            {
                SetItems(Technology.Branch.Knowledge);
            }
        }

        private static void SetItems(Technology.Branch branch)
        {
            // Clear any item that was selected
            selectedItem = null;
            SetDetails(null, false);
            // The scroll view is reset before the rebuild and again after it, once the new content
            // has been added.
            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            // Create the format we will use to lay our items out
            TechDisplayFormatter tdf = new TechDisplayFormatter(branch, GameController.CurrentPlayer);
            // Order is fixed: items are arranged before era boundaries are found from their rows,
            // and links are created from the arranged items before being drawn.
            tdf.ArrangeItems();
            FindEraSeparatorPositions(tdf);
            tdf.CreateLinks();
            SetVisibleItems(tdf);
            CreateLinks(tdf);
            AddEraNameItems();
            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        private static void SetVisibleItems(TechDisplayFormatter tdf)
        {
            // Remove the old cards
            ClearItemPanel(false);
            // Cards go back to the pool through Release. ClearItemPanel destroys the link sprites
            // and only detaches and hides the other children.
            ClearActiveCards();
            // Each formatter entry gets a pooled card placed by its column and row; rows are
            // doubled because GetYPos works in half rows.
            TechManager tm = GameController.CurrentPlayer.TechManager;

            foreach (TechDisplayFormatter.ItemEntry ie in tdf.items)
            {
                TechItemCard ti = TechItemCard.Allocate(itemScrollPanel);
                // A card is researchable only when the player does not already have the tech and
                // the rules allow starting it now.
                bool researchable = !tm.HasTechnology(ie.item)
                    && TechManager.CanBeginResearch(ie.item, GameController.CurrentPlayer);
                // Foreign means the tech belongs to a branch other than the one whose tab is
                // shown.
                bool foreign = ie.item.TechBranch != tdf.TechBranch;

                Vector3 pos = topLeftItemPos;

                if (ie.col == FOREIGN_COLUMN)
                {
                    pos = topRightPos;
                    // The extra column reuses the top right marker's x, while y still follows the
                    // era-adjusted row layout.
                    pos.y = GetYPos(ie.row*2, 0);
                }
                else
                {
                    pos = topLeftItemPos;
                    // topLeftItemPos.y does't change.
                    pos.x += itemSpacingX * ie.col;
                    pos.y = GetYPos(ie.row*2, 0);
                }

                ti.transform.localPosition = pos;
                // Only a card in a regular column can be flagged as the branch's current research.
                bool cur = tm.GetCurrentItem(tdf.TechBranch) == ie.item && ie.col != FOREIGN_COLUMN;
                ti.UpdateForItem(ie.item, foreign, researchable, cur);
                // Cards are tracked so ClearActiveCards can release them and the select handler
                // can find the current one.
                activeCards.Add(ti);
            }
        }

        private static void CreateLinks(TechDisplayFormatter tdf)
        {
            foreach (TechDisplayFormatter.ItemEntry ie in tdf.items)
            {
                foreach (TechDisplayFormatter.Link l in ie.links)
                {
                    CreateLink(l);
                }
            }
        }

        private static void CreateLink(TechDisplayFormatter.Link link)
        {
            // Note that the following are in units of cards, not coordinate system units:
            Vector2 start = link.startPos;
            Vector2 end = link.endPos;

            int length;
            if (link.direction == TechDisplayFormatter.Link.Direction.Vertical)
            {
                // Vertical links run from start down to end: start.y 100 and end.y 40 give a
                // length of 62.
                length = (int)((start.y + 2) - end.y);
            }
            else
            {
                // Horizontal links run right from start: start.x 10 and end.x 50 give a length of
                // 41.
                length = (int)((end.x + 1) - start.x);
            }

            AddLinkSprite(start.x, start.y, length, link.direction);
        }

        private static void AddLinkSprite(float x, float y, float length, TechDisplayFormatter.Link.Direction dir)
        {
            // Link sprites are new children of the scroll panel each time; ClearItemPanel
            // recognises them by atlas and sprite name and destroys them on the next rebuild.
            UISprite s = NGUITools.AddChild<UISprite>(itemScrollPanel);
            s.atlas = TechItemCard.Atlas;
            s.spriteName = "Solid White";
            // With a top-left pivot the given point is the sprite's corner, so vertical links grow
            // downward and horizontal ones to the right from it.
            s.pivot = UIWidget.Pivot.TopLeft;

            s.transform.localPosition = new Vector3(x, y, 0);
            if (dir == TechDisplayFormatter.Link.Direction.Vertical)
            {
                s.width = 2;
                s.height = (int)length;
            }
            else
            {
                s.height = 2;
                s.width = (int)length;
            }
            // One depth below the cards, so lines are drawn behind any card they touch.
            s.depth = TechItemCard.CardDepth-1;
            s.color = new Color(.4f, .4f, .4f);
        }

        private static void ClearActiveCards()
        {
            foreach (TechItemCard ic in activeCards)
            {
                // Release hands each card back to the TechItemCard pool for the next rebuild.
                ic.Release();
            }
            activeCards.Clear();
        }

        /// <summary>
        /// Places two lists of techs, ordered by descending Level: needed items go one per row in
        /// the extra column, and current branch items fill a grid itemsAcross wide.
        /// </summary>
        private static void GetItemPositions(
            List<Technology> currentBranchItems, List<Technology> neededItems,
            out List<Vector3> currentItemPositions, out List<Vector3> neededItemPositions)
        {
            List<Technology> neededItemsOrdered = new List<Technology>(neededItems);
            // The comparer returns 1 when x has the lower level, so higher levels sort first.
            neededItemsOrdered.Sort((x, y) => x.Level < y.Level ? 1 : x.Level == y.Level ? 0 : -1);

            // Note that we add a branch only when we create the item, not
            // here, so we don't add the branch.

            neededItemPositions = new List<Vector3>(neededItems.Count);
            for (int i = 0; i < neededItems.Count; i++)
            {
                Technology t = neededItems[i]; 
                // Position comes from the item's index in the sorted copy, so output entries stay
                // in the input order; equal items would share the index of the first match.
                int order = neededItemsOrdered.IndexOf(t);

                Vector3 pos = topRightPos;
                pos.y = GetYPos(order*2, 0);
                neededItemPositions.Add(pos);
            }

            List<Technology> currentItemsOrdered = new List<Technology>(currentBranchItems);
            currentItemsOrdered.Sort((x, y) => x.Level < y.Level ? 1 : x.Level == y.Level ? 0 : -1);

            currentItemPositions = new List<Vector3>(currentBranchItems.Count);
            for (int i = 0; i < currentBranchItems.Count; i++)
            {
                Technology t = currentBranchItems[i];
                int order = currentItemsOrdered.IndexOf(t);
                // Example: order 9 with 7 across gives column 2 of row 1.
                int col = order % itemsAcross;
                int row = order / itemsAcross;

                Vector3 pos = topLeftItemPos;
                pos.y = GetYPos(row*2, 0);
                pos.x += itemSpacingX * col;
                currentItemPositions.Add(pos);
            }
        }

        private static void ClearItemPanel(bool destroyClearedItems)
        {
            // Children are collected first because the loop below reparents them, which would
            // change the transform list being enumerated.
            List<GameObject> toDestroy = new List<GameObject>();
            foreach (Transform t in itemScrollPanel.transform)
            {
                toDestroy.Add(t.gameObject);
            }

            foreach (GameObject go in toDestroy)
            {
                go.SetActive(false);
                go.transform.parent = null;
                // On a rebuild only link sprites are destroyed; cards and era objects are detached
                // and hidden so they can be reused.
                if (destroyClearedItems || IsLinkSprite(go))
                {
                    UnityEngine.Object.Destroy(go);
                }
                else
                {
                    NGUITools.SetActive(go, false);
                }
            }
        }

        private static bool IsLinkSprite(GameObject go)
        {
            UISprite s = go.GetComponent<UISprite>();
            // All three checks must match what AddLinkSprite sets, or links would pile up across
            // rebuilds.
            return s != null && s.spriteName == "Solid White" && s.atlas == TechItemCard.Atlas;
        }

        #region Details panel methods
        private static void SetDetails(Technology item, bool selectable)
        {
            // The scroll view is reset both before and after the effects list is refilled, because
            // its content size changes in between.
            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            effectsListPanel.Clear();
            if (item != null)
            {
                selectedItemTitle.text = item.ScreenName;
                selectedItemEffects1.text = string.Empty;
                selectedItemEffects2.text = string.Empty;
                selectedItemDescription.text = item.Description;
                // The component is turned on for any shown tech, while isEnabled decides whether
                // it can be clicked.
                selectionButton.enabled = true;
                // SelectItem passes true only for a researchable card that is neither current nor
                // foreign, and the screen's own reset calls pass false.
                selectionButton.isEnabled = selectable;
                effectsListPanel.SetHeaderText(TextManager.Translate("UI Effects Header"));

                // The old effect labels are blanked, so the whole effects section comes from
                // effectsListPanel.
                SetEffectsText(item);
            }
            else
            {
                selectedItemDescription.text = string.Empty;
                selectedItemTitle.text = string.Empty;
                selectedItemEffects1.text = string.Empty;
                selectedItemEffects2.text = string.Empty;
                selectionButton.enabled = false;
                effectsListPanel.SetHeaderText(string.Empty);
            }

            // Called on both paths so the panel lays out whatever headers and items were added, or
            // none.
            effectsListPanel.FinishContentUpdate();
            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
        }

        /// <summary>
        /// Builds the effects list as a sequence of optional sections; sections with no text are
        /// skipped.
        /// </summary>
        private static void SetEffectsText(Technology item)
        {
            // Set up the item's "effects" section
            Player cp = GameController.CurrentPlayer;

            // Capabilities
            string effectsText = GameTextHelper.GetCapabilitiesEffectsText(item);
            AddEffectsSection("Tech Effects", effectsText);
            
            // Events
            string eventEffectsText = RandomEvent.GetTechEffectsDescription(item);
            AddEffectsSection("Event Effects", eventEffectsText);

            // Units
            string unitsUnlockedText;
            string unitsNeededText;
            // Unlocked and needed texts are asked for with the current player, so they can differ
            // between players.
            GameTextHelper.GetUnitsUnlockedText(item, cp, out unitsUnlockedText, out unitsNeededText);
            AddEffectsSection("Tech Enables Unit", unitsUnlockedText);
            AddEffectsSection("Tech Needed For Unit", unitsNeededText);

            // Ammo
            string ammoText = GameTextHelper.GetAmmoUnlockedText(item);
            AddEffectsSection("Tech Enables Ammo", ammoText);

            // Buildings
            string buildingsUnlockedText;
            string buildingsNeededText;
            GameTextHelper.GetBuildingsUnlockedText(item, cp, out buildingsUnlockedText, out buildingsNeededText);
            AddEffectsSection("Tech Enables Building", buildingsUnlockedText);
            AddEffectsSection("Tech Needed For Building", buildingsNeededText);

            // Edicts
            string edictsUnlockedText;
            string edictsNeededText;
            GameTextHelper.GetEdictsUnlockedText(item, cp, out edictsUnlockedText, out edictsNeededText);
            AddEffectsSection("Tech Enables Edict", edictsUnlockedText);
            AddEffectsSection("Tech Needed For Edict", edictsNeededText);

            // Improvement
            string improvementUnlockedText = GameTextHelper.GetImprovementsUnlockedText(item, cp);
            AddEffectsSection("Tech Enables Improvement", improvementUnlockedText);
        }

        private static void AddEffectsSection(string untranslatedHeader, string itemText)
        {
            // Header and text are added together, so no header ever appears without content.
            if (itemText.Length != 0)
            {
                effectsListPanel.AddHeader(TextManager.Translate(untranslatedHeader));
                effectsListPanel.AddItem(itemText);
            }
        }
        #endregion

        private static void UpdateSelectedItems()
        {
            TechManager techMan = GameController.CurrentPlayer.TechManager;

            // One entry per branch; Research[i] holds that branch's research queue and its first
            // entry is the one shown.
            for (int i = 0; i < 4; i++)
            {
                if (techMan.Research[i].Count > 0)
                {
                    TechManager.ResearchInstance res = techMan.Research[i][0];
                    activeItemLabels[i].text = res.Item.ScreenName;
                    activeItemSprites[i].enabled = true;
                    activeItemSprites[i].spriteName = res.Item.IconName;

                    // Turns left and the fill amount are both taken from the tech manager for the
                    // item at the front of the queue.
                    activeItemsTurns[i].text = techMan.GetCurrentTurnsNeeded(res.Item).ToString();
                    activeFillSprites[i].fillAmount = techMan.GetAmountCompleted(res.Item);
                }
                else
                {
                    // An empty queue blanks the slot and hides its icon.
                    activeItemLabels[i].text = string.Empty;
                    activeItemSprites[i].enabled = false;
                    activeItemsTurns[i].text = string.Empty;
                    activeFillSprites[i].fillAmount = 0;
                }
            }
        }

        private static void FindEraSeparatorPositions(TechDisplayFormatter tdf)
        {
            if (eraHalfRows == null)
            {
                // The array is created once and reused; it has one entry more than there are eras
                // so era e can store its end at index e+1.
                eraHalfRows = new int[GeneralRules.NumEras+1];
            }

            // Cleared each rebuild so eras from the previous branch do not leak into this one; an
            // era with no cards stays at 0.
            for (int i = 0; i < eraHalfRows.Length; i++)
            {
                eraHalfRows[i] = 0;
            }

            foreach (TechDisplayFormatter.ItemEntry ie in tdf.items)
            {
                // Extra column cards sit outside the era bands and do not move their boundaries.
                if (ie.col == FOREIGN_COLUMN)
                {
                    continue;
                }

                int era = ie.item.Era;

                // ie.row uses 2 to be one card
                int halfRow = ie.row * 2 + 2;
                if (halfRow > eraHalfRows[era+1])
                {
                    eraHalfRows[era+1] = halfRow;
                }
            }
        }

        private static void AddEraNameItems()
        {
            if (eraNameObjects == null)
            {
                eraNameObjects = new GameObject[GeneralRules.NumEras];
                for (int i = 0; i < GeneralRules.NumEras; i++)
                {
                    // Added as children of the scroll panel once; ClearItemPanel only detaches and
                    // hides them, so they are reused on every rebuild.
                    eraNameObjects[i] = NGUITools.AddChild(itemScrollPanel, eraNameTemplate);
                }
            }

            for (int i = 0; i < GeneralRules.NumEras; i++)
            {
                GameObject go = eraNameObjects[i];
                UILabel eraLabel = go.GetComponentInChild<UILabel>("Label (Era)", false);
                Transform t = go.transform;
                // Reparented every time because ClearItemPanel detached it during the rebuild.
                t.parent = itemScrollPanel.transform;

                // Determine the positions of the era names and place them
                // Note: There is only half of the era spacing underneath the last line so we remove that
                // Note: Chopping of the decimal portion of the position
                eraLabel.text = TextManager.Translate("ERA Name " + i);

                // Decorate the label with extra information if needed
                if (GameController.CurrentPlayer.CurrentEra < i)
                {
                    // Eras beyond the player's current era get a hint: either that an edict can
                    // unlock them or how many more items are still needed.
                    if (Edict.PlayerCanAdvanceEraWithEdict(GameController.CurrentPlayer, i))
                    {
                        eraLabel.text += "  " + TextManager.Translate("Tech Issue Edict To Unlock");
                    }
                    else
                    {
                        int itemsLeft = Edict.GetNumItemsStillNeededToAdvanceToEra(GameController.CurrentPlayer, i);
                        eraLabel.text += "  " + TextManager.TranslateFormatted("Tech Items To Advance", itemsLeft);
                    }
                }

                Vector3 pos = t.localPosition;
                // Placed from the era's first half-row, moved up by half a band height, half the
                // era spacing after the first era, and half a row.
                pos.y = GetYPos(eraHalfRows[i], 0);
                pos.y += eraSeperatorHeight / 2;
                if (i != 0)
                {
                    pos.y += eraVerticalSpacing / 2;
                }

                // For some reason we must adjust them y position
                pos.y -= itemSpacingY / 2;
                pos.y = Mathf.Round(pos.y);

                t.localPosition = pos;

                // and the dimensions of the separators
                UISprite eraPic = go.GetComponentInChild<UISprite>(
                    "SlicedSprite (EraGradient)", false);

                // Load the background color we need in.
                Color startC = Color.black;
                // The band takes the active branch's fill color; with no active tab it stays
                // black.
                if (activeTab == powerTab)
                {
                    startC = UISettings.GetFillColorTechForBranch(Technology.Branch.Power);
                }
                else if (activeTab == craftTab)
                {
                    startC = UISettings.GetFillColorTechForBranch(Technology.Branch.Craft);
                }
                else if (activeTab == knowledgeTab)
                {
                    startC = UISettings.GetFillColorTechForBranch(Technology.Branch.Knowledge);
                }
                else if (activeTab == thoughtTab)
                {
                    startC = UISettings.GetFillColorTechForBranch(Technology.Branch.First);
                }

                // Don't fill in the color for locked era's
                if (i > GameController.CurrentPlayer.CurrentEra)
                {
                    // Eras beyond the player's current era keep a fully transparent band.
                    startC.a = 0.0f;
                }
                eraPic.color = startC;

                // The band covers the era's card rows: for eraHalfRows 0 and 4 that is 2 rows, and
                // with itemSpacingY -80 the height is 2 * 80 + 16 = 176.
                int halfRows = (eraHalfRows[i + 1] - eraHalfRows[i]) / 2;
                float height = halfRows * -itemSpacingY + eraVerticalSpacing;
                eraPic.height = (int)height;
                eraPic.MakePixelPerfect();

                // Reactivated here because ClearItemPanel hid it.
                NGUITools.SetActive(go, true);
            }
        }
        #endregion

        #region Other methods
        /// <summary>
        /// Enables or disables all the panel components owned by this singleton object.
        /// </summary>
        private static void EnablePanels(bool toggle)
        {
            // Only the four panels this screen attached are toggled; cards and era objects inside
            // them follow their parent panel.
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(bottomPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(selectionButtonPanel, toggle);
        }

        private static void SetBranchBonusDetails()
        {
            // The rate modifiers are read as multipliers per branch: 1.25 adds 25 to the shown
            // percentage.
            float[] bonus = TechHelper.GetTotalRateModifiersFromBuildings(GameController.CurrentPlayer);
            CapabilityList cl = GameController.CurrentPlayer.Capabilities;

            // Example: BoostCraft 10, ReduceCraft 0 and a multiplier of 1.25 give 35, shown with
            // the bonus text; a negative total uses the penalty text, and zero hides the label.
            int craftBonus = cl.Level(CapabilityType.BoostCraft);
            craftBonus -= cl.Level(CapabilityType.ReduceCraft);
            craftBonus += (int)((bonus[(int)Technology.Branch.Craft] - 1.0f) * 100f);
            if (craftBonus != 0)
            {
                string key = (craftBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty");
                craftBonusLabel.enabled = true;
                craftBonusLabel.text = string.Format(TextManager.Translate(key), craftBonus);
            }
            else
            {
                craftBonusLabel.enabled = false;
            }

            int knowledgeBonus = cl.Level(CapabilityType.BoostKnowledge);
            knowledgeBonus -= cl.Level(CapabilityType.ReduceKnowledge);
            // Knowledge and thought are also lowered by the Primitive capability level, which
            // craft and power are not.
            knowledgeBonus -= cl.Level(CapabilityType.Primitive);
            knowledgeBonus += (int)((bonus[(int)Technology.Branch.Knowledge] - 1.0f) * 100f);
            if (knowledgeBonus != 0)
            {
                string key = (knowledgeBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty");
                knowledgeBonusLabel.enabled = true;
                knowledgeBonusLabel.text = string.Format(TextManager.Translate(key), knowledgeBonus);
            }
            else
            {
                knowledgeBonusLabel.enabled = false;
            }

            int thoughtBonus = cl.Level(CapabilityType.BoostThought);
            thoughtBonus -= cl.Level(CapabilityType.ReduceThought);
            thoughtBonus -= cl.Level(CapabilityType.Primitive);
            thoughtBonus += (int)((bonus[(int)Technology.Branch.First] - 1.0f) * 100f);
            if (thoughtBonus != 0)
            {
                string key = (thoughtBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty");
                thoughtBonusLabel.enabled = true;
                thoughtBonusLabel.text = string.Format(TextManager.Translate(key), thoughtBonus);
            }
            else
            {
                thoughtBonusLabel.enabled = false;
            }

            int powerBonus = cl.Level(CapabilityType.BoostPower);
            powerBonus -= cl.Level(CapabilityType.ReducePower);
            powerBonus += (int)((bonus[(int)Technology.Branch.Power] - 1.0f) * 100f);
            if (powerBonus != 0)
            {
                string key = (powerBonus > 0 ? "Tech Branch Bonus" : "Tech Branch Penalty");
                powerBonusLabel.enabled = true;
                powerBonusLabel.text = string.Format(TextManager.Translate(key), powerBonus);
            }
            else
            {
                powerBonusLabel.enabled = false;
            }
        }
        #endregion

        private static void SetBackground()
        {
            // Power is the fallback, so a null active tab also shows the Power background.
            if (activeTab == knowledgeTab)
            {
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Knowledge_01");
            }
            else if (activeTab == craftTab)
            {
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Craft_01");
            }
            else if (activeTab == thoughtTab)
            {
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Thought_01");
            }
            else
            {
                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Power_01");
            }
        }
    }
}
#pragma warning restore 1591
