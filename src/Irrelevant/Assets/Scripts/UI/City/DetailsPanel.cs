/*
 * Builds and shows a settlement details panel: a scrollable, expandable three-level list of top
 * headers, mid headers and line items, one layout for each of four tabs (finance, food, unrest,
 * labour). Start must run once before Open, Close or SetPageAndSection, because it loads the
 * prefabs, finds the controls and creates the tab set. Choosing a tab raises tabs_ActiveChanged,
 * which calls one Create*Tab builder; each builder first calls ReleaseItems and then refills the
 * list from CityCommon.CurrentSettlement. Top and mid headers are cached by game object name in
 * two static lists and reused across rebuilds, while line items are allocated fresh every time.
 * GetActiveTabNumber supplies a column index from 0 to 3 that selects which number label and
 * gradient each row shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Pair = Neutronium.Pair<Irrelevant.Assets.Scripts.CoreTypes.Edict, float>;

namespace Irrelevant.Assets.Scripts.UI.City {
	/// <summary>
	/// Handles the ui details panel
	/// </summary>
	public class DetailsPanel {

		/// <summary>
		/// slighly complicated set of icons to seperate out the top 
		/// level headers
		/// </summary>
		static string[] topLevelHeaderIconName = {"IconFinancial", "IconFood", "IconUnrestNoble", "IconLabour", "IconUnrestPeasant)"};

		/// <summary>
		/// Detail panel list item, used by all levels of detail list item
		/// </summary>
		class DetailPanelListItem : ExpandableListItem {
			/// <summary>
			/// Found by child name in FindComponents; each of the four number/gradient pairs is one
			/// tab's column, selected by the style index 0 to 3.
			/// </summary>
			UILabel textlabel;
			UILabel financialNumberLabel, foodNumberLabel;
			UILabel unrestNumberLabel, laborNumberLabel;
			UISprite financialGradient, foodGradient;
			UISprite unrestGradient, laborGradient;

			/// <summary>
			/// Sets the text of the details item
			/// </summary>
			/// <param name="text">The text to use</param>
			public void SetText(String text) {
				this.textlabel.text = text;
			}

			/// <summary>
			/// Sets the number of the given style.
			/// Style must match to one of the labels
			/// </summary>
			/// <param name="text">The number text to show</param>
			/// <param name="style">The label to use</param>
			public void SetNumber(string text, int style) {
				// Style 0 to 3 picks the financial, food, unrest or labour label, as produced by
				// GetActiveTabNumber; for example, the unrest tab yields 2 and writes to
				// unrestNumberLabel. Any other value leaves label null and nothing changes.
				UILabel label = null;
				switch(style) {
				case 0:
					label = this.financialNumberLabel;
					break;
				case 1:
					label = this.foodNumberLabel;
					break;
				case 2:
					label = this.unrestNumberLabel;
					break;
				case 3:
					label = this.laborNumberLabel;
					break;
				}

				if (label != null) {
					label.text = text;
					label.enabled = true;
					// Enabling the component alone does not show it while its game object is
					// inactive, so the object is activated as well when needed.
					if (!label.gameObject.activeSelf) {
						NGUITools.SetActive(label.gameObject, true);
					}
				}
			}

			/// <summary>
			/// Uses the same 0 to 3 column mapping as SetNumber but only turns the gradient sprite
			/// on; an out-of-range style is ignored.
			/// </summary>
			public void SetGradient(int style) {
				UISprite s = null;
				switch(style) {
				case 0:
					s = this.financialGradient;
					break;
				case 1:
					s = this.foodGradient;
					break;
				case 2:
					s = this.unrestGradient;
					break;
				case 3:
					s = this.laborGradient;
					break;
				}
				if (s != null) {
					if (!s.gameObject.activeSelf) {
						NGUITools.SetActive(s.gameObject, true);
					}
					s.enabled = true;
				}
			}

			/// <summary>
			/// Clears the text and disables every number label and gradient and the tooltip, so
			/// only the single column later switched on by SetNumber and SetGradient is visible.
			/// </summary>
			protected override void InitComponents() {
				base.InitComponents();
				this.SetText(string.Empty);
				this.financialNumberLabel.enabled = false;
				this.foodNumberLabel.enabled = false;
				this.unrestNumberLabel.enabled = false;
				this.laborNumberLabel.enabled = false;
				this.financialGradient.enabled = false;
				this.foodGradient.enabled = false;
				this.unrestGradient.enabled = false;
				this.laborGradient.enabled = false;
				this.ToolTip = null;
			}

			/// <summary>
			/// The child names must match the template prefabs exactly; each lookup searches the
			/// item's hierarchy by name.
			/// </summary>
			protected override void FindComponents() {
				base.FindComponents();
				this.textlabel = this.gameObject.GetComponentInChild<UILabel>("Label Text", true);
				this.financialNumberLabel = this.gameObject.GetComponentInChild<UILabel>("Label Financial", true);
				this.foodNumberLabel = this.gameObject.GetComponentInChild<UILabel>("Label Food", true);
				this.unrestNumberLabel = this.gameObject.GetComponentInChild<UILabel>("Label Unrest", true);
				this.laborNumberLabel = this.gameObject.GetComponentInChild<UILabel>("Label Labour", true);

				this.financialGradient = this.gameObject.GetComponentInChild<UISprite>("Gradient Financial", true);
				this.foodGradient = this.gameObject.GetComponentInChild<UISprite>("Gradient Food", true);
				this.unrestGradient = this.gameObject.GetComponentInChild<UISprite>("Gradient Unrest", true);
				this.laborGradient = this.gameObject.GetComponentInChild<UISprite>("Gradient Labour", true);
			}
			/// <summary>
			/// Built lazily on the first Allocate and reused afterwards, so every allocation passes
			/// the same delegate instance.
			/// </summary>
			private static CreateScriptDelegate createScript;

			private static ExpandableListItem CreateScript(GameObject go) {
				return go.AddComponent<DetailPanelListItem>();
			}
			
			/// <summary>
			/// AllocateInternal gets the template, the target table and the delegate, which adds a
			/// DetailPanelListItem component to the new game object; the cast with "as" yields null
			/// if the returned item is of another type.
			/// </summary>
			public static DetailPanelListItem Allocate(GameObject template, UITable table) {
				if (createScript == null) {
					createScript = new CreateScriptDelegate(CreateScript);
				}
				return ExpandableListItem.AllocateInternal(template, table, createScript) as DetailPanelListItem;
			}
		}

		/// <summary>
		/// Guards Start so prefabs, controls and tabs are set up only once however often Start is
		/// called.
		/// </summary>
		private static bool initialized;
		/// <summary>
		/// the actual detail sets
		/// </summary>
		public enum DetailSet { Money, Food, Population, Growth, PeasantUnrest, NobleUnrest };

		/// <summary>
		/// Root of the loaded panel; EnablePanels shows or hides it, and the tabs and close button
		/// are found beneath it.
		/// </summary>
		static GameObject detailsPanel;	// the actual panel
		static GameObject scrollPanel;	// scroll view panel

		/// <summary>
		/// Holds every list row; ReleaseItems walks its child game objects, and Allocate places new
		/// rows in it.
		/// </summary>
		static UITable listTable;

		/// <summary>
		/// Child objects taken from the three template panels; the top, mid and line-item rows are
		/// allocated as copies of these.
		/// </summary>
		static GameObject topLevelTemplate, midLevelTemplate, lineItemTemplate;

		/// <summary>
		/// activeTab mirrors tabs.ActiveTab and is written only in CreateTabSet and
		/// tabs_ActiveChanged; GetActiveTabNumber and CurrentDetailSet compare it by reference with
		/// the four tab fields.
		/// </summary>
		static TabSet tabs;
		static UITabBase activeTab;
		static UITabBase unrestTab, foodTab, financeTab, laborTab;

		/// <summary>
		/// The list of created header panels
		/// </summary>
		static List<DetailPanelListItem> topLevelHeaders = new List<DetailPanelListItem>();

		/// <summary>
		/// The list of created medium header panels
		/// </summary>
		static List<DetailPanelListItem> midLevelHeaders = new List<DetailPanelListItem>();

		/// <summary>
		/// loads and initializes the panel, if it has not already been initialized.
		/// </summary>
		public static void Start() {
			// A second call returns at once, leaving the existing panel and tabs untouched.
			if (initialized) {
				return;
			}
			// Order matters: LoadPanelPrefabs sets detailsPanel and, via FindComponents,
			// scrollPanel and listTable, and CreateTabSet then looks the tabs up under
			// detailsPanel.
			LoadPanelPrefabs();    // LoadPanelPrefabs
			LinkupControls();
			CreateTabSet();
			AddTooltips();
			// Set only after all steps finish, so a call that throws part way leaves the flag
			// false.
			initialized = true;
		}


		/// <summary>
		/// Reset detail Panel
		/// </summary>
		public static void Open(bool freshOpen) {
			// Shows the panel and then reselects a tab so the list is rebuilt for the current
			// settlement.
			EnablePanels(true);

			// The current tab is saved before clearing, because if SetActiveTab(null) raises
			// ActiveChanged, tabs_ActiveChanged would overwrite activeTab with null; going through
			// null also makes the reselection a change even when the same tab was already active.
			UITabBase a = activeTab;
			tabs.SetActiveTab(null);
			if (a != null) {
				tabs.SetActiveTab(a);
			}
			else {
				// With no previous tab, for example on the first Open or after Close cleared it,
				// the finance tab is chosen.
				tabs.SetActiveTab(financeTab);
			}
		}
		
		/// <summary>
		/// Close the panel
		/// </summary>
		public static void Close() {
			// Hides the panel and clears the tab selection through EnablePanels.
			EnablePanels(false);
		}

		/// <summary>
		/// Set the panel to the tab showing the specified detail set
		/// </summary>
		/// <param name="newSet">Detail set to show</param>
		public static void SetPageAndSection(DetailSet newSet) {
			// Several detail sets share a tab: Growth and Population both map to the labour tab,
			// and both unrest kinds map to the unrest tab.
			UITabBase newTab = null;
			switch(newSet) {
			case DetailSet.Food:
				newTab = foodTab;
				break;
			case DetailSet.Growth:
			case DetailSet.Population:
				newTab = laborTab;
				break;
			case DetailSet.NobleUnrest:
			case DetailSet.PeasantUnrest:
				newTab = unrestTab;
				break;
			case DetailSet.Money:
				newTab = financeTab;
				break;
			}
			// Returning when the tab is already active avoids rebuilding the list; asking for
			// Growth while Population is shown changes nothing.
			if (activeTab == newTab) {
				return;
			}
			tabs.SetActiveTab(newTab);
		}

		/// <summary>
		/// What is the current detailset
		/// </summary>
		/// <returns>The current details set</returns>
		public static DetailSet CurrentDetailSet() {
			// Reverses SetPageAndSection's mapping, but because the mapping is many-to-one, the
			// labour tab always reports Population and every other case, including the unrest tab
			// or no tab, reports PeasantUnrest.
			if (activeTab == financeTab) {
				return DetailSet.Money;
			}
			if (activeTab == foodTab) {
				return DetailSet.Food;
			}
			if (activeTab == laborTab) {
				return DetailSet.Population;
			}
			return DetailSet.PeasantUnrest;
		}

		#region LoadPanelPrefabs
		//  the following is used by load panel prefabs
		private static void LoadPanelPrefabs() {
			// The main panel is loaded and attached at the centre anchor; the three template
			// panels after it only provide row prototypes.
			const string panelPath = "UI/Panels/UI_Settlement_Management/Panel_CenterSettlementDetails";
			detailsPanel = CreateHUD.LoadAndAttachPanel(panelPath, CreateHUD.anchor_CC);
			// load the 3 templates these are for the top, mid and detail levels of the 
			// list panel
			const string topLevelPanelPath = "UI/Panels/UI_SettlementDetails_Template/Panel_DetailsTopSegment";
			// Only the child named "Dummy DetailsTopSegment" inside the loaded panel becomes the
			// template; the mid and line-item templates follow the same pattern.
			GameObject topLevelPanel = CreateHUD.LoadTemplatePanel(topLevelPanelPath);
			topLevelTemplate = topLevelPanel.GetChildByName("Dummy DetailsTopSegment", true);

			const string midLevelPanelPath = "UI/Panels/UI_SettlementDetails_Template/Panel_DetailsMidSegment";
			GameObject midLevelPanelTemplate = CreateHUD.LoadTemplatePanel(midLevelPanelPath);
			midLevelTemplate = midLevelPanelTemplate.GetChildByName("Dummy DetailsMidSegment", true);

			const string lineItemPanelPath = "UI/Panels/UI_SettlementDetails_Template/Panel_DetailsBottomSegment";
			GameObject lineItemPanelTemplate = CreateHUD.LoadTemplatePanel(lineItemPanelPath);
			lineItemTemplate = lineItemPanelTemplate.GetChildByName("Dummy DetailsBottomSegment", true);
			// Must run after detailsPanel is assigned above, since it searches beneath it.
			FindComponents();
		}

		/// <summary>
		/// Enable (show) the detail panel. The individual panels that make it up then 
		/// decides whether to show themselves
		/// </summary>
		/// <param name="toggle">true to show the panel, false to hide it</param>
		private static void EnablePanels(bool toggle) {
			// Only the root panel is toggled; the rows beneath keep their own active states.
			NGUITools.SetActive(detailsPanel, toggle);
			if (!toggle) {
				// When hiding, the selection is cleared; if this raises ActiveChanged, activeTab
				// becomes null and the next Open falls back to the finance tab.
				tabs.SetActiveTab(null);
			}
		}

		private static void FindComponents() {
			// The exit button is wired through CityCommon rather than a handler here.
			UIButton closeButton = detailsPanel.GetComponentInChild<UIButton>("Button Exit", true);
			CityCommon.SetAsCloseCenterPanelButton(closeButton);

			// The scroll panel is kept because tabs_ActiveChanged resets its UIScrollView around
			// every rebuild.
			scrollPanel = detailsPanel.GetChildByName("Scroll Panel", true);
			listTable = scrollPanel.GetComponentInChild<UITable>("Table", true);
		}

		/// <summary>
		/// Linkup all the control callbacks for the viewer
		/// </summary>
		private static void LinkupControls() {
		}

		/// <summary>
		/// Add all tooltips relevant to the panel
		/// </summary>
		private static void AddTooltips() {

		}

		/// <summary>
		/// Create the tabset for the details panel
		/// </summary>
		private static void CreateTabSet() {
			// The handler is attached before any tab is added, so every later selection change
			// reaches tabs_ActiveChanged.
			tabs = new TabSet();
			tabs.ActiveChanged += tabs_ActiveChanged;

			// Cleared so that GetActiveTabNumber and Open start with no tab selected.
			activeTab = null;
			// Each tab is found by child name as a UIColorTab; a missing child would leave that
			// field null.
			unrestTab = detailsPanel.GetComponentInChild<UIColorTab>("Unrest Tab", true);
			foodTab = detailsPanel.GetComponentInChild<UIColorTab>("Food Tab", true);
			financeTab = detailsPanel.GetComponentInChild<UIColorTab>("Finance Tab", true);
			laborTab = detailsPanel.GetComponentInChild<UIColorTab>("Labour Tab", true);
			// Tab captions are looked up by index in StringDB.LOC.
			unrestTab.SetLabelText(StringDB.LOC[45]);
			foodTab.SetLabelText(StringDB.LOC[43]);
			financeTab.SetLabelText(StringDB.LOC[42]);
			laborTab.SetLabelText(StringDB.LOC[44]);

			tabs.AddTab(unrestTab);
			tabs.AddTab(foodTab);
			tabs.AddTab(financeTab);
			tabs.AddTab(laborTab);
		}

		/// <summary>
		/// A new tab has been selected.
		/// </summary>
		private static void tabs_ActiveChanged() {
			// Copies the new selection first, since GetActiveTabNumber, which every Add* helper
			// calls, reads activeTab while the rows are built.
			activeTab = tabs.ActiveTab;
			// reset the position of the view port:
			scrollPanel.GetComponent<UIScrollView>().ResetPosition();
			// After the reset the content is kept within the scroll view's bounds so a shorter
			// list is not left scrolled out of view.
			scrollPanel.GetComponent<UIScrollView>().RestrictWithinBounds(false, false, true);

			// A null tab matches no branch, so no builder runs and the rows already in the table
			// stay as they are.
			if (activeTab == unrestTab) {
				CreateUnrestTab();
			}
			else if (activeTab == foodTab) {
				CreateFoodTab();
			}
			else if (activeTab == financeTab) {
				CreateFinanceTab();
			}
			else if (activeTab == laborTab) {
				CreatePopulationTab();
			}
			// Reset again after building, because the rows just added change the content size the
			// scroll view measures.
			scrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}
		#endregion

		#region Food Tab Stuff
		/// <summary>
		/// Creates the food tab.
		/// </summary>
		private static void CreateFoodTab() {
			// Clears the previous tab's rows before the headers for this tab are looked up and
			// reused.
			ReleaseItems();

			var settlement = CityCommon.CurrentSettlement;

			// The needed food is truncated to a whole number, and the same value appears as the
			// header total and its single population line.
			int foodConsumption = (int) settlement.PopManager.FoodNeeded;
			var hFood = AddTopLevelHeader("DP Consumption", foodConsumption, "IconFood");
			AddLineItem(hFood, "DP Population", foodConsumption, null, TextManager.Translate("TT DP Food Needed"));
			
			// Each breakdown below is shown only when its share is nonzero, while the production
			// header always shows the total.
			float foodProduction = settlement.PopManager.GetProjectedFoodProduction();
			var farmFoodProduction = settlement.PopManager.GetProjectedFarmFoodProduction();
			var grazedFoodProduction = settlement.PopManager.GetProjectedGrazingFoodProduction();
			var resourceFoodProduction = settlement.PopManager.GetResourceFoodProduction();
			var domesticFoodProduction = settlement.PopManager.GetDomesticFoodProduction();

			// Float amounts use two decimals; for example, 12.346 is shown as "12.35".
			var hProduction = AddTopLevelHeader("DP Production", foodProduction.ToString("F2"), "IconFood");
			AddLineItem(hProduction, "DP Domestic", domesticFoodProduction.ToString("F2"), null, TextManager.Translate("TT DP Domestic Food"));
			// group the currently farmed tiles by terrain
			if (farmFoodProduction > 0) {
				// The agriculture subheader shows the projected farm total, and its lines are
				// grouped farmed hexes plus the multipliers that apply.
				var hAgriculture = AddMidLevelHeader(hProduction, "DP Agriculture", farmFoodProduction.ToString("F2"), null);
				var theMap = SMap.Current;
				var farmedHexes = settlement.PopManager.GetFarmedHexes();
				// Group takes a pairwise predicate; here two hexes fall in the same group when
				// their base terrain is equal, so each group is one terrain type.
				var allFarmingGroups = farmedHexes.Group((x, y) => theMap.GetBaseTerrain(x.Pos) == theMap.GetBaseTerrain(y.Pos));
				foreach(var farmGroup in allFarmingGroups) {
					// A group is listed only when its summed raw production is above zero; a
					// terrain whose farms produce nothing gives no line.
					float totalProduction = 0;
					foreach(var farm in farmGroup) {
						totalProduction += farm.CurrentRawFoodProduction;
					}
					if (totalProduction > 0.0f) {
						var terrain = theMap.GetBaseTerrain(farmGroup[0].Pos);
						// The group name is the terrain's screen name and hex count, such as
						// "<terrain> x 3", and is not translated again since it is already display
						// text.
						string groupName = terrain.ScreenName + " x " + farmGroup.Count;
						string tooltip = TextManager.TranslateFormatted("TT DP Food Production", terrain.FoodProduction1, terrain.FoodProduction2);
						AddLineItem(hAgriculture, groupName, totalProduction.ToString("F2"), null, tooltip, false);
					}
				}
				// Each edict multiplier is shown as a percentage; for example, a factor of 1.1
				// becomes "x 110%".
				foreach(Pair ee in settlement.Owner.Edicts.GetEdictsWithEffect(EdictEffectType.FoodProduction)) {
					string effectString = "x " + (ee.second * 100.0f).ToString("F0") + "%";
					string edictTooltip = TextManager.Translate("TT DP Edict Food Effect");
					AddLineItem(hAgriculture, ee.first.ScreenName, effectString, null, edictTooltip, false);
				}
				// The combined effect of cancelled edicts uses the same percentage format and
				// appears only when nonzero.
				float cancelledEdictEffect = settlement.Owner.Edicts.GetCancelledEdictEffect(EdictEffectType.FoodProduction);
				if (cancelledEdictEffect != 0) {
					string effectString = "x " + (cancelledEdictEffect * 100.0f).ToString("F0") + "%";
					string edictTooltip = TextManager.Translate("TT DP Edict Food Cancellation Effect");
					AddLineItem(hAgriculture, TextManager.Translate("DP Cancelled Edict Effects"), effectString, null, edictTooltip, false);
				}
				// The agricultural technology level is shown as a percentage, for example 5 as
				// "5%", and is omitted at zero.
				int levelInt = settlement.Owner.Capabilities.Level(CapabilityType.AgriculturalProduction);
				if (levelInt != 0) {
					AddLineItem(hAgriculture, "DP Technology", levelInt.ToString() + "%", null, TextManager.Translate("TT DP Tech Food Effect"), true);
				}

				// Find takes only the first grain-production event effect, so at most one event
				// line is added here.
				EventEffectRecord foodProductionEffect = settlement.EventEffects.Find(x => x.Effect == EventEffectType.GrainProduction);
				if (foodProductionEffect != null) {
					// Remaining turns are start plus duration minus the current turn; for example,
					// start 10, duration 5 and turn 13 give 2, which uses the counted text, while
					// 1 or less uses the expiring text.
					int turnsLeft = (foodProductionEffect.StartTurn + foodProductionEffect.Duration) - GameController.CurrentTurn;
					string expireString = turnsLeft > 1 ? TextManager.TranslateFormatted("TT DP Event Effect", turnsLeft) : TextManager.Translate("TT DP Event Effect Will Expire");
					AddLineItem(hAgriculture, foodProductionEffect.Event.ScreenName, foodProductionEffect.Parameter.ToString() + "%", null, expireString, false);
				}
			}
			if (grazedFoodProduction > 0) {
				var hGrazing = AddMidLevelHeader(hProduction, "DP Grazing", grazedFoodProduction.ToString("F2"), null);
				var theMap = SMap.Current;
				// A new list is built before RemoveAll, so dropping the hexes with no flocks does
				// not alter the collection returned by GetGrazedHexes.
				var flockedHexes = new List<FoodSupplyHex>(settlement.PopManager.GetGrazedHexes());
				flockedHexes.RemoveAll(x => x.FlocksAllocated == 0);
				var allGrazingGroups = flockedHexes.Group((x, y) => theMap.GetBaseTerrain(x.Pos) == theMap.GetBaseTerrain(y.Pos));
				foreach(var grazeGroup in allGrazingGroups) {
					float totalProduction = 0;
					foreach(var graze in grazeGroup) {
						// Production per group is total flocks times FoodPerFlock; hexes with 2
						// and 3 flocks give 5 × FoodPerFlock.
						totalProduction += graze.FlocksAllocated * SettlementRules.FoodPerFlock;
					}
					if (totalProduction > 0.0f) {
						var terrain = theMap.GetBaseTerrain(grazeGroup[0].Pos);
						string groupName = terrain.ScreenName + " x " + grazeGroup.Count;
						string groupTooltip = TextManager.TranslateFormatted("TT DP Flocks Per Hex", terrain.Grazing);
						AddLineItem(hGrazing, groupName, totalProduction.ToString("F2"), null, groupTooltip, false);
					}
				}
			}
			// Checked with != 0, so a negative resource total still opens the section; every
			// claimed resource whose use type is food is then listed at its value.
			if (resourceFoodProduction != 0) {
				var hResources = AddMidLevelHeader(hProduction, "DP Resource Food", resourceFoodProduction.ToString("F2"), null);
				foreach(var resource in settlement.Territory.claimedResources) {
					if (resource.Resource.UseType == MapResource.Use.Food) {
						AddLineItem(hResources, resource.Resource.ScreenName, resource.Resource.Value.ToString("F2"), null, TextManager.Translate("TT DP Resource Food"),false);
					}
				}
			}
			
		}
		#endregion
		#region FinanceTab
		/// <summary>
		/// Creates the finance tab.
		/// </summary>
		private static void CreateFinanceTab() {

			// Clears the previous rows before the income and expense headers are reused.
			ReleaseItems();

			var settlement = CityCommon.CurrentSettlement;

			// The taxes figure combines farming and tax income; special taxes are counted
			// separately in the total.
			int taxIncome = settlement.GetFarmingIncome() + settlement.GetTaxIncome();
			int mineIncome = settlement.GetMineIncome();
			int resourceIncome = settlement.GetResourceIncome();
			int specialTaxes = settlement.GetSpecialTaxes();
			int tradeIncome = settlement.TradeManager.GetTotalExportValue();
			int internalTrade = settlement.TradeManager.GetInternalTradeValue();

			// The total is summed before the check below, so when income cannot be collected every
			// figure, including the total, is set to 0, the header shows 0 and no income subheader
			// is added.
			int totalIncome = taxIncome + mineIncome + resourceIncome + tradeIncome + internalTrade + specialTaxes;
			if (!settlement.Unrest.CanCollectIncome()) {
				specialTaxes = internalTrade = tradeIncome = resourceIncome = mineIncome = taxIncome = totalIncome = 0;
			}

			var hIncome = AddTopLevelHeader("DP Income", totalIncome, "IconFinancial");

			// income side
			if (taxIncome != 0) {
				// The subheader shows farming plus tax income, while the salt tax line beneath it
				// comes from GetSpecialTaxes, which adds to totalIncome separately.
				var taxPanel = AddMidLevelHeader(hIncome, "DP Taxes", taxIncome, null);
				// The getters are called again for the lines; this branch is skipped when income
				// is blocked because taxIncome was zeroed.
				AddLineItem(taxPanel, "DP Peoples Contributions", settlement.GetTaxIncome(), null);
				int grainTax = settlement.GetFarmingIncome();
				if (grainTax != 0) {
					AddLineItem(taxPanel, "DP Grain Tax", grainTax, null);
				}
				int saltTax = settlement.GetSpecialTaxes();
				if (saltTax != 0) {
					AddLineItem(taxPanel, "DP Salt Tax", saltTax, null);
				}
			}
			if (mineIncome != 0) {
				var minePanel = AddMidLevelHeader(hIncome, "DP Mining", mineIncome, null);
				// Only undamaged facilities with the mine-income capability are listed, each at
				// that capability's level.
				foreach(var facility in settlement.Facilities) {
					if (facility.IsDamaged == false && facility.Type.Has(CapabilityType.MineIncome)) {
						int income = facility.Type.Level(CapabilityType.MineIncome);
						AddLineItem(minePanel, facility.Type.ScreenName, income, null, false);
					}
				}
			}
			if (resourceIncome != 0) {
				var resourcePanel = AddMidLevelHeader(hIncome, "DP Resources", resourceIncome, null);
				foreach(var resource in settlement.Territory.claimedResources) {
					if (resource.Resource.UseType == MapResource.Use.Money) {
						AddLineItem(resourcePanel, resource.Resource.ScreenName, resource.Resource.Value, null, false);
					}
				}
			}
			if (tradeIncome != 0) {
				var hTrade = AddMidLevelHeader(hIncome, "DP Trade", tradeIncome, null);
				// Each export is labelled with its destination's name, or with StringDB.LOC[46]
				// when there is no destination, followed by the item name.
				List<TradeManager.ExportRecord> exports = settlement.TradeManager.GetExports();
				foreach(TradeManager.ExportRecord er in exports) {
					if (er.Destination != null) {
						AddLineItem(hTrade, er.Destination.Name + " : " + er.Item.ScreenName, er.Value, null, false);
					}
					else {
						AddLineItem(hTrade, StringDB.LOC[46] + " : " + er.Item.ScreenName, er.Value, null, false);
					}
				}
			}
			if (internalTrade != 0) {
				var hInetrnalTrade = AddMidLevelHeader(hIncome, "DP Internal Trade", internalTrade, null);
				List<TradeManager.ExportRecord> exports = settlement.TradeManager.GetInternalTrade();
				foreach(TradeManager.ExportRecord er in exports) {
					AddLineItem(hInetrnalTrade, er.Item.ScreenName, er.Value, null, false);
				}
			}

			// A blocking notice goes directly under the income header; the nobles' block takes
			// precedence, and the peasants' notice appears only when income is allowed but its
			// modifier is below 1.
			if (!settlement.Unrest.CanCollectIncome()) {
				AddLineItem(hIncome, "DP Nobles Block Income", string.Empty, null, true);
			}
			else if (settlement.Unrest.GetIncomeModifier() < 1.0f) {
				AddLineItem(hIncome, "DP Peasants Block Income", string.Empty, null, true);
			}
			// outgoings side

			int buildingUpkeep = 0;
			// Upkeep is split by whether a facility has an external building, and the two sums
			// feed separate subheaders.
			int specialBuildingUpkeep = 0;
			foreach(var facility in settlement.Facilities) {
				if (facility.ExtBuilding != null) {
					specialBuildingUpkeep += facility.Type.Upkeep;
				}
				else {
					buildingUpkeep += facility.Type.Upkeep;
				}
			}
			int unitUpkeep = 0;
			// Garrison upkeep is the sum of each unit's type upkeep cost.
			foreach(var unit in settlement.GarrisonStack.Units) {
				unitUpkeep += unit.UnitType.UpkeepCost;
			}
			// The expenses header always appears, even with all upkeep zero.
			int totalCosts = specialBuildingUpkeep + buildingUpkeep + unitUpkeep;

			var hOutgoings = AddTopLevelHeader("DP Expenses", totalCosts, "IconFinancial");
			if (buildingUpkeep != 0) {
				var hBuildings = AddMidLevelHeader(hOutgoings, "DP Internal Buildings", buildingUpkeep, null);
				foreach(var building in settlement.Facilities) {
					// Only internal buildings with positive upkeep get a line, so zero-upkeep
					// buildings are left out of the list.
					if (building.ExtBuilding == null && building.Type.Upkeep > 0) {
						AddLineItem(hBuildings, building.Type.ScreenName, building.Type.Upkeep, null, false);
					}
				}
			}
			if (specialBuildingUpkeep != 0) {
				var hBuildings = AddMidLevelHeader(hOutgoings, "DP External Buildings", specialBuildingUpkeep, null);
				foreach(var facility in settlement.Facilities) {
					if (facility.ExtBuilding != null && facility.Type.Upkeep > 0) {
						AddLineItem(hBuildings, facility.Type.ScreenName, facility.Type.Upkeep, null, false);
					}
				}
			}
			if (unitUpkeep != 0) {
				var hGarrison = AddMidLevelHeader(hOutgoings, "DP Garrison", unitUpkeep, null);
				foreach(var unit in settlement.GarrisonStack.Units) {
					AddLineItem(hGarrison, unit.UnitType.ScreenName, unit.UnitType.UpkeepCost, null, false);
				}
			}
		}
		#endregion

		#region UnrestTab

		/// <summary>
		/// Creates the unrest tab.
		/// </summary>
		private static void CreateUnrestTab() {
			// The noble header is created and filled first, then the peasant header, each by its
			// own builder.
			ReleaseItems();
			var settlement = CityCommon.CurrentSettlement;
			
			int nobleUnrest = settlement.Unrest.NobleUnrest;

			var hNobles = AddTopLevelHeader("DP Noble Unrest", nobleUnrest, "IconUnrestNoble");
			CreateNobleUnrestItmes(hNobles);
			
			int peasantUnrest = settlement.Unrest.PeasantUnrest;
			var hPeasants = AddTopLevelHeader("DP Peasant Unrest", peasantUnrest, "IconUnrestPeasant)");
			CreatePeasantUnrestItems(hPeasants);
		}

		/// <summary>
		/// Works in two passes: the loop totals the happiness, dissatisfaction and suppression
		/// subheaders, then the lines under each subheader are added. The loop walks every enum
		/// value from LocalFactors to Events by incrementing, which relies on those values being
		/// contiguous and usable as indexes into factors.
		/// </summary>
		private static void CreatePeasantUnrestItems(DetailPanelListItem peasantHeader) {
			var settlement = CityCommon.CurrentSettlement;
			var factors = settlement.Unrest.PeasantFactors;
			var happyEdicts = settlement.Owner.Edicts.GetEdictsWithEffect(EdictEffectType.PeasantUnrest);
			var cancelledEdicts = settlement.Owner.Edicts.GetCancelledEdictEffect(EdictEffectType.PeasantUnrest);

			int suppressionEffects = 0;
			int happinessEffects = 0;
			int unrestEffects = 0;

			for (var pf = UnrestManager.PeasantUnrestFactors.LocalFactors; pf <= UnrestManager.PeasantUnrestFactors.Events; pf++) {
				if (pf == UnrestManager.PeasantUnrestFactors.Armies || pf == UnrestManager.PeasantUnrestFactors.Authority) {
					// Suppression factors are stored with negative sign, so they are subtracted; a
					// factor of -3.4 rounds to -3 and adds 3 to suppression.
					suppressionEffects -= Mathf.RoundToInt(factors[(int) pf]);
				}
				else if (pf == UnrestManager.PeasantUnrestFactors.Edicts) {
					// Edicts count by sign: positive values add to dissatisfaction and negative
					// ones to happiness, truncated toward zero; -2.7 becomes -2 and adds 2 to
					// happiness.
					foreach(var edictEffect in happyEdicts) {
						if (edictEffect.second > 0.0f) {
							unrestEffects += (int) edictEffect.second;
						}
						else {
							happinessEffects += (-(int) edictEffect.second);
						}
					}
					if (cancelledEdicts > 0) {
						unrestEffects += (int) cancelledEdicts;
					}
					else if (cancelledEdicts < 0) {
						happinessEffects += (-(int) cancelledEdicts);
					}
				}
				else if (pf == UnrestManager.PeasantUnrestFactors.Buildings) {
					// Buildings are totalled from the capabilities of undamaged facilities rather
					// than from the stored factor, matching the building lines added further down.
					foreach(var fac in CityCommon.CurrentSettlement.Facilities) {
						if (fac.IsDamaged) {
							continue;
						}
						foreach(var cap in fac.Type.Capabilities) {
							var ability = cap.Ability;
							if (ability == CapabilityType.PeasantHappiness) {
								happinessEffects += cap.Level;
							}
							else if (ability == CapabilityType.SuppressPeasants) {
								suppressionEffects += cap.Level;
							}
							else if (ability == CapabilityType.PeasantUnrest) {
								unrestEffects += cap.Level;
							}
						}
					}
				}
				else if (pf == UnrestManager.PeasantUnrestFactors.Events) {
					// Events are also totalled from the settlement's event effects: positive
					// parameters count as unrest, zero and negative as happiness.
					foreach(var ee in CityCommon.CurrentSettlement.EventEffects) {
						if (ee.Effect == EventEffectType.PeasantUnrest) {
							if (ee.Parameter > 0) {
								unrestEffects += (int) ee.Parameter;
							}
							else {
								happinessEffects += (-((int) ee.Parameter));
							}
						}
					}
				}
				else {
					// Any other factor counts by sign after rounding; 1.6 adds 2 to
					// dissatisfaction, while -0.4 rounds to 0 and adds nothing.
					if (factors[(int) pf] > 0) {
						unrestEffects += Mathf.RoundToInt(factors[(int) pf]);
					}
					else {
						happinessEffects -= Mathf.RoundToInt(factors[(int) pf]);
					}
				}
			}

			// The three subheaders are created or reused with the totals before any lines are
			// placed in them.
			var peasantHappy = AddMidLevelHeader(peasantHeader, "DP Peasant Happiness", happinessEffects, null);
			var peasantUnrest = AddMidLevelHeader(peasantHeader, "DP Peasant Dissatisfaction", unrestEffects, null);
			var peasantSuppress = AddMidLevelHeader(peasantHeader, "DP Peasant Suppression", suppressionEffects, null);

			// Each stored factor gives a line only when its rounded value is nonzero; food supply
			// and population appear here only when positive.
			int localFactors = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.LocalFactors]);
			if (localFactors != 0) {
				AddLineItem(peasantUnrest, "DP Local Factors", localFactors, null, TextManager.Translate("TT DP Peasant Local Factors"));
			}

			int milServiceUnrest = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.MilitaryService]);
			if (milServiceUnrest != 0) {
				AddLineItem(peasantUnrest, "DP Military Service", milServiceUnrest, null, TextManager.Translate("TT DP Peasant Military Service"));
			}

			int laborUnrest = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.LaborService]);
			if (laborUnrest != 0) {
				AddLineItem(peasantUnrest, "DP Labor Service", laborUnrest, null, TextManager.Translate("TT DS Labor Service"));
			}

			int foodShortUnrest = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.FoodSupply]);
			if (foodShortUnrest > 0) {
				AddLineItem(peasantUnrest, "DP Food Shortage", foodShortUnrest, null, TextManager.Translate("TT DS Food Shortage"));
			}

			int crowding = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.Population]);
			if (crowding > 0) {
				AddLineItem(peasantUnrest, "DP Overcrowding Unrest", crowding, null, TextManager.Translate("TT DP Overcrowding"));
			}
			
			int prevGrievances = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.PreviousGrievances]);
			if (prevGrievances != 0) {
				AddLineItem(peasantUnrest, "DP Previous Grievances", prevGrievances, null, TextManager.Translate("TT DP Previous Grievences"));
			}
			int factionModifier = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.Faction]);
			if (factionModifier > 0) {
				AddLineItem(peasantUnrest, "DP Faction Effect", factionModifier, null, TextManager.Translate("DP TT Peasant Unrest Faction Effect"));
			}
			// With negativeEffects false, events with zero or positive parameters are listed here
			// unchanged.
			if (factors[(int) UnrestManager.PeasantUnrestFactors.Events] != 0) {
				AddEventEffectsInt(peasantUnrest, EventEffectType.PeasantUnrest, false, false);
			}

			// Happiness factors are stored as negatives, so they are negated for display; a leader
			// factor of -2 shows as 2.
			int leaderUnrest = -Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.Leaders]);
			if (leaderUnrest != 0) {
				AddLineItem(peasantHappy, "DP Leadership", leaderUnrest, null, TextManager.Translate("TT DP Peasant Leader Unrest"));
			}

			int cultureHappiness = -Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.Culture]);
			if (cultureHappiness != 0) {
				AddLineItem(peasantHappy, "DP Culture", cultureHappiness, null, TextManager.Translate("TT DP Peasant Culture Effect"));
			}
			int homeless = -Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.NewHome]);
			if (homeless != 0) {
				AddLineItem(peasantHappy, "DP New Home", homeless, null, TextManager.Translate("TT DP Peasant New Home"));
			}
			// A negative food factor means surplus and is shown as a positive happiness line; -3
			// shows as 3.
			int foodShortage = Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.FoodSupply]);
			if (foodShortage < 0) {
				AddLineItem(peasantHappy, "DP Food Surplus", -foodShortage, null, TextManager.Translate("TT DP Food Surplus"));
			}
			// The faction factor goes to dissatisfaction when positive and to happiness when
			// negative, so it appears under at most one of them.
			int factionEffect = -Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.Faction]);
			if (factionEffect > 0) {
				AddLineItem(peasantHappy, "DP Faction Effect", factionEffect, null, TextManager.Translate("DP TT Peasant Happiness Faction Effect"));
			}
			if (factors[(int) UnrestManager.PeasantUnrestFactors.Events] != 0) {
				// Events with negative parameters are negated so the happiness lines show positive
				// numbers.
				AddEventEffectsInt(peasantHappy, EventEffectType.PeasantUnrest, true, true);
			}

			// Army and authority factors are negated for display, matching how the suppression
			// total subtracted them.
			int armiesSupress = -Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.Armies]);
			if (armiesSupress != 0) {
				AddLineItem(peasantSuppress, "DP Armies", armiesSupress, null, TextManager.Translate("TT DP Peasant Army Suppression"));
			}

			int authoritySuppress = -Mathf.RoundToInt(factors[(int) UnrestManager.PeasantUnrestFactors.Authority]);
			if (authoritySuppress != 0) {
				AddLineItem(peasantSuppress, "DP Authority", authoritySuppress, null, TextManager.Translate("TT DP Peasant Authority Suppression"));
			}

			// here - scan for all facilities that are things
			foreach(var fac in CityCommon.CurrentSettlement.Facilities) {
				if (fac.IsDamaged) {
					continue;
				}
				foreach(var cap in fac.Type.Capabilities) {
					var ability = cap.Ability;
					if (ability == CapabilityType.PeasantHappiness) {
						AddLineItem(peasantHappy, fac.Type.ScreenName, cap.Level, null, TextManager.Translate("TT DP Peasant Building Happiness"), false);
					}
					else if (ability == CapabilityType.SuppressPeasants) {
						AddLineItem(peasantSuppress, fac.Type.ScreenName, cap.Level, null, TextManager.Translate("TT DP Peasant Building Suppression"), false);
					}
					else if (ability == CapabilityType.PeasantUnrest) {
						AddLineItem(peasantUnrest, fac.Type.ScreenName, cap.Level, null, TextManager.Translate("TT DP Peasant Building Dissatisfaction"), false);
					}
				}
			}

			// Edicts are listed by the same sign rule used for the totals, with the same
			// truncation.
			foreach(var ee in happyEdicts) {
				if (ee.second > 0) {
					AddLineItem(peasantUnrest, ee.first.ScreenName, (int) ee.second, null, TextManager.Translate("TT DP Peasant Edict Effect"), false);
				}
				else {
					AddLineItem(peasantHappy, ee.first.ScreenName, (-(int) ee.second), null, TextManager.Translate("TT DP Peasant Edict Effect"), false);
				}
			}
			// Cancelled edict effects get a single line, under dissatisfaction when positive or
			// happiness when negative, and none at zero.
			if (cancelledEdicts > 0) {
				AddLineItem(peasantUnrest, "DP Cancelled Edict Effects", (int) cancelledEdicts, null, TextManager.Translate("TT DP Peasant Cancelled Edicts Disatisfaction"), true);
			}
			else if (cancelledEdicts < 0) {
				AddLineItem(peasantHappy, "DP Cancelled Edict Effects", (-(int) cancelledEdicts), null, null, true);
			}
			// The consequences block is added last so it follows the three subheaders in the
			// peasant header.
			CreatePeasantUnrestEffects(peasantHeader);
		}

		/// <summary>
		/// Mirrors the peasant builder with noble factors; RecentlyCaptured is counted as
		/// suppression alongside armies and authority.
		/// </summary>
		private static void CreateNobleUnrestItmes(DetailPanelListItem nobleHeader) {
			var settlement = CityCommon.CurrentSettlement;
			var factors = settlement.Unrest.NobleFactors;
			var happyEdicts = settlement.Owner.Edicts.GetEdictsWithEffect(EdictEffectType.NobleUnrest);
			var cancelledEdicts = settlement.Owner.Edicts.GetCancelledEdictEffect(EdictEffectType.NobleUnrest);

			int suppressionEffects = 0;
			int happinessEffects = 0;
			int unrestEffects = 0;

			// The same contiguous enum walk from LocalFactors to Events indexes factors by each
			// value's integer.
			for (var nf = UnrestManager.NobleUnrestFactors.LocalFactors; nf <= UnrestManager.NobleUnrestFactors.Events; nf++) {
				if (nf == UnrestManager.NobleUnrestFactors.Armies ||
					nf == UnrestManager.NobleUnrestFactors.Authority ||
					nf == UnrestManager.NobleUnrestFactors.RecentlyCaptured) {
					suppressionEffects -= Mathf.RoundToInt(factors[(int) nf]);
				}
				else if (nf == UnrestManager.NobleUnrestFactors.Buildings) {
					foreach(var fac in CityCommon.CurrentSettlement.Facilities) {
						if (fac.IsDamaged) {
							continue;
						}
						foreach(var cap in fac.Type.Capabilities) {
							var ability = cap.Ability;
							if (ability == CapabilityType.NobleHappiness) {
								happinessEffects += cap.Level;
							}
							else if (ability == CapabilityType.SuppressNobles) {
								suppressionEffects += cap.Level;
							}
							else if (ability == CapabilityType.NobleUnrest) {
								unrestEffects += cap.Level;
							}
						}
					}
				}
				else if (nf == UnrestManager.NobleUnrestFactors.Edicts) {
					foreach(var edictEffect in happyEdicts) {
						if (edictEffect.second > 0.0f) {
							unrestEffects += (int) edictEffect.second;
						}
						else {
							happinessEffects += (-(int) edictEffect.second);
						}
					}
					if (cancelledEdicts > 0) {
						unrestEffects += (int) cancelledEdicts;
					}
					else if (cancelledEdicts < 0) {
						happinessEffects += (-(int) cancelledEdicts);
					}
				}
				else if (nf == UnrestManager.NobleUnrestFactors.Events) {
					foreach(var ee in CityCommon.CurrentSettlement.EventEffects) {
						if (ee.Effect == EventEffectType.NobleUnrest) {
							if (ee.Parameter > 0) {
								unrestEffects += (int) ee.Parameter;
							}
							else {
								happinessEffects += (-((int) ee.Parameter));
							}
						}
					}
				}
				else {
					if (factors[(int) nf] > 0) {
						unrestEffects += Mathf.RoundToInt(factors[(int) nf]);
					}
					else {
						happinessEffects -= Mathf.RoundToInt(factors[(int) nf]);
					}
				}
			}

			var nobleHappy = AddMidLevelHeader(nobleHeader, "DP Noble Happiness", happinessEffects, null);
			var nobleUnrest = AddMidLevelHeader(nobleHeader, "DP Noble Dissatisfaction", unrestEffects, null);
			var nobleSuppress = AddMidLevelHeader(nobleHeader, "DP Noble Suppression", suppressionEffects, null);

			// Dissatisfaction lines include distance to capital and insufficient authority, each
			// only when the rounded factor is nonzero.
			int localFactors = Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.LocalFactors]);
			if (localFactors != 0) {
				AddLineItem(nobleUnrest, "DP Local Factors", localFactors, null, TextManager.Translate("TT DP Noble Local Factors"));
			}

			int distanceToCap = Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.DistanceToCapital]);
			if (distanceToCap != 0) {
				AddLineItem(nobleUnrest, "DP Distance To Capital", distanceToCap, null, TextManager.Translate("TT DP Noble Distance To Capital"));
			}

			int noAuthority = Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.InsufficientAuthority]);
			if (noAuthority != 0) {
				AddLineItem(nobleUnrest, "DP Insufficient Authority", noAuthority, null, TextManager.Translate("TT DP Insufficient Authoriy"));
			}

			int milServiceUnrest = Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.MilitaryService]);
			if (milServiceUnrest != 0) {
				AddLineItem(nobleUnrest, "DP Military Service", milServiceUnrest, null, TextManager.Translate("TT DP Noble Military Service"));
			}

			int prevGrievances = Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.PreviousGrievances]);
			if (prevGrievances != 0) {
				AddLineItem(nobleUnrest, "DP Previous Grievances", prevGrievances, null, TextManager.Translate("TT DP Previous Grievences"));
			}

			int factionmodifier = Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.Faction]);
			if (factionmodifier > 0) {
				AddLineItem(nobleUnrest, "DP Faction Effect", factionmodifier, null, TextManager.Translate("TT DP Faction Unrest Penalty"));
			}
			if (factors[(int) UnrestManager.NobleUnrestFactors.Events] != 0) {
				AddEventEffectsInt(nobleUnrest, EventEffectType.NobleUnrest, false, false);
			}

			int leadership = -Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.Leaders]);
			if (leadership != 0) {
				AddLineItem(nobleHappy, "DP Leadership", leadership, null, TextManager.Translate("TT DP Noble Leader Effect"));
			}

			int luxury = -Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.LuxuryItems]);
			if (luxury != 0) {
				// The count of luxury items is the luxury happiness divided by
				// NobleUnrestLuxuryFactor and rounded; a luxury value of 6 with a factor of 2
				// shows "3".
				string numLuxItems = Mathf.RoundToInt(luxury / SettlementRules.NobleUnrestLuxuryFactor).ToString();
				// The count is inserted into the translated text with string.Format, and the
				// result is not translated again.
				string luxurygroup = string.Format(TextManager.Translate("DP Luxury"), numLuxItems);
				AddLineItem(nobleHappy, luxurygroup, luxury, null, GetLuxuryItemsTooltip(), false);
			}

			int cultureHappiness = -Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.Culture]);
			if (cultureHappiness != 0) {
				AddLineItem(nobleHappy, "DP Culture", cultureHappiness, null, TextManager.Translate("TT DP Noble Culture Effect"));
			}

			int homeless = -Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.NewHome]);
			if (homeless != 0) {
				AddLineItem(nobleHappy, "DP New Home", homeless, null, true);
			}
			int factionEffect = -Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.Faction]);
			if (factionEffect > 0) {
				AddLineItem(nobleHappy, "DP Faction Effect", factionEffect, null,TextManager.Translate("TT DP New Home"), true);
			}
			if (factors[(int) UnrestManager.NobleUnrestFactors.Events] != 0) {
				AddEventEffectsInt(nobleHappy, EventEffectType.NobleUnrest, true, true);
			}

			int armiesSupress = -Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.Armies]);
			if (armiesSupress != 0) {
				AddLineItem(nobleSuppress, "DP Armies", armiesSupress, null, TextManager.Translate("TT DP Noble Army Authority"), true);
			}

			// Authority is rounded without negation and negated when shown, which gives the same
			// displayed value as the other suppression lines.
			int authoritySuppress = Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.Authority]);
			if (authoritySuppress != 0) {
				AddLineItem(nobleSuppress, "DP Authority", -(authoritySuppress), null, TextManager.Translate("TT DP Noble Suppresion Authority"), true);
			}


			// The recently-captured factor is negated for display like the other suppression
			// factors.
			int recentlyCaptured = -Mathf.RoundToInt(factors[(int) UnrestManager.NobleUnrestFactors.RecentlyCaptured]);
			if (recentlyCaptured != 0) {
				AddLineItem(nobleSuppress, "DP Recently Captured", recentlyCaptured, null, TextManager.Translate("TT DP Recently Captured"), true);
			}

			// here - scan for all facilities that are things
			foreach(var fac in CityCommon.CurrentSettlement.Facilities) {
				if (fac.IsDamaged) {
					continue;
				}
				foreach(var cap in fac.Type.Capabilities) {
					var ability = cap.Ability;
					if (ability == CapabilityType.NobleHappiness) {
						AddLineItem(nobleHappy, fac.Type.ScreenName, cap.Level, null, TextManager.Translate("TT DP Noble Building Happiness"), false);
					}
					else if (ability == CapabilityType.SuppressNobles) {
						AddLineItem(nobleSuppress, fac.Type.ScreenName, cap.Level, null, TextManager.Translate("TT DP Noble Building Suppression"), false);
					}
					else if (ability == CapabilityType.NobleUnrest) {
						AddLineItem(nobleUnrest, fac.Type.ScreenName, cap.Level, null, TextManager.Translate("TT DP Noble Building Disatisfaction"), false);
					}
				}
			}

			// Positive edict values go under dissatisfaction and the rest under happiness with
			// their sign flipped; every edict line uses the same tooltip.
			foreach(var ee in happyEdicts) {
				string tooltip = TextManager.Translate("TT DP Edict Unrest Effect");
				if (ee.second > 0) {
					AddLineItem(nobleUnrest, ee.first.ScreenName, (int) ee.second, null, tooltip, false);
				}
				else {
					AddLineItem(nobleHappy, ee.first.ScreenName, (-(int) ee.second), null, tooltip, false);
				}
			}
			if (cancelledEdicts > 0) {
				AddLineItem(nobleUnrest, "DP Cancelled Edict Effects", (int) cancelledEdicts, null, TextManager.Translate("TT DP Noble Cancelled Edicts Disatisfaction"), true);
			}

			else if (cancelledEdicts < 0) {
				AddLineItem(nobleHappy, "DP Cancelled Edict Effects", (-(int) cancelledEdicts), null, true);
			}

			// The consequences block is added last under the noble header.
			CreateNobleUnrestEffects(nobleHeader);
		}

		/// <summary>
		/// Gets the luxury items tooltip.
		/// </summary>
		/// <returns>The luxury items tooltip.</returns>
		private static string GetLuxuryItemsTooltip() {
			// Only luxury items are kept: none gives the no-luxury text, one gives a formatted
			// text with its name, and more give a heading followed by one name per line.
			var luxuryItems = CityCommon.CurrentSettlement.TradeManager.ItemsAvailable;
			luxuryItems.RemoveAll(x => x.Luxury == false);
			if (luxuryItems.Count == 0) {
				return TextManager.Translate("TT DP No Luxury Items");
			}
			if (luxuryItems.Count == 1) {
				return TextManager.TranslateFormatted("TT DP One Luxury", luxuryItems[0].ScreenName);
			}
			string retVal = TextManager.Translate("TT DP List Luxuries");
			foreach(var luxury in luxuryItems) {
				retVal += "\n" + luxury.ScreenName;
			}
			return retVal;
		}

		/// <summary>
		/// Creates the noble unrest effects.
		/// </summary>
		/// <param name="nobleHeader">Noble header.</param>
		private static void CreateNobleUnrestEffects(DetailPanelListItem nobleHeader) {
			// Lists what the current noble unrest causes; for a noble-rebel, peasant-rebel or
			// bandit faction the method returns without adding anything.
			var settlement = CityCommon.CurrentSettlement;
			// if we are a rebel, do not show unrest info, it's irrelevant
			var fac = settlement.Owner.Faction;
			if (fac.IsNobleRebel || fac.IsPeasantRebel || fac.IsBandit) {
				return;
			}
			var unrest = settlement.Unrest;
			bool taxReduced = unrest.CanCollectIncome() == false;
			bool noRecruits = unrest.CanRecruitNobles() == false;
			// Each flag compares current noble unrest with a threshold from SettlementRules.
			bool openToJoinRev = unrest.NobleUnrest >= SettlementRules.MinNobleUnrestForNewRevolt;
			bool willJoinRev = unrest.NobleUnrest >= SettlementRules.MinNobleUnrestToJoinRevolt;
			// Joining a revolt is shown only when some active player's faction is rebelling
			// against this settlement's faction.
			if (Player.Players.Exists(x => x.Active && x.Faction.RebellionAgainst == fac) == false) {
				willJoinRev = false;
			}
			// The effects subheader is created only when at least one flag is set, so a calm
			// settlement gets no empty block.
			if (taxReduced || noRecruits || willJoinRev || openToJoinRev) {
				var mainPanel = AddMidLevelHeader(nobleHeader, "DP Noble Effects", string.Empty, null);
				if (taxReduced) {
					AddLineItem(mainPanel, "DP Taxes Blocked", string.Empty, null, true);
				}
				if (noRecruits) {
					AddLineItem(mainPanel, "DP Noble Recruitment Blocked", string.Empty, null, true);
				}
				if (willJoinRev) {
					AddLineItem(mainPanel, "DP May Join Noble Rebellion", string.Empty, null, true);
				}
				if (openToJoinRev) {
					AddLineItem(mainPanel, "DP Nobles May Rebel", string.Empty, null, true);
				}
			}
		}
		/// <summary>
		/// The peasant counterpart; it adds a reduced-tax flag based on the income modifier and a
		/// bandit-danger flag.
		/// </summary>
		private static void CreatePeasantUnrestEffects(DetailPanelListItem peasantHeader) {
			var settlement = CityCommon.CurrentSettlement;
			// if we are a rebel, do not show unrest info, it's irrelevant
			var fac = settlement.Owner.Faction;
			if (fac.IsNobleRebel || fac.IsPeasantRebel || fac.IsBandit) {
				return;
			}
			var unrest = settlement.Unrest;
			bool underPaid = unrest.GetIncomeModifier() < 1.0f;
			bool noRecruits = unrest.CanRecruitPeasants() == false;
			bool openToJoinRev = unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewRevolt;
			bool willJoinRev = unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestToJoinRevolt;
			// Joining a revolt is shown only when some active player belongs to a noble-rebel
			// faction.
			if (Player.Players.Exists(x => x.Active && x.Faction.IsNobleRebel) == false) {
				willJoinRev = false;
			}
			// The bandit warning uses its own threshold and can appear even when no other flag is
			// set.
			bool openToPods = unrest.PeasantUnrest >= SettlementRules.MinPeasantUnrestForNewBandits;
			if (underPaid || noRecruits || willJoinRev || openToJoinRev || openToPods) {
				var mainPanel = AddMidLevelHeader(peasantHeader, "DP Peasant Effects", string.Empty, null);
				if (underPaid) {
					AddLineItem(mainPanel, "DP Taxes Reduced", string.Empty, null, true);
				}
				if (noRecruits) {
					AddLineItem(mainPanel, "DP Peasant Recruitment Blocked", string.Empty, null, true);
				}
				if (willJoinRev) {
					AddLineItem(mainPanel, "DP May Join Peasant Rebellion", string.Empty, null, true);
				}
				if (openToJoinRev) {
					AddLineItem(mainPanel, "DP Peasants May Rebel", string.Empty, null, true);
				}
				if (openToPods) {
					AddLineItem(mainPanel, "DP Danger of Bandits", string.Empty, null, true);
				}
			}
		}

		#endregion

		#region PopulationTab

		/// <summary>
		/// Creates the population tab.
		/// </summary>
		private static void CreatePopulationTab() {
			// Clears previous rows before building the population, growth and labour headers.
			ReleaseItems();
			var settlement = CityCommon.CurrentSettlement;
			var popManager = settlement.PopManager;

			// The population header and its peasants line both show the total population.
			var hMain = AddTopLevelHeader("DP Population", popManager.TotalPopulation, "IconLabour");
			AddLineItem(hMain, "DP Peasants", popManager.TotalPopulation, null);

			// growth rate
			var hGrowth = AddTopLevelHeader("DP Growth", popManager.GetProjectedGrowthRate().ToString("F2"), "IconLabour");

			float foodModifier = SettlementRules.GetGrowthModifierForFood(
				popManager.GetProjectedFoodProduction(), popManager.FoodNeeded);
			// A non-negative modifier is shown as surplus together with the overcrowding
			// multiplier, for example "x 0.85"; a negative one is shown alone as a shortage.
			if (foodModifier >= 0.0f) {
				AddLineItem(hGrowth, "DP Food Surplus", foodModifier.ToString("F2"), null, true);
				float overcrowdingFactor = SettlementRules.GetOvercrowdingGrowthFactor(popManager.TotalPopulation, popManager.MaxPopulation);
				string overcrowding = "x " + overcrowdingFactor.ToString("F2");
				AddLineItem(hGrowth, "DP Overcrowding", overcrowding, null, true);
			}
			else {
				AddLineItem(hGrowth, "DP Food Shortage", foodModifier.ToString("F2"), null, true);
			}


			// labour allocation
			const int labourTaskCount = 9;
			// The labour total sums allocations for tasks 1 to 8; the None slot at index 0 is left
			// out, and labourTaskCount bounds the loop.
			int totalLabour = 0;
			var allocation = popManager.GetLaborAllocation();
			for (PopulationManager.LabourTask lb = PopulationManager.LabourTask.None + 1; (int) lb < labourTaskCount; lb++) {
				totalLabour += allocation[(int) lb];
			}

			var hLabour = AddTopLevelHeader("DP Labor", totalLabour, "IconLabour");

			// Each working task with a nonzero allocation gets a line, labelled through
			// GameTextHelper.
			for (PopulationManager.LabourTask lb = PopulationManager.LabourTask.None + 1; (int) lb < labourTaskCount; lb++) {
				short allocRow = allocation[(int) lb];
				if (allocRow != 0) {
					AddLineItem(hLabour, GameTextHelper.LaborAllocToString(lb), allocRow, null, false);
				}
			}

			// Unassigned workers, the None slot, are listed last and only when positive.
			var unEmployedTask = PopulationManager.LabourTask.None;
			if (allocation[(int) unEmployedTask] > 0) {
				AddLineItem(hLabour, GameTextHelper.LaborAllocToString(unEmployedTask), allocation[(int) unEmployedTask], null, false);
			}
		}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Formats the amount as an integer string and defers to the string overload.
		/// </summary>
		private static DetailPanelListItem AddTopLevelHeader(string name, int amount, string iconName) {
			return AddTopLevelHeader(name, amount.ToString(), iconName);
		}

		/// <summary>
		/// Top headers are found by game object name, which is set to the untranslated key; a
		/// header is created once and reused afterwards, so its text and icons are set only on
		/// creation.
		/// </summary>
		private static DetailPanelListItem AddTopLevelHeader(string name, string amount, string iconName) {
			int showTab = GetActiveTabNumber();
			DetailPanelListItem topLevel = topLevelHeaders.Find(x => x.gameObject.name == name);
			if (topLevel == null) {
				DetailPanelListItem element = DetailPanelListItem.Allocate(topLevelTemplate, listTable);
				element.gameObject.name = name;
				element.SetText(TextManager.Translate(name));
				element.SetNumber(amount, showTab);
				// turn off the icons if they do not match the icon name.
				foreach(string subIcon in topLevelHeaderIconName) {
					UISprite icon = element.gameObject.GetComponentInChild<UISprite>(subIcon, true);
					if (icon != null) {
						icon.enabled = (iconName == subIcon);
					}
				}
				element.SetGradient(showTab);
				topLevelHeaders.Add(element);
				return element;
			}
			else {
				// Reuse reactivates the header, updates its number in the current tab's column,
				// and calls ChildChanged so the list can refresh.
				topLevel.gameObject.SetActive(true);
				topLevel.SetNumber(amount, showTab);
				topLevel.ChildChanged();
				return topLevel;
			}
		}

		private static int GetActiveTabNumber() {
			// Finance maps to 0, food to 1 and unrest to 2; labour and a null tab both fall
			// through to 3.
			int showTab = activeTab == financeTab ? 0 : (activeTab == foodTab ? 1 : (activeTab == unrestTab ? 2 : 3));
			return showTab;
		}

		private static DetailPanelListItem AddMidLevelHeader(DetailPanelListItem parent, string name, int amount, string iconName) {
			return AddMidLevelHeader(parent, name, amount.ToString(), iconName);
		}

		/// <summary>
		/// Mid headers are also found by untranslated name; on creation they are added under parent
		/// and recorded, and the name is set afterwards so the lookup matches next time.
		/// </summary>
		private static DetailPanelListItem AddMidLevelHeader(DetailPanelListItem parent, string name, string amount, string iconName) {
			int showTab = GetActiveTabNumber();
			
			DetailPanelListItem midLevel = midLevelHeaders.Find(x => x.gameObject.name == name);
			if (midLevel == null) {
				DetailPanelListItem element = DetailPanelListItem.Allocate(midLevelTemplate, listTable);
				element.SetText(TextManager.Translate(name));
				element.SetNumber(amount, showTab);
				element.SetGradient(showTab);
				parent.AddItem(element);
				midLevelHeaders.Add(element);
				element.gameObject.name = name;
				return element;
			}
			else {
				// A reused header is reactivated, its number updated and its old lines released,
				// and parent is told a child changed; it is not added to parent again.
				midLevel.gameObject.SetActive(true);
				midLevel.SetNumber(amount, showTab);
				midLevel.ReleaseChildren();
				parent.ChildChanged();
				return midLevel;
			}
		}

		private static DetailPanelListItem AddLineItem(DetailPanelListItem parent, string name, int amount, string iconName, bool translateName = true) {
			return AddLineItem(parent, name, amount, iconName, null, translateName);
		}

		private static DetailPanelListItem AddLineItem(DetailPanelListItem parent, string name, int amount, string iconName, string toolTip, bool translateName = true){
			return AddLineItem(parent, name, amount.ToString(), iconName, toolTip, translateName);
		}

		private static DetailPanelListItem AddLineItem(DetailPanelListItem parent, string name, string amount, string iconName, bool translateName = true) {
			return AddLineItem(parent, name, amount, iconName, null, translateName);
		}

		/// <summary>
		/// Line items are never cached: each call allocates a new row that ReleaseItems later
		/// releases. translateName false is used for names that are already display text.
		/// </summary>
		private static DetailPanelListItem AddLineItem(DetailPanelListItem parent, string name, string amount, string iconName, string toolTip, bool translateName = true) {
			DetailPanelListItem de = DetailPanelListItem.Allocate(lineItemTemplate, listTable);
			int showTab = GetActiveTabNumber();
			if (translateName) {
				de.SetText(TextManager.Translate(name));
			}
			else {
				de.SetText(name);
			}
			de.SetNumber(amount, showTab);
			de.SetGradient(showTab);
			de.ToolTip = toolTip;
			// The new line goes before the first child that has its own ChildItems, so plain lines
			// stay ahead of nested subheaders; with children [line, subheader] the line is
			// inserted at index 1.
			int indx = -1;
			for (int i = 0; i < parent.ChildItems.Count; i++) {
				if (parent.ChildItems[i].ChildItems != null) {
					indx = i;
					break;
				}
			}
			if (indx != -1) {
				parent.InsertItem(indx, de);
			}
			else {
				parent.AddItem(de);
			}
			return de;
		}

		/// <summary>
		/// negativeEffects selects parameters below zero (true) or zero and above (false), and
		/// negateEffects flips the sign shown; a parameter of -4 with both true shows 4. The value
		/// is truncated toward zero.
		/// </summary>
		private static void AddEventEffectsInt(DetailPanelListItem parent, EventEffectType eff, bool negativeEffects, bool negateEffects) {
			CoreGame.Settlements.Settlement s = CityCommon.CurrentSettlement;
			foreach(var ee in s.EventEffects) {
				if (ee.Effect == eff && (ee.Parameter < 0.0f) == negativeEffects) {
					int param = (int) ee.Parameter;
					if (negateEffects) {
						param = -param;
					}
					AddLineItem(parent, ee.Event.ScreenName, param, null, GetEffectTooltip(ee), false);
				}
			}
		}

		private static string GetEffectTooltip(EventEffectRecord eer) {
			// Unlike the food tab's check, any positive number of remaining turns uses the counted
			// text; zero or less uses the expiring text.
			int turnsLeft = (eer.StartTurn + eer.Duration) - GameController.CurrentTurn;
			string expireString = turnsLeft > 0 ?
				TextManager.TranslateFormatted("TT DP Event Effect", turnsLeft) :
				TextManager.Translate("TT DP Event Effect Will Expire");
			return expireString;
		}
		/// <summary>
		/// Empties the list for a rebuild while keeping cached headers: inactive children are
		/// skipped, top and mid headers are hidden with their lines released, other rows are
		/// released, and non-list objects are destroyed.
		/// </summary>
		private static void ReleaseItems() {
			List<GameObject> children = listTable.gameObject.GetListOfChildren();
			foreach(var go in children) {
				if (go.activeInHierarchy == false) {
					continue;
				}
				var item = go.GetComponent<DetailPanelListItem>();
				if (item != null) {
					if (topLevelHeaders.Contains(item)) {
						go.SetActive(false);
						// The child items are copied into a new list first, so releasing from item
						// does not change the collection being walked.
						List<ExpandableListItem> expandableList = new List<ExpandableListItem>(item.ChildItems);
						foreach(ExpandableListItem eli in expandableList) {
							DetailPanelListItem curItem = eli.GetComponent<DetailPanelListItem>();
							// A subheader under a top header loses its lines and is hidden but
							// stays cached for AddMidLevelHeader to reuse.
							if (midLevelHeaders.Contains(curItem)) {
								eli.ReleaseChildren();
								eli.gameObject.SetActive(false);
							}
							else {
								item.ReleaseChild(curItem);
							}
						}
					}
					else if (midLevelHeaders.Contains(item)) {
						go.SetActive(false);
						item.ReleaseChildren();
					}
					else {
						item.Release();
					}
				}
				else {
					GameObject.Destroy(go);
				}
			}
		}
		#endregion
	}
}
