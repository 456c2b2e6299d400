/*
 * Runs the settlement recruitment screen. It shows one row of unit cards for each recruitment pool
 * that has unit types available, and up to eight cards for units already standing in the chosen
 * recruitment hex; it creates or cancels units through SettlementHelper. Start builds everything
 * once from prefab templates, Open rebuilds the rows for CityCommon.CurrentSettlement, and Close
 * hides them, so Open must follow Start. All state is static; selecting a card opens an inline
 * description panel under its row. Update and a CityPanelAnimator callback animate that panel's
 * height and re-lay the rows, and hidden rows are kept in free lists for reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Irrelevant.Assets.Scripts.UI.City
{
	/// <summary>
	/// A MonoBehaviour only so that Update can run; Start adds one instance to CreateHUD.anchor_CC,
	/// and EnablePanels switches its enabled flag so Update ticks only while the screen is open.
	/// </summary>
	internal class Recruitment : MonoBehaviour
	{
		/// <summary>
		/// One on-screen pool row cloned from a template's children. It is built hidden; Activate
		/// then fills it with unit types and with counter dots for pool points. UnitRecruited,
		/// PoolPointsUsed and RecruitmentCancelled change FreeInPool, and each of them redraws the
		/// dots.
		/// </summary>
		private class RecruitPoolUI
		{
			/// <summary>
			/// Counter shared by all rows that gives each row a distinct UniqueTag in construction
			/// order, starting at 0.
			/// </summary>
			private static int nextTag;
			private const int baseDepth = 10;
			/// <summary>
			/// Width and height of the template's background sprite; Size.y is the vertical step
			/// used to stack rows in the scroll panel.
			/// </summary>
			public UnityEngine.Vector2 Size;
			public UnityEngine.GameObject RootObject;
			public readonly int UniqueTag;
			/// <summary>
			/// Index into SettlementRules.RecruitmentPools, not into activePools; it is the index
			/// passed to PopManager queries.
			/// </summary>
			public int PoolIndex;
			public List<Assets.Scripts.CoreTypes.UnitType> UnitTypes;
			/// <summary>
			/// Number of card slots found in the template; ClearRecruitmentPools compares it with
			/// smallPoolSize to choose the free list a row returns to.
			/// </summary>
			public int NumSlots;
			/// <summary>
			/// Counter dot i is shown when i &lt; TotalInPool, and it gets the available colour
			/// when i &lt; FreeInPool.
			/// </summary>
			public int TotalInPool;
			public int FreeInPool;
			public bool IsNaval;
			private UnityEngine.GameObject poolNameLabelObject;
			private UnityEngine.GameObject messageLabelObject;
			private UnityEngine.GameObject backgroundObject;
			private List<UnityEngine.GameObject> counterDotObjects = new List<UnityEngine.GameObject>();
			private List<UnityEngine.GameObject> unitBlankObjects = new List<UnityEngine.GameObject>();
			private List<UnityEngine.GameObject> unitCardObjects = new List<UnityEngine.GameObject>();
			private UILabel poolNameLabel;
			private UILabel messageLabel;
			private List<UISprite> counterDots = new List<UISprite>();
			private List<UISprite> unitBlanks = new List<UISprite>();
			private List<Assets.Scripts.UI.HUD.UnitCard> unitCards = new List<Assets.Scripts.UI.HUD.UnitCard>();
			private UILabel nextAvailableLabel;
			private UISprite nextAvailableTurns;
			/// <summary>
			/// Local position of the template background; it is subtracted from every cloned child
			/// so that the background sits at the row root's origin.
			/// </summary>
			private UnityEngine.Vector3 bgOffset;
			/// <summary>
			/// Measures the template background, creates an empty root under parent at local z -2,
			/// clones the template children into it, and leaves the row inactive until Activate.
			/// </summary>
			public RecruitPoolUI(UnityEngine.GameObject template, UnityEngine.GameObject parent)
			{
				this.UniqueTag = Recruitment.RecruitPoolUI.nextTag++;
				// The template must contain this background sprite: its size becomes Size and its
				// position becomes the offset removed from every clone.
				UISprite componentInChild = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UISprite>(template, "SlicedSprite (G_SlicedScrollPosition)", false);
				UnityEngine.Transform transform = componentInChild.transform;
				this.Size = new UnityEngine.Vector2((float)componentInChild.width, (float)componentInChild.height);
				this.bgOffset = transform.localPosition;
				this.RootObject = NGUITools.AddChild(parent);
				this.RootObject.name = "Recruitment Pool Root";
				Assets.Scripts.UnityUtils.ObjectHelper.SetLocalZ(this.RootObject, -2f);
				this.CreateParts(template);
				NGUITools.SetActive(this.RootObject, false);
			}
			/// <summary>
			/// Refills a new or recycled row. The loop runs over the slot count, so only the first
			/// NumSlots types get cards, and slots without a type show their blank sprite. Example:
			/// 2 types in a 4-slot row show cards 0 and 1 and blanks 2 and 3.
			/// </summary>
			public void Activate(float yPos, string name, int numUnits, List<Assets.Scripts.CoreTypes.UnitType> types, int poolIndex)
			{
				this.PoolIndex = poolIndex;
				this.TotalInPool = numUnits;
				this.FreeInPool = numUnits;
				// The row counts as naval if any of its types is naval, and that decides which hex
				// SetAvailableUnitsInPools checks for space. The empty list used for blocked pools
				// gives false.
				this.IsNaval = types.Exists((Assets.Scripts.CoreTypes.UnitType x) => x.IsNaval);
				this.UnitTypes = types;
				this.poolNameLabel.text = name;
				this.SetPoolDots();
				for (int i = 0; i < this.unitBlankObjects.Count; i++)
				{
					if (i < types.Count)
					{
						Assets.Scripts.UI.NGUI.NGUIUtils.EnableObjectAndSprites(this.unitCardObjects[i], true);
						Assets.Scripts.UI.HUD.UnitCardHelper.CustomizeCard(this.unitCardObjects[i], types[i]);
						// A recycled card may still be highlighted from its last use, so the
						// selection is cleared here.
						this.unitCards[i].Select(false);
						this.unitCards[i].Tooltip = null;
						this.unitBlanks[i].enabled = false;
					}
					else
					{
						Assets.Scripts.UI.NGUI.NGUIUtils.EnableObjectAndSprites(this.unitCardObjects[i], false);
						this.unitBlanks[i].enabled = true;
					}
				}
				// Hides any unrest message left from an earlier use; ShowMessage turns it back on
				// after this call when needed.
				NGUITools.SetActive(this.messageLabelObject, false);
				Assets.Scripts.UnityUtils.ObjectHelper.SetLocalY(this.RootObject, yPos);
				NGUITools.SetActive(this.RootObject, true);
			}
			public void Deactivate()
			{
				NGUITools.SetActive(this.RootObject, false);
			}
			public void ResetTotalsInPool(int newVal)
			{
				// Sets both counts to newVal, which undoes earlier deductions; callers then
				// reapply the points in use through DeductRecruitedUnitsFromPools.
				this.TotalInPool = (this.FreeInPool = newVal);
				this.SetPoolDots();
			}
			public void ShowMessage(string msg)
			{
				this.messageLabel.text = msg;
				NGUITools.SetActive(this.messageLabelObject, true);
			}
			public void SetCardSelected(int index, bool toggle)
			{
				this.unitCards[index].Select(toggle);
			}
			/// <summary>
			/// Called after a successful recruit so that the dots show one more used point.
			/// </summary>
			public void UnitRecruited()
			{
				Debugging.MyDebug.Assert(this.FreeInPool > 0, "UI", "Recruiting unit when no free pool slots");
				this.FreeInPool--;
				this.SetPoolDots();
			}
			/// <summary>
			/// Subtracts points already in use and clamps at zero. Example: total 3 and used 5 give
			/// FreeInPool 0, so every dot shows the used colour.
			/// </summary>
			public void PoolPointsUsed(int used)
			{
				this.FreeInPool -= used;
				if (this.FreeInPool < 0)
				{
					this.FreeInPool = 0;
				}
				this.SetPoolDots();
			}
			/// <summary>
			/// Gives back the point taken by UnitRecruited when a unit recruited this turn is
			/// cancelled.
			/// </summary>
			public void RecruitmentCancelled()
			{
				this.FreeInPool++;
				this.SetPoolDots();
			}
			/// <summary>
			/// Greys each card the player cannot recruit now. With no space or no free pool point,
			/// all cards are greyed. Otherwise a type stays enabled only if it is affordable, fits
			/// the settlement's population, meets its requirements and can stand on the terrain of
			/// its target hex. Each check runs only while canRecruit is still true.
			/// </summary>
			public void SetAvailableUnits(int money, bool spaceAvailable)
			{
				if (!spaceAvailable || this.FreeInPool == 0)
				{
					for (int i = 0; i < this.UnitTypes.Count; i++)
					{
						this.unitCards[i].Greyed = true;
					}
				}
				else
				{
					Assets.Scripts.CoreGame.Settlements.Settlement currentSettlement = CityCommon.CurrentSettlement;
					int population = currentSettlement.PopManager.TotalPopulation;
					for (int j = 0; j < this.UnitTypes.Count; j++)
					{
						Assets.Scripts.CoreTypes.UnitType unitType = this.UnitTypes[j];
						bool canRecruit = unitType.RecruitmentCost <= money;
						// Example: a PopulationCost of 3 against a TotalPopulation of 2 greys the
						// card even when there is enough money.
						if (canRecruit && unitType.PopulationCost > population)
						{
							canRecruit = false;
						}
						if (canRecruit && !unitType.Requirements.Met(currentSettlement.Square, currentSettlement.Owner))
						{
							canRecruit = false;
						}
						if (canRecruit)
						{
							Terrain.TerrainType terrain;
							// Naval types are checked against the hex found by
							// FindNavalRecruitmentHex; land types are checked against the selected
							// recruitment location.
							if (unitType.IsNaval)
							{
								terrain = Terrain.SMap.Current.GetTerrain(Recruitment.navalRecruitmentHex);
							}
							else
							{
								terrain = Terrain.SMap.Current.GetTerrain(Recruitment.currentRecruitmentHex);
							}
							// A terrain cost equal to int.MaxValue, or a crossing-only flag at the
							// hex's move-class index, greys the card.
							if (unitType.MoveClass.TerrainCosts[terrain.MoveClassIndex] == 2147483647 || unitType.MoveClass.CrossingOnly[terrain.MoveClassIndex])
							{
								canRecruit = false;
							}
						}
						this.unitCards[j].Greyed = !canRecruit;
					}
				}
			}
			/// <summary>
			/// Availability is read back from the greyed state, so it is only current after
			/// SetAvailableUnits has run.
			/// </summary>
			public bool IsAvailable(int typeIndex)
			{
				return !this.unitCards[typeIndex].Greyed;
			}
			/// <summary>
			/// Clones every direct child of the template into the row, shifted by bgOffset, and
			/// sorts the clones into fields by the template child's name. Sprites get depth 11; the
			/// background is lowered to 10 and the pool name raised to 13. Counter dots and slots
			/// are collected in template child order, which fixes their index order.
			/// </summary>
			private void CreateParts(UnityEngine.GameObject template)
			{
				foreach (UnityEngine.Transform transform in template.transform)
				{
					UnityEngine.GameObject gameObject = NGUITools.AddChild(this.RootObject, transform.gameObject);
					gameObject.transform.localPosition = transform.gameObject.transform.localPosition - this.bgOffset;
					gameObject.transform.localScale = transform.gameObject.transform.localScale;
					UISprite component = gameObject.GetComponent<UISprite>();
					// Children without a UISprite keep their own depth.
					if (component != null)
					{
						component.depth = 11;
					}
					string name = transform.name;
					switch (name)
					{
					case "Label RecruitmentOn":
						this.poolNameLabelObject = gameObject;
						this.poolNameLabel = gameObject.GetComponent<UILabel>();
						this.poolNameLabel.depth = 13;
						break;
					case "Message Label":
						this.messageLabelObject = gameObject;
						this.messageLabel = gameObject.GetComponent<UILabel>();
						break;
					case "SlicedSprite (G_SlicedScrollPosition)":
						this.backgroundObject = gameObject;
						// component is the UISprite fetched above, so this case relies on the
						// background clone having one.
						component.depth = 10;
						break;
					case "Sprite (Icon Counter)":
						this.counterDotObjects.Add(gameObject);
						this.counterDots.Add(gameObject.GetComponent<UISprite>());
						break;
					case "Sprite (Icon Recruitment)":
						this.unitBlankObjects.Add(gameObject);
						this.unitBlanks.Add(gameObject.GetComponent<UISprite>());
						break;
					case "Label Next":
						this.nextAvailableLabel = gameObject.GetComponent<UILabel>();
						break;
					case "Sprite (Turns)":
						this.nextAvailableTurns = gameObject.GetComponent<UISprite>();
						break;
					}
				}
				// The slot count is the number of recruitment icon children in the template.
				this.NumSlots = this.unitBlankObjects.Count;
				this.CreateUnitCards();
			}
			/// <summary>
			/// Builds one clickable small card at each slot position, with sprites at depth 12 so
			/// they draw above the blanks at 11. Both lists are replaced, so this must run once,
			/// after the blanks have been collected. The cards cannot be dragged; a left click
			/// toggles selection and a right click recruits directly.
			/// </summary>
			private void CreateUnitCards()
			{
				this.unitCardObjects = new List<UnityEngine.GameObject>(this.unitBlankObjects.Count);
				this.unitCards = new List<Assets.Scripts.UI.HUD.UnitCard>(this.unitBlankObjects.Count);
				for (int i = 0; i < this.unitBlankObjects.Count; i++)
				{
					UnityEngine.GameObject gameObject = NGUITools.AddChild(this.RootObject);
					gameObject.name = "Recruitable Type Card " + i;
					gameObject.transform.localPosition = this.unitBlankObjects[i].transform.localPosition;
					UnityEngine.BoxCollider boxCollider = gameObject.AddComponent<UnityEngine.BoxCollider>();
					// This BoxCollider, sized to a small card, is what lets the card receive
					// clicks.
					boxCollider.size = new UnityEngine.Vector3((float)Assets.Scripts.UI.HUD.UnitCardHelper.SmallCardWidth, (float)Assets.Scripts.UI.HUD.UnitCardHelper.SmallCardHeight, 0f);
					Assets.Scripts.UI.HUD.UnitCardHelper.AddCardSprites(gameObject, 12, true);
					Assets.Scripts.UI.HUD.UnitCard item = gameObject.AddComponent<Assets.Scripts.UI.HUD.UnitCard>();
					this.unitCards.Add(item);
					item.Init(true);
					item.Clicked += new Assets.Scripts.UI.HUD.UnitCard.CardAction(this.uc_Clicked);
					item.RightClicked += new Assets.Scripts.UI.HUD.UnitCard.CardAction(this.uc_RightClicked);
					item.CanDrag = false;
					this.unitCardObjects.Add(gameObject);
				}
			}
			/// <summary>
			/// Example: with TotalInPool 4, FreeInPool 1 and six dots, dots 0 to 3 are shown, dot 0
			/// in the available colour and dots 1 to 3 in the used colour, and dots 4 and 5 are
			/// hidden.
			/// </summary>
			public void SetPoolDots()
			{
				for (int i = 0; i < this.counterDotObjects.Count; i++)
				{
					if (i < this.TotalInPool)
					{
						NGUITools.SetActive(this.counterDotObjects[i], true);
						if (i < this.FreeInPool)
						{
							this.counterDots[i].color = UISettings.Instance.availabiltyIcon_Ok;
						}
						else
						{
							this.counterDots[i].color = UISettings.Instance.availabiltyIcon_Used;
						}
					}
					else
					{
						NGUITools.SetActive(this.counterDotObjects[i], false);
					}
				}
				// The next-available text appears only when the pool has points but none are free;
				// the turn count comes from PopManager for PoolIndex.
				if (this.FreeInPool > 0 || this.TotalInPool == 0)
				{
					this.nextAvailableLabel.enabled = false;
					this.nextAvailableTurns.enabled = false;
				}
				else
				{
					int turnsUntilNextPoolUnitAvailableIn = CityCommon.CurrentSettlement.PopManager.GetTurnsUntilNextPoolUnitAvailableIn(this.PoolIndex);
					this.nextAvailableLabel.text = Data_Management.TextManager.TranslateFormatted("UI Next Available In", turnsUntilNextPoolUnitAvailableIn);
					this.nextAvailableLabel.enabled = true;
					this.nextAvailableTurns.enabled = true;
				}
			}
			/// <summary>
			/// A right click on an enabled card recruits at once without opening the description;
			/// the card's position in unitCards is the type index.
			/// </summary>
			private void uc_RightClicked(Assets.Scripts.UI.HUD.UnitCard uc, bool modifier)
			{
				if (!uc.Greyed)
				{
					int typeIndex = this.unitCards.IndexOf(uc);
					Recruitment.RecruitUnit(this, typeIndex);
				}
			}
			/// <summary>
			/// Toggles selection: a selected card is deselected, and any other card becomes the
			/// single selection across all rows.
			/// </summary>
			private void uc_Clicked(Assets.Scripts.UI.HUD.UnitCard uc, bool modifier)
			{
				int typeIndex = this.unitCards.IndexOf(uc);
				Recruitment.SelectRecruitmentType(this, typeIndex, !uc.Selected);
			}
		}
		/// <summary>
		/// The component whose Update animates the description panel.
		/// </summary>
		private static Recruitment Instance;
		private static bool initialized;
		private static UnityEngine.GameObject centralPanel;
		private static UnityEngine.GameObject infoPanel;
		private static UnityEngine.GameObject recruitPanel;
		private static UnityEngine.GameObject rpTemplate;
		private static UnityEngine.GameObject rp2Template;
		private static UnityEngine.GameObject recruitScrollPanel;
		private static UnityEngine.GameObject scrollPanel2;
		private static UnityEngine.GameObject recruitHolder;
		/// <summary>
		/// Eight fixed positions for units already in the recruitment hex; slot i is bound to the
		/// child named CardPosition with number i+1.
		/// </summary>
		private static UnityEngine.GameObject[] recruitedBlanks = new UnityEngine.GameObject[8];
		/// <summary>
		/// recruitedUnitCards[i] is the UnitCard component on recruitedCardDummies[i].
		/// </summary>
		private static Assets.Scripts.UI.HUD.UnitCard[] recruitedUnitCards = new Assets.Scripts.UI.HUD.UnitCard[8];
		private static UnityEngine.GameObject[] recruitedCardDummies = new UnityEngine.GameObject[8];
		private static UnityEngine.GameObject iDescriptionTemplate;
		private static UnityEngine.GameObject iDescriptionAnimator;
		private static CityPanelAnimator IDPanelAnimatorInstance;
		private static UILabel recLocationLabel;
		private static UIButton changeLocationLeft;
		private static UIButton changeLocationRight;
		/// <summary>
		/// Local y of the description border sprite in its template; it is subtracted when placing
		/// the panel and when attaching the advanced details.
		/// </summary>
		private static float iDescriptionBaseOffset;
		/// <summary>
		/// Current animated height of the description panel; it moves toward
		/// IDescriptionTargetHeight in steps of 10 each frame.
		/// </summary>
		private static float IDescriptionHeight;
		/// <summary>
		/// Panel height sized for the tallest description among the open row's types, without the
		/// advanced details.
		/// </summary>
		private static float IDescriptionHeightForPool;
		private static float IDDescriptionMinHeight;
		private static float IDescriptionTargetHeight;
		/// <summary>
		/// Last offset reported by the animator; the visible part of the panel is
		/// IDescriptionHeight minus this.
		/// </summary>
		private static float IDPanelOffset;
		/// <summary>
		/// Local y of the bottom of the row the panel hangs from.
		/// </summary>
		private static float IDPanelTop;
		/// <summary>
		/// Clip region of the main scroll panel, captured once at start-up: y is its centre and w
		/// its height, used to find its top and bottom edges.
		/// </summary>
		private static UnityEngine.Vector4 clippedArea;
		/// <summary>
		/// Rows move between the two free lists and activePools; activePools holds the shown rows
		/// in on-screen order.
		/// </summary>
		private static List<RecruitPoolUI> smallPools = new List<RecruitPoolUI>();
		private static List<RecruitPoolUI> largePools = new List<RecruitPoolUI>();
		private static List<RecruitPoolUI> activePools = new List<RecruitPoolUI>();
		/// <summary>
		/// Local y of the first row; each further row is placed Size.y lower.
		/// </summary>
		private static float scrollPanelTop = 240f;
		private static Assets.Scripts.Terrain.SPos currentRecruitmentHex;
		/// <summary>
		/// Set to (-1, -1) when the settlement has no facility for the naval pool;
		/// SetAvailableUnitsInPools tests X against -1.
		/// </summary>
		private static Assets.Scripts.Terrain.SPos navalRecruitmentHex;
		/// <summary>
		/// The selection, as an index into activePools and into that row's UnitTypes; both are -1
		/// when nothing is selected.
		/// </summary>
		private static int selectedPoolIndex = -1;
		private static int selectedTypeIndex = -1;
		/// <summary>
		/// Index into the settlement description's RecruitmentLocations; it is kept across
		/// reopenings unless Open gets freshOpen.
		/// </summary>
		private static int recLocationIndex;
		private static UILabel labelAttack;
		private static UILabel labelArmour;
		private static UILabel labelDefense;
		private static UILabel labelMissile;
		private static UILabel labelMorale;
		private static UILabel labelMovement;
		private static UILabel labelCost;
		private static UILabel labelUpkeep;
		private static UILabel labelDescription;
		private static UILabel labelUnitType;
		private static int originalDescriptionTextHeight;
		/// <summary>
		/// These name the row and type shown in the description panel, or -1 when it is closed; the
		/// next pair holds a selection to open once the closing animation ends.
		/// </summary>
		private static int currentIDescriptionPool;
		private static int currentIDescriptionType;
		private static int nextIDescriptionPool;
		private static int nextIDescriptionType;
		private static UIButton recruitButton;
		private static UIButton advancedDetailsButton;
		private static bool IDActive;
		private static UISprite IDPanelBorderSprite;
		private static int originalIDBorderHeight;
		/// <summary>
		/// Slot counts of the two templates, read from the first row built from each.
		/// </summary>
		private static int smallPoolSize;
		private static int largePoolSize;
		private static Assets.Scripts.UI.NGUI.TabSet tabs;
		private static Assets.Scripts.UI.NGUI.UITabBase activeTab;
		private static Assets.Scripts.UI.NGUI.UITabBase lastActiveTab;
		private static Assets.Scripts.UI.NGUI.UITabBase recruitTab;
		private static bool advancedDetailsOpen;
		private static int advanceDetailsPanelHeight;
		public Recruitment()
		{
		}
		/// <summary>
		/// Builds the screen once. The order matters: later steps use controls found while loading
		/// the prefabs, and the rows need the scroll panel.
		/// </summary>
		public static void Start()
		{
			if (Recruitment.initialized)
			{
				return;
			}
			Recruitment.LoadPanelPrefabs();
			Recruitment.LinkupControls();
			Recruitment.CreateRecruitedCardDummies();
			Recruitment.InitRecruitmentPools();
			Recruitment.CreateTabSet();
			Recruitment.AddTooltips();
			Recruitment.Instance = CreateHUD.anchor_CC.AddComponent<Recruitment>();
			Recruitment.initialized = true;
		}
		/// <summary>
		/// Refreshes the screen for the current settlement. The description is marked closed, and
		/// the naval hex is found before the rows are built, because OpenRecruitmentLocation greys
		/// naval cards by that hex. The tab is cleared, then set to the last active tab, or to the
		/// recruit tab when there is none.
		/// </summary>
		public static void Open(bool freshOpen)
		{
			Recruitment.currentIDescriptionPool = (Recruitment.currentIDescriptionType = -1);
			Recruitment.FindNavalRecruitmentHex();
			Recruitment.AddRecruitmentPools();
			if (freshOpen)
			{
				Recruitment.OpenRecruitmentLocation(0);
			}
			else
			{
				Recruitment.OpenRecruitmentLocation(Recruitment.recLocationIndex);
			}
			Recruitment.advancedDetailsOpen = false;
			Recruitment.EnablePanels(true);
			Recruitment.tabs.SetActiveTab(null);
			if (Recruitment.lastActiveTab != null)
			{
				Recruitment.tabs.SetActiveTab(Recruitment.lastActiveTab);
			}
			else
			{
				Recruitment.tabs.SetActiveTab(Recruitment.recruitTab);
			}
		}
		/// <summary>
		/// Hides the existing-unit cards, turns off the panels and the Update component, and
		/// detaches the shared advanced details panel if it hangs on the description.
		/// </summary>
		public static void Close()
		{
			foreach (UnityEngine.GameObject go in Recruitment.recruitedCardDummies)
			{
				Assets.Scripts.UI.NGUI.NGUIUtils.EnableObjectAndSprites(go, false);
			}
			Recruitment.EnablePanels(false);
			Recruitment.EnsureAdvancedDetailsPanelDetached();
		}
		/// <summary>
		/// Attaches the central panel at z 0 and the recruit and info panels at z -1, in front of
		/// it. The pool and description templates are loaded but not attached, and only their named
		/// dummy children are kept as clone sources.
		/// </summary>
		private static void LoadPanelPrefabs()
		{
			string centralPrefabFilename = "UI/Panels/UI_Settlement_Management/Panel_CenterUnitPanel";
			Recruitment.centralPanel = CreateHUD.LoadAndAttachPanel(centralPrefabFilename, CreateHUD.anchor_CC);
			Assets.Scripts.UnityUtils.ObjectHelper.SetLocalZ(Recruitment.centralPanel, 0f);
			string recruitPrefabFilename = "UI/Panels/UI_Settlement_Management/Panel_CenterUnitTabRecruit";
			Recruitment.recruitPanel = CreateHUD.LoadAndAttachPanel(recruitPrefabFilename, CreateHUD.anchor_CC);
			Assets.Scripts.UnityUtils.ObjectHelper.SetLocalZ(Recruitment.recruitPanel, -1f);
			string infoPrefabFilename = "UI/Panels/UI_Settlement_Management/Panel_CenterUnitTabDetails";
			Recruitment.infoPanel = CreateHUD.LoadAndAttachPanel(infoPrefabFilename, CreateHUD.anchor_CC);
			Assets.Scripts.UnityUtils.ObjectHelper.SetLocalZ(Recruitment.infoPanel, -1f);
			string smallPoolPrefabFilename = "UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentSegment";
			GameObject smallPoolPanel = CreateHUD.LoadTemplatePanel(smallPoolPrefabFilename);
			Recruitment.rpTemplate = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(smallPoolPanel, "Dummy TopRecruitmentSegment", false);
			string largePoolPrefabFilename = "UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentx2Segment";
			GameObject largePoolPanel = CreateHUD.LoadTemplatePanel(largePoolPrefabFilename);
			Recruitment.rp2Template = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(largePoolPanel, "Dummy TopRecruitmentx2Segment", false);
			string descriptionPrefabFilename = "UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentInfoSegment";
			Recruitment.iDescriptionTemplate = CreateHUD.LoadTemplatePanel(descriptionPrefabFilename);
			Recruitment.FindComponents();
			Recruitment.AddComponents();
			Recruitment.GetSizes();
		}
		/// <summary>
		/// The animator on the scroll panel reports position changes to PostionPoolsAndDescription
		/// and calls DescriptionPanelClosed when a close finishes, which is how a queued reopen
		/// happens.
		/// </summary>
		private static void AddComponents()
		{
			CityPanelAnimator cityPanelAnimator = Recruitment.recruitScrollPanel.AddComponent<CityPanelAnimator>();
			Recruitment.IDPanelAnimatorInstance = cityPanelAnimator;
			cityPanelAnimator.SetCallback(new CityPanelAnimator.PositionChanged(Recruitment.PostionPoolsAndDescription), new Action(Recruitment.DescriptionPanelClosed));
		}
		/// <summary>
		/// Both opening and closing hide the description panel and clear IDActive, so the screen
		/// always starts with no description shown.
		/// </summary>
		private static void EnablePanels(bool toggle)
		{
			NGUITools.SetActive(Recruitment.centralPanel, toggle);
			NGUITools.SetActive(Recruitment.iDescriptionAnimator, false);
			Recruitment.IDActive = false;
			Recruitment.Instance.enabled = toggle;
			if (!toggle)
			{
				Recruitment.tabs.SetActiveTab(null);
			}
		}
		/// <summary>
		/// Finds controls by child name in the loaded prefabs. The second scroll panel is moved
		/// under the first so that it scrolls with the rows, and the description dummy is moved
		/// under the second panel, whose clip region SetDescriptionPanelClipArea uses to reveal it
		/// gradually.
		/// </summary>
		private static void FindComponents()
		{
			UIButton componentInChild = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UIButton>(Recruitment.centralPanel, "Button Exit", true);
			CityCommon.SetAsCloseCenterPanelButton(componentInChild);
			Recruitment.recruitScrollPanel = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(Recruitment.recruitPanel, "Scroll Panel", true);
			List<UnityEngine.GameObject> listOfChildren = Assets.Scripts.UnityUtils.ObjectHelper.GetListOfChildren(Recruitment.recruitScrollPanel, false);
			UIPanel component = Recruitment.recruitScrollPanel.GetComponent<UIPanel>();
			Recruitment.clippedArea = component.finalClipRegion;
			Recruitment.recruitHolder = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(Recruitment.centralPanel, "UnitCardHolder", true);
			Recruitment.scrollPanel2 = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(Recruitment.recruitPanel, "Scroll Panel 2", true);
			Recruitment.scrollPanel2.transform.parent = Recruitment.recruitScrollPanel.transform;
			Recruitment.scrollPanel2.transform.localScale = UnityEngine.Vector3.one;
			Assets.Scripts.UnityUtils.ObjectHelper.SetLocalZ(Recruitment.scrollPanel2, 1f);
			Recruitment.iDescriptionAnimator = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(Recruitment.iDescriptionTemplate, "Dummy TopRecruitmentInfoSegment", false);
			Recruitment.iDescriptionAnimator.transform.parent = Recruitment.scrollPanel2.transform;
			Recruitment.iDescriptionAnimator.transform.localScale = UnityEngine.Vector3.one;
			Recruitment.IDPanelBorderSprite = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UISprite>(Recruitment.iDescriptionAnimator, "SlicedSprite (G_SlicedScrollPosition)", true);
			Recruitment.originalIDBorderHeight = Recruitment.IDPanelBorderSprite.height;
			Recruitment.iDescriptionBaseOffset = Recruitment.IDPanelBorderSprite.transform.localPosition.y;
			float borderHeight = Recruitment.IDPanelBorderSprite.height;
			// All three heights start at the template border height; SetIDPanelHeightForPool
			// raises them for longer text.
			Recruitment.IDDescriptionMinHeight = (Recruitment.IDescriptionHeight = (Recruitment.IDescriptionHeightForPool = borderHeight));
			Recruitment.labelArmour = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Armour", true);
			Recruitment.labelAttack = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Attack", true);
			Recruitment.labelMissile = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label MissleStrenght", true);
			Recruitment.labelDefense = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Defense", true);
			Recruitment.labelMorale = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Morale", true);
			Recruitment.labelMovement = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Movement", true);
			Recruitment.labelCost = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Cost", false);
			Recruitment.labelUpkeep = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Upkeep", false);
			Recruitment.labelDescription = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Unit Description", false);
			Recruitment.originalDescriptionTextHeight = Recruitment.labelDescription.height;
			Recruitment.labelUnitType = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.iDescriptionAnimator, "Label Unit Type", false);
			Recruitment.recruitButton = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UIButton>(Recruitment.iDescriptionAnimator, "Image Button BuildUnit", true);
			Recruitment.advancedDetailsButton = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UIButton>(Recruitment.iDescriptionAnimator, "Image Button AdvancedDetails", true);
			// Description sprites go to depth 6 and labels to depth 7.
			Assets.Scripts.UI.NGUI.NGUIUtils.SetDepths<UISprite>(Recruitment.iDescriptionAnimator, 6);
			Assets.Scripts.UI.NGUI.NGUIUtils.SetDepths<UILabel>(Recruitment.iDescriptionAnimator, 7);
			Recruitment.recLocationLabel = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UILabel>(Recruitment.centralPanel, "Label RecruitmentLocation", true);
			Recruitment.changeLocationLeft = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UIButton>(Recruitment.centralPanel, "Image Button CycleRecruitmentLeft", true);
			Recruitment.changeLocationRight = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<UIButton>(Recruitment.centralPanel, "Image Button CycleRecruitmentRight", true);
		}
		private static void GetSizes()
		{
		}
		/// <summary>
		/// Both location arrows share one handler, which tells them apart by the clicked object.
		/// </summary>
		private static void LinkupControls()
		{
			Assets.Scripts.UI.NGUI.EventListenerEx.Get(Recruitment.changeLocationLeft.gameObject).onClick += new UIEventListener.VoidDelegate(Recruitment.ChangeLocationButtonHandler);
			Assets.Scripts.UI.NGUI.EventListenerEx.Get(Recruitment.changeLocationRight.gameObject).onClick += new UIEventListener.VoidDelegate(Recruitment.ChangeLocationButtonHandler);
			Assets.Scripts.UI.NGUI.EventListenerEx.Get(Recruitment.recruitButton.gameObject).onClick += new UIEventListener.VoidDelegate(Recruitment.RecruitButtonHandler);
			Assets.Scripts.UI.NGUI.EventListenerEx.Get(Recruitment.advancedDetailsButton.gameObject).onClick += new UIEventListener.VoidDelegate(Recruitment.AdvancedDetailsButtonHandler);
		}
		private static void AddTooltips()
		{
			Custom.NGUI.OETooltip.AddSimpleToolTipToObject(Recruitment.changeLocationLeft.gameObject, "TT Change Recruitment Location");
			Custom.NGUI.OETooltip.AddSimpleToolTipToObject(Recruitment.changeLocationRight.gameObject, "TT Change Recruitment Location");
			// The labels and icons get colliders so that they receive the hover events their
			// tooltips need.
			Assets.Scripts.UI.NGUI.NGUIUtils.AddCollider(Recruitment.labelCost.gameObject);
			Custom.NGUI.OETooltip.AddSimpleToolTipToLabel(Recruitment.labelCost, "TT Cost To Recruit");
			Assets.Scripts.UI.NGUI.NGUIUtils.AddCollider(Recruitment.labelUpkeep.gameObject);
			Custom.NGUI.OETooltip.AddSimpleToolTipToLabel(Recruitment.labelUpkeep, "TT Upkeep");
			UnityEngine.GameObject costIcon = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(Recruitment.iDescriptionAnimator, "Sprite (Icon Cost)", false);
			Assets.Scripts.UI.NGUI.NGUIUtils.AddCollider(costIcon);
			Custom.NGUI.OETooltip.AddSimpleToolTipToObject(costIcon, "TT Cost To Recruit");
			UnityEngine.GameObject upkeepIcon = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(Recruitment.iDescriptionAnimator, "Sprite (Icon Upkeep)", false);
			Assets.Scripts.UI.NGUI.NGUIUtils.AddCollider(upkeepIcon);
			Custom.NGUI.OETooltip.AddSimpleToolTipToObject(upkeepIcon, "TT Upkeep");
		}
		/// <summary>
		/// The recruit tab is the only tab added; ActiveChanged copies the active tab into
		/// activeTab.
		/// </summary>
		private static void CreateTabSet()
		{
			Recruitment.tabs = new Assets.Scripts.UI.NGUI.TabSet();
			Recruitment.tabs.ActiveChanged += new Action(Recruitment.tabs_ActiveChanged);
			Recruitment.lastActiveTab = null;
			Recruitment.activeTab = null;
			Recruitment.recruitTab = Assets.Scripts.UnityUtils.ObjectHelper.GetComponentInChild<Assets.Scripts.UI.NGUI.UIColorTab>(Recruitment.centralPanel, "Recruit Tab", true);
			Recruitment.recruitTab.SetLabelText(Neutronium.StringDB.LOC[13]);
			Recruitment.tabs.AddTab(Recruitment.recruitTab, Recruitment.recruitPanel);
		}
		/// <summary>
		/// The label text is a localised prefix plus the location's ScreenName; recLocationIndex
		/// must be valid for the current settlement.
		/// </summary>
		private static void SetRecruitmentLocationLabel()
		{
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			Assets.Scripts.Models.SettlementDescription.RecruitmentLocation recruitmentLocation = settlement.SettlementDescription.RecruitmentLocations[Recruitment.recLocationIndex];
			string locationText = string.Empty + Neutronium.StringDB.LOC[1] + " : " + recruitmentLocation.ScreenName;
			Recruitment.recLocationLabel.text = locationText;
		}
		/// <summary>
		/// Switches land recruitment to a location. It turns the location into a map hex relative
		/// to the settlement square, shows the units already there, regreys the pool cards for that
		/// hex's space and terrain, then updates the recruit button. RecruitUnit and
		/// CancelRecruitment call this again to refresh after their changes.
		/// </summary>
		private static void OpenRecruitmentLocation(int locationIndex)
		{
			Recruitment.recLocationIndex = locationIndex;
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			Assets.Scripts.Models.SettlementDescription.RecruitmentLocation recruitmentLocation = settlement.SettlementDescription.RecruitmentLocations[locationIndex];
			Assets.Scripts.Terrain.SPos position = recruitmentLocation.GetPosition(settlement.Square);
			Recruitment.SetRecruitmentLocationLabel();
			Recruitment.currentRecruitmentHex = position;
			Recruitment.ShowExistingUnitsInHex(position);
			Recruitment.SetAvailableUnitsInPools();
			Recruitment.SetRecruitmentButton();
		}
		/// <summary>
		/// With a naval row selected, the label and existing-unit cards switch to the facility hex
		/// and the location arrows are disabled. Otherwise the land location label and its units
		/// are restored.
		/// </summary>
		private static void SetNavalRecruitment(bool state)
		{
			if (state)
			{
				Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPool navalRecPool = Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPools.Find((Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPool x) => x.IsNaval);
				Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
				Assets.Scripts.CoreGame.Settlements.Facility facility = settlement.Facilities.Find((Assets.Scripts.CoreGame.Settlements.Facility x) => x.Type.Has(navalRecPool.Capability));
				Recruitment.recLocationLabel.text = facility.Type.ScreenName;
				Recruitment.ShowExistingUnitsInHex(Recruitment.navalRecruitmentHex);
				Recruitment.changeLocationLeft.isEnabled = false;
				Recruitment.changeLocationRight.isEnabled = false;
			}
			else
			{
				Recruitment.SetRecruitmentLocationLabel();
				Recruitment.ShowExistingUnitsInHex(Recruitment.currentRecruitmentHex);
				Recruitment.changeLocationLeft.isEnabled = true;
				Recruitment.changeLocationRight.isEnabled = true;
			}
		}
		/// <summary>
		/// Uses the square of the building of the first facility that has the naval pool's
		/// capability; the hex stays (-1, -1) when the naval pool or such a facility is missing.
		/// </summary>
		private static void FindNavalRecruitmentHex()
		{
			Recruitment.navalRecruitmentHex = new Assets.Scripts.Terrain.SPos(-1, -1);
			Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPool navalRecPool = Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPools.Find((Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPool x) => x.IsNaval);
			if (navalRecPool == null)
			{
				return;
			}
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			Assets.Scripts.CoreGame.Settlements.Facility facility = settlement.Facilities.Find((Assets.Scripts.CoreGame.Settlements.Facility x) => x.Type.Has(navalRecPool.Capability));
			if (facility == null)
			{
				return;
			}
			Assets.Scripts.Terrain.SPos square = facility.ExtBuilding.Square;
			Recruitment.navalRecruitmentHex = square;
		}
		/// <summary>
		/// The settlement's own square uses its garrison stack. Units show only when the stack
		/// belongs to the settlement owner. Each unit fills the next of the eight cards, and only
		/// units recruited this turn are enabled and draggable, which is what allows them to be
		/// cancelled. The remaining cards are hidden and unbound.
		/// </summary>
		private static void ShowExistingUnitsInHex(Assets.Scripts.Terrain.SPos stackHex)
		{
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			Assets.Scripts.CoreGame.UnitStack unitStack;
			if (stackHex == settlement.Square)
			{
				unitStack = settlement.GarrisonStack;
			}
			else
			{
				unitStack = Assets.Scripts.CoreGame.UnitStack.GetStackAt(stackHex);
			}
			int cardCount = 0;
			if (unitStack != null && unitStack.Player == settlement.Owner)
			{
				int cardIndex = cardCount;
				// Units fill the eight card slots in stack order.
				foreach (Assets.Scripts.CoreGame.GameUnit gameUnit in unitStack.Units)
				{
					Assets.Scripts.UI.NGUI.NGUIUtils.EnableObjectAndSprites(Recruitment.recruitedCardDummies[cardIndex], true);
					Assets.Scripts.UI.HUD.UnitCardHelper.CustomizeCard(Recruitment.recruitedCardDummies[cardIndex], gameUnit);
					Assets.Scripts.UI.HUD.UnitCard unitCard = Recruitment.recruitedUnitCards[cardIndex];
					unitCard.Unit = gameUnit;
					if (gameUnit.TurnRecruited != Assets.Scripts.CoreGame.GameController.CurrentTurn)
					{
						unitCard.Greyed = true;
						unitCard.CanDrag = false;
					}
					else
					{
						unitCard.Greyed = false;
						unitCard.CanDrag = true;
					}
					cardIndex++;
				}
				cardCount = cardIndex;
			}
			for (int i = cardCount; i < Recruitment.recruitedCardDummies.Length; i++)
			{
				Assets.Scripts.UI.NGUI.NGUIUtils.EnableObjectAndSprites(Recruitment.recruitedCardDummies[i], false);
				Recruitment.recruitedUnitCards[i].Unit = null;
			}
		}
		/// <summary>
		/// Maps the eight named position sprites to slots 0 to 7 and then builds a full-size card
		/// at each. Every CardPosition child must exist, because each slot's position is read from
		/// it. A drop outside any receiver goes to DefaultCardDropped, a right click cancels, and a
		/// left click shows the type name.
		/// </summary>
		private static void CreateRecruitedCardDummies()
		{
			foreach (UnityEngine.Transform transform in Recruitment.recruitHolder.transform)
			{
				Debugging.MyDebug.Info("UI", "RH Child " + transform.name);
				string name = transform.name;
				switch (name)
				{
				case "Sprite (CardPosition1)":
					Recruitment.recruitedBlanks[0] = transform.gameObject;
					break;
				case "Sprite (CardPosition2)":
					Recruitment.recruitedBlanks[1] = transform.gameObject;
					break;
				case "Sprite (CardPosition3)":
					Recruitment.recruitedBlanks[2] = transform.gameObject;
					break;
				case "Sprite (CardPosition4)":
					Recruitment.recruitedBlanks[3] = transform.gameObject;
					break;
				case "Sprite (CardPosition5)":
					Recruitment.recruitedBlanks[4] = transform.gameObject;
					break;
				case "Sprite (CardPosition6)":
					Recruitment.recruitedBlanks[5] = transform.gameObject;
					break;
				case "Sprite (CardPosition7)":
					Recruitment.recruitedBlanks[6] = transform.gameObject;
					break;
				case "Sprite (CardPosition8)":
					Recruitment.recruitedBlanks[7] = transform.gameObject;
					break;
				}
			}
			for (int i = 0; i < 8; i++)
			{
				UnityEngine.GameObject gameObject = NGUITools.AddChild(Recruitment.recruitHolder);
				gameObject.name = "Recruited Unit Card " + i;
				gameObject.transform.localPosition = Recruitment.recruitedBlanks[i].transform.localPosition;
				UnityEngine.BoxCollider boxCollider = gameObject.AddComponent<UnityEngine.BoxCollider>();
				boxCollider.size = new UnityEngine.Vector3((float)Assets.Scripts.UI.HUD.UnitCardHelper.CardWidth, (float)Assets.Scripts.UI.HUD.UnitCardHelper.CardHeight, 0f);
				Assets.Scripts.UI.HUD.UnitCardHelper.AddCardSprites(gameObject, false);
				Recruitment.recruitedCardDummies[i] = gameObject;
				Assets.Scripts.UI.HUD.UnitCard unitCard = gameObject.AddComponent<Assets.Scripts.UI.HUD.UnitCard>();
				unitCard.Init(false);
				unitCard.DefaultDropReceiver = new Assets.Scripts.UI.HUD.UnitCard.CardAction(Recruitment.DefaultCardDropped);
				unitCard.RightClicked += new Assets.Scripts.UI.HUD.UnitCard.CardAction(Recruitment.uc_RightClicked);
				unitCard.Clicked += new Assets.Scripts.UI.HUD.UnitCard.CardAction(Recruitment.uc_Clicked);
				Recruitment.recruitedUnitCards[i] = unitCard;
			}
		}
		/// <summary>
		/// Looks up the row by its activePools index, as held in the description state.
		/// </summary>
		private static void RecruitUnit(int pool, int typeIndex)
		{
			Recruitment.RecruitPoolUI rp = Recruitment.activePools[pool];
			Recruitment.RecruitUnit(rp, typeIndex);
		}
		/// <summary>
		/// Creates the unit at the naval or land hex through SettlementHelper and takes a pool
		/// point. It then refreshes unrest, details, money and the location view. A type with a
		/// population cost changes population, so pool totals are re-read and points in use
		/// reapplied. SetNavalRecruitment runs after OpenRecruitmentLocation so that naval units
		/// keep the naval hex in view.
		/// </summary>
		private static void RecruitUnit(Recruitment.RecruitPoolUI rp, int typeIndex)
		{
			Assets.Scripts.CoreTypes.UnitType unitType = rp.UnitTypes[typeIndex];
			Assets.Scripts.Terrain.SPos pos = (!unitType.IsNaval) ? Recruitment.currentRecruitmentHex : Recruitment.navalRecruitmentHex;
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			Assets.Scripts.CoreGame.Settlements.SettlementHelper.RecruitUnit(settlement, settlement.Owner, pos, unitType, rp.PoolIndex);
			rp.UnitRecruited();
			Assets.Scripts.CoreGame.Achievement.OnPlayerRecruitsUnit(unitType);
			CityCommon.CurrentSettlement.Unrest.UpdateForArmies();
			if (unitType.PopulationCost > 0)
			{
				CityCommon.UpdateSettlementAfterLaborChange();
				Recruitment.ResetUnitsAvailableInPools();
			}
			CityCommon.UpdateDetails();
			CreateHUD.UpdateMoneyDisplay(settlement.Owner);
			Recruitment.OpenRecruitmentLocation(Recruitment.recLocationIndex);
			Recruitment.SetNavalRecruitment(unitType.IsNaval);
			Recruitment.SetRecruitmentButton();
		}
		/// <summary>
		/// Re-reads each shown row's total from PopManager, then subtracts the points in use.
		/// </summary>
		private static void ResetUnitsAvailableInPools()
		{
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			int[] unitsInRecruitmentPools = settlement.PopManager.GetUnitsInRecruitmentPools();
			foreach (Recruitment.RecruitPoolUI recruitPoolUI in Recruitment.activePools)
			{
				recruitPoolUI.ResetTotalsInPool(unitsInRecruitmentPools[recruitPoolUI.PoolIndex]);
			}
			Recruitment.DeductRecruitedUnitsFromPools();
		}
		/// <summary>
		/// Undoes a recruit made this turn. The unit leaves its stack; an emptied field stack is
		/// destroyed, an emptied garrison cancels its move, and a stack with units left is
		/// rearranged. SettlementHelper then refunds it. The player is read before the stack may be
		/// destroyed, because the money display needs it.
		/// </summary>
		private static void CancelRecruitment(Assets.Scripts.UI.HUD.UnitCard uc)
		{
			Assets.Scripts.CoreGame.GameUnit unit = uc.Unit;
			Assets.Scripts.CoreTypes.UnitType unitType = unit.UnitType;
			Assets.Scripts.CoreGame.UnitStack stack = unit.Stack;
			Assets.Scripts.CoreGame.Players.Player player = stack.Player;
			stack.RemoveUnit(unit, true, false);
			if (stack.NumUnits == 0)
			{
				if (!stack.InGarrison)
				{
					stack.Destroy();
				}
				else
				{
					stack.CancelMove();
				}
			}
			else if (stack.NumUnits != 0)
			{
				stack.ArrangeUnits();
			}
			Assets.Scripts.CoreGame.Settlements.SettlementHelper.CancelRecruitment(CityCommon.CurrentSettlement, unitType);
			// The point goes back only to the first shown row whose types include this unit's
			// type.
			foreach (Recruitment.RecruitPoolUI recruitPoolUI in Recruitment.activePools)
			{
				if (recruitPoolUI.UnitTypes.Contains(unit.UnitType))
				{
					recruitPoolUI.RecruitmentCancelled();
					break;
				}
			}
			CityCommon.CurrentSettlement.Unrest.UpdateForArmies();
			// Units with a population cost change the pool totals, as in RecruitUnit.
			if (unitType.PopulationCost != 0)
			{
				Recruitment.ResetUnitsAvailableInPools();
				CityCommon.UpdateSettlementAfterLaborChange();
			}
			CityCommon.UpdateDetails();
			CreateHUD.UpdateMoneyDisplay(player);
			Recruitment.OpenRecruitmentLocation(Recruitment.recLocationIndex);
			// The view stays on the naval hex only while a naval row is still selected.
			Recruitment.SetNavalRecruitment(Recruitment.IsNavalPoolSelected());
			Recruitment.SetRecruitmentButton();
		}
		/// <summary>
		/// Ignored while a naval row is selected. The index wraps both ways: with 3 locations, left
		/// from 0 goes to 2 and right from 2 goes to 0.
		/// </summary>
		private static void ChangeLocationButtonHandler(UnityEngine.GameObject gu)
		{
			if (Recruitment.IsNavalPoolSelected())
			{
				return;
			}
			int locationIndex = Recruitment.recLocationIndex;
			List<Assets.Scripts.Models.SettlementDescription.RecruitmentLocation> recruitmentLocations = CityCommon.CurrentSettlement.SettlementDescription.RecruitmentLocations;
			if (gu == Recruitment.changeLocationLeft.gameObject)
			{
				locationIndex--;
				if (locationIndex < 0)
				{
					locationIndex = recruitmentLocations.Count - 1;
				}
			}
			else
			{
				locationIndex++;
				if (locationIndex >= recruitmentLocations.Count)
				{
					locationIndex = 0;
				}
			}
			Sound.Sound2D.PlayUI("DefaultButton");
			Recruitment.OpenRecruitmentLocation(locationIndex);
		}
		/// <summary>
		/// Acts on the row and type shown in the description panel, not on the selection, and only
		/// while that card is not greyed.
		/// </summary>
		private static void RecruitButtonHandler(UnityEngine.GameObject go)
		{
			if (Recruitment.currentIDescriptionPool == -1)
			{
				return;
			}
			Recruitment.RecruitPoolUI recruitPoolUI = Recruitment.activePools[Recruitment.currentIDescriptionPool];
			if (recruitPoolUI.IsAvailable(Recruitment.currentIDescriptionType))
			{
				Sound.Sound2D.PlayUI("DefaultButton");
				Recruitment.RecruitUnit(Recruitment.currentIDescriptionPool, Recruitment.currentIDescriptionType);
			}
		}
		private static void AdvancedDetailsButtonHandler(UnityEngine.GameObject go)
		{
			if (!Recruitment.advancedDetailsOpen)
			{
				Recruitment.OpenAdvancedDetails();
			}
			else
			{
				Recruitment.CloseAdvancedDetails();
			}
		}
		/// <summary>
		/// Shows the clicked unit's type name in the location label until the label is next set.
		/// </summary>
		private static void uc_Clicked(Assets.Scripts.UI.HUD.UnitCard uc, bool modifier)
		{
			Recruitment.recLocationLabel.text = uc.Unit.UnitType.ScreenName;
		}
		private static void uc_RightClicked(Assets.Scripts.UI.HUD.UnitCard uc, bool modifier)
		{
			if (!uc.Greyed)
			{
				Recruitment.CancelRecruitment(uc);
			}
		}
		/// <summary>
		/// Returns the dragged card to its slot, then casts a ray from the UI camera through the
		/// touch point. A drop outside the central panel's background collider cancels the recruit;
		/// a drop on the panel changes nothing.
		/// </summary>
		private static void DefaultCardDropped(Assets.Scripts.UI.HUD.UnitCard uc, bool modifier)
		{
			uc.ReparentDraggedCard();
			if (!uc.Greyed)
			{
				UnityEngine.Vector2 pos = UICamera.currentTouch.pos;
				Ray ray = UICamera.currentCamera.ScreenPointToRay(pos);
				UnityEngine.GameObject childByName = Assets.Scripts.UnityUtils.ObjectHelper.GetChildByName(Recruitment.centralPanel, "SlicedSprite (G_SlicedPanelMedium)", true);
				UnityEngine.BoxCollider component = childByName.GetComponent<UnityEngine.BoxCollider>();
				RaycastHit raycastHit;
				if (!component.Raycast(ray, out raycastHit, float.MaxValue))
				{
					Recruitment.CancelRecruitment(uc);
				}
			}
		}
		private static void tabs_ActiveChanged()
		{
			Recruitment.activeTab = Recruitment.tabs.ActiveTab;
		}
		/// <summary>
		/// Builds one row from each template only to learn its slot count; both rows go straight
		/// into the free lists for reuse.
		/// </summary>
		private static void InitRecruitmentPools()
		{
			Recruitment.RecruitPoolUI smallPoolUI = new Recruitment.RecruitPoolUI(Recruitment.rpTemplate, Recruitment.recruitScrollPanel);
			Recruitment.smallPools.Add(smallPoolUI);
			Recruitment.smallPoolSize = smallPoolUI.NumSlots;
			Recruitment.RecruitPoolUI largePoolUI = new Recruitment.RecruitPoolUI(Recruitment.rp2Template, Recruitment.recruitScrollPanel);
			Recruitment.largePools.Add(largePoolUI);
			Recruitment.largePoolSize = largePoolUI.NumSlots;
		}
		/// <summary>
		/// Hides each shown row and returns it to the free list that matches its slot count.
		/// </summary>
		private static void ClearRecruitmentPools()
		{
			foreach (Recruitment.RecruitPoolUI recruitPoolUI in Recruitment.activePools)
			{
				recruitPoolUI.Deactivate();
				if (recruitPoolUI.NumSlots == Recruitment.smallPoolSize)
				{
					Recruitment.smallPools.Add(recruitPoolUI);
				}
				else
				{
					Recruitment.largePools.Add(recruitPoolUI);
				}
			}
			Recruitment.activePools.Clear();
		}
		/// <summary>
		/// Reuses the last free row of the right size or builds a new one, and the row joins
		/// activePools either way. Example: with smallPoolSize 4, a pool of 3 types takes a small
		/// row and a pool of 5 takes a large row.
		/// </summary>
		private static Recruitment.RecruitPoolUI CreateOrAllocatePool(int numSlots)
		{
			Recruitment.RecruitPoolUI recruitPoolUI;
			if (numSlots <= Recruitment.smallPoolSize)
			{
				if (Recruitment.smallPools.Count > 0)
				{
					recruitPoolUI = Recruitment.smallPools[Recruitment.smallPools.Count - 1];
					Recruitment.activePools.Add(recruitPoolUI);
					Recruitment.smallPools.Remove(recruitPoolUI);
				}
				else
				{
					recruitPoolUI = new Recruitment.RecruitPoolUI(Recruitment.rpTemplate, Recruitment.recruitScrollPanel);
					Recruitment.activePools.Add(recruitPoolUI);
				}
			}
			else if (Recruitment.largePools.Count > 0)
			{
				recruitPoolUI = Recruitment.largePools[Recruitment.largePools.Count - 1];
				Recruitment.activePools.Add(recruitPoolUI);
				Recruitment.largePools.Remove(recruitPoolUI);
			}
			else
			{
				recruitPoolUI = new Recruitment.RecruitPoolUI(Recruitment.rp2Template, Recruitment.recruitScrollPanel);
				Recruitment.activePools.Add(recruitPoolUI);
			}
			return recruitPoolUI;
		}
		/// <summary>
		/// Rebuilds the rows for the current settlement. Available unit types are grouped by pool,
		/// and each non-empty pool activates a row stacked under the previous one. A pool blocked
		/// by unrest still gets a row, but with zero points, no cards and the message. No row is
		/// shown when the current player cannot recruit here.
		/// </summary>
		private static void AddRecruitmentPools()
		{
			Recruitment.ClearRecruitmentPools();
			Recruitment.selectedPoolIndex = (Recruitment.selectedTypeIndex = -1);
			if (!CityCommon.CurrentSettlement.CanRecruit(Assets.Scripts.CoreGame.GameController.CurrentPlayer))
			{
				return;
			}
			List<Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPool> recruitmentPools = Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPools;
			List<Assets.Scripts.CoreTypes.UnitType>[] typesByPool = new List<Assets.Scripts.CoreTypes.UnitType>[recruitmentPools.Count];
			for (int i = 0; i < recruitmentPools.Count; i++)
			{
				typesByPool[i] = new List<Assets.Scripts.CoreTypes.UnitType>();
			}
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			int[] unitsInRecruitmentPools = settlement.PopManager.GetUnitsInRecruitmentPools();
			List<Assets.Scripts.CoreTypes.UnitType> unitTypesAvailable = Assets.Scripts.CoreGame.Settlements.SettlementHelper.GetUnitTypesAvailable(settlement, unitsInRecruitmentPools);
			foreach (Assets.Scripts.CoreTypes.UnitType unitType in unitTypesAvailable)
			{
				// Each type's pool must be listed in RecruitmentPools, because its index is used
				// directly on typesByPool.
				int index = recruitmentPools.IndexOf(unitType.RecruitmentPool);
				typesByPool[index].Add(unitType);
			}
			// Example: with a top of 240 and rows 100 high, the rows are placed at 240, 140 and
			// 40.
			float yPos = Recruitment.scrollPanelTop;
			for (int j = 0; j < recruitmentPools.Count; j++)
			{
				if (typesByPool[j].Count != 0)
				{
					Recruitment.RecruitPoolUI recruitPoolUI = Recruitment.CreateOrAllocatePool(typesByPool[j].Count);
					string unavailableMessage = Recruitment.TestPoolUnavailable(recruitmentPools[j]);
					if (unavailableMessage != null)
					{
						recruitPoolUI.Activate(yPos, recruitmentPools[j].ScreenName, 0, new List<Assets.Scripts.CoreTypes.UnitType>(), j);
						recruitPoolUI.ShowMessage(unavailableMessage);
					}
					else
					{
						recruitPoolUI.Activate(yPos, recruitmentPools[j].ScreenName, unitsInRecruitmentPools[j], typesByPool[j], j);
					}
					yPos -= recruitPoolUI.Size.y;
				}
			}
			// Points already in use are deducted after every row has been activated with its full
			// total.
			Recruitment.DeductRecruitedUnitsFromPools();
		}
		/// <summary>
		/// Returns a translated message when unrest blocks the peasant or noble pool, or null when
		/// the pool can be used.
		/// </summary>
		private static string TestPoolUnavailable(Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPool pool)
		{
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			if (pool.IsPeasant)
			{
				if (!settlement.Unrest.CanRecruitPeasants())
				{
					return Data_Management.TextManager.Translate("RP Peasant Unrest High");
				}
			}
			else if (pool.IsNoble && !settlement.Unrest.CanRecruitNobles())
			{
				return Data_Management.TextManager.Translate("RP Noble Unrest High");
			}
			return null;
		}
		/// <summary>
		/// Matches rows by their rule pool index; PoolPointsUsed clamps, so the free count does not
		/// drop below zero.
		/// </summary>
		private static void DeductRecruitedUnitsFromPools()
		{
			Assets.Scripts.CoreGame.Settlements.Settlement settlement = CityCommon.CurrentSettlement;
			for (int poolIndex = 0; poolIndex < Assets.Scripts.CoreGame.Rules.SettlementRules.RecruitmentPools.Count; poolIndex++)
			{
				Recruitment.RecruitPoolUI recruitPoolUI = Recruitment.activePools.Find((Recruitment.RecruitPoolUI x) => x.PoolIndex == poolIndex);
				if (recruitPoolUI != null)
				{
					int poolPointsInUse = settlement.PopManager.GetPoolPointsInUse(poolIndex);
					if (poolPointsInUse != 0)
					{
						recruitPoolUI.PoolPointsUsed(poolPointsInUse);
					}
				}
			}
		}
		/// <summary>
		/// A hex has space when it has no stack, or a stack that is not full and belongs to the
		/// current player. Naval space is false when there is no naval hex. Each row then uses the
		/// owner's money and the space flag for its kind.
		/// </summary>
		private static void SetAvailableUnitsInPools()
		{
			bool landSpaceAvailable = true;
			Assets.Scripts.CoreGame.UnitStack landStack = Assets.Scripts.CoreGame.UnitStack.GetStackAt(Recruitment.currentRecruitmentHex);
			if (landStack != null && (landStack.IsFull || landStack.Player != Assets.Scripts.CoreGame.GameController.CurrentPlayer))
			{
				landSpaceAvailable = false;
			}
			bool navalSpaceAvailable = false;
			if (Recruitment.navalRecruitmentHex.X != -1)
			{
				navalSpaceAvailable = true;
				Assets.Scripts.CoreGame.UnitStack navalStack = Assets.Scripts.CoreGame.UnitStack.GetStackAt(Recruitment.navalRecruitmentHex);
				if (navalStack != null && (navalStack.IsFull || navalStack.Player != Assets.Scripts.CoreGame.GameController.CurrentPlayer))
				{
					navalSpaceAvailable = false;
				}
			}
			Assets.Scripts.CoreGame.Settlements.Settlement currentSettlement = CityCommon.CurrentSettlement;
			foreach (Recruitment.RecruitPoolUI recruitPoolUI in Recruitment.activePools)
			{
				if (recruitPoolUI.IsNaval)
				{
					recruitPoolUI.SetAvailableUnits(currentSettlement.Owner.Money, navalSpaceAvailable);
				}
				else
				{
					recruitPoolUI.SetAvailableUnits(currentSettlement.Owner.Money, landSpaceAvailable);
				}
			}
		}
		/// <summary>
		/// Removes the previous highlight, highlights the card when toggled on, and records it as
		/// the selection. It then opens or closes the description, switches the naval view, and
		/// updates the button. A row missing from activePools clears the selection.
		/// </summary>
		private static void SelectRecruitmentType(Recruitment.RecruitPoolUI pool, int typeIndex, bool toggle)
		{
			int poolIndex = Recruitment.activePools.IndexOf(pool);
			if (Recruitment.selectedPoolIndex != -1)
			{
				Recruitment.activePools[Recruitment.selectedPoolIndex].SetCardSelected(Recruitment.selectedTypeIndex, false);
			}
			if (poolIndex != -1)
			{
				Recruitment.activePools[poolIndex].SetCardSelected(typeIndex, toggle);
			}
			if (toggle && poolIndex != -1)
			{
				Recruitment.selectedPoolIndex = poolIndex;
				Recruitment.selectedTypeIndex = typeIndex;
			}
			else
			{
				Recruitment.selectedPoolIndex = (Recruitment.selectedTypeIndex = -1);
			}
			if (Recruitment.selectedPoolIndex != -1)
			{
				Recruitment.OpenInlineDescription(Recruitment.selectedPoolIndex, Recruitment.selectedTypeIndex);
			}
			else
			{
				Recruitment.CloseInlineDescription();
			}
			if (Recruitment.IsNavalPoolSelected())
			{
				Recruitment.SetNavalRecruitment(true);
			}
			else
			{
				Recruitment.SetNavalRecruitment(false);
			}
			Recruitment.SetRecruitmentButton();
		}
		private static bool IsNavalPoolSelected()
		{
			return Recruitment.selectedPoolIndex != -1 && Recruitment.activePools[Recruitment.selectedPoolIndex].IsNaval;
		}
		/// <summary>
		/// If another row's panel is open, it closes first and DescriptionPanelClosed reopens it
		/// here. On a closed panel, the height is set at once to the row's tallest text, plus the
		/// advanced details if they are open. Switching types within the same row only refreshes
		/// the labels, because the animator starts only when the row changes.
		/// </summary>
		private static void OpenInlineDescription(int poolIndex, int typeIndex)
		{
			if (Recruitment.currentIDescriptionPool != poolIndex && Recruitment.currentIDescriptionPool != -1)
			{
				Recruitment.ReopenInlineDescription(poolIndex, typeIndex);
				return;
			}
			Sound.Sound2D.PlayUI("DefaultOpenPanel");
			int previousIDescriptionPool = Recruitment.currentIDescriptionPool;
			Recruitment.currentIDescriptionPool = poolIndex;
			Recruitment.currentIDescriptionType = typeIndex;
			Assets.Scripts.CoreTypes.UnitType ut = Recruitment.activePools[poolIndex].UnitTypes[typeIndex];
			Recruitment.SetIDescriptionForUnitType(ut);
			if (previousIDescriptionPool == -1)
			{
				Recruitment.SetIDPanelHeightForPool(Recruitment.activePools[Recruitment.currentIDescriptionPool]);
				Recruitment.IDescriptionTargetHeight = Recruitment.IDescriptionHeightForPool;
				if (Recruitment.advancedDetailsOpen)
				{
					Recruitment.SetAdvancedDetailsHeightForPool(Recruitment.activePools[poolIndex]);
					Recruitment.PositionAdvancedDetailsPanel();
					Recruitment.IDescriptionTargetHeight += (float)Recruitment.advanceDetailsPanelHeight;
				}
				Recruitment.IDescriptionHeight = Recruitment.IDescriptionTargetHeight;
			}
			if (previousIDescriptionPool != poolIndex)
			{
				Recruitment.IDPanelAnimatorInstance.Open(Recruitment.IDescriptionHeight, 0.25f);
			}
			Recruitment.IDActive = true;
		}
		/// <summary>
		/// Wraps each type's description with the label's settings and keeps the tallest printed
		/// height, never less than the original label height. Example: original 60 and tallest 90
		/// give 30 extra, so the border, the pool height and the label each grow by 30.
		/// </summary>
		private static void SetIDPanelHeightForPool(Recruitment.RecruitPoolUI pool)
		{
			Recruitment.labelDescription.UpdateNGUIText();
			// A very large region height means wrapping never truncates the text while it is
			// measured.
			NGUIText.regionHeight = 9999;
			int tallestHeight = 0;
			foreach (Assets.Scripts.CoreTypes.UnitType unitType in pool.UnitTypes)
			{
				string description = GameTextHelper.GetExtendedUnitDescription(unitType);
				string toPrint;
				NGUIText.WrapText(description, out toPrint);
				int printedHeight = (int)NGUIText.CalculatePrintedSize(toPrint).y;
				if (printedHeight > tallestHeight)
				{
					tallestHeight = printedHeight;
				}
			}
			if (tallestHeight < Recruitment.originalDescriptionTextHeight)
			{
				tallestHeight = Recruitment.originalDescriptionTextHeight;
			}
			int extraHeight = tallestHeight - Recruitment.originalDescriptionTextHeight;
			Recruitment.IDescriptionHeightForPool = Recruitment.IDDescriptionMinHeight + (float)extraHeight;
			Recruitment.IDPanelBorderSprite.height = Recruitment.originalIDBorderHeight + extraHeight;
			Recruitment.labelDescription.height = tallestHeight;
		}
		/// <summary>
		/// Queues the new selection and starts closing; DescriptionPanelClosed then opens the
		/// queued one.
		/// </summary>
		private static void ReopenInlineDescription(int poolIndex, int typeIndex)
		{
			Recruitment.nextIDescriptionPool = poolIndex;
			Recruitment.nextIDescriptionType = typeIndex;
			Recruitment.IDPanelAnimatorInstance.Close(Recruitment.IDescriptionHeight);
		}
		/// <summary>
		/// Clearing the queue makes DescriptionPanelClosed hide the panel instead of reopening it.
		/// </summary>
		private static void CloseInlineDescription()
		{
			Recruitment.nextIDescriptionPool = -1;
			Recruitment.nextIDescriptionType = -1;
			Recruitment.IDPanelAnimatorInstance.Close(Recruitment.IDescriptionHeight);
			Sound.Sound2D.PlayUI("DefaultClosePanel");
		}
		/// <summary>
		/// Lays the rows out from scrollPanelTop downward. Below the described row it places the
		/// panel and reserves its height minus the offset, which pushes later rows down. Example:
		/// row bottom 140, height 200 and offset 50 put the next row at -10. A falling offset means
		/// the panel is growing, so the view is scrolled to keep its bottom visible.
		/// </summary>
		private static void PostionPoolsAndDescription(float idPanelOffset)
		{
			bool growing = false;
			float yPos = Recruitment.scrollPanelTop;
			for (int i = 0; i < Recruitment.activePools.Count; i++)
			{
				Assets.Scripts.UnityUtils.ObjectHelper.SetLocalY(Recruitment.activePools[i].RootObject, yPos);
				yPos -= Recruitment.activePools[i].Size.y;
				if (i == Recruitment.currentIDescriptionPool)
				{
					float y = yPos + idPanelOffset - Recruitment.iDescriptionBaseOffset;
					Assets.Scripts.UnityUtils.ObjectHelper.SetLocalY(Recruitment.iDescriptionAnimator, y);
					// growing compares the new offset with the previous one before the new one is
					// stored.
					growing = (Recruitment.IDPanelOffset > idPanelOffset);
					Recruitment.IDPanelOffset = idPanelOffset;
					Recruitment.IDPanelTop = yPos;
					yPos -= Recruitment.IDescriptionHeight - idPanelOffset;
				}
			}
			Recruitment.recruitScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();
			if (growing)
			{
				Recruitment.TestPushUpScrollPos();
			}
		}
		/// <summary>
		/// Called by the animator when a close finishes.
		/// </summary>
		private static void DescriptionPanelClosed()
		{
			Recruitment.currentIDescriptionPool = (Recruitment.currentIDescriptionType = -1);
			if (Recruitment.nextIDescriptionPool != -1)
			{
				Recruitment.OpenInlineDescription(Recruitment.nextIDescriptionPool, Recruitment.nextIDescriptionType);
			}
			else
			{
				NGUITools.SetActive(Recruitment.iDescriptionAnimator, false);
				Recruitment.IDActive = false;
			}
		}
		private static void SetIDescriptionForUnitType(Assets.Scripts.CoreTypes.UnitType ut)
		{
			Recruitment.labelCost.text = ut.RecruitmentCost.ToString();
			Recruitment.labelUpkeep.text = ut.UpkeepCost.ToString();
			Recruitment.labelUnitType.text = ut.ScreenName;
			Recruitment.labelDescription.text = GameTextHelper.GetExtendedUnitDescription(ut);
			// The stats come back in a fixed order: morale, movement, attack, defence, armour,
			// then missile.
			string[] statsSummaryStrings = GameTextHelper.GetStatsSummaryStrings(ut);
			Recruitment.labelMorale.text = statsSummaryStrings[0];
			Recruitment.labelMovement.text = statsSummaryStrings[1];
			Recruitment.labelAttack.text = statsSummaryStrings[2];
			Recruitment.labelDefense.text = statsSummaryStrings[3];
			Recruitment.labelArmour.text = statsSummaryStrings[4];
			Recruitment.labelMissile.text = statsSummaryStrings[5];
			if (Recruitment.advancedDetailsOpen)
			{
				Recruitment.SetAdvancedDetails(ut);
			}
		}
		/// <summary>
		/// Does nothing without a selection, which leaves the button in its last state.
		/// </summary>
		private static void SetRecruitmentButton()
		{
			if (Recruitment.selectedPoolIndex == -1 || Recruitment.selectedTypeIndex == -1)
			{
				return;
			}
			Recruitment.RecruitPoolUI recruitPoolUI = Recruitment.activePools[Recruitment.selectedPoolIndex];
			Assets.Scripts.UI.NGUI.NGUIUtils.SetButtonState(Recruitment.recruitButton, recruitPoolUI.IsAvailable(Recruitment.selectedTypeIndex));
		}
		/// <summary>
		/// Uses the current selection, so a card must be selected. The target height grows by the
		/// tallest advanced details among the row's types, and Update animates toward it.
		/// </summary>
		private static void OpenAdvancedDetails()
		{
			if (!Recruitment.advancedDetailsOpen)
			{
				Recruitment.RecruitPoolUI recruitPoolUI = Recruitment.activePools[Recruitment.selectedPoolIndex];
				Recruitment.SetAdvancedDetailsHeightForPool(recruitPoolUI);
				Recruitment.advancedDetailsOpen = true;
				Sound.Sound2D.PlayUI("DefaultOpenPanel");
				Recruitment.PositionAdvancedDetailsPanel();
				Recruitment.IDescriptionTargetHeight = Recruitment.IDescriptionHeightForPool + (float)Recruitment.advanceDetailsPanelHeight;
				Assets.Scripts.CoreTypes.UnitType ut = recruitPoolUI.UnitTypes[Recruitment.selectedTypeIndex];
				Recruitment.SetAdvancedDetails(ut);
			}
		}
		/// <summary>
		/// Only lowers the target; AnimateDescriptionPanelSize detaches the details panel once the
		/// shrink reaches the target.
		/// </summary>
		private static void CloseAdvancedDetails()
		{
			if (Recruitment.advancedDetailsOpen)
			{
				Recruitment.advancedDetailsOpen = false;
				Sound.Sound2D.PlayUI("DefaultClosePanel");
				Recruitment.IDescriptionTargetHeight = Recruitment.IDescriptionHeightForPool;
			}
		}
		private static void SetAdvancedDetails(Assets.Scripts.CoreTypes.UnitType ut)
		{
			UI.Panels.UnitDetailsPanel.SetDetailsForType(ut, true);
		}
		/// <summary>
		/// Sized for the tallest type, so switching types within a row needs no resize.
		/// </summary>
		private static void SetAdvancedDetailsHeightForPool(Recruitment.RecruitPoolUI pool)
		{
			Recruitment.advanceDetailsPanelHeight = 0;
			foreach (Assets.Scripts.CoreTypes.UnitType ut in pool.UnitTypes)
			{
				int heightForType = UI.Panels.UnitDetailsPanel.GetHeightForType(ut, true);
				if (heightForType > Recruitment.advanceDetailsPanelHeight)
				{
					Recruitment.advanceDetailsPanelHeight = heightForType;
				}
			}
			UI.Panels.UnitDetailsPanel.SetHeight(Recruitment.advanceDetailsPanelHeight);
		}
		/// <summary>
		/// Attaches the shared details panel at the bottom of the description's pool height, or
		/// moves it there if it is already attached.
		/// </summary>
		private static void PositionAdvancedDetailsPanel()
		{
			if (!UI.Panels.UnitDetailsPanel.IsAttachedTo(Recruitment.iDescriptionAnimator))
			{
				Recruitment.AttachAdvancedDetailsPanel();
			}
			else
			{
				UI.Panels.UnitDetailsPanel.AdjustAttachment(Recruitment.GetAdavancedDetailsAttachmentPos());
			}
		}
		private static void EnsureAdvancedDetailsPanelDetached()
		{
			if (UI.Panels.UnitDetailsPanel.IsAttachedTo(Recruitment.iDescriptionAnimator))
			{
				UI.Panels.UnitDetailsPanel.Detach();
			}
		}
		private static void AttachAdvancedDetailsPanel()
		{
			UnityEngine.Vector3 attachPos = Recruitment.GetAdavancedDetailsAttachmentPos();
			UI.Panels.UnitDetailsPanel.Attach(Recruitment.iDescriptionAnimator, attachPos, Recruitment.advanceDetailsPanelHeight);
		}
		/// <summary>
		/// Example: a base offset of -20 and a pool height of 150 give an attachment point at y
		/// -170.
		/// </summary>
		private static UnityEngine.Vector3 GetAdavancedDetailsAttachmentPos()
		{
			float y = Recruitment.iDescriptionBaseOffset - Recruitment.IDescriptionHeightForPool;
			return new UnityEngine.Vector3(0f, y, 0f);
		}
		/// <summary>
		/// Animates the height and updates the clipping only while a description is active and the
		/// scroll panel is visible.
		/// </summary>
		private void Update()
		{
			if (Recruitment.recruitScrollPanel.activeInHierarchy)
			{
				if (Recruitment.IDActive)
				{
					this.AnimateDescriptionPanelSize();
					Recruitment.SetDescriptionPanelClipArea();
				}
			}
		}
		/// <summary>
		/// Moves the height 10 per frame toward the target and clamps so it lands exactly; example:
		/// from 150 to a target of 175 it steps 160, 170, 175. Growing also scrolls the view. When
		/// shrinking reaches the target with the details closed, the details panel is detached.
		/// </summary>
		private void AnimateDescriptionPanelSize()
		{
			if (Recruitment.IDescriptionHeight < Recruitment.IDescriptionTargetHeight)
			{
				Recruitment.IDescriptionHeight += 10f;
				if (Recruitment.IDescriptionHeight > Recruitment.IDescriptionTargetHeight)
				{
					Recruitment.IDescriptionHeight = Recruitment.IDescriptionTargetHeight;
				}
				Recruitment.PostionPoolsAndDescription(0f);
				Recruitment.recruitScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();
				Recruitment.TestPushUpScrollPos();
			}
			else if (Recruitment.IDescriptionHeight > Recruitment.IDescriptionTargetHeight)
			{
				Recruitment.IDescriptionHeight -= 10f;
				if (Recruitment.IDescriptionHeight < Recruitment.IDescriptionTargetHeight)
				{
					Recruitment.IDescriptionHeight = Recruitment.IDescriptionTargetHeight;
				}
				if (!Recruitment.advancedDetailsOpen && Recruitment.IDescriptionHeight == Recruitment.IDescriptionTargetHeight)
				{
					Recruitment.EnsureAdvancedDetailsPanelDetached();
				}
				Recruitment.PostionPoolsAndDescription(0f);
				Recruitment.recruitScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();
			}
		}
		/// <summary>
		/// The panel bottom is its top minus its visible height, and the clip bottom is the clip
		/// centre minus half its height plus the clip offset. If the bottom is lower, the view
		/// moves up by the difference. Example: bottom -260 and clip bottom -240 move it up 20.
		/// </summary>
		private static void TestPushUpScrollPos()
		{
			float panelBottom = Recruitment.IDPanelTop - Recruitment.IDescriptionHeight + Recruitment.IDPanelOffset;
			UIPanel component = Recruitment.recruitScrollPanel.GetComponent<UIPanel>();
			float clipBottom = Recruitment.clippedArea.y - Recruitment.clippedArea.w / 2f + component.clipOffset.y;
			if (panelBottom < clipBottom)
			{
				float d = clipBottom - panelBottom;
				UIScrollView scrollView = Recruitment.recruitScrollPanel.GetComponent<UIScrollView>();
				scrollView.MoveRelative(new UnityEngine.Vector3(0f, d, 0f));
			}
		}
		/// <summary>
		/// Clips the second panel to the visible part of the description, centred half its height
		/// below the row bottom. Any part scrolled above the main clip top is cut off, and the
		/// centre drops by half that amount. With nothing visible, the panel is hidden. Example:
		/// visible 100 and overflow 30 leave 70, with the centre 15 lower.
		/// </summary>
		private static void SetDescriptionPanelClipArea()
		{
			float visibleHeight = Recruitment.IDescriptionHeight - Recruitment.IDPanelOffset;
			if (visibleHeight < 0f)
			{
				visibleHeight = 0f;
			}
			float y = Recruitment.IDPanelTop - visibleHeight / 2f;
			float scrollY = Recruitment.recruitScrollPanel.transform.localPosition.y;
			float clipTop = Recruitment.clippedArea.y + Recruitment.clippedArea.w / 2f;
			float scrolledPanelTop = Recruitment.IDPanelTop + scrollY;
			if (scrolledPanelTop > clipTop)
			{
				float overflow = scrolledPanelTop - clipTop;
				visibleHeight -= overflow;
				y -= overflow / 2f;
				if (visibleHeight < 0f)
				{
					visibleHeight = 0f;
				}
			}
			if (visibleHeight == 0f)
			{
				NGUITools.SetActive(Recruitment.iDescriptionAnimator, false);
				return;
			}
			if (!Recruitment.iDescriptionAnimator.activeInHierarchy)
			{
				NGUITools.SetActive(Recruitment.iDescriptionAnimator, true);
			}
			UIPanel component = Recruitment.scrollPanel2.GetComponent<UIPanel>();
			UnityEngine.Vector4 baseClipRegion = component.baseClipRegion;
			baseClipRegion.y = y;
			baseClipRegion.w = visibleHeight;
			component.baseClipRegion = baseClipRegion;
		}
	}
}
