/*
 * Runs a settlement's internal-buildings screen. It has a build tab that lists buildable types in
 * stacked groups, a constructed tab that lists existing facilities, an eight-slot construction
 * queue, and an inline description panel that slides open under the selected group. Start loads
 * and wires everything once; Open and Close then show and hide it for each visit, and every tab
 * change rebuilds the groups into activePools. A selection is kept as a group index and a type
 * index into activePools, which the description, build button, tooltips and advanced details all
 * read. Panel height is animated by CityPanelAnimator callbacks together with the per-frame Update
 * of the one component instance.
 */
using System;
using System.Collections.Generic;
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.City
{
	internal class InternalBuildings : MonoBehaviour
	{
		/// <summary>
		/// General building-slot counter sprites. They are sorted by name so that marker i stands
		/// for slot i in UpdateSlotsFreeMarkers and in the tooltip handler.
		/// </summary>
		private static List<UISprite> slotMarkers = new List<UISprite>();

		/// <summary>
		/// Queue card waiting on the no-refund confirmation box. It is cleared whether or not the
		/// answer was yes.
		/// </summary>
		private static BuildingCard potentiallyCancelledCard;

		/// <summary>
		/// Makes Start a no-op after the first call, so prefabs are loaded and handlers are
		/// subscribed only once.
		/// </summary>
		private static bool initialized = false;

		/// <summary>
		/// Component added to anchor_CC. EnablePanels flips its enabled flag, so Update only
		/// animates and clips while the screen is open.
		/// </summary>
		private static InternalBuildings Instance;

		private static GameObject centralPanel;

		private static GameObject constructionPanel;

		private static GameObject detailsPanel;

		private static GameObject iDescriptionTemplate;

		private static GameObject iDescriptionAnimator;

		private static GameObject constructionScrollPanel;

		/// <summary>
		/// Moved under the construction scroll panel, so it scrolls with the groups. Its own
		/// UIPanel clip region is reset every frame to show only the uncovered part of the
		/// description.
		/// </summary>
		private static GameObject scrollPanel2;

		private static CityPanelAnimator IDPanelAnimatorInstance;

		/// <summary>
		/// Local Y of the top of the first group. Groups are stacked downward from here by
		/// subtracting each group's height.
		/// </summary>
		private static float scrollPanelTop = 240f;

		/// <summary>
		/// Clip region of the construction scroll panel, captured at load. It is read as NGUI's
		/// centre x, centre y, width, height, so the top edge is y + w/2.
		/// </summary>
		private static Vector4 clippedArea;

		/// <summary>
		/// Indices into activePools, and into that pool's lists, of the description that is
		/// showing. Both are -1 when no description is open.
		/// </summary>
		private static int currentIDescriptionPool = -1;

		private static int currentIDescriptionType = -1;

		/// <summary>
		/// Selected group and card. These can differ from the description indices while a close
		/// animation runs before a reopen.
		/// </summary>
		private static int selectedGroupIndex = -1;

		private static int selectedTypeIndex = -1;

		private static UILabel queueLabel;

		private static UISprite templeSlotMarker;

		private static UISprite palaceSlotMarker;

		/// <summary>
		/// Groups in display order, top to bottom. Every stored group index refers to this list. It
		/// is released and refilled whenever a tab's groups are rebuilt.
		/// </summary>
		private static List<BuildingGroup> activePools = new List<BuildingGroup>();

		private static List<UISprite> effectSprites = new List<UISprite>(5);

		/// <summary>
		/// Local Y of the border sprite inside the description prefab. It is subtracted so that the
		/// panel's top lines up with the bottom of its group.
		/// </summary>
		private static float iDescriptionBaseOffset;

		/// <summary>
		/// Height the description currently occupies. AnimateDescriptionPanelSize moves it 10 units
		/// per frame toward IDescriptionTargetHeight.
		/// </summary>
		private static float IDescriptionHeight;

		/// <summary>
		/// Last slide offset the animator passed to PostionPoolsAndDescription. Zero means fully
		/// open, and larger values hide more of the panel behind its group.
		/// </summary>
		private static float IDPanelOffset;

		/// <summary>
		/// Y of the bottom edge of the group the description hangs under. It is recorded during
		/// layout for clipping and scroll checks.
		/// </summary>
		private static float IDPanelTop;

		/// <summary>
		/// Description height that fits the longest description in the current pool, not counting
		/// the advanced-details panel.
		/// </summary>
		private static float IDescriptionHeightForPool;

		/// <summary>
		/// Border sprite's prefab height. Pool heights are this value plus any extra text height.
		/// </summary>
		private static float IDDescriptionMinHeight;

		private static float IDescriptionTargetHeight;

		private static UISprite IDPanelBorderSprite;

		private static int originalIDBorderHeight;

		private static UILabel labelCost;

		private static UILabel labelUpkeep;

		private static UILabel labelTurns;

		private static UILabel labelDescription;

		private static UILabel labelBuildingType;

		private static int originalDescriptionTextHeight;

		/// <summary>
		/// Selection to open once the running close animation finishes. -1 means the panel should
		/// simply stay closed.
		/// </summary>
		private static int nextIDescriptionPool = -1;

		private static int nextIDescriptionType = -1;

		private static UIButton buildButton;

		private static UIButton advancedDetailsButton;

		private static UILabel buildButtonLabel;

		/// <summary>
		/// True while a description is in use. It gates clip-region updates and build-button
		/// recolouring.
		/// </summary>
		private static bool IDActive = false;

		private static string defaultQueueText;

		/// <summary>
		/// Eight queue slots. This matches the queue-full limit of 8 checked in SetAvailableTypes.
		/// </summary>
		private static BuildingCard[] queueCards = new BuildingCard[8];

		private static GameObject[] queueCardDummies = new GameObject[8];

		private static GameObject[] queueBlanks = new GameObject[8];

		private static TabSet tabs;

		private static UITabBase activeTab;

		private static UITabBase lastActiveTab = null;

		private static UITabBase buildTab;

		private static UITabBase alreadyConstructedTab;

		/// <summary>
		/// Selection remembered by StoreSelectedItem per tab. Open resets both to null.
		/// </summary>
		private static BuildingType buildTabSelected = null;

		private static Facility constructTabSelected = null;

		/// <summary>
		/// Whether the advanced-details panel is part of the description. When true, its height is
		/// added to the target height.
		/// </summary>
		private static bool advancedDetailsOpen;

		/// <summary>
		/// Tallest advanced-details height over every type in the current pool, so switching cards
		/// inside a pool needs no resize.
		/// </summary>
		private static int advanceDetailsPanelHeight;

		/// <summary>
		/// Order matters here. LoadPanelPrefabs finds the scroll panel, labels and buttons that
		/// LinkupControls, BuildingGroup.Init and CreateTabSet use. Instance must exist before Open
		/// or Close calls EnablePanels.
		/// </summary>
		public static void Start()
		{
			if (initialized)
			{
				return;
			}
			LoadPanelPrefabs();
			LinkupControls();
			CreateQueueCardDummies();
			BuildingGroup.Init(constructionScrollPanel);
			CreateTabSet();
			Instance = CreateHUD.anchor_CC.AddComponent<InternalBuildings>();
			defaultQueueText = StringDB.LOC[4];
			initialized = true;
		}

		public static void Open(bool freshOpen)
		{
			// A fresh visit starts with no description open and advanced details collapsed.
			currentIDescriptionPool = (currentIDescriptionType = -1);
			advancedDetailsOpen = false;
			EnablePanels(toggle: true);
			ShowBuildingQueue();
			queueLabel.text = defaultQueueText;
			buildTabSelected = null;
			constructTabSelected = null;
			UITabBase uITabBase = activeTab;
			// Clearing the tab first makes the following SetActiveTab a change from no tab, so the
			// groups get rebuilt for the current settlement even when the same tab is chosen
			// again.
			tabs.SetActiveTab(null);
			if (uITabBase != null)
			{
				tabs.SetActiveTab(uITabBase);
			}
			else
			{
				tabs.SetActiveTab(buildTab);
			}
		}

		public static void Close()
		{
			// Queue dummies are hidden explicitly because they carry their own sprites.
			foreach (GameObject go in queueCardDummies)
			{
				NGUIUtils.EnableObjectAndSprites(go, toggle: false);
			}
			// The selection must be stored before activeTab is cleared, because StoreSelectedItem
			// decides by the active tab which kind of item to keep.
			StoreSelectedItem();
			lastActiveTab = activeTab;
			activeTab = null;
			EnablePanels(toggle: false);
			EnsureAdvancedDetailsPanelDetached();
		}

		/// <summary>
		/// The card template is only inspected for its element layout and then hidden. The central
		/// panel sits at z 0 and both tab panels at z -1. FindComponents must run before
		/// AddComponents, because it sets constructionScrollPanel.
		/// </summary>
		private static void LoadPanelPrefabs()
		{
			string cardTemplatePath = "UI/Panels/UI_Buildings_Template/Panel_TopBuildingTemplate";
			GameObject cardTemplate = Resources.Load(cardTemplatePath) as GameObject;
			BuildingCardHelper.IdentifyCardTemplateElements(cardTemplate);
			cardTemplate.SetActive(value: false);
			string centralPanelPath = "UI/Panels/UI_Settlement_Management/Panel_CenterBuildingPanel";
			centralPanel = CreateHUD.LoadAndAttachPanel(centralPanelPath, CreateHUD.anchor_CC);
			centralPanel.SetLocalZ(0f);
			string constructionPanelPath = "UI/Panels/UI_Settlement_Management/Panel_CenterBuildingTabBuild";
			constructionPanel = CreateHUD.LoadAndAttachPanel(constructionPanelPath, CreateHUD.anchor_CC);
			constructionPanel.SetLocalZ(-1f);
			string detailsPanelPath = "UI/Panels/UI_Settlement_Management/Panel_CenterBuildingTabDetails";
			detailsPanel = CreateHUD.LoadAndAttachPanel(detailsPanelPath, CreateHUD.anchor_CC);
			detailsPanel.SetLocalZ(-1f);
			string descriptionTemplatePath = "UI/Panels/UI_Buildings_Template/Panel_TopBuildingInfoSegment";
			iDescriptionTemplate = CreateHUD.LoadTemplatePanel(descriptionTemplatePath);
			FindComponents();
			AddComponents();
		}

		/// <summary>
		/// The animator calls PostionPoolsAndDescription with each slide offset and
		/// DescriptionPanelClosed when a close finishes. Together these drive the open, close and
		/// reopen sequence.
		/// </summary>
		private static void AddComponents()
		{
			CityPanelAnimator cityPanelAnimator = constructionScrollPanel.AddComponent<CityPanelAnimator>();
			IDPanelAnimatorInstance = cityPanelAnimator;
			cityPanelAnimator.SetCallback(PostionPoolsAndDescription, DescriptionPanelClosed);
		}

		private static void FindComponents()
		{
			UIButton exitButton = centralPanel.GetComponentInChild<UIButton>("Button Exit", true);
			CityCommon.SetAsCloseCenterPanelButton(exitButton);
			constructionScrollPanel = constructionPanel.GetChildByName("Scroll Panel", true);
			List<GameObject> listOfChildren = constructionScrollPanel.GetListOfChildren(false);
			UIPanel scrollUIPanel = constructionScrollPanel.GetComponent<UIPanel>();
			clippedArea = scrollUIPanel.finalClipRegion;
			scrollPanel2 = constructionPanel.GetChildByName("Scroll Panel 2", true);
			// Reparented with unit scale, so the description scrolls with the groups while
			// clipping through its own panel.
			scrollPanel2.transform.parent = constructionScrollPanel.transform;
			scrollPanel2.transform.localScale = Vector3.one;
			scrollPanel2.SetLocalZ(1f);
			iDescriptionAnimator = iDescriptionTemplate.GetChildByName("Dummy TopBuildingInfoSegment", false);
			iDescriptionAnimator.transform.parent = scrollPanel2.transform;
			iDescriptionAnimator.transform.localScale = Vector3.one;
			iDescriptionAnimator.SetLocalZ(0f);
			IDPanelBorderSprite = iDescriptionAnimator.GetComponentInChild<UISprite>("SlicedSprite (G_SlicedScrollPosition)", false);
			originalIDBorderHeight = IDPanelBorderSprite.height;
			iDescriptionBaseOffset = IDPanelBorderSprite.transform.localPosition.y;
			// The description starts with the border's prefab height as its current, target,
			// per-pool and minimum height.
			float borderHeight = (IDescriptionTargetHeight = IDescriptionHeightForPool = (float)IDPanelBorderSprite.height);
			IDDescriptionMinHeight = borderHeight;
			IDescriptionHeight = borderHeight;
			labelCost = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Cost", false);
			labelUpkeep = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Upkeep", false);
			labelTurns = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Turns", false);
			labelDescription = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Building Description", false);
			originalDescriptionTextHeight = labelDescription.height;
			labelBuildingType = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Building Type", false);
			buildButton = iDescriptionAnimator.GetComponentInChild<UIButton>("Image Button BuildBuilding", true);
			buildButtonLabel = iDescriptionAnimator.GetComponentInChild<UILabel>("Label Build", true);
			buildButton.gameObject.AddComponent<ButtonColorHelper>();
			advancedDetailsButton = iDescriptionAnimator.GetComponentInChild<UIButton>("Image Button AdvancedDetails", true);
			UISprite[] descriptionSprites = iDescriptionAnimator.GetComponentsInChildren<UISprite>();
			foreach (UISprite descriptionSprite in descriptionSprites)
			{
				// Effect icon sprites are found by exact name and kept in hierarchy order.
				if (descriptionSprite.name == "Sprite (Icon Effect)")
				{
					effectSprites.Add(descriptionSprite);
				}
			}
			// Sprites are set to depth 6 and labels to 7, then the border is dropped to 5 so that
			// it draws beneath both.
			iDescriptionAnimator.SetDepths<UISprite>(6);
			iDescriptionAnimator.SetDepths<UILabel>(7);
			IDPanelBorderSprite.depth = 5;
			UISprite[] panelSprites = centralPanel.GetComponentsInChildren<UISprite>(includeInactive: true);
			foreach (UISprite panelSprite in panelSprites)
			{
				// The palace and temple names are tested first because they also start with
				// "Sprite (BuildingCounter". Reordering these branches would put them in
				// slotMarkers.
				if (panelSprite.name == "Sprite (BuildingCounterPalace)")
				{
					palaceSlotMarker = panelSprite;
					palaceSlotMarker.gameObject.AddCollider();
					palaceSlotMarker.gameObject.Get().onTooltip += SlotMarkerToolTipHandler;
				}
				else if (panelSprite.name == "Sprite (BuildingCounterTemple)")
				{
					templeSlotMarker = panelSprite;
					templeSlotMarker.gameObject.AddCollider();
					templeSlotMarker.gameObject.Get().onTooltip += SlotMarkerToolTipHandler;
				}
				else if (panelSprite.name.StartsWith("Sprite (BuildingCounter"))
				{
					slotMarkers.Add(panelSprite);
					panelSprite.gameObject.AddCollider();
					panelSprite.gameObject.Get().onTooltip += SlotMarkerToolTipHandler;
				}
			}
			// This is a string comparison, so a name ending in 10 would sort before one ending in
			// 2.
			slotMarkers.Sort((UISprite x, UISprite y) => x.name.CompareTo(y.name));
			queueLabel = centralPanel.GetComponentInChild<UILabel>("Label QueLocation", true);
		}

		private static void LinkupControls()
		{
			buildButton.gameObject.Get().onClick += BuildButtonHandler;
			buildButton.gameObject.Get().onTooltip += BuildButtonTTHandler;
			advancedDetailsButton.gameObject.Get().onClick += AdvancedDetailsButtonHandler;
			// Only the first DragDropContainer under the central panel becomes the queue's drop
			// target. If there is none, an error is logged and queue reordering is unavailable.
			DragDropContainer[] dropContainers = centralPanel.GetComponentsInChildren<DragDropContainer>(includeInactive: true);
			if (dropContainers != null && dropContainers.Length > 0)
			{
				DragDropContainer queueDropContainer = dropContainers[0];
				queueDropContainer.Adaptor = new QueueDnDAdaptor();
			}
			else
			{
				MyDebug.Error("UI", "QueueDragAndDrop not found on building panel");
			}
			// Each label and icon gets a collider first, so it can receive the tooltip hover
			// events.
			labelCost.gameObject.AddCollider();
			labelCost.AddSimpleToolTipToLabel("TT Cost To Construct");
			labelUpkeep.gameObject.AddCollider();
			labelUpkeep.AddSimpleToolTipToLabel("TT Upkeep");
			labelTurns.gameObject.AddCollider();
			labelTurns.AddSimpleToolTipToLabel("TT Turns To Constrct");
			GameObject costIcon = iDescriptionAnimator.GetChildByName("Sprite (Icon cost)", false);
			costIcon.AddCollider();
			costIcon.AddSimpleToolTipToObject("TT Cost To Construct");
			GameObject turnsIcon = iDescriptionAnimator.GetChildByName("Sprite (Icon turns)", false);
			turnsIcon.AddCollider();
			turnsIcon.AddSimpleToolTipToObject("TT Turns To Constrct");
			GameObject upkeepIcon = iDescriptionAnimator.GetChildByName("Sprite (Icon upkeep)", false);
			upkeepIcon.AddCollider();
			upkeepIcon.AddSimpleToolTipToObject("TT Upkeep");
		}

		private static void CreateTabSet()
		{
			tabs = new TabSet();
			tabs.ActiveChanged += tabs_ActiveChanged;
			lastActiveTab = null;
			activeTab = null;
			buildTab = centralPanel.GetComponentInChild<UIColorTab>("Build Tab", true);
			alreadyConstructedTab = centralPanel.GetComponentInChild<UIColorTab>("Constructed Tab", true);
			buildTab.SetLabelText(StringDB.LOC[5]);
			alreadyConstructedTab.SetLabelText(StringDB.LOC[6]);
			// Both tabs show the same construction panel. What differs is which groups
			// tabs_ActiveChanged builds into it.
			tabs.AddTab(buildTab, constructionPanel);
			tabs.AddTab(alreadyConstructedTab, constructionPanel);
		}

		private static void EnablePanels(bool toggle)
		{
			NGUITools.SetActive(centralPanel, toggle);
			// The description is always hidden here. SetDescriptionPanelClipArea turns it back on
			// once part of it is visible.
			NGUITools.SetActive(iDescriptionAnimator, active: false);
			Instance.enabled = toggle;
			if (!toggle)
			{
				tabs.SetActiveTab(null);
			}
		}

		/// <summary>
		/// Builds eight draggable queue cards, each placed at the position sprite of the same
		/// number. All eight position sprites must exist, because the loop reads every entry of
		/// queueBlanks.
		/// </summary>
		private static void CreateQueueCardDummies()
		{
			GameObject queueParent = centralPanel.GetChildByName("Dummy CenterBuildingPanel ", true);
			foreach (Transform child in queueParent.transform)
			{
				switch (child.name)
				{
				case "Sprite (BuildingPosition1)":
					queueBlanks[0] = child.gameObject;
					break;
				case "Sprite (BuildingPosition2)":
					queueBlanks[1] = child.gameObject;
					break;
				case "Sprite (BuildingPosition3)":
					queueBlanks[2] = child.gameObject;
					break;
				case "Sprite (BuildingPosition4)":
					queueBlanks[3] = child.gameObject;
					break;
				case "Sprite (BuildingPosition5)":
					queueBlanks[4] = child.gameObject;
					break;
				case "Sprite (BuildingPosition6)":
					queueBlanks[5] = child.gameObject;
					break;
				case "Sprite (BuildingPosition7)":
					queueBlanks[6] = child.gameObject;
					break;
				case "Sprite (BuildingPosition8)":
					queueBlanks[7] = child.gameObject;
					break;
				}
			}
			for (int i = 0; i < queueBlanks.Length; i++)
			{
				GameObject cardDummy = NGUITools.AddChild(queueParent);
				cardDummy.name = "Queue Building Card " + i;
				cardDummy.transform.localPosition = queueBlanks[i].transform.localPosition;
				BoxCollider boxCollider = cardDummy.AddComponent<BoxCollider>();
				boxCollider.size = new Vector3(BuildingCardHelper.CardWidth, BuildingCardHelper.CardHeight, 0f);
				BuildingCardHelper.AddCardSprites(cardDummy, 15, true);
				queueCardDummies[i] = cardDummy;
				BuildingCard buildingCard = cardDummy.AddComponent<BuildingCard>();
				// Each card is draggable. Dropping outside the queue goes to DefaultCardDropped, a
				// left click names the building, and a right click cancels it.
				buildingCard.Init(true);
				buildingCard.DefaultDropReceiver = DefaultCardDropped;
				buildingCard.CanDrag = true;
				buildingCard.Clicked += bc_Clicked;
				buildingCard.RightClicked += bc_RightClicked;
				queueCards[i] = buildingCard;
			}
		}

		private static void ShowBuildingQueue()
		{
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			ShowBuildingQueue(currentSettlement.InternalBuildQueue);
		}

		/// <summary>
		/// Fills dummies left to right in queue order. This expects no more than eight items, since
		/// items are indexed straight into the eight-slot arrays.
		/// </summary>
		private static void ShowBuildingQueue(BuildingQueue queue)
		{
			int firstHiddenCard = 0;
			int cardCount = 0;
			foreach (BuildingQueue.QueueItem queueItem in queue.Items)
			{
				NGUIUtils.EnableObjectAndSprites(queueCardDummies[cardCount], toggle: true);
				int turnsLeft = queueItem.GetTurnsLeft(4f);
				// Fraction of labour done, passed to the card as its progress level.
				float level = queueItem.LabourSpent / queueItem.LabourNeeded;
				BuildingCardHelper.CustomizeCard(queueCardDummies[cardCount], queueItem.Building, turnsLeft, level, false);
				queueCards[cardCount].Building = queueItem.Building;
				queueCards[cardCount].QueueItem = queueItem;
				cardCount++;
			}
			firstHiddenCard = cardCount;
			// Unused slots are hidden and their Building cleared, so stale cards are not shown.
			for (int i = firstHiddenCard; i < queueCardDummies.Length; i++)
			{
				NGUIUtils.EnableObjectAndSprites(queueCardDummies[i], toggle: false);
				queueCards[i].Building = null;
			}
			UpdateSlotsFreeMarkers();
		}

		/// <summary>
		/// Colours the general slot markers: the first allowed minus free markers get
		/// availabiltyIcon_Ok, the remaining allowed ones get availabiltyIcon_Used, and markers
		/// beyond the allowance are hidden. For example, 5 allowed with 2 free gives Ok to markers
		/// 0 to 2, Used to 3 and 4, and hides the rest.
		/// </summary>
		private static void UpdateSlotsFreeMarkers()
		{
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			int numSlotBuildingsAllowed = currentSettlement.SettlementDescription.NumSlotBuildingsAllowed;
			MyDebug.Assert(numSlotBuildingsAllowed <= slotMarkers.Count, "UI", "Not enough slot markers");
			int numFreeSlots = currentSettlement.GetNumFreeSlots(true);
			for (int i = 0; i < slotMarkers.Count; i++)
			{
				if (i < numSlotBuildingsAllowed)
				{
					NGUITools.SetActive(slotMarkers[i].gameObject, active: true);
					slotMarkers[i].color = ((i < numSlotBuildingsAllowed - numFreeSlots) ? UISettings.Instance.availabiltyIcon_Ok : UISettings.Instance.availabiltyIcon_Used);
				}
				else
				{
					NGUITools.SetActive(slotMarkers[i].gameObject, active: false);
				}
			}
			// A palace-slot building counts as soon as it is queued, not only once it is built.
			// The temple check below follows the same rule.
			if (currentSettlement.Facilities.Exists((Facility x) => x.Type.PalaceSlot) || currentSettlement.InternalBuildQueue.Items.Exists((BuildingQueue.QueueItem x) => x.Building.PalaceSlot))
			{
				palaceSlotMarker.color = UISettings.Instance.availabiltyIcon_Ok;
			}
			else
			{
				palaceSlotMarker.color = UISettings.Instance.availabiltyIcon_Used;
			}
			if (currentSettlement.Facilities.Exists((Facility x) => x.Type.TempleSlot) || currentSettlement.InternalBuildQueue.Items.Exists((BuildingQueue.QueueItem x) => x.Building.TempleSlot))
			{
				templeSlotMarker.color = UISettings.Instance.availabiltyIcon_Ok;
			}
			else
			{
				templeSlotMarker.color = UISettings.Instance.availabiltyIcon_Used;
			}
		}

		/// <summary>
		/// Asks for confirmation only when the item is paid for and has labour spent. Otherwise it
		/// cancels at once.
		/// </summary>
		private static void RemoveQueueItemWithConfirmation(BuildingCard bc)
		{
			if (bc.QueueItem.PaidFor && bc.QueueItem.LabourSpent > 0f)
			{
				potentiallyCancelledCard = bc;
				ConfirmationBox.OpenSmallYesNo(bc.Building.ScreenName, TextManager.Translate("UI Confirm Cancel Construction No Refund"), CancelConstructionConfirmationHandler);
			}
			else
			{
				CancelConstruction(bc);
			}
		}

		private static void CancelConstructionConfirmationHandler(bool ok)
		{
			if (ok)
			{
				CancelConstruction(potentiallyCancelledCard);
			}
			potentiallyCancelledCard = null;
		}

		private static void CancelConstruction(BuildingCard bc)
		{
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			// The queue item is removed before the labour, money and availability displays are
			// refreshed, so they reflect the shorter queue.
			currentSettlement.InternalBuildQueue.Remove(bc.QueueItem, true);
			CityCommon.UpdateSettlementAfterLaborChange();
			UpdateAfterQueueChange();
			queueLabel.text = defaultQueueText;
		}

		private static void UpdateAfterQueueChange()
		{
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			CreateHUD.UpdateMoneyDisplay(currentSettlement.Owner);
			CityCommon.UpdateDetails();
			// Availability is only recomputed on the build tab. The constructed tab lists
			// facilities, which are not affected by the queue.
			if (activeTab == buildTab)
			{
				List<BuildingType> typesBuildable = ConstructionHelper.GetTypesBuildable(currentSettlement, currentSettlement.InternalBuildQueue);
				SetAvailableTypes(typesBuildable);
				SetBuildButtonActive();
			}
			ShowBuildingQueue();
		}

		/// <summary>
		/// Returns every active group to BuildingGroup's pool before a rebuild.
		/// </summary>
		public static void ClearBuildingGroups()
		{
			foreach (BuildingGroup activePool in activePools)
			{
				BuildingGroup.Release(activePool);
			}
			activePools.Clear();
		}

		/// <summary>
		/// When the current player cannot construct here, no groups are created and the tab stays
		/// empty.
		/// </summary>
		private static void CreateBuildTabGroups()
		{
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			ClearBuildingGroups();
			constructionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			selectedGroupIndex = (selectedTypeIndex = -1);
			if (!currentSettlement.CanConstruct(GameController.CurrentPlayer))
			{
				return;
			}
			List<BuildingType> templeTypes = new List<BuildingType>();
			List<BuildingType> specialTypes = new List<BuildingType>();
			List<BuildingType> militaryTypes = new List<BuildingType>();
			List<BuildingType> civicTypes = new List<BuildingType>();
			List<BuildingType> typesBuildable = ConstructionHelper.GetTypesBuildable(currentSettlement, currentSettlement.InternalBuildQueue);
			List<BuildingType> typesToDisplayForConstruction = ConstructionHelper.GetTypesToDisplayForConstruction(currentSettlement, currentSettlement.InternalBuildQueue);
			// Queued types are added, so that anything already in the queue still appears even if
			// it is no longer offered.
			foreach (BuildingQueue.QueueItem queueItem in currentSettlement.InternalBuildQueue.Items)
			{
				if (!typesToDisplayForConstruction.Contains(queueItem.Building))
				{
					typesToDisplayForConstruction.Add(queueItem.Building);
				}
			}
			foreach (BuildingType buildingType in typesToDisplayForConstruction)
			{
				// Temple-slot types are checked first, so a type that is both temple and palace
				// goes to the temple group. The temple and special groups keep at most MaxPoolSize
				// types, and further ones are dropped.
				if (buildingType.TempleSlot)
				{
					if (templeTypes.Count < BuildingGroup.MaxPoolSize)
					{
						templeTypes.Add(buildingType);
					}
				}
				else if (buildingType.PalaceSlot || buildingType.IsVirtualBuilding)
				{
					if (specialTypes.Count < BuildingGroup.MaxPoolSize)
					{
						specialTypes.Add(buildingType);
					}
				}
				else if (buildingType.IsMilitary)
				{
					militaryTypes.Add(buildingType);
				}
				else
				{
					civicTypes.Add(buildingType);
				}
			}
			// The special and temple groups are always added, even when empty, while military and
			// civic are added only when non-empty. Each group is placed at groupTop and pushes the
			// next one down by its height.
			float groupTop = scrollPanelTop;
			SpecialBuildingGroup specialBuildingGroup = BuildingGroup.AllocateSpecialGroup(constructionScrollPanel);
			activePools.Add(specialBuildingGroup);
			specialBuildingGroup.Activate(groupTop, specialTypes);
			groupTop -= specialBuildingGroup.Size.y;
			BuildingGroup templeGroup = BuildingGroup.CreateOrAllocateGroup(templeTypes.Count, constructionScrollPanel);
			activePools.Add(templeGroup);
			templeGroup.Activate(groupTop, TextManager.Translate("BP Temples and Schools"), templeTypes);
			groupTop -= templeGroup.Size.y;
			if (militaryTypes.Count > 0)
			{
				BuildingGroup militaryGroup = BuildingGroup.CreateOrAllocateGroup(militaryTypes.Count, constructionScrollPanel);
				activePools.Add(militaryGroup);
				militaryGroup.Activate(groupTop, TextManager.Translate("BP Military Buildings"), militaryTypes);
				groupTop -= militaryGroup.Size.y;
			}
			if (civicTypes.Count > 0)
			{
				BuildingGroup civicGroup = BuildingGroup.CreateOrAllocateGroup(civicTypes.Count, constructionScrollPanel);
				activePools.Add(civicGroup);
				civicGroup.Activate(groupTop, TextManager.Translate("BP Civic Buildings"), civicTypes);
				groupTop -= civicGroup.Size.y;
			}
			SetAvailableTypes(typesBuildable);
			constructionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}

		/// <summary>
		/// The previous card is deselected before the new one is set. With toggle false, or a group
		/// not in activePools, the selection clears and the description closes.
		/// </summary>
		public static void SelectBuildingType(BuildingGroup buildingGroup, int typeIndex, bool toggle)
		{
			queueLabel.text = defaultQueueText;
			int groupIndex = activePools.IndexOf(buildingGroup);
			if (selectedGroupIndex != -1)
			{
				activePools[selectedGroupIndex].SetCardSelected(selectedTypeIndex, false);
			}
			if (groupIndex != -1)
			{
				activePools[groupIndex].SetCardSelected(typeIndex, toggle);
			}
			if (toggle && groupIndex != -1)
			{
				selectedGroupIndex = groupIndex;
				selectedTypeIndex = typeIndex;
				// The selection trigger fires only on the build tab, where the selection is a
				// buildable type.
				if (activeTab == buildTab)
				{
					TriggerHelper.BuildingSelected(CityCommon.CurrentSettlement, activePools[groupIndex].BuildingTypes[selectedTypeIndex]);
				}
			}
			else
			{
				selectedGroupIndex = (selectedTypeIndex = -1);
			}
			if (selectedGroupIndex != -1)
			{
				OpenInlineDescription(selectedGroupIndex, selectedTypeIndex);
			}
			else
			{
				CloseInlineDescription();
			}
			if (activeTab == buildTab || activeTab == alreadyConstructedTab)
			{
				SetBuildButtonActive();
			}
		}

		/// <summary>
		/// A type is unavailable when the queue already holds 8 items, when it is not in
		/// buildableTypes, or, only while in game, when the owner cannot afford its construction
		/// cost. Null entries are skipped.
		/// </summary>
		private static void SetAvailableTypes(List<BuildingType> buildableTypes)
		{
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			BuildingQueue internalBuildQueue = currentSettlement.InternalBuildQueue;
			foreach (BuildingGroup activePool in activePools)
			{
				List<BuildingType> buildingTypes = activePool.BuildingTypes;
				foreach (BuildingType buildingType in buildingTypes)
				{
					if (buildingType == null)
					{
						continue;
					}
					bool available = true;
					if (internalBuildQueue.Items.Count >= 8)
					{
						available = false;
					}
					else if (!buildableTypes.Contains(buildingType))
					{
						available = false;
					}
					else
					{
						int constructionCost = buildingType.ConstructionCost;
						if (GameController.InGame && !currentSettlement.Owner.CanAfford(constructionCost))
						{
							available = false;
						}
					}
					activePool.SetAvailable(buildingType, available);
				}
			}
		}

		/// <summary>
		/// Queues the type, then refreshes labour, the queue, the details and availability. Adding
		/// to the queue can change what is still buildable, for example when it takes the palace or
		/// temple slot.
		/// </summary>
		private static void BuildItem(BuildingGroup rp, int typeIndex)
		{
			BuildingType buildingType = rp.BuildingTypes[typeIndex];
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			currentSettlement.InternalBuildQueue.AddToQueue(buildingType);
			CityCommon.UpdateSettlementAfterLaborChange();
			ShowBuildingQueue();
			CityCommon.UpdateDetails();
			List<BuildingType> typesBuildable = ConstructionHelper.GetTypesBuildable(currentSettlement, currentSettlement.InternalBuildQueue);
			SetAvailableTypes(typesBuildable);
			SetBuildButtonActive();
		}

		public static void GroupCardRightClicked(BuildingGroup rp, int typeIndex)
		{
			BuildingType buildingType = rp.BuildingTypes[typeIndex];
			// On the build tab a right click queues the building straight away. On the constructed
			// tab it only selects the card.
			if (activeTab == buildTab)
			{
				BuildItem(rp, typeIndex);
				queueLabel.text = buildingType.ScreenName;
			}
			else if (activeTab == alreadyConstructedTab)
			{
				SelectBuildingType(rp, typeIndex, toggle: true);
			}
		}

		/// <summary>
		/// Selects the first pool that contains the type. This one searches BuildingTypes, while
		/// the Facility overload below searches Buildings.
		/// </summary>
		private static void Reselect(BuildingType bt)
		{
			for (int i = 0; i < activePools.Count; i++)
			{
				int typeIndex = activePools[i].BuildingTypes.IndexOf(bt);
				if (typeIndex != -1)
				{
					SelectBuildingType(activePools[i], typeIndex, toggle: true);
					break;
				}
			}
		}

		private static void Reselect(Facility f)
		{
			for (int i = 0; i < activePools.Count; i++)
			{
				int buildingIndex = activePools[i].Buildings.IndexOf(f);
				if (buildingIndex != -1)
				{
					SelectBuildingType(activePools[i], buildingIndex, toggle: true);
					break;
				}
			}
		}

		/// <summary>
		/// Saves the selection as an object rather than as indices, because indices become invalid
		/// once the groups are rebuilt.
		/// </summary>
		private static void StoreSelectedItem()
		{
			if (selectedGroupIndex != -1 && selectedTypeIndex != -1)
			{
				if (activeTab == buildTab)
				{
					buildTabSelected = activePools[selectedGroupIndex].BuildingTypes[selectedTypeIndex];
				}
				else if (activeTab == alreadyConstructedTab)
				{
					constructTabSelected = activePools[selectedGroupIndex].Buildings[selectedTypeIndex];
				}
			}
			else
			{
				buildTabSelected = null;
				constructTabSelected = null;
			}
		}

		/// <summary>
		/// When a different pool's description is open, that one slides closed first and this
		/// selection reopens from DescriptionPanelClosed. Within the same pool only the text
		/// changes, with no resize or animation. A fresh open sizes the panel for the pool and sets
		/// the current height straight to the target, then slides it open over 0.25.
		/// </summary>
		private static void OpenInlineDescription(int poolIndex, int typeIndex)
		{
			if (currentIDescriptionPool != poolIndex && currentIDescriptionPool != -1)
			{
				ReopenInlineDescription(poolIndex, typeIndex);
			}
			else
			{
				int previousPool = InternalBuildings.currentIDescriptionPool;
				InternalBuildings.currentIDescriptionPool = poolIndex;
				currentIDescriptionType = typeIndex;
				BuildingType type = activePools[poolIndex].BuildingTypes[typeIndex];
				SetIDescriptionForType(type);
				if (previousPool == -1)
				{
					SetIDPanelHeightForPool(activePools[currentIDescriptionPool]);
					IDescriptionTargetHeight = IDescriptionHeightForPool;
					if (advancedDetailsOpen)
					{
						SetAdvancedDetailsHeightForPool(activePools[poolIndex]);
						PositionAdvancedDetailsPanel();
						IDescriptionTargetHeight += (float)advanceDetailsPanelHeight;
					}
					IDescriptionHeight = IDescriptionTargetHeight;
				}
				if (previousPool != poolIndex)
				{
					IDPanelAnimatorInstance.Open(IDescriptionHeight, 0.25f);
				}
				IDActive = true;
			}
		}

		/// <summary>
		/// The pending indices are picked up by DescriptionPanelClosed when the close animation
		/// ends.
		/// </summary>
		private static void ReopenInlineDescription(int poolIndex, int typeIndex)
		{
			nextIDescriptionPool = poolIndex;
			nextIDescriptionType = typeIndex;
			IDPanelAnimatorInstance.Close(IDescriptionHeight);
		}

		private static void CloseInlineDescription()
		{
			nextIDescriptionPool = -1;
			nextIDescriptionType = -1;
			IDPanelAnimatorInstance.Close(IDescriptionHeight);
		}

		/// <summary>
		/// Stacks the groups from scrollPanelTop and inserts the description's visible height under
		/// its group. For example, with groups 100 and 150 high, the description under group 1,
		/// height 200 and offset 50: groups sit at 240 and 140, IDPanelTop is -10, the description
		/// Y is 40 minus the base offset, and a third group would start at -160.
		/// </summary>
		private static void PostionPoolsAndDescription(float idPanelOffset)
		{
			bool slidingOpen = false;
			float poolTop = scrollPanelTop;
			for (int i = 0; i < activePools.Count; i++)
			{
				activePools[i].RootObject.SetLocalY(poolTop);
				poolTop -= activePools[i].Size.y;
				if (i == currentIDescriptionPool)
				{
					float descriptionY = poolTop + idPanelOffset - iDescriptionBaseOffset;
					iDescriptionAnimator.SetLocalY(descriptionY);
					// A falling offset means the panel is sliding open, which is when the scroll
					// may need pushing up to keep it in view.
					slidingOpen = IDPanelOffset > idPanelOffset;
					IDPanelOffset = idPanelOffset;
					IDPanelTop = poolTop;
					poolTop -= IDescriptionHeight - idPanelOffset;
				}
			}
			constructionScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();
			if (slidingOpen)
			{
				TestPushUpScrollPos();
			}
		}

		/// <summary>
		/// Clears the current indices first, so a pending reopen takes the fresh-open path and
		/// resizes for the new pool.
		/// </summary>
		private static void DescriptionPanelClosed()
		{
			currentIDescriptionPool = (currentIDescriptionType = -1);
			if (nextIDescriptionPool != -1)
			{
				OpenInlineDescription(nextIDescriptionPool, nextIDescriptionType);
				return;
			}
			IDActive = false;
			NGUITools.SetActive(iDescriptionAnimator, active: false);
		}

		/// <summary>
		/// Closes with no animation and drops any pending reopen. It is used before groups are
		/// rebuilt, when stored indices would be invalid.
		/// </summary>
		private static void CloseDescriptionPanelImmediate()
		{
			currentIDescriptionPool = (currentIDescriptionType = -1);
			nextIDescriptionPool = (nextIDescriptionType = -1);
			IDActive = false;
			NGUITools.SetActive(iDescriptionAnimator, active: false);
		}

		private static void SetIDescriptionForType(BuildingType bt)
		{
			labelBuildingType.text = bt.ScreenName;
			labelDescription.text = bt.Description;
			labelCost.text = bt.ConstructionCost.ToString();
			labelUpkeep.text = bt.Upkeep.ToString();
			labelTurns.text = bt.MinTurns.ToString();
			// The advanced details are refreshed only while open. They are treated as an existing
			// building on the constructed tab.
			if (advancedDetailsOpen)
			{
				SetAdvancedDetails(bt, activeTab == alreadyConstructedTab);
			}
		}

		/// <summary>
		/// Sizes the panel for the tallest wrapped description in the pool, using the label's text
		/// settings with a 9999 region height so wrapping never truncates. The height is never
		/// below the prefab's text height. For example, with a prefab height of 60 and a tallest
		/// text of 90, 30 is added to the pool height and the border, and the label becomes 90.
		/// </summary>
		private static void SetIDPanelHeightForPool(BuildingGroup pool)
		{
			labelDescription.UpdateNGUIText();
			NGUIText.regionHeight = 9999;
			int textHeight = 0;
			List<BuildingType> typesInPool = GetTypesInPool(pool);
			foreach (BuildingType buildingType in typesInPool)
			{
				if (buildingType == null)
				{
					continue;
				}
				string description = buildingType.Description;
				NGUIText.WrapText(description, out var wrappedText);
				int printedHeight = (int)NGUIText.CalculatePrintedSize(wrappedText).y;
				if (printedHeight > textHeight)
				{
					textHeight = printedHeight;
				}
			}
			if (textHeight < originalDescriptionTextHeight)
			{
				textHeight = originalDescriptionTextHeight;
			}
			int extraHeight = textHeight - originalDescriptionTextHeight;
			IDescriptionHeightForPool = IDDescriptionMinHeight + (float)extraHeight;
			IDPanelBorderSprite.height = originalIDBorderHeight + extraHeight;
			labelDescription.height = textHeight;
		}

		/// <summary>
		/// On the constructed tab, a group built from facilities may have no BuildingTypes. In that
		/// case the types are taken from its non-null facilities.
		/// </summary>
		private static List<BuildingType> GetTypesInPool(BuildingGroup pool)
		{
			if (activeTab == buildTab)
			{
				return pool.BuildingTypes;
			}
			List<BuildingType> types = pool.BuildingTypes;
			if (types.Count == 0 && pool.Buildings != null)
			{
				types = new List<BuildingType>();
				foreach (Facility building in pool.Buildings)
				{
					if (building != null)
					{
						types.Add(building.Type);
					}
				}
			}
			return types;
		}

		/// <summary>
		/// Moves the height 10 units per frame toward the target and clamps on the last step. For
		/// example, going from 300 to 345 takes 5 frames. Growing also pushes the scroll up.
		/// Shrinking to the target with advanced details closed detaches that panel.
		/// </summary>
		private void AnimateDescriptionPanelSize()
		{
			if (IDescriptionHeight < IDescriptionTargetHeight)
			{
				IDescriptionHeight += 10f;
				if (IDescriptionHeight > IDescriptionTargetHeight)
				{
					IDescriptionHeight = IDescriptionTargetHeight;
				}
				PostionPoolsAndDescription(0f);
				constructionScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();
				TestPushUpScrollPos();
			}
			else if (IDescriptionHeight > IDescriptionTargetHeight)
			{
				IDescriptionHeight -= 10f;
				if (IDescriptionHeight < IDescriptionTargetHeight)
				{
					IDescriptionHeight = IDescriptionTargetHeight;
				}
				if (!advancedDetailsOpen && IDescriptionHeight == IDescriptionTargetHeight)
				{
					EnsureAdvancedDetailsPanelDetached();
				}
				PostionPoolsAndDescription(0f);
				constructionScrollPanel.GetComponent<UIScrollView>().InvalidateBounds();
			}
		}

		/// <summary>
		/// A queue card dropped anywhere other than the queue is put back and treated as a cancel
		/// request.
		/// </summary>
		private static void DefaultCardDropped(UnitCard uc, bool modifier)
		{
			BuildingCard buildingCard = uc as BuildingCard;
			buildingCard.ReparentDraggedCard();
			RemoveQueueItemWithConfirmation(buildingCard);
		}

		/// <summary>
		/// Facilities are classified in this order: palace or virtual, then temple, then
		/// in-settlement military or civic, and anything else as external. Unlike the build tab,
		/// the temple, military and civic groups are always added and nothing is capped. The
		/// external group appears only when non-empty.
		/// </summary>
		private static void CreateConstructedGroups()
		{
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			ClearBuildingGroups();
			constructionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			selectedGroupIndex = (selectedTypeIndex = -1);
			List<Facility> templeFacilities = new List<Facility>();
			List<Facility> specialFacilities = new List<Facility>();
			List<Facility> militaryFacilities = new List<Facility>();
			List<Facility> civicFacilities = new List<Facility>();
			List<Facility> externalFacilities = new List<Facility>();
			foreach (Facility facility in currentSettlement.Facilities)
			{
				if (facility.Type.PalaceSlot || facility.Type.IsVirtualBuilding)
				{
					specialFacilities.Add(facility);
				}
				else if (facility.Type.TempleSlot)
				{
					templeFacilities.Add(facility);
				}
				else if (facility.Type.InSettlement)
				{
					if (facility.Type.IsMilitary)
					{
						militaryFacilities.Add(facility);
					}
					else
					{
						civicFacilities.Add(facility);
					}
				}
				else
				{
					externalFacilities.Add(facility);
				}
			}
			float groupTop = scrollPanelTop;
			SpecialBuildingGroup specialBuildingGroup = BuildingGroup.AllocateSpecialGroup(constructionScrollPanel);
			activePools.Add(specialBuildingGroup);
			specialBuildingGroup.Activate(groupTop, specialFacilities);
			groupTop -= specialBuildingGroup.Size.y;
			BuildingGroup templeGroup = BuildingGroup.CreateOrAllocateGroup(templeFacilities.Count, constructionScrollPanel);
			activePools.Add(templeGroup);
			templeGroup.Activate(groupTop, TextManager.Translate("BP Temples and Schools"), templeFacilities);
			groupTop -= templeGroup.Size.y;
			BuildingGroup militaryGroup = BuildingGroup.CreateOrAllocateGroup(militaryFacilities.Count, constructionScrollPanel);
			activePools.Add(militaryGroup);
			militaryGroup.Activate(groupTop, TextManager.Translate("BP Military Buildings"), militaryFacilities);
			groupTop -= militaryGroup.Size.y;
			BuildingGroup civicGroup = BuildingGroup.CreateOrAllocateGroup(civicFacilities.Count, constructionScrollPanel);
			activePools.Add(civicGroup);
			civicGroup.Activate(groupTop, TextManager.Translate("BP Civic Buildings"), civicFacilities);
			groupTop -= civicGroup.Size.y;
			if (externalFacilities.Count > 0)
			{
				BuildingGroup externalGroup = BuildingGroup.CreateOrAllocateGroup(externalFacilities.Count, constructionScrollPanel);
				activePools.Add(externalGroup);
				externalGroup.Activate(groupTop, TextManager.Translate("BP External Buildings"), externalFacilities);
				groupTop -= externalGroup.Size.y;
			}
			constructionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}

		/// <summary>
		/// The description is closed immediately because the groups are rebuilt and the stored
		/// indices would no longer match.
		/// </summary>
		private static void DestroyBuilding(Facility bd)
		{
			CityCommon.CurrentSettlement.DestroyBuilding(bd);
			CloseDescriptionPanelImmediate();
			CreateConstructedGroups();
			UpdateSlotsFreeMarkers();
			CityCommon.UpdateDetails();
		}

		/// <summary>
		/// Returns false for the CityLevel virtual type and for any virtual building.
		/// </summary>
		private static bool CanBeDestroyed(Facility f)
		{
			if (f.Type.VirtualBuilding == BuildingType.VirtualBuildingType.CityLevel)
			{
				return false;
			}
			if (f.Type.IsVirtualBuilding)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs every frame only while the screen is open, because EnablePanels sets enabled.
		/// </summary>
		private void Update()
		{
			AnimateDescriptionPanelSize();
			SetDescriptionPanelClipArea();
		}

		/// <summary>
		/// Clips the description to its visible part and trims whatever rises above the scroll
		/// panel's top edge. For example, with visible height 200, IDPanelTop -10, clip top 200 and
		/// scroll Y 250, the overhang is 40. The clip becomes 160 high, centred at -130, covering
		/// -50 to -210. A height of zero hides the panel.
		/// </summary>
		private static void SetDescriptionPanelClipArea()
		{
			if (!constructionScrollPanel.activeInHierarchy || !IDActive)
			{
				return;
			}
			float visibleHeight = IDescriptionHeight - IDPanelOffset;
			if (visibleHeight < 0f)
			{
				visibleHeight = 0f;
			}
			float clipCentreY = IDPanelTop - visibleHeight / 2f;
			float scrollY = constructionScrollPanel.transform.localPosition.y;
			float clipTop = clippedArea.y + clippedArea.w / 2f;
			float descriptionTop = IDPanelTop + scrollY;
			if (descriptionTop > clipTop)
			{
				float overhang = descriptionTop - clipTop;
				visibleHeight -= overhang;
				clipCentreY -= overhang / 2f;
				if (visibleHeight < 0f)
				{
					visibleHeight = 0f;
				}
			}
			if (visibleHeight == 0f)
			{
				NGUITools.SetActive(iDescriptionAnimator, active: false);
				return;
			}
			if (!iDescriptionAnimator.activeInHierarchy)
			{
				NGUITools.SetActive(iDescriptionAnimator, active: true);
			}
			UIPanel descriptionUIPanel = scrollPanel2.GetComponent<UIPanel>();
			Vector4 baseClipRegion = descriptionUIPanel.baseClipRegion;
			baseClipRegion.y = clipCentreY;
			baseClipRegion.w = visibleHeight;
			descriptionUIPanel.baseClipRegion = baseClipRegion;
		}

		/// <summary>
		/// If the description's bottom is below the visible bottom of the scroll area, the content
		/// moves up by the difference. For example, a bottom at -300 against a visible bottom of
		/// -250 moves it up 50.
		/// </summary>
		private static void TestPushUpScrollPos()
		{
			float descriptionBottom = IDPanelTop - IDescriptionHeight + IDPanelOffset;
			UIPanel scrollUIPanel = constructionScrollPanel.GetComponent<UIPanel>();
			float visibleBottom = clippedArea.y - clippedArea.w / 2f + scrollUIPanel.clipOffset.y;
			if (descriptionBottom < visibleBottom)
			{
				float y = visibleBottom - descriptionBottom;
				UIScrollView scrollView = constructionScrollPanel.GetComponent<UIScrollView>();
				scrollView.MoveRelative(new Vector3(0f, y, 0f));
			}
		}

		/// <summary>
		/// On the constructed tab the same button deletes. On the build tab it queues only when the
		/// type is available. Nothing happens with no description open.
		/// </summary>
		private static void BuildButtonHandler(GameObject go)
		{
			if (currentIDescriptionPool == -1)
			{
				return;
			}
			if (activeTab == alreadyConstructedTab)
			{
				DeleteBuildingButtonHandler();
				return;
			}
			BuildingGroup buildingGroup = activePools[currentIDescriptionPool];
			BuildingType buildingType = buildingGroup.BuildingTypes[currentIDescriptionType];
			if (buildingGroup.IsAvailable(buildingType))
			{
				Sound2D.PlayUI("DefaultButton");
				BuildItem(buildingGroup, currentIDescriptionType);
			}
		}

		private static void BuildButtonTTHandler(GameObject go, bool show)
		{
			if (!show)
			{
				OETooltip.Hide();
			}
			else if (currentIDescriptionPool == -1)
			{
				OETooltip.Hide();
			}
			else if (activeTab == alreadyConstructedTab)
			{
				BuildingGroup buildingGroup = activePools[currentIDescriptionPool];
				Facility f = buildingGroup.Buildings[currentIDescriptionType];
				if (CanBeDestroyed(f))
				{
					OETooltip.ShowText(TextManager.Translate("TT Destroy Building"));
				}
				else
				{
					OETooltip.ShowText(TextManager.Translate("TT Cant Destroy Building"));
				}
			}
			else
			{
				BuildingGroup buildingGroup = activePools[currentIDescriptionPool];
				BuildingType buildingType = buildingGroup.BuildingTypes[currentIDescriptionType];
				if (buildingGroup.IsAvailable(buildingType))
				{
					OETooltip.ShowText(TextManager.Translate("TT Begin Construction"));
					return;
				}
				// Reasons the type cannot be built, joined one per line for the tooltip.
				List<string> resaonsBuildingCantBeConstructed = ConstructionHelper.GetResaonsBuildingCantBeConstructed(buildingType, CityCommon.CurrentSettlement, true);
				string tooltipText = null;
				foreach (string reason in resaonsBuildingCantBeConstructed)
				{
					tooltipText = ((tooltipText != null) ? (tooltipText + "\n" + reason) : reason);
				}
				OETooltip.ShowText(tooltipText);
			}
		}

		/// <summary>
		/// Destroying requires a destroyable facility and no turmoil turns left. The confirmation
		/// box is shown only then.
		/// </summary>
		private static void DeleteBuildingButtonHandler()
		{
			ConfirmationBox.YesNoDelegate onYesButton = DestroyBuildingCallback;
			BuildingGroup buildingGroup = activePools[currentIDescriptionPool];
			Facility facility = buildingGroup.Buildings[currentIDescriptionType];
			if (CanBeDestroyed(facility) && CityCommon.CurrentSettlement.TurmoilTurnsLeft == 0)
			{
				Sound2D.PlayUI("DefaultButton");
				string buildingName = facility.Type.ScreenName;
				string message = TextManager.Translate("UI Confirm Destroy Building Text");
				ConfirmationBox.OpenSmallYesNo(buildingName, message, onYesButton);
			}
		}

		/// <summary>
		/// Reads the description indices when the answer arrives, not when the box opened.
		/// </summary>
		private static void DestroyBuildingCallback(bool ok)
		{
			if (ok)
			{
				BuildingGroup buildingGroup = activePools[currentIDescriptionPool];
				Facility bd = buildingGroup.Buildings[currentIDescriptionType];
				DestroyBuilding(bd);
			}
		}

		private static void AdvancedDetailsButtonHandler(GameObject go)
		{
			if (!advancedDetailsOpen)
			{
				OpenAdvancedDetails();
			}
			else
			{
				CloseAdvancedDetails();
			}
		}

		/// <summary>
		/// The button is only recoloured, never disabled, so the click handlers repeat their own
		/// availability checks. Recolouring happens only while a description is in use.
		/// </summary>
		private static void SetBuildButtonActive()
		{
			bool buttonEnabled = false;
			if (selectedGroupIndex != -1)
			{
				if (activeTab == buildTab)
				{
					BuildingGroup buildingGroup = activePools[selectedGroupIndex];
					BuildingType buildingType = buildingGroup.BuildingTypes[selectedTypeIndex];
					if (buildingGroup.IsAvailable(buildingType))
					{
						buttonEnabled = true;
					}
				}
				else
				{
					BuildingGroup buildingGroup = activePools[selectedGroupIndex];
					Facility f = buildingGroup.Buildings[selectedTypeIndex];
					if (CanBeDestroyed(f) && CityCommon.CurrentSettlement.TurmoilTurnsLeft == 0)
					{
						buttonEnabled = true;
					}
				}
			}
			if (IDActive)
			{
				ButtonColorHelper colorHelper = buildButton.GetComponent<ButtonColorHelper>();
				if (buttonEnabled)
				{
					colorHelper.RestoreColors();
				}
				else
				{
					colorHelper.SetDisabledColors();
				}
			}
		}

		private static void bc_Clicked(BuildingCard bc, bool modifier)
		{
			queueLabel.text = bc.QueueItem.Building.ScreenName;
		}

		private static void bc_RightClicked(BuildingCard bc, bool modifier)
		{
			RemoveQueueItemWithConfirmation(bc);
		}

		/// <summary>
		/// The selection is stored while activeTab still names the old tab, then the description
		/// closes immediately before the groups are rebuilt for the new tab and the button is
		/// relabelled.
		/// </summary>
		private static void tabs_ActiveChanged()
		{
			StoreSelectedItem();
			CloseDescriptionPanelImmediate();
			activeTab = tabs.ActiveTab;
			constructionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			if (activeTab == buildTab)
			{
				CreateBuildTabGroups();
				buildButtonLabel.text = TextManager.Translate("UI Construct Building Button");
			}
			else if (activeTab == alreadyConstructedTab)
			{
				CreateConstructedGroups();
				buildButtonLabel.text = TextManager.Translate("UI Delete Building Button");
			}
			constructionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}

		private static void SlotMarkerToolTipHandler(GameObject go, bool show)
		{
			if (!show)
			{
				OETooltip.Hide();
				return;
			}
			Settlement currentSettlement = CityCommon.CurrentSettlement;
			string tooltip = null;
			UISprite marker = go.GetComponent<UISprite>();
			if (marker == palaceSlotMarker)
			{
				if (currentSettlement.Facilities.Exists((Facility x) => x.Type.PalaceSlot) || currentSettlement.InternalBuildQueue.Items.Exists((BuildingQueue.QueueItem x) => x.Building.PalaceSlot))
				{
					tooltip = "TT Used Palace Slot";
				}
				else
				{
					tooltip = "TT Free Palace Slot";
				}
			}
			else if (marker == templeSlotMarker)
			{
				if (currentSettlement.Facilities.Exists((Facility x) => x.Type.TempleSlot) || currentSettlement.InternalBuildQueue.Items.Exists((BuildingQueue.QueueItem x) => x.Building.TempleSlot))
				{
					tooltip = "TT Used Temple Slot";
				}
				else
				{
					tooltip = "TT Free Temple Slot";
				}
			}
			else
			{
				int slotIndex = slotMarkers.IndexOf(marker);
				if (slotIndex != -1)
				{
					// Markers at or beyond allowed minus free count as free. For example, with 5
					// allowed and 2 free, markers 3 and 4 show the free tooltip.
					if (slotIndex >= currentSettlement.SettlementDescription.NumSlotBuildingsAllowed - currentSettlement.GetNumFreeSlots(true))
					{
						tooltip = "TT Free Building Slot";
					}
					else
					{
						tooltip = "TT Used Building Slot";
					}
				}
			}
			if (tooltip != null)
			{
				tooltip = TextManager.Translate(tooltip);
				OETooltip.ShowText(tooltip);
			}
		}

		/// <summary>
		/// The panel is sized for the whole pool and attached or moved under the description. The
		/// target height then grows, and AnimateDescriptionPanelSize expands the panel toward it.
		/// </summary>
		private static void OpenAdvancedDetails()
		{
			if (!advancedDetailsOpen)
			{
				BuildingGroup buildingGroup = activePools[currentIDescriptionPool];
				SetAdvancedDetailsHeightForPool(buildingGroup);
				advancedDetailsOpen = true;
				Sound2D.PlayUI("DefaultOpenPanel");
				PositionAdvancedDetailsPanel();
				IDescriptionTargetHeight = IDescriptionHeightForPool + (float)advanceDetailsPanelHeight;
				BuildingType type = buildingGroup.BuildingTypes[selectedTypeIndex];
				SetAdvancedDetails(type, activeTab == alreadyConstructedTab);
			}
		}

		/// <summary>
		/// Only the target changes here. The panel detaches once the shrink animation reaches the
		/// pool height.
		/// </summary>
		private static void CloseAdvancedDetails()
		{
			if (advancedDetailsOpen)
			{
				advancedDetailsOpen = false;
				Sound2D.PlayUI("DefaultClosePanel");
				IDescriptionTargetHeight = IDescriptionHeightForPool;
			}
		}

		private static void SetAdvancedDetails(BuildingType bt, bool existingBuilding)
		{
			BuildingDetailsPanel.SetDetailsForType(CityCommon.CurrentSettlement, bt, existingBuilding);
		}

		/// <summary>
		/// Uses the tallest details height among the pool's types, so every card in the pool fits
		/// without a resize.
		/// </summary>
		private static void SetAdvancedDetailsHeightForPool(BuildingGroup pool)
		{
			advanceDetailsPanelHeight = 0;
			List<BuildingType> typesInPool = GetTypesInPool(pool);
			bool existingBuilding = activeTab == alreadyConstructedTab;
			foreach (BuildingType buildingType in typesInPool)
			{
				if (buildingType == null)
				{
					continue;
				}
				int heightForType = BuildingDetailsPanel.GetHeightForType(CityCommon.CurrentSettlement, buildingType, existingBuilding);
				if (heightForType > advanceDetailsPanelHeight)
				{
					advanceDetailsPanelHeight = heightForType;
				}
			}
			BuildingDetailsPanel.SetHeight(advanceDetailsPanelHeight);
		}

		private static void PositionAdvancedDetailsPanel()
		{
			if (!BuildingDetailsPanel.IsAttachedTo(iDescriptionAnimator))
			{
				AttachAdvancedDetailsPanel();
			}
			else
			{
				BuildingDetailsPanel.AdjustAttachment(GetAdavancedDetailsAttachmentPos());
			}
		}

		private static void EnsureAdvancedDetailsPanelDetached()
		{
			if (BuildingDetailsPanel.IsAttachedTo(iDescriptionAnimator))
			{
				BuildingDetailsPanel.Detach();
			}
		}

		private static void AttachAdvancedDetailsPanel()
		{
			Vector3 attachmentPos = GetAdavancedDetailsAttachmentPos();
			BuildingDetailsPanel.Attach(iDescriptionAnimator, attachmentPos, advanceDetailsPanelHeight);
		}

		/// <summary>
		/// Places the details panel just below the pool-sized description: base offset minus the
		/// pool height.
		/// </summary>
		private static Vector3 GetAdavancedDetailsAttachmentPos()
		{
			float y = iDescriptionBaseOffset - IDescriptionHeightForPool;
			return new Vector3(0f, y, 0f);
		}

		private class QueueDnDAdaptor : IDragDropAdaptor
		{
			/// <summary>
			/// Accepts only this screen's own queue cards, so other draggable cards cannot be
			/// dropped onto the queue.
			/// </summary>
			public bool CanAccept(Component ct)
			{
				if (!(ct is BuildingCard))
				{
					return false;
				}
				BuildingCard card = (BuildingCard)ct;
				return Array.IndexOf(queueCards, card) != -1;
			}

			/// <summary>
			/// The new index is the first slot whose card lies to the right of the drop's world x,
			/// or the queue's item count when the drop is past the last card. For example, with 3
			/// items and a drop between cards 0 and 1, the index is 1. The move happens only when
			/// the index changes, while unrest and displays are refreshed either way.
			/// </summary>
			public void Drop(Component ct)
			{
				float dropX = ct.transform.position.x;
				BuildingCard card = ct as BuildingCard;
				int oldIndex = Array.IndexOf(queueCards, card);
				BuildingQueue queue = CityCommon.CurrentSettlement.InternalBuildQueue;
				int newIndex = queue.Items.Count;
				for (int i = 0; i < queue.Items.Count; i++)
				{
					if (dropX < queueCardDummies[i].transform.position.x)
					{
						newIndex = i;
						break;
					}
				}
				if (newIndex != oldIndex)
				{
					queue.MoveItem(card.QueueItem, newIndex, true);
				}
				card.ReparentDraggedCard();
				CityCommon.CurrentSettlement.Unrest.UpdateForLabour();
				UpdateAfterQueueChange();
				queueLabel.text = card.QueueItem.Building.ScreenName;
				MyDebug.Info("UI", "Card dropped " + oldIndex + " to " + newIndex);
			}
		}
	}
}
