/*
 * Builds and runs the full-screen finance view. The first time UIManager announces the finance
 * screen, it loads the title, centre and auto-spend panels plus two row templates, finds their
 * widgets and translates their labels. Each opening shows the panels, copies the current player's
 * auto-spend setting into the slider, and fills a table with an income header and an expenses
 * header whose child rows break each total down by source or category. Three tabs choose this
 * turn, last turn or whole-game figures. Opening any other screen hides the panels again.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using TextManager = Irrelevant.Assets.Scripts.Data_Management.TextManager;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
    /// <summary>
    /// All state is static, so there is a single finance screen; the panels and templates are
    /// created lazily and then reused for every later opening.
    /// </summary>
    internal static class FinanceScreen
    {
        /// <summary>
        /// Set only at the end of Initialize, so a failure part-way through setup leaves it false.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Tracks whether the finance panels are showing, so Open does nothing while they are up
        /// and other screens hide them only once.
        /// </summary>
        private static bool open;

        private static GameObject topPanel;//Top panel with title
        private static GameObject centerPanel;//Center panel with details of the items etc.
        private static GameObject autospendPanel;//Autoset to man treasury slider sort of thing.

        private static GameObject headerTemplate;
        private static GameObject itemTemplate;

        private static GameObject itemScrollPanel;

        private static UILabel incomeAmount;
        private static UILabel treasuryAmount;

        private static UISlider autoManageSpendingSlider;
        private static UITable listTable;

        private static TabSet tabs;

        private static UITabBase thisTurnTab;
        private static UITabBase lastTurnTab;
        private static UITabBase wholeGameTab;
        /// <summary>
        /// Null until the first tab change; UIManager_ScreenOpening uses null to know the list has
        /// never been filled.
        /// </summary>
        private static UITabBase activeTab;

        /// <summary>
        /// Both headers are allocated on the first fill and then reused; each refresh releases only
        /// their child rows.
        /// </summary>
        private static FinanceScreenListItem incomeHeader;
        private static FinanceScreenListItem expensesHeader;

        /// <summary>
        /// Only subscribes to screen changes; no panel is loaded until the finance screen first
        /// opens.
        /// </summary>
        public static void Start()
        {
            LinkToEvents();
        }

        /// <summary>
        /// Requests the screen change and closes the stack and leader displays; the panels
        /// themselves are shown by UIManager_ScreenOpening, which LinkToEvents subscribes.
        /// </summary>
        public static void Open()
        {
            if (!open)
            {
                UIManager.ChangeScreen(UIManager.Screen.Finance);
                StackDisplay.Close();
                LeaderDisplay.Close();
            }
        }

        public static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        #region Initialization

        /// <summary>
        /// The order matters: FindComponents searches the panels that LoadPrefabPanels attaches,
        /// TranslateText reads the tab fields that CreateTabSet fills, and AddEventHandlers needs
        /// the slider found earlier.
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
        /// The three screen panels are anchored top-centre, bottom-centre and centre. The two
        /// template panels are loaded separately, and only their dummy children are kept as row
        /// templates for FinanceScreenListItem.Allocate.
        /// </summary>
        private static void LoadPrefabPanels()
        {
            string topPanelPath = "UI/Panels/UI_FullScreenFinance/Panel_TopTitleFinance";
            topPanel = CreateHUD.LoadAndAttachPanel(topPanelPath, CreateHUD.anchor_TC);

            string bottomAutosetPanelPath = "UI/Panels/UI_FullScreenFinance/Panel_BottomAutoSpend";
            autospendPanel = CreateHUD.LoadAndAttachPanel(bottomAutosetPanelPath, CreateHUD.anchor_BC);

            string middlePanelPath = "UI/Panels/UI_FullScreenFinance/Panel_CenterFinanceMain";
            centerPanel = CreateHUD.LoadAndAttachPanel(middlePanelPath, CreateHUD.anchor_CC);

            string headerPanelPath = "UI/Panels/UI_FullScreenFinance_Template/Panel_FinanceTopSegment";
            GameObject headerTemplateRoot = CreateHUD.LoadTemplatePanel(headerPanelPath);
            headerTemplate = ObjectHelper.GetChildByName(headerTemplateRoot, "Dummy DetailsTopSegment",
                true);//<-- Leave this as the dummy, since it's the template for all other items

            string listItemPanelPath = "UI/Panels/UI_FullScreenFinance_Template/Panel_FinanceBottomSegment";
            GameObject listTemplateRoot = CreateHUD.LoadTemplatePanel(listItemPanelPath);
            itemTemplate = ObjectHelper.GetChildByName(listTemplateRoot, "Dummy DetailsBottomSegment",
                true);//<-- Leave this as the dummy, since it's the template for all other items
        }

        private static void FindComponents()
        {
            CreateTabSet();
            itemScrollPanel = ObjectHelper.GetChildByName(centerPanel, "Item Scroll Panel", true);
            // Passing true destroys whatever children the scroll panel holds before the table
            // lookup that follows.
            ClearItemPanel(true);

            listTable = ObjectHelper.GetComponentInChild<UITable>(itemScrollPanel, "Table", true);
            if (listTable == null)
            {
                //For whatever reason, it's not included in the bottom panel, so add it here.
                listTable = NGUITools.AddChild<UITable>(itemScrollPanel);
                // A table created here is set to one column that stacks rows downward and stays
                // within the panel, so headers and their rows form a single vertical list.
                listTable.columns = 1;
                listTable.direction = UITable.Direction.Down;
                listTable.keepWithinPanel = true;
            }

            incomeAmount = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Income_Amount)", true);
            // These two labels show the projected income and treasury that SetItems computes.
            treasuryAmount =
                ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Projected_Treasury_Amount)", true);

            // The slider's value is read and written directly as the player's AutomanageSpending.
            autoManageSpendingSlider = ObjectHelper.GetComponentInChild<UISlider>(autospendPanel, "Sprite (Balance)",
                true);
        }

        private static void TranslateText()
        {
            UILabel topTitle = ObjectHelper.GetComponentInChild<UILabel>(topPanel, "Label (Finance)", true);
            topTitle.text = TextManager.Translate("UI Finance Screen Title");

            UILabel incomeLabel = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Income)", true);
            incomeLabel.text = TextManager.Translate("UI Projected Income");

            UILabel treasuryLabel = ObjectHelper.GetComponentInChild<UILabel>(centerPanel, "Label (Projected_Treasury)",
                true);
            treasuryLabel.text = TextManager.Translate("UI Projected Treasury");

            UILabel thisTurnLabel = ObjectHelper.GetComponentInChild<UILabel>(thisTurnTab.gameObject, "Label (CurrentTurn)", false);
            thisTurnLabel.text = TextManager.Translate("UI Finance This Turn");

            UILabel lastTurnLabel = ObjectHelper.GetComponentInChild<UILabel>(lastTurnTab.gameObject, "Label (NextTurn)", false);
            lastTurnLabel.text = TextManager.Translate("UI Finance Last Turn");

            UILabel wholeTurnLabel = ObjectHelper.GetComponentInChild<UILabel>(wholeGameTab.gameObject, "Label (Total)", false);
            wholeTurnLabel.text = TextManager.Translate("UI Finance Whole Game");

            UILabel autoMin = ObjectHelper.GetComponentInChild<UILabel>(autospendPanel, "Label (None)", true);
            autoMin.text = TextManager.Translate("UI Autospend Minimum");

            UILabel autoMax = ObjectHelper.GetComponentInChild<UILabel>(autospendPanel, "Label (All)", true);
            autoMax.text = TextManager.Translate("UI Autospend Maximum");
        }

        private static void CreateTabSet()
        {
            tabs = new TabSet();
            tabs.ActiveChanged += tabs_ActiveChanged;

            // Reset to null so the first opening selects the this-turn tab.
            activeTab = null;
            thisTurnTab = ObjectHelper.GetComponentInChild<UIColorTab>(centerPanel, "Tab CurrentTurn", true);
            lastTurnTab = ObjectHelper.GetComponentInChild<UIColorTab>(centerPanel, "Tab NextTurn", true);
            wholeGameTab = ObjectHelper.GetComponentInChild<UIColorTab>(centerPanel, "Tab Total", true);

            // The three tabs share one TabSet, whose ActiveChanged event drives tabs_ActiveChanged
            // and so every list refresh after a tab click.
            tabs.AddTab(thisTurnTab, null);
            tabs.AddTab(lastTurnTab, null);
            tabs.AddTab(wholeGameTab, null);
        }

        private static void AddEventHandlers()
        {
            autoManageSpendingSlider.onChange.Add(new EventDelegate(AutoSpendChangeHandler));
        }

        #endregion Initialization

        /// <summary>
        /// Called for every screen change. Initialization runs only on the first finance opening,
        /// and other screens hide the panels only if finance was open.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.Finance)
            {
                if (!initialized)
                {
                    Initialize();
                }

                EnablePanels(true);
                // The slider is refreshed from the player on each opening, because the stored
                // setting may have changed while the screen was closed.
                autoManageSpendingSlider.value = GameController.CurrentPlayer.Automation.AutomanageSpending;

                if (activeTab == null)
                {
                    // On first opening the list is filled only if the tab set raises
                    // ActiveChanged, whose handler records the tab and calls SetItems.
                    tabs.SetActiveTab(thisTurnTab);
                }
                else
                {
                    // Reopening keeps the previously chosen tab and rebuilds its rows from current
                    // data.
                    SetItems();
                }

                FullScreenCommon.SetBackgroundPicture("OE_BGScreen_Financial_01");

                open = true;
            }
            else if (open)
            {
                EnablePanels(false);
                open = false;
            }
        }

        private static void AutoSpendChangeHandler()
        {
            GameController.CurrentPlayer.Automation.AutomanageSpending = autoManageSpendingSlider.value;
        }

        private static void tabs_ActiveChanged()
        {
            // Records the new tab before SetItems, which compares activeTab with the three tab
            // fields to pick the data set.
            activeTab = tabs.ActiveTab;
            SetItems();
        }

        private static void EnablePanels(bool toggle)
        {
            NGUITools.SetActive(topPanel, toggle);
            NGUITools.SetActive(autospendPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
        }

        /// <summary>
        /// Rebuilds the rows for the active tab, then repositions the table and resets the scroll
        /// view a second time so it fits the new rows. The projected labels always use this turn's
        /// figures, whichever tab is shown.
        /// </summary>
        private static void SetItems()
        {
            // Releases the previous rows first so repeated refreshes do not stack duplicate rows
            // under the headers.
            ReleaseItems();
            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            Player currentPlayer = GameController.CurrentPlayer;

            if (activeTab == lastTurnTab)
            {
                if (GameController.CurrentTurn == 1)
                {
                    // Last turn was the tutorial scenario which has no finance information (historic values).
                    SetItems(new IncomeSummary(), new ExpenseSummary());
                }
                else
                {
                    // Last-turn data is only used after turn 1; on turn 1 freshly constructed
                    // summaries are shown instead.
                    SetItems(currentPlayer.IncomeLastTurn, currentPlayer.ExpensesLastTurn);
                }
            }
            else if (activeTab == wholeGameTab)
            {
                SetItems(currentPlayer.IncomeInWholeGame, currentPlayer.ExpensesInWholeGame);
            }
            else
            {
                // The this-turn expenses are built from ExpensesThisTurn, then army, naval,
                // building, edict and diplomacy amounts computed now are added, so this tab also
                // shows recurring costs.
                ExpenseSummary expenseSummary = new ExpenseSummary(currentPlayer.ExpensesThisTurn);

                int armyUpkeepCost, navalUpkeepCost;
                currentPlayer.GetArmyUpkeep(out armyUpkeepCost, out navalUpkeepCost);

                expenseSummary.Add(ExpenseSummary.Category.ArmyUpkeep, armyUpkeepCost);
                expenseSummary.Add(ExpenseSummary.Category.NavalUpkeep, navalUpkeepCost);
                expenseSummary.Add(ExpenseSummary.Category.FacilitiesUpkeep, currentPlayer.GetBuildingsUpkeep());
                expenseSummary.Add(ExpenseSummary.Category.Edicts, currentPlayer.Edicts.GetCostOfEdicts());
                expenseSummary.Add(ExpenseSummary.Category.Diplomacy,
                    currentPlayer.Relations.GetTotalRegularPaymentsWeOwe());

                SetItems(currentPlayer.IncomeThisTurn, expenseSummary);
            }

            listTable.Reposition();
            itemScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            int incomePerTurn = currentPlayer.IncomeThisTurn.Total;

            int tmpArmy, tmpNavy;
            // Only the value GetArmyUpkeep returns enters the sum; the two out values are not read
            // here.
            var armyAndNavy = currentPlayer.GetArmyUpkeep(out tmpArmy, out tmpNavy);
            var expenditurePerTurn = currentPlayer.GetBuildingsUpkeep() + armyAndNavy +
                currentPlayer.Edicts.GetCostOfEdicts() + currentPlayer.Relations.GetTotalRegularPaymentsWeOwe();

            // Example: income total 500, building upkeep 100, army and navy 150, edicts 30, owed
            // payments 20 gives expenditure 300 and projected income 200; with Money at 1000 the
            // projected treasury shows 1200.
            var incomeForThisTurn = incomePerTurn - expenditurePerTurn;

            var currentMoney = currentPlayer.Money + incomeForThisTurn;

            treasuryAmount.text = currentMoney.ToString();
            incomeAmount.text = (incomeForThisTurn).ToString();
        }
        
        /// <summary>
        /// The header rows show the summaries' Total values, and the rows beneath them appear in
        /// the order of the AddItem calls below.
        /// </summary>
        private static void SetItems(IncomeSummary incomeSummary, ExpenseSummary expenseSummary)
        {
            if (incomeHeader == null)
            {
                incomeHeader = FinanceScreenListItem.Allocate(headerTemplate, listTable);
            }

            // The header labels are translated again on every fill, not just once at setup.
            incomeHeader.SetItemDetails(TextManager.Translate("UI Finance Income"), incomeSummary.Total);

            if (expensesHeader == null)
            {
                expensesHeader = FinanceScreenListItem.Allocate(headerTemplate, listTable);
            }

            expensesHeader.SetItemDetails(TextManager.Translate("UI Finance Expenses"), expenseSummary.Total);

            AddItem(incomeHeader, "UI Finance Agriculture",
                incomeSummary.GetTotal(IncomeSummary.Source.Agriculture));
            AddItem(incomeHeader, "UI Finance Other Tax", incomeSummary.GetTotal(IncomeSummary.Source.Tax));
            AddItem(incomeHeader, "UI Finance Trade", incomeSummary.GetTotal(IncomeSummary.Source.Trade));
            AddItem(incomeHeader, "UI Finance Resources", incomeSummary.GetTotal(IncomeSummary.Source.Resources));
            AddItem(incomeHeader, "UI Finance Mining", incomeSummary.GetTotal(IncomeSummary.Source.Mining));
            AddItem(incomeHeader, "UI Finance Diplomacy Income",
                incomeSummary.GetTotal(IncomeSummary.Source.Diplomacy));
            AddItem(incomeHeader, "UI Finance Loot", incomeSummary.GetTotal(IncomeSummary.Source.Loot));
            AddItem(incomeHeader, "UI Finance Personal", incomeSummary.GetTotal(IncomeSummary.Source.Basic));
            // Unknown and Starting income are summed into one misc row.
            AddItem(incomeHeader, "UI Finance Misc Income",
                incomeSummary.GetTotal(IncomeSummary.Source.Unknown) + incomeSummary.GetTotal(IncomeSummary.Source.Starting));

            AddItem(expensesHeader, "UI Finance Army Upkeep",
                expenseSummary.GetTotal(ExpenseSummary.Category.ArmyUpkeep));
            AddItem(expensesHeader, "UI Finance Naval Upkeep",
                expenseSummary.GetTotal(ExpenseSummary.Category.NavalUpkeep));
            AddItem(expensesHeader, "UI Finance Building Upkeep",
                expenseSummary.GetTotal(ExpenseSummary.Category.FacilitiesUpkeep));
            AddItem(expensesHeader, "UI Finance Edicts", expenseSummary.GetTotal(ExpenseSummary.Category.Edicts));
            AddItem(expensesHeader, "UI Finance Recruitment",
                expenseSummary.GetTotal(ExpenseSummary.Category.LandUnitProduction));
            AddItem(expensesHeader, "UI Finance Naval Construction",
                expenseSummary.GetTotal(ExpenseSummary.Category.NavalProduction));
            AddItem(expensesHeader, "UI Finance Construction",
                expenseSummary.GetTotal(ExpenseSummary.Category.Construction));
            AddItem(expensesHeader, "UI Finance Diplomacy Expenses",
                expenseSummary.GetTotal(ExpenseSummary.Category.Diplomacy));
            AddItem(expensesHeader, "UI Finance Misc Expenses",
                expenseSummary.GetTotal(ExpenseSummary.Category.Unknown));
        }

        /// <summary>
        /// Allocates a row from the item template into the shared table, translates the key and
        /// attaches the row under the given header, which ReleaseItems later releases.
        /// </summary>
        private static void AddItem(FinanceScreenListItem header, string untranslatedLabel, int amount)
        {
            FinanceScreenListItem item = FinanceScreenListItem.Allocate(itemTemplate, listTable);
            item.SetItemDetails(TextManager.Translate(untranslatedLabel), amount);

            header.AddItem(item);
        }

        private static void ClearItemPanel(bool destroyClearedItems)
        {
            // Children are first copied into a list because reparenting them while enumerating the
            // transform would change the collection being enumerated.
            var children = new List<GameObject>();

            foreach (Transform child in itemScrollPanel.transform)
            {
                children.Add(child.gameObject);
            }

            foreach (var child in children)
            {
                child.SetActive(false);
                // Detaching removes the child from the panel at once, while Object.Destroy only
                // takes effect later in the frame.
                child.transform.parent = null;

                if (destroyClearedItems)
                {
                    Object.Destroy(child);
                }
                else
                {
                    // With false the children are kept alive but inactive and detached; the shown
                    // code only calls this with true.
                    NGUITools.SetActive(child, false);
                }
            }
        }

        private static void ReleaseItems()
        {
            // Before the first fill there are no headers to release. expensesHeader is allocated
            // in the same call as incomeHeader, so it is set whenever incomeHeader is.
            if (incomeHeader == null)
            {
                return;
            }

            incomeHeader.ReleaseChildren();
            expensesHeader.ReleaseChildren();
        }

        /// <summary>
        /// A table row with a name label and an amount label, used both for the two headers and for
        /// their child rows.
        /// </summary>
        private class FinanceScreenListItem : ExpandableListItem
        {
            private UILabel nameLabel;
            private UILabel amountLabel;

            /// <summary>
            /// A delegate wrapping CreateScript, created once on the first Allocate call and then
            /// reused for every allocation.
            /// </summary>
            private static CreateScriptDelegate createScript = null;

            public static FinanceScreenListItem Allocate(GameObject template, UITable table)
            {
                if (createScript == null)
                {
                    createScript = new CreateScriptDelegate(CreateScript);
                }

                // The result is cast with as, so a row whose script is not a FinanceScreenListItem
                // yields null.
                return AllocateInternal(template, table, createScript) as FinanceScreenListItem;
            }

            public void SetItemDetails(string labelText, int amount)
            {
                nameLabel.text = labelText;
                // The amount is written with plain ToString, so negative values show a leading
                // minus and there is no thousands separator.
                amountLabel.text = amount.ToString();
            }

            protected override void InitComponents()
            {
                base.InitComponents();
            }

            protected override void FindComponents()
            {
                base.FindComponents();

                // SetItemDetails writes to these labels, so each row template must have children
                // named Label Text and Label Financial.
                nameLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Label Text", true);
                amountLabel = ObjectHelper.GetComponentInChild<UILabel>(GameObject, "Label Financial", true);
            }

            private static ExpandableListItem CreateScript(GameObject go)
            {
                // Adds the row script to the new GameObject passed in by AllocateInternal.
                return go.AddComponent<FinanceScreenListItem>();
            }
        }
    }
}
