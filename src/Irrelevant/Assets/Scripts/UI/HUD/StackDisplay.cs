using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

using Custom.NGUI;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Battle;
using Irrelevant.Assets.Scripts.CoreGame.Stacks;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UI.Markers;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Sound = Irrelevant.Assets.Scripts.Sound;
using Neutronium;


namespace Irrelevant.Assets.Scripts.UI.HUD
{
	/// <summary>
	/// a stack display shows the contents of a stack in a vertical format. It is divided into splits.
	/// </summary>
	internal class StackDisplay
	{
		//init
		private static bool initialized = false;

		//display objects

		private static int nextCardXPos;
		private static int nextCardIndex;
		
		//card dummies
		private static GameObject[] cardDummies = new GameObject[8];//unit stacks can be no bigger than this
		private static UnitCard[] unitCards = new UnitCard[8];

		//display
		private static bool isOpen = false;
		
		private static GameObject stackButtonsPanel;		//the parent object of button holders
		private static GameObject cardHolder;			//the parent object of the draggable panel containing unit cards, splits, rows
		
		private static GameObject facingPopUp;		//the panel use to change unit facing
		private static GameObject formationPopUp;	//the panel used to change unit formation
		private static GameObject battlePlanPopUp;	//the panel used to change unit battle plan
		private static GameObject commandPopUp;		//the panel used for commands like auto explore and disband
		
		//splits
		private static GameObject splitTabTemplate;
		private static GameObject[] splitTabs;//the max number of splits
		private static Vector3 splitPos;

		//rows
		private static int nextRowLineIndex;
		private static UISprite[] rowBars;//the max number of rows
		
		//current state
		
		public static UnitStack CurrentStack { get; private set; }
		public static int ActiveSplit { get; private set; }
		public static event Action ActiveSplitChanged;
		
		private static int numSelectedUnits = 0;
		private static bool formationDisplayOpen = false;
		private static bool facingDisplayOpen = false;
		private static bool battlePlanDisplayOpen = false;
		private static bool commandDisplayOpen = false;
		
		//sticky selection button
		private static UIToggle stickySelectionButton;
		private static Vector3 stickySelectionOffsetOriginal;
		private static Vector3 stickySelectionOffsetCurrent;
		private static GameObject stickySelectionObject;
		
		private static bool unitsPoppedUp = false;
		
		public static int NumSelectedUnits {
			get {return numSelectedUnits;}
		}
		
		//buttons
		private static UIButton settlementButton;
		private static UIButton formationButton;
		private static UIButton facingButton;
		private static UIButton battlePlanButton;
		private static UIButton cancelMoveButton;
		private static UIButton commanandButton;
		
		/// <summary>
		/// Creates and/or loads the panel prefabs and dummy objects.
		/// </summary>
		public static void Start()
		{
			// The dummies and prefabs are static and built once; later calls do nothing.
			if(initialized)
			{
				return;
			}
			LoadPanelPrefabs();
			initialized = true;
		}
		
		/// <summary>
		/// The main function of the StackDiplay. Open shows the contents of the stack.
		/// </summary>
		/// <param name="st">the stack to display</param>
		public static void OpenForStack(UnitStack st)
		{
			CreateHUD.ShowStatsDisplay(false);
			DeselectAll();
			
			// The main stack is always the active tab when a stack is opened. Update then keeps
			// -1, since it matches.
			ActiveSplit = -1;
			CurrentStack = st;
			
			//activate the panels
			NGUITools.SetActive(stackButtonsPanel, true);
			NGUITools.SetActive(cardHolder, true);
			
			//reset the pop ups if a different stack has been selected, or if there is a composition change

			bool canSelect = CurrentStack.Player == GameController.CurrentPlayer || PlayerSettings.Instance.AllowMoveAll;
			// Popups are reset when the panel was closed, when the stack is empty, when a single
			// unit leaves the formation popup with nothing to arrange, or when the stack cannot be
			// commanded. Otherwise an open popup stays open when switching between stacks.
			if(!isOpen || st.NumUnits == 0 || (st.NumUnits == 1 && formationDisplayOpen) || !canSelect)
			{
				ResetPopups();
			}
			
			isOpen = true;
			Update();
		}
		
		/// <summary>
		/// Arrange the current stack on the screen and update the control panels.
		/// </summary>
		public static void Update()
		{
			Update(ActiveSplit);
		}
		
		/// <summary>
		/// Arrange the current stack on the screen, placing the newActiveSplit in front, and update the control panels.
		/// </summary>
		public static void Update(int newActiveSplit)
		{
			// Selection is captured before the cards are rebuilt, because ResetUnitCards clears
			// each card's Unit and DeselectAll clears the flags. Units that are no longer shown
			// have no card and are silently dropped in the restore loop.
			List<GameUnit> selected = GetSelectedUnits();
			DeselectAll();
			
			// ActiveSplit is set before the cards are laid out, because SetCardsForActiveTab and
			// UpdateActiveButtons read it to grey out cards and to choose the stack or split.
			if(newActiveSplit != ActiveSplit)
			{
				ActiveSplit = newActiveSplit;
			}
			
			UnitStack st = CurrentStack;
			
			// The card, tab and row-bar cursors must be reset before any SetSplitTab, SetCards or
			// CreateRowLine call, because each of those advances a shared index or x position.
			ResetUnitCards();
			ResetSplitTabs();
			ResetFormationLines();
			
			//create a list of units to display in the default stack, then splits on top
			
			int unitsInDefault = 0;
			// The list keeps one slot per stack unit, with null for units that belong to a split,
			// so the indices still line up with the formation positions used by SetCards.
			List<GameUnit> unitsToDisplay = new List<GameUnit>(st.NumUnits);

			for(int u = 0; u < st.NumUnits; u++)
			{
				GameUnit unit = st.GetUnit(u);
				
				//if it's in a split, ignore
				foreach(StackSplit sp in st.Splits)
				{
					if(sp.Units.Contains(unit))
					{
						// Units in a split are kept as null placeholders rather than removed,
						// because the formation indexes units by their position in the whole
						// stack.
						unit = null;
						break;
					}
				}
				
				unitsToDisplay.Add(unit);
				if(unit != null)
				{
					unitsInDefault++;
				}
			}
			
			//display the units in the stack
			
			if(st.NumUnits != 0 && st.Splits.Count > 0)
			{
				SetSplitTab(-1, nextCardXPos);		//the main stack tab is at split -1
				
			}
			
			UnitStackFormation formation = st.Formation;
			SetCards(unitsToDisplay, formation, -1);
			
			for(int sp = 0; sp < st.Splits.Count; sp++)
			{
				// Each split's tab goes at the current x cursor, so it sits above the first card
				// of that split. The cards of earlier groups have already moved the cursor along.
				SetSplitTab(sp, nextCardXPos);
				
				StackSplit spt = st.Splits[sp];
				
				SetCards(spt.Units, spt.Formation, sp);
			}
			
			//restore selection
			
			foreach(GameUnit unit in selected)
			{
				GameUnit u = unit;
				UnitCard uc = Array.Find(unitCards, x => x.Unit == u);
				if(uc != null)
				{
					Select(uc, true);
				}
			}
			
			//position the sticky selction button
			
			int numCards = CountUnitCardsToDisplay();
			if(numCards > 1)
			{
				float offset = stickySelectionOffsetOriginal.x;
				// Moves the toggle outward by half the card row's width: with 5 cards it shifts by
				// 2 card widths, away from the centre on the side it started on. The numCards == 1
				// branch can never be taken inside this block.
				int movedistance = numCards == 1 ? 0 : (numCards-1) * UnitCardHelper.CardWidth / 2;
				
				if(stickySelectionOffsetOriginal.x < 0)
				{
					offset -= movedistance;
				}
				else
				{
					offset += movedistance;
				}
				
				stickySelectionOffsetCurrent.x = offset;
				stickySelectionButton.transform.localPosition = stickySelectionOffsetCurrent;
				
				NGUITools.SetActive(stickySelectionButton.gameObject, true);
			}
			else
			{
				NGUITools.SetActive(stickySelectionButton.gameObject, false);
			}
			
			//finish up 
			SetCardsForActiveTab();
			
			SizeDnDPanel();
			UpdateActiveButtons();
			UpdateLeaderDisplay();
		}
		
		/// <summary>
		/// Counts the units in the current stack including its embarked units. Should always be at least as great as CurrentStack.NumUnits.
		/// </summary>
		private static int CountUnitCardsToDisplay()
		{
			int count = 0;
			
			foreach(GameUnit unit in CurrentStack.Units)
			{
				count++;
				count += unit.NumEmbarkedUnits;
			}
			
			return count;
		}

		
		/// <summary>
		/// Close the StackDisplay.
		/// </summary>
		public static void Close()
		{
			if(isOpen)
			{
				NGUITools.SetActive(stackButtonsPanel, false);
				NGUITools.SetActive(cardHolder, false);
				
				DeselectAll();
				
				//disable the dummies
				foreach(GameObject dummy in cardDummies)
				{
					EnableCard(dummy, false);
				}
				
				// Close runs again every time the panel closes, but the stats panel is only shown
				// again when the panel was open.
				CreateHUD.ShowStatsDisplay(true);
				isOpen = false;
				CurrentStack = null;
			}
		}
		
		//selection
		
		
		public static void Select(UnitCard uc, bool select)
		{
			if(select)
			{
				if(!uc.Selected)
				{
					numSelectedUnits++;
				}
			}
			else if(uc.Selected)
			{
				numSelectedUnits--;
			}
			
			uc.Select(select);
			
			//also select the avatars on the map
			if(uc.Unit.Avatar != null)
			{
				uc.Unit.Avatar.Select(select);
			}
		}
		
		/// <summary>
		/// Selects the UnitCard corresponding to the GameUnit
		/// </summary>
		public static void Select(GameUnit gu, bool select)
		{
			UnitCard uc = Array.Find(unitCards, x => x.Unit == gu);
			if(uc != null)
			{
				Select(uc, select);
			}
		}
		
		/// <summary>
		/// Triggered from outside GUI, when the user clicks on one of the units in an avatar.
		/// </summary>
		public static void UnitClicked(GameUnit gu, bool ctrlKeyDown)
		{
			UnitCard uc = Array.Find(unitCards, x => x.Unit == gu);
			if(uc != null)
			{
				uc_Clicked(uc, ctrlKeyDown);
			}
		}
		
		/// <summary>
		/// Deselect all the cards currently selected
		/// </summary>
		public static void DeselectAll()
		{
			foreach(UnitCard uc in unitCards)
			{
				uc.Select(false);
				if(uc.Unit != null && uc.Unit.Avatar != null)
				{
					uc.Unit.Avatar.Select(false);
				}
			}
			numSelectedUnits = 0;
		}
		
		/// <summary>
		/// Returns true if the game unit is selected in the stack display
		/// </summary>
		public static bool IsSelected(GameUnit gu)
		{
			if(CurrentStack == null || CurrentStack != gu.Stack)
			{
				return false;
			}
			
			foreach(UnitCard uc in unitCards)
			{
				if(uc.Selected && uc.Unit == gu)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns a list of the units currently selected
		/// </summary>
		public static List<GameUnit> GetSelectedUnits()
		{
			List<GameUnit> units = new List<GameUnit>();
			
			foreach(UnitCard uc in unitCards)
			{
				if(uc.Selected && uc.Unit != null)
				{
					units.Add(uc.Unit);
				}
			}
			
			return units;
		}
		
		/// <summary>
		/// Returns the units currently selected, or the stack or split if there are no units selected.
		/// </summary>
		public static List<GameUnit> GetSelectedSplitOrStackUnits()
		{
			List<GameUnit> units = GetSelectedUnits();
			
			if(units.Count == 0)
			{
				if(ActiveSplit == -1)
				{
					units = new List<GameUnit>(CurrentStack.NonSplittingUnits);
				}
				else
				{
					units = new List<GameUnit>(CurrentStack.Splits[ActiveSplit].Units);
				}
			}
			
			return units;
		}
		
		/// <summary>
		/// Returns true if the sticky selection toggle is active, otherwise false.
		/// </summary>
		public static bool StickySelection()
		{
			return stickySelectionButton.value;
		}
		
		//loading and setup
		
		
		/// <summary>
		/// Loads and places the panel prefabs
		/// </summary>
		private static void LoadPanelPrefabs()
		{
			string panelName = "UI/Panels/UI_StackButtons/Panel_UnitStackButtons";
			stackButtonsPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BC);
			
			formationPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider Formation", true);
			facingPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider Facing", true);
			battlePlanPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider BattlePlan", true);
			commandPopUp = ObjectHelper.GetChildByName(stackButtonsPanel, "Panel Slider Command", true);
			
			// card holder
			string cardName = "UI/Panels/UI_UnitStack/Panel_UnitCardTemplate";
			GameObject cardPrefab = Resources.Load(cardName) as GameObject;
			MyDebug.Assert(cardPrefab != null, "UI", "Unable to load " + cardName);
			
			cardHolder = NGUITools.AddChild(CreateHUD.anchor_BC, cardPrefab);
			NGUITools.SetLayer(cardHolder, CreateHUD.layer2D_UI);
			NGUITools.SetActive(cardHolder, false);
			
			LinkUpButtons();
			
			//hide all the sprites
			UISprite[] spr = cardHolder.GetComponentsInChildren<UISprite>(true);
			foreach(UISprite s in spr)
			{
				s.enabled = false;
			}
			
			//add sprites for unit type and avatar
			UnitCardHelper.IdentifyCardTemplateElements(cardHolder);
			
			//add additional sprites for leader display
			GameObject smallTemplate = CreateHUD.LoadTemplatePanel("UI/Panels/UI_UnitRecruitment_Template/Panel_TopRecruitmentTemplate");
			UnitCardHelper.IdentifySmallCardTemplateElements(smallTemplate);
			
			CreateUnitCardDummies();
			
			CreateSplitTabDummies();
			
			CreateRowBarDummies();
			
			CreateDnDPanel();
			
			AddTooltips();
		}
		
		/// <summary>
		/// Add tooltips to movement buttons.
		/// </summary>
		private static void AddTooltips()
		{
			OETooltip.AddSimpleToolTipToButton(stackButtonsPanel, "Image Button Formation", "TT Change Formation");
			OETooltip.AddSimpleToolTipToButton(stackButtonsPanel, "Image Button Facing", "TT Change Facing");
			OETooltip.AddSimpleToolTipToButton(stackButtonsPanel, "Image Button Battle Plan", "TT Battle Plan");
			OETooltip.AddSimpleToolTipToButton(stackButtonsPanel, "Image Button Cancel", "TT Cancel Move");
			OETooltip.AddSimpleToolTipToButton(stackButtonsPanel, "Image Button Settlement", "TT Found Settlement");
			OETooltip.AddSimpleToolTipToButton(stackButtonsPanel, "Image Button Command", "TT Special Commands");
			OETooltip.AddSimpleToolTipToToggle(stackButtonsPanel, "Checkbox Sticky Selection", "TT Sticky Selection Off", "TT Sticky Selection On");
			
			OETooltip.AddSimpleToolTipToButton(facingPopUp, "FacingLeft60", "TT Rotate Left");
			OETooltip.AddSimpleToolTipToButton(facingPopUp, "FacingRight60", "TT Rotate Right");
			OETooltip.AddSimpleToolTipToButton(facingPopUp, "Facing180", "TT About Face");
			
			OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation1", "TT Formation 1 Line");
			OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation2", "TT Formation 2 Lines");
			OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation3", "TT Formation 3 Lines");
			OETooltip.AddSimpleToolTipToButton(formationPopUp, "Formation4", "TT Formation 4 Lines");
			
			UIButton[] buttons = battlePlanPopUp.GetComponentsInChildren<UIButton>(true);
			foreach(UIButton b in buttons)
			{
				b.gameObject.Get().onTooltip += BattlePlanToolTipHandler;
			}
			
			OETooltip.AddSimpleToolTipToButton(commandPopUp, "Disband", "TT Disband");
			
			
			//explore and sleep need to be selected at the time of dispay, because the tooltip should differ based on the button icon
			GameObject go = ObjectHelper.GetChildByName(commandPopUp, "Explore", true);
			go.Get().onTooltip += CommandButtonTTHandler;
			
			go = ObjectHelper.GetChildByName(commandPopUp, "Sleep", true);
			go.Get().onTooltip += CommandButtonTTHandler;
		}
		
		/// <summary>
		/// The panel containing all the draggable objects.
		/// </summary>
		private static void CreateDnDPanel()
		{
			DragDropContainer container = NGUITools.AddChild<DragDropContainer>(cardHolder);
			container.Adaptor = new DnDAdaptor();
			BoxCollider boxCollider = container.gameObject.AddComponent<BoxCollider>();
			
			// Starts at 8 cards wide. SizeDnDPanel resizes it on every Update.
			boxCollider.size = new Vector3(UnitCardHelper.CardWidth * 8, UnitCardHelper.CardHeight, 1);
			// The collider is moved by the card offset so a drag can still be caught when the
			// pointer is under a raised card.
			boxCollider.center = new Vector3(0, UnitCardHelper.CardOffset.y, 0);//adjust to allow dragging under the card above
			
			UIWidget widget = container.gameObject.AddComponent<UIWidget>();//the widget defines the minimum bounds needed to construct the box collider, support mouse clicks, dragging
			// Negative depth keeps the container behind the cards, so clicks go to the cards first
			// and the container only gets drags and drops.
			widget.depth = -1;						//draw underneath other objects, so not detecting clicks on cards themselves
		}
		
		/// <summary>
		/// Sets the size of the draggable panel depending on the number of cards present.
		/// </summary>
		private static void SizeDnDPanel()
		{
			DragDropContainer container = cardHolder.GetComponentInChildren<DragDropContainer>();
			BoxCollider boxCollider = container.GetComponent<BoxCollider>();
			Vector3 size = boxCollider.size;
			
			int unitsToDisplay = CountUnitCardsToDisplay();
			
			if(unitsToDisplay < 2)
			{
				// A zero-width collider cannot receive drops, so with fewer than two cards
				// reordering is turned off.
				size.x = 0;//disables dragging when there is only one unit in the stack
			}
			else
			{
				// One extra card width of room lets a card be dropped past the last one: 4 cards
				// give a collider 5 cards wide.
				size.x = (unitsToDisplay + 1) * UnitCardHelper.CardWidth;//adds a little extra width to size, so the last unit can be dragged to the middle
			}
			
			boxCollider.size = size;
		}
		
		/// <summary>
		/// Hooks up the buttons with their handler functions, as well as setting pointers to the buttons themselves.
		/// </summary>
		private static void LinkUpButtons()
		{
			UIButton[] buttons = stackButtonsPanel.GetComponentsInChildren<UIButton>(true);
			
			foreach(UIButton b in buttons)
			{
				b.gameObject.Get().onClick += ButtonHandler;
				switch(b.name)
				{
					case "Image Button Settlement":
					{
						settlementButton = b;
						break;
					}
					case "Image Button Formation":
					{
						formationButton = b;
						break;
					}
					case "Image Button Facing":
					{
						facingButton = b;
						break;
					}
					case "Image Button Battle Plan":
					{
						battlePlanButton = b;
						break;
					}
					case "Image Button Cancel":
					{
						cancelMoveButton = b;
						break;
					}
					case "Image Button Command":
					{
						commanandButton = b;
						break;
					}
				}
			}
			
			//the pop up menus for unit formation and facing change
			buttons = formationPopUp.GetComponentsInChildren<UIButton>(true);
			
			foreach(UIButton pb in buttons)
			{
				pb.gameObject.Get().onClick += FormationButtonHandler;
			}
			
			buttons = facingPopUp.GetComponentsInChildren<UIButton>(true);
			
			foreach(UIButton pb in buttons)
			{
				pb.gameObject.Get().onClick += FacingButtonHandler;
			}
			
			buttons = battlePlanPopUp.GetComponentsInChildren<UIButton>(true);
			
			foreach(UIButton pb in buttons)
			{
				pb.gameObject.Get().onClick += BattlePlanButtonHandler;
			}
			
			
			buttons = commandPopUp.GetComponentsInChildren<UIButton>(true);
			
			foreach(UIButton pb in buttons)
			{
				pb.gameObject.Get().onClick += CommandButtonHandler;
			}
			
			//the toggle button for sticky selection
			GameObject stickyButton = ObjectHelper.GetChildByName(stackButtonsPanel, "Checkbox Sticky Selection", true);//find the toggle button
			stickySelectionButton = stickyButton.GetComponent<UIToggle>();
			stickySelectionOffsetOriginal = stickySelectionButton.transform.localPosition;
			stickySelectionOffsetCurrent = stickySelectionOffsetOriginal;
			stickySelectionObject = stickyButton;
			
			stickyButton.SetActive(true);
			CommonHandlers.AddToggleHandler(stackButtonsPanel, "Checkbox Sticky Selection", CommonHandlers.ToggleClicked);
		}
		
		//card interface
		
		/// <summary>
		/// Creates all the dummy unit cards.
		/// </summary>
		private static void CreateUnitCardDummies()
		{
			for(int t = 0; t < 8; t++)
			{
				GameObject dummy = NGUITools.AddChild(cardHolder);
				dummy.name = "Unit Card " + t;
				dummy.transform.localPosition = UnitCardHelper.CardOffset;
				
				BoxCollider boxCollider = dummy.AddComponent<BoxCollider>();	//add a box collider covering the template outside boarders
				boxCollider.size = new Vector3(UnitCardHelper.CardWidth, UnitCardHelper.CardHeight, 0);
				
				UnitCard uc = dummy.AddComponent<UnitCard>();
				unitCards[t] = uc;
				uc.Clicked += uc_Clicked;
				
				UnitCardHelper.AddCardSprites(dummy, false);

				cardDummies[t] = dummy;
			}
		}
		
		/// <summary>
		/// Handles unit clicks by Select or Deselecting them.
		/// </summary>
		private static void uc_Clicked(UnitCard uc, bool ctrlKeyDown)
		{
			bool keepSelected = ctrlKeyDown || StickySelection();
			
			if(uc.Selected)
			{
				Select(uc, false);
			}
			else
			{
				if(!keepSelected)
				{
					DeselectAll();
				}
				
				Select(uc, true);
			}
			
			UpdateLeaderDisplay();
		}
		
		/// <summary>
		/// Turn the dummy template on or off.
		/// </summary>
		private static void EnableCard(GameObject obj, bool toggle)
		{
			NGUIUtils.EnableObjectAndSprites(obj, toggle);
		}
		
		/// <summary>
		/// Maps the unit cards to the formation.
		/// </summary>
		private static void SetCards(List<GameUnit> units, UnitStackFormation formation, int split)
		{
			if(units.Count == 0)
			{
				return;
			}
			
			for(int row = 0; row < formation.NumRows; row++)
			{
				int unitsInRow = 0;
				// First pass only counts the row's width in cards, embarked units included, so the
				// row bar can be sized before the cards are placed. The second pass then places
				// the cards in the same order.
				for(int col = 0; col < formation.unitsPerLine[row]; col++)
				{
					int u = formation.GetUnitAtPos(row, col);
					// This indexes the full stack-sized list, where units that belong to a split
					// are null. Those slots are skipped and take no card and no width.
					GameUnit unit = units[u];
					if(unit != null)
					{
						unitsInRow++;
						unitsInRow += unit.NumEmbarkedUnits;
					}
				}
				if(unitsInRow > 0)
				{
					CreateRowLine(row, unitsInRow, nextCardXPos);
				}
				
				for(int col = 0; col < formation.unitsPerLine[row]; col++)
				{
					int u = formation.GetUnitAtPos(row, col);
					GameUnit unit = units[u];
					if(unit == null)
					{
						continue;
					}
					
					SetUnitCardData(split, unit);
					
					//check for embarked units
					if(unit.NumEmbarkedUnits > 0)
					{
						// Embarked units get their own cards straight after their carrier and take
						// up width in the same row. That is why every card count adds
						// NumEmbarkedUnits.
						foreach(GameUnit embarked in unit.EmbarkedUnits)
						{
							SetUnitCardData(split, embarked);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Sets given data for a unit card
		/// </summary>
		private static void SetUnitCardData(int split, GameUnit gu)
		{
			//set unit, split, position
			EnableCard(cardDummies[nextCardIndex], true);
			UnitCardHelper.CustomizeCard(cardDummies[nextCardIndex], gu);
			cardDummies[nextCardIndex].transform.localPosition = new Vector3(nextCardXPos, 0, 0) + UnitCardHelper.CardOffset;
			unitCards[nextCardIndex].Unit = gu;
			unitCards[nextCardIndex].UserData = split;
			
			//check for embarkation
			if(gu.EmbarkedOnUnitID > 0)
			{
				UnitCardHelper.ShowEmbarked(cardDummies[nextCardIndex], true);
			}
			
			//next step
			nextCardIndex++;
			nextCardXPos += UnitCardHelper.CardWidth;
		}
		
		/// <summary>
		/// Disable all the unit cards and ready them for customization.
		/// </summary>
		private static void ResetUnitCards()
		{
			// Centres the row of cards on the panel origin: with 5 cards of width W the first card
			// starts at -2W, so the cards span -2W..2W. Embarked units count as cards, so the
			// count comes from CountUnitCardsToDisplay, not NumUnits.
			nextCardXPos = -((CountUnitCardsToDisplay()-1) * UnitCardHelper.CardWidth)/2;//start at the left edge of the panel
			nextCardIndex = 0;
			
			for(int i = 0; i < cardDummies.Length; i++)
			{
				EnableCard(cardDummies[i], false);
				unitCards[i].Unit = null;
			}
		}
		
		//split tabs
		
		/// <summary>
		/// Creates dummy split tab elements.
		/// </summary>
		private static void CreateSplitTabDummies()
		{
			splitTabTemplate = ObjectHelper.GetChildByName(cardHolder, "Image Button", true);//0
			splitPos = splitTabTemplate.transform.localPosition;
			splitTabs = new GameObject[8];
			
			for(int i = 0; i < splitTabs.Length; i++)
			{
				GameObject tablele = NGUITools.AddChild(cardHolder, splitTabTemplate);
				tablele.transform.localPosition -= splitPos;
				tablele.SetActive(false);
				splitTabs[i] = tablele;
				
				tablele.Get().onClick += SplitTabHandler;
				OETooltip.AddSimpleToolTipToObject(tablele, "TT Split Tab");
			}
		}
		
		/// <summary>
		/// Sets the split tab sprites to value and sets it to a given xPos. Tab 0 is the main stack tab (which is always at split -1).
		/// </summary>
		/// <param name="split">The split index (from the actual stack) to show on the tab. If -1, the main stack is then shown on the tab.</param>
		private static void SetSplitTab(int split, float xPos)
		{
			// Tab index is split + 1, so the main stack (split -1) uses tab 0 and split n uses tab
			// n + 1; SplitTabHandler reverses this by subtracting one from the found tab index.
			int tabNo = split + 1; //main tab(-1) to active(0) tab, and splits (1 - 7) to selectable tabs (2-8)
			splitTabs[tabNo].transform.localPosition = splitPos + new Vector3(xPos, 0, 0);
			splitTabs[tabNo].SetActive(true);
			
			//enable the sprites 
			UISprite[] allSprites = splitTabs[tabNo].GetComponentsInChildren<UISprite>();
			foreach(UISprite s in allSprites)
			{
				s.enabled = true;
			}
		}
		
		/// <summary>
		/// Resets the split tab dummies so they are no longer visible.
		/// </summary>
		private static void ResetSplitTabs()
		{
			for(int i = 0; i < splitTabs.Length; i++)
			{
				splitTabs[i].SetActive(false);
			}
		}
		
		/// <summary>
		/// Handles clicking on a split tab.
		/// </summary>
		private static void SplitTabHandler(GameObject go)
		{
			//find out which tab the click was on
			int split = -1;
			for(int t = 0; t < splitTabs.Length; t++)
			{
				if(go == splitTabs[t])
				{
					split = t;
					break;
				}
			}
			
			if(split != -1)
			{
				Sound.Sound2D.PlayUI("DefaultTab");
				SetActiveTab(split - 1);
				if(ActiveSplitChanged != null) ActiveSplitChanged();
				
				UpdateLeaderDisplay();
			}
			
		}
		
		/// <summary>
		/// Sets the new active tab, handles colors and availability of unit cards
		/// </summary>
		/// <param name="newActive">the stack split index (for a split, 0..n) to make active, or -1 to make the main stack active</param>
		private static void SetActiveTab(int newActive)
		{
			if(ActiveSplit != newActive)
			{
				ActiveSplit = newActive;
				DeselectAll();

				SetCardsForActiveTab();
				UpdateActiveButtons();
			}
		}

		private static void SetCardsForActiveTab()
		{
			bool canSelect = PlayerSettings.Instance.AllowMoveAll || CurrentStack.Player == GameController.CurrentPlayer;
			foreach(UnitCard uc in unitCards)
			{
				// Disabled dummies are left alone. Their UserData is stale from an earlier layout.
				if(uc.gameObject.activeInHierarchy)
				{
					// UserData holds the split index the card was laid out for, with -1 for the
					// main stack. Only cards of the active group can be dragged, and only when the
					// player may command this stack. Cards of other groups are greyed out.
					uc.CanDrag = uc.UserData == ActiveSplit && canSelect;
					uc.Greyed = uc.UserData != ActiveSplit;
				}
			}

		}
		
		//formation
		
		/// <summary>
		/// Creates dummy row lines for the formation
		/// </summary>
		private static void CreateRowBarDummies()
		{
			rowBars = new UISprite[8];
			for(int i = 0; i < rowBars.Length; i++)
			{
				UISprite bar = UnitCardHelper.AddFormationTemplate(cardHolder, "Row Bar " + i);
				
				GameObject go = bar.gameObject;
				go.transform.localPosition = UnitCardHelper.CardOffset;	//below unit cards
				
				go.SetActive(false);
				
				rowBars[i] = bar;
			}
		            
		}
		
		/// <summary>
		/// Creates a row dummy and place it accordingly.
		/// </summary>
		private static void CreateRowLine(int row, int unitsInLine, float xPos)
		{
			// Row bars come from a pool of 8, taken in order. More than 8 non-empty rows in one
			// layout would run past the end of the array.
			UISprite bar = rowBars[nextRowLineIndex++];
			
			bar.enabled = true;
			NGUITools.SetActive(bar.gameObject, true);
		
			//select the correct bar under the row
            string pic = "G_Stack_Line1_01";
            // Row widths above 8 fall back to the one-card sprite name, but the bar width below is
            // still set from the real count.
            switch(unitsInLine)
            {
                case 2:
                    pic = "G_Stack_Line2_01";
                    break;
                case 3:
                    pic = "G_Stack_Line3_01";
                    break;
                case 4:
                    pic = "G_Stack_Line4_01";
                    break;
                case 5:
                    pic = "G_Stack_Line5_01";
                    break;
                case 6:
                    pic = "G_Stack_Line6_01";
                    break;
                case 7:
                    pic = "G_Stack_Line7_01";
                    break;
                case 8:
                    pic = "G_Stack_Line8_01";
                    break;
            }
            bar.spriteName = pic;
			
			//choose a color depending on the row index
			switch(row)
			{
				case 0:
				{
					bar.color = UISettings.Instance.colorFLine1;
					break;
				}
				case 1:
				{
					bar.color = UISettings.Instance.colorFLine2;
					break;
				}
				case 2:
				{
					bar.color = UISettings.Instance.colorFLine3;
					break;
				}
				case 3:
				{
					bar.color = UISettings.Instance.colorFLine4;
					break;
				}
			}
			
			//set width in case there is more or less than 4 cards in the line;
			int width = unitsInLine * UnitCardHelper.CardWidth;
			bar.width = width;
			
			Vector3 pos = UnitCardHelper.RowBarOffset;
			pos.x += xPos;
			bar.transform.localPosition = pos;
			
		}
		
		/// <summary>
		/// Disable the row dummies and set up for reuse
		/// </summary>
		private static void ResetFormationLines()
		{
			foreach(UISprite bar in rowBars)
			{
				bar.enabled = false;
				NGUITools.SetActive(bar.gameObject, false);
			}
			nextRowLineIndex = 0;
		}
		
		/// <summary>
		/// Handle button clicks in the main stackButtons panel
		/// </summary>
		private static void ButtonHandler(GameObject go)
		{
			MyDebug.Info("UI", "Button Pressed " + go.name);
			
			switch(go.name)
			{
				case "Image Button Formation":
				{
					// The flag is flipped by the call above, so "open" here means the popup has
					// just opened, yet the close sound is played.
					OpenFormationMenu(!formationDisplayOpen, true);
					if(formationDisplayOpen)
					{
						Sound.Sound2D.PlayUI("DefaultClosePanel");
					}
					else
					{
						Sound.Sound2D.PlayUI("DefaultOpenPanel");
					}
					break;
				}
				case "Image Button Facing":
				{
					OpenFacingMenu(!facingDisplayOpen, true);
					if(facingDisplayOpen)
					{
						Sound.Sound2D.PlayUI("DefaultClosePanel");
					}
					else
					{
						Sound.Sound2D.PlayUI("DefaultOpenPanel");
					}
					break;
				}
				
				case "Image Button Battle Plan":
				{
					OpenBattlePlanMenu(!battlePlanDisplayOpen, true);
					if(battlePlanDisplayOpen)
					{
						Sound.Sound2D.PlayUI("DefaultClosePanel");
					}
					else
					{
						Sound.Sound2D.PlayUI("DefaultOpenPanel");
					}
					break;
				}
				
				case "Image Button Cancel":
				{
					CancelMove();
					ListDisplay.UpdateStack(CurrentStack);
					Sound.Sound2D.PlayUI("CancelMove");
					break;
				}
				
				case "Image Button Settlement":
				{
					//current stack will be destroyed
					StackUIManager.DeselectStack();
					// The stack is deselected and flagged for removal before the settlement is
					// founded, because founding consumes it. After this call CurrentStack must not
					// be used for anything else.
					StackUIManager.StackWillBeRemoved(CurrentStack);
					Sound.Sound2D.PlayUI("FoundSettlement");
					Settlement newSettle = SettlementHelper.FoundSettlement(CurrentStack, ActiveSplit);
					
					ListDisplay.UpdateSettlements();
					ListDisplay.UpdateStacks();
					
					// Selecting the new garrison reopens the panel for that stack.
					StackUIManager.SelectStack(newSettle.GarrisonStack);
					
					GameController.CurrentPlayer.Stats.AddToValue(StatsRecorder.Stat.SettlementsFounded, 1);
					
					Achievement.OnFoundedSettlement();
					
					break;
				}
				
				case "Image Button Command":
				{
					OpenCommandMenu(!commandDisplayOpen, true);
					if(commandDisplayOpen)
					{
						Sound.Sound2D.PlayUI("DefaultClosePanel");
					}
					else
					{
						Sound.Sound2D.PlayUI("DefaultOpenPanel");
					}
					break;
				}
				
				default:
				{
					break;
				}
			}
		}
		
		/// <summary>
		/// Activates and deactivates buttons to signal whether an action can be performed or not.
		/// </summary>
		private static void UpdateActiveButtons()
		{
			if(CurrentStack.NumUnits == 0)
			{
				SetAllButtonStates(false);
				return;
			}
			// Stacks of other players are read-only unless AllowMoveAll is set. The same rule
			// gates dragging in SetCardsForActiveTab.
			if(CurrentStack.Player != GameController.CurrentPlayer && !PlayerSettings.Instance.AllowMoveAll)
			{
				SetAllButtonStates(false);
				return;
			}
			
			//settlement
			bool canFoundSettlement = false;
			
			if(SettlementHelper.CanFoundSettlement(CurrentStack.Player, CurrentStack.LastMapPos))
			{
				//look for a unit with the found settlement ability
				
				IEnumerable<GameUnit> units;
				if(ActiveSplit == -1)
				{
					units = CurrentStack.Units;
				}
				else
				{
					units = CurrentStack.Splits[ActiveSplit].Units;
				}
				
				foreach(GameUnit unit in units)
				{
					if(unit.UnitType.Has(CapabilityType.FoundSettlement))
					{
						canFoundSettlement = true;
					}
				}
			}
			
			//check if we can do formation
			bool canDoFormation = ActiveSplit == -1 ? CurrentStack.NumUnits > 1 : CurrentStack.Splits[ActiveSplit].NumUnits > 1;
			
			//other command buttons
			bool showDeselect = ActiveSplit == -1 ? CurrentStack.HexPath != null : CurrentStack.Splits[ActiveSplit].HexPath != null;			//could cancel path, describe the path, and other things
			// For the main stack, cancel also clears auto explore or sleep. For a split, only auto
			// explore counts.
			if (ActiveSplit == -1) showDeselect |= CurrentStack.AutoExplore || CurrentStack.Sleep;
			else showDeselect |= CurrentStack.Splits[ActiveSplit].AutoExpore;
			
			//apply the states
			NGUIUtils.SetButtonState(settlementButton, canFoundSettlement);
			NGUIUtils.SetButtonState(formationButton, canDoFormation);
			NGUIUtils.SetButtonState(cancelMoveButton, showDeselect);
			NGUIUtils.SetButtonState(commanandButton, true);
			NGUIUtils.SetButtonState(battlePlanButton, true);
			NGUIUtils.SetButtonState(facingButton, true);
			
			UpdateCommandButtonStates();
		}
		
		/// <summary>
		/// Enables or Disables all the primary stack buttons.
		/// </summary>
		private static void SetAllButtonStates(bool toggle)
		{
			NGUIUtils.SetButtonState(settlementButton, toggle);
			NGUIUtils.SetButtonState(facingButton, toggle);
			NGUIUtils.SetButtonState(battlePlanButton, toggle);
			NGUIUtils.SetButtonState(formationButton, toggle);
			NGUIUtils.SetButtonState(cancelMoveButton, toggle);
			NGUIUtils.SetButtonState(commanandButton, toggle);
		}
		
		//popups
		
		/// <summary>
		/// Closes all popups and resets them
		/// </summary>
		private static void ResetPopups()
		{
			//set them to the original positions
			TweenPosition tp = formationPopUp.GetComponent<TweenPosition>();
			// Playing the tween backward, then rewinding and disabling it, puts each popup at its
			// closed position at once, with no animation.
			tp.Play(true);
			tp.ResetToBeginning();
			tp.enabled = false;
			formationDisplayOpen = false;
			
			tp = facingPopUp.GetComponent<TweenPosition>();
			tp.Play(true);
			tp.ResetToBeginning();
			tp.enabled = false;
			facingDisplayOpen = false;
			
			tp = battlePlanPopUp.GetComponent<TweenPosition>();
			tp.Play(true);
			tp.ResetToBeginning();
			tp.enabled = false;
			battlePlanDisplayOpen = false;
			
			tp = commandPopUp.GetComponent<TweenPosition>();
			tp.Play(true);
			tp.ResetToBeginning();
			tp.enabled = false;
			commandDisplayOpen = false;
			
			// The card row is only lowered if it was raised, so the holder and toggle positions
			// stay consistent with unitsPoppedUp.
			if(unitsPoppedUp)
			{
				PopupUnits(false, false);
			}
		}
		
		/// <summary>
		/// Opens the pop up unit formation submenu.
		/// </summary>
		private static void OpenFormationMenu(bool toggle, bool playAnim)
		{
			if(toggle)
			{
				//move the default stack up to acomodate for the pop up panel
				if(!unitsPoppedUp)
				{
					PopupUnits(true, playAnim);
				}
				
				formationDisplayOpen = true;
				// Only one popup is open at a time. The flags of the others are cleared here so
				// their buttons toggle correctly later.
				ClosePopUpsExcept(formationPopUp, playAnim);
			}
			else
			{
				formationDisplayOpen = false;
				
				//restore positions
				if(unitsPoppedUp)
				{
					PopupUnits(false, playAnim);
				}
			}
			if(playAnim)
			{
				formationPopUp.GetComponent<TweenPosition>().Play(toggle);
			}
		}
		
		/// <summary>
		/// Handles the pop up formation menu button.
		/// </summary>
		private static void FormationButtonHandler(GameObject go)
		{
			UnitStackFormation.Formation formToSet;
			
			switch(go.name)
			{
				case "Formation1":
				{
					formToSet = UnitStackFormation.Formation.OneLine;
					break;
				}
				case "Formation2":
				{
					formToSet = UnitStackFormation.Formation.TwoLines;
					break;
				}
				case "Formation3":
				{
					formToSet = UnitStackFormation.Formation.ThreeLines;
					break;
				}
				case "Formation4":
				{
					formToSet = UnitStackFormation.Formation.FourLines;
					break;
				}
				case "Image Button PopFormation5":
				{
					formToSet = UnitStackFormation.Formation.Circle;
					break;
				}
				
				case "Exit Button":
				{
					OpenFormationMenu(false, true);
					Sound.Sound2D.PlayUI("DefaultClosePanel");
					return;
				}
				
				default:
				{
					return;
				}
			}
			
			Sound.Sound2D.PlayUI("DefaultButton");
			
			//change formation variable, create a visible arrangement
			bool setFormation = false;
			
			if(ActiveSplit == -1)
			{
				if(CurrentStack.Formation.DesiredFormation != formToSet)
				{
					CurrentStack.Formation.DesiredFormation = formToSet;
					setFormation = true;
				}
			}
			else
			{
				if(CurrentStack.Splits[ActiveSplit].Formation.DesiredFormation != formToSet)
				{
					CurrentStack.Splits[ActiveSplit].Formation.DesiredFormation = formToSet;
					// A split rearranges itself before the whole stack rearranges, so the split's
					// new formation is in place first.
					CurrentStack.Splits[ActiveSplit].ArrangeUnits();
					setFormation = true;
				}
			}
			
			//ensure update to all display panels
			if(setFormation)
			{
				CurrentStack.ArrangeUnits();
				Update();
			}
		}
		
		/// <summary>
		/// Opens the facing menu for the stack.
		/// </summary>
		private static void OpenFacingMenu(bool toggle, bool playAnim)
		{
			if(toggle)
			{
				//move the default stack up to acomodate for the pop up panel
				if(!unitsPoppedUp)
				{
					PopupUnits(true, playAnim);
				}
				
				facingDisplayOpen = true;
				ClosePopUpsExcept(facingPopUp, playAnim);
			}
			else
			{
				facingDisplayOpen = false;
				
				//restore positions
				if(unitsPoppedUp)
				{
					PopupUnits(false, playAnim);
				}
			}
			
			if(playAnim)
			{
				facingPopUp.GetComponent<TweenPosition>().Play(toggle);
			}
		}
		
		/// <summary>
		/// Handles the pop up facing menu button.
		/// </summary>
		private static void FacingButtonHandler(GameObject go)
		{
			//work out the new facing of the stack
			float addFacing = 0;
			
			switch(go.name)
			{
				case "Facing180":
				{
					addFacing = 180;
					break;
				}
				case "FacingLeft60":
				{
					addFacing = -60;
					break;
				}
				case "Image Button PopFacingLeft120":
				{
					addFacing = -120;
					break;
				}
				case "FacingRight60":
				{
					addFacing = 60;
					break;
				}
				case "Image Button PopRight120":
				{
					addFacing = 120;
					break;
				}
				
				case "Exit Button":
				{
					OpenFacingMenu(false, true);
					Sound.Sound2D.PlayUI("DefaultClosePanel");
					return;
				}
				
				default:
				{
					return;
				}
			}
			
			Sound.Sound2D.PlayUI("DefaultButton");
			if(ActiveSplit == -1)
			{
				// A stack that is not moving turns now. A moving stack only changes the facing it
				// will have on arrival, which is shown on the end of its path marker.
				if(CurrentStack.HexPath == null)
				{
					float newFacing = GameUtils.AdjustFacing(CurrentStack.Facing, addFacing);
					CurrentStack.Facing = newFacing;
					CurrentStack.PlaceUnitsInCurrentFormation();
				}
				else
				{
					float newFacing = GameUtils.AdjustFacing(CurrentStack.TargetFacing, addFacing);
					CurrentStack.TargetFacing = newFacing;
					
					//display the position marker on the target hex side
					
					MarkerManager.ShowPath(CurrentStack.HexPath, CurrentStack.NextTurnStartStep, CurrentStack.UniqueID, true, newFacing);
				}
			}
			else
			{
				StackSplit ss = CurrentStack.Splits[ActiveSplit];
				float newFacing = GameUtils.AdjustFacing(ss.TargetFacing, addFacing);
				ss.TargetFacing = newFacing;
				MarkerManager.ShowPath(ss.HexPath, ss.NextTurnStartStep, ss.UniqueID, true, newFacing);
			}
			
		}
		
		/// <summary>
		/// Opens the battle plan sub menu.
		/// </summary>
		private static void OpenBattlePlanMenu(bool toggle, bool playAnim)
		{
			if(toggle)
			{
				//move the default stack up to acomodate for the pop up panel
				if(!unitsPoppedUp)
				{
					PopupUnits(true, playAnim);
				}
				
				battlePlanDisplayOpen = true;
				ClosePopUpsExcept(battlePlanPopUp, playAnim);
			}
			else
			{
				battlePlanDisplayOpen = false;
				
				//restore positions
				if(unitsPoppedUp)
				{
					PopupUnits(false, playAnim);
				}
			}
			if(playAnim)
			{
				battlePlanPopUp.GetComponent<TweenPosition>().Play(toggle);
			}
		}
		
		/// <summary>
		/// Moves the unit cards, split tab, and sticky selecion button up to make room for popups.
		/// </summary>
		private static void PopupUnits(bool popUp, bool playAnim)
		{
			if(playAnim)
			{
				if(popUp)
				{
					// Raises the cards 44 units to clear the popup, and lifts the sticky toggle by
					// the same amount so the two stay aligned.
					TweenPosition.Begin(cardHolder, 0.2f, new Vector3(0, 44f, 0));
					
					stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y + 44f;
					TweenPosition.Begin(stickySelectionObject, 0.2f, stickySelectionOffsetCurrent);
				}
				else
				{
					TweenPosition.Begin(cardHolder, 0.3f, new Vector3(0, 0, 0));
					
					stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y;
					TweenPosition.Begin(stickySelectionObject, 0.2f, stickySelectionOffsetCurrent);
				}
			}
			else
			{
				Vector3 cardOffset = cardHolder.transform.localPosition;
				if(popUp)
				{
					cardOffset.y = 44f;
				}
				else
				{
					cardOffset.y = 0f;
				}
				cardHolder.transform.localPosition = cardOffset;
				
				
				if(popUp)
				{
					stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y + 44f;
				}
				else
				{
					stickySelectionOffsetCurrent.y = stickySelectionOffsetOriginal.y;
				}
				stickySelectionObject.transform.localPosition = stickySelectionOffsetCurrent;
			}
			
			unitsPoppedUp = popUp;
		}
		
		/// <summary>
		/// Handles all battle plans
		/// </summary>
		private static void BattlePlanButtonHandler(GameObject go)
		{
			
			// Num is the starting value; every path that keeps it returns early, so it is never
			// assigned to a unit.
			UnitBattlePlan plan = UnitBattlePlan.Num;
			switch(go.name)
			{
				case "Ambush Button":
				{
					plan = UnitBattlePlan.Ambush;
					break;
				}
				case "Attack Button":
				{
					plan = UnitBattlePlan.Attack;
					break;
				}
				case "Charge Button":
				{
					plan = UnitBattlePlan.Charge;
					break;
				}
				case "Defend Button":
				{
					plan = UnitBattlePlan.Defend;
					break;
				}
				case "Harrass Button":
				{
					plan = UnitBattlePlan.Harass;
					break;
				}
				case "Outflank Button":
				{
					plan = UnitBattlePlan.Outflank;
					break;
				}
				case "Reserve Button":
				{
					plan = UnitBattlePlan.Reserve;
					break;
				}
				case "Withdraw Button":
				{
					plan = UnitBattlePlan.Withdraw;
					break;
				}
				case "Exit Button":
				{
					OpenBattlePlanMenu(false, true);
					Sound.Sound2D.PlayUI("DefaultClosePanel");
					return;
				}
				
				default:
				{
					return;
				}
			}
			
			Sound.Sound2D.PlayUI("DefaultButton");

			// With nothing selected, the plan goes to every unit in the active group.
			List<GameUnit> units = GetSelectedSplitOrStackUnits();
			foreach(GameUnit unit in units)
			{
				unit.BattlePlan = plan;
			}
			
			//update card display
			foreach(UnitCard uc in unitCards)
			{
				
				// Every shown card is redrawn, not only the changed ones, so the cards show each
				// unit's new battle plan.
				if(uc != null && uc.Unit != null)
				{
					UnitCardHelper.CustomizeCard(uc.gameObject, uc.Unit);
				}
			}
		}
		
		/// <summary>
		/// Displays a tool tip if the user hovers over one of the battle plan choice buttons.
		/// </summary>
		private static void BattlePlanToolTipHandler(GameObject go, bool show)
		{
			if(!show)
			{
				OETooltip.Hide();
				return;
			}
			
			string html = null;
			
			switch(go.name)
			{
				case "Ambush Button":
				{
					html = "TT BP Ambush";
					break;
				}
				case "Attack Button":
				{
					html = "TT BP Attack";
					break;
				}
				case "Charge Button":
				{
					html = "TT BP Charge";
					break;
				}
				case "Defend Button":
				{
					html = "TT BP Defend";
					break;
				}
				case "Harrass Button":
				{
					html = "TT BP Harass";
					break;
				}
				case "Outflank Button":
				{
					html = "TT BP Outflank";
					break;
				}
				case "Reserve Button":
				{
					html = "TT BP Reserve";
					break;
				}
				case "Withdraw Button":
				{
					html = "TT BP Withdraw";
					break;
				}
			}
			
			// Names with no matching case leave the key null before it is translated.
			html = TextManager.Translate(html);
			OETooltip.ShowFirstLineAsHeading(html);
		}
		
		/// <summary>
		/// Opens the command menu to show disband auto move or sleep (or whatever commands are needed)..
		/// </summary>
		private static void OpenCommandMenu(bool toggle, bool playAnim)
		{
			if(toggle)
			{
				//move the default stack up to acomodate for the pop up panel
				if(!unitsPoppedUp)
				{
					PopupUnits(true, playAnim);
				}
				
				commandDisplayOpen = true;
				UpdateCommandButtonStates();
				ClosePopUpsExcept(commandPopUp, playAnim);
			}
			else
			{
				commandDisplayOpen = false;
				
				//restore positions
				if(unitsPoppedUp)
				{
					PopupUnits(false, playAnim);
				}
			}
			if(playAnim)
			{
				commandPopUp.GetComponent<TweenPosition>().Play(toggle);
			}
		}
		
		/// <summary>
		/// Closes the popup panels that are open (except the one passed in).
		/// </summary>
		private static void ClosePopUpsExcept(GameObject exceptPopUp, bool playAnim)
		{
			//close any panels we want closed
			if(exceptPopUp != formationPopUp && formationDisplayOpen)
			{
				if(playAnim)
				{
					formationPopUp.GetComponent<TweenPosition>().Play(false);
				}
				formationDisplayOpen = false;
			}
			if(exceptPopUp != battlePlanPopUp && battlePlanDisplayOpen)
			{
				if(playAnim)
				{
					battlePlanPopUp.GetComponent<TweenPosition>().Play(false);
				}
				battlePlanDisplayOpen = false;
			}
			if(exceptPopUp != facingPopUp && facingDisplayOpen)
			{
				if(playAnim)
				{
					facingPopUp.GetComponent<TweenPosition>().Play(false);
				}
				facingDisplayOpen = false;
			}
			if(exceptPopUp != commandPopUp && commandDisplayOpen)
			{
				if(playAnim)
				{
					commandPopUp.GetComponent<TweenPosition>().Play(false);
				}
				commandDisplayOpen = false;
			}
		}
		
		/// <summary>
		/// Handler for the command menu button clicks.
		/// </summary>
		private static void CommandButtonHandler(GameObject go)
		{
			switch(go.name)
			{
				case "Disband":
				{
					Sound.Sound2D.PlayUI("DefaultButton");
					DisbandUnits();
					break;
				}
				
				case "Explore":
				{
					Sound.Sound2D.PlayUI("DefaultButton");
					SetAutoExplore();
					UpdateActiveButtons();	//the button state has changed
					break;
				}
				
				case "Sleep":
				{
					Sound.Sound2D.PlayUI("DefaultButton");
					CurrentStack.Sleep = !CurrentStack.Sleep;
					ListDisplay.UpdateStack(CurrentStack);
					UpdateActiveButtons();	//the button state has changed
					break;
				}
				
				case "Exit Button":
				{
					OpenCommandMenu(false, true);
					Sound.Sound2D.PlayUI("DefaultClosePanel");
					return;
				}
				
				default:
				{
					return;
				}
			}
			
			
		}
		
		/// <summary>
		/// Displays a tool tip if the user hovers over the explore or sleep command buttons.
		/// </summary>
		private static void CommandButtonTTHandler(GameObject go, bool show)
		{
			if(!show)
			{
				OETooltip.Hide();
				return;
			}
			
			if(go.name == "Explore")
			{
				string tt = CanAutoExplore() ? "TT Auto Explore" : "TT Cancel Auto Explore";	
				tt = TextManager.Translate(tt);
				OETooltip.ShowFirstLineAsHeading(tt);
			}
			else if(go.name == "Sleep")
			{
				string tt = CurrentStack.Sleep ? "TT Cancel Sleep" : "TT Sleep";
				tt = TextManager.Translate(tt);
				OETooltip.ShowFirstLineAsHeading(tt);
			}
				
		}
		
		private static void SetAutoExplore()
		{
			if(ActiveSplit == -1)
			{
				// With units selected in the main stack, nothing changes. Auto explore applies
				// only to whole stacks and splits.
				if(numSelectedUnits == 0)
				{
					if(CurrentStack.AutoExplore)
					{
						CurrentStack.CancelMove();
						// The move is cancelled before the flag is cleared, and sleep is cleared
						// too, so the stack is left with no standing order.
						CurrentStack.AutoExplore = false;
						StackUIManager.UpdatePathDisplay(CurrentStack, true);
						CurrentStack.Sleep = false;
					}
					else if(ExplorationHelper.SetAutoExploreTargetsForStack(CurrentStack))
					{
						CurrentStack.AutoExplore = true;
						StackUIManager.UpdatePathDisplay(CurrentStack, true);
					}
					else
					{
						Sound.Sound2D.PlayUI("MoveFail");
					}
				}
			}
			else
			{
				StackSplit ss = CurrentStack.Splits[ActiveSplit];
				
				if(ss.AutoExpore)
				{
					// Cancelling a split's exploration goes through CancelMove, which also merges
					// the split back into the stack and selects the main tab.
					CancelMove();
				}
				else if(ExplorationHelper.SetAutoExploreTargetsForSplit(CurrentStack, ss))
				{
					ss.AutoExpore = true;
					StackUIManager.UpdatePathDisplay(ss, true);
				}
				else
				{
					Sound.Sound2D.PlayUI("MoveFail");
				}
			}
			
			ListDisplay.UpdateStack(CurrentStack);
		}
		
		/// <summary>
		/// Disables the unavailable command buttons and enables the available buttons.
		/// </summary>
		private static void UpdateCommandButtonStates()
		{
			// Both branches enable the button, so Explore and Sleep are always clickable; their
			// tooltips carry the current state.
			UIButton button = commandPopUp.GetComponentInChild<UIButton>("Explore", true);
			bool toggle = CanAutoExplore();
			if(toggle)
			{
				button.isEnabled = true;
			}
			else
			{
				button.isEnabled = true;
			}
			
			button = commandPopUp.GetComponentInChild<UIButton>("Sleep", true);
			if(CurrentStack.Sleep)
			{
				button.isEnabled = true;
			}
			else
			{
				button.isEnabled = true;
			}
		}
		
		/// <summary>
		/// Checks if the stack or split is allowed to use the auto explore feature.
		/// </summary>
		/// <returns>True if the stack is allowed to explore, false if not. If any units are selected this method always returns true, because auto explore is disallowed only for stacks and splits and not single units.</returns>
		private static bool CanAutoExplore()
		{
			// Auto explore is reported as unavailable only when the active stack or split is
			// already exploring and nothing is selected.
			if(numSelectedUnits == 0)
			{
				if(ActiveSplit == -1)
				{
					if(CurrentStack.AutoExplore)
					{
						return false;
					}
				}
				else
				{
					StackSplit ss = CurrentStack.Splits[ActiveSplit];
					
					if(ss.AutoExpore)
					{
						return false;
					}
				}
			}
			return true;
		}
		
		//cancel the current move and restore the stack to normal
		private static void CancelMove()
		{
			if(ActiveSplit == -1)
			{
				MarkerManager.ClearPath(CurrentStack.UniqueID);
				CurrentStack.CancelMove();
				CurrentStack.AutoExplore = false;
				CurrentStack.Sleep = false;
				
				Update();
			}
			else
			{
				MarkerManager.ClearPath(CurrentStack.Splits[ActiveSplit].UniqueID);
				CurrentStack.CancelSplit(ActiveSplit);
				// The split is cancelled and its index no longer means anything, so the main tab
				// becomes active before the redraw.
				ActiveSplit = -1;
				
				Update();
				
				if(ActiveSplitChanged != null) ActiveSplitChanged();
			}
		}
		
		
		/// <summary>
		/// Disbands the currently selected units (or stack or split if none are selected), giving the player info about reuse.
		/// </summary>
		private static void DisbandUnits()
		{
			List<GameUnit> toDisband = GetSelectedSplitOrStackUnits();
			string heading = TextManager.Translate("UI Disband Units");
			
			//quick check for leaders
			if(toDisband.Exists(x => x.HasLeader))
			{
				ConfirmationBox.OpenOk(heading, TextManager.Translate("UI Cant Disband Leader"), null);
				return;
			}
			
			//display the ConfirmationBox with the necessary message
			
			string msg = GetDisbandingUnitsText(toDisband);
			
			ConfirmationBox.OpenLargeYesNo(heading, msg, DisbandUnitsHandler);
		}
		
		/// <summary>
		/// Called by the confirmation box.
		/// </summary>
		/// <param name="ok">True if the player pressed OK, false if the player pressed Cancel</param>
		private static void DisbandUnitsHandler(bool ok)
		{
			if(!ok)
			{
				return;
			}
			
			Sound.Sound2D.PlayUI("DisbandUnits");

			Settlement settle = ControlMap.ControllingSettlement(CurrentStack.LastMapPos);
			
			// The selection is read again when the box is answered, so it must not change while
			// the box is open.
			List<GameUnit> toDisband = GetSelectedSplitOrStackUnits();
			
			DeselectAll();
			
			UnitStack st = CurrentStack;
			int newActive = ActiveSplit;
			// The split is remembered by its unique ID, because disbanding can remove earlier
			// splits and move its index. 0 stands for the main stack.
			int activeSplitID = ActiveSplit == -1 ? 0 : st.Splits[ActiveSplit].UniqueID;
			
			//remove the units
			foreach(GameUnit unit in toDisband)
			{
				StackHelper.DisbandUnit(unit, true);
			}
			
			// Disbanding may delete the whole stack. If so, the panel closes and CurrentStack
			// becomes null.
			bool stackRemoved = StackHelper.AdjustStackAfterUnitsRemoved(st);
			
			if(stackRemoved)
			{
				Close();
			}
			else if(st.NumUnits == 0)
			{
				StackUIManager.UpdatePathDisplay(st, true);
				newActive = -1;
			}
			else
			{
				if(ActiveSplit != -1)
				{
					//the split some way along the stack
					newActive = st.Splits.FindIndex(x => x.UniqueID == activeSplitID);
				}
				
				CurrentStack.UpdateAvatar();
				CurrentStack.ArrangeUnits();
				Update(newActive);
				
				if(ActiveSplitChanged != null) ActiveSplitChanged();
			}
			
			//deal with new unrest
			if(settle != null)
			{
				settle.Unrest.UpdateForArmies();
			}
			
			CreateHUD.UpdateMoneyDisplay(GameController.CurrentPlayer);
		}
		
		/// <summary>
		/// Creates a description for what will happen to the disbanded units
		/// </summary>
		private static string GetDisbandingUnitsText(List<GameUnit> unitsToDisband)
		{
			StringBuilder msg = new StringBuilder();
			int[] reuseTimes = new int[unitsToDisband.Count];
			
			for(int i = 0; i < unitsToDisband.Count; i++)
			{
				reuseTimes[i] = StackHelper.GetTurnUntilMayBeRecruitedAgain(unitsToDisband[i]);
 			}
			
			for(int i = 0; i < unitsToDisband.Count; i++)
			{
				// The reuse codes are -2 (adds population), -1 (no reuse), 0 (recruitment
				// cancelled), and a positive number of turns. Any non-zero time turns into -2 when
				// the unit can add population back.
				if(reuseTimes[i] != 0 && StackHelper.DisbandedUnitCanAddPopulation(unitsToDisband[i]))
				{
					reuseTimes[i] = -2;//returns population
				}
			}
			
			//all have same reuse time?
			if(!Array.Exists(reuseTimes, x => x != reuseTimes[0]))
			{
				if(reuseTimes[0] == -1)//no reuse
				{
					if(unitsToDisband.Exists(x => x.UnitType.RecruitmentPool.DisbandedUnitsReturn))
					{
						msg.Append(TextManager.Translate("UI Disbanded Away"));
					}
					else
					{
						msg.Append(TextManager.Translate("UI All Disbanded"));
					}
				}
				else if(reuseTimes[0] == -2)
				{
					msg.Append(TextManager.Translate("UI All Add Population"));
				}
				else if(reuseTimes[0] == 0)
				{
					msg.Append(TextManager.Translate("UI All Cancel Recruitment"));
				}
				else 
				{
					string rt = TextManager.Translate("UI All Available For Reuse");
					msg.Append(string.Format(rt, reuseTimes[0]));
				}
			}
			else
			{
				//group units according to their reuse times
				List<Pair<UnitType, int>> groupParts = new List<Pair<UnitType, int>>();
				for(int i = 0; i < unitsToDisband.Count; i++)
				{
					groupParts.Add(new Pair<UnitType, int>(unitsToDisband[i].UnitType, reuseTimes[i]));
				}
				
				// Groups units of the same type and reuse time, so 3 archers at 2 turns become one
				// line with a count of 3.
				List<List<Pair<UnitType, int>>> groups = groupParts.Group((x, y) => x.first == y.first && x.second == y.second);
				
				//sort groups in ascending reuse time order
				groups.Sort((x, y) => x[0].second < y[0].second ? -1 : x[0].second == y[0].second ? 0 : 1);
				
				// Starts the current time below every real value, so the first group always gets a
				// heading.
				int currReuseTime = int.MinValue;//value that wont occur under normal circumstances
				for(int group = 0; group < groups.Count; group++)
				{
					int reuseTime = groups[group][0].second;
					if(reuseTime != currReuseTime)
					{
						if(reuseTime == -2)
						{
							msg.AppendLine(TextManager.Translate("UI Units Add Population"));
						}
						else if(reuseTime == -1)
						{
							msg.AppendLine(TextManager.Translate("UI Units Permenantly Disbanded"));
						}
						else if(reuseTime == 0)
						{
							msg.AppendLine(TextManager.Translate("UI Recruitment Cancelled"));
						}
						else if(currReuseTime < 0)
						{
							msg.AppendLine(TextManager.Translate("UI Units For Reuse"));
						}
					}
					
					currReuseTime = reuseTime;
					
					//create the description text
					string typeName = GameTextHelper.AddUnitColor(groups[group][0].first.ScreenName);
					if(reuseTime <= 0)
					{
						string s1 = TextManager.Translate("UI Disbanded Unit Type");
						msg.AppendLine(string.Format(s1, groups[group].Count, typeName));
					}
					else
					{
						string s1 = TextManager.Translate("UI Disbanded Time Type");
						msg.AppendLine(string.Format(s1, groups[group].Count, typeName, reuseTime));
					}
				}
			}
			return msg.ToString();
		}
		
		/// <summary>
		/// Gets the unit card dTarget for a drop action commencing on ct.
		/// </summary>
		/// <returns>The treansparent card unit card to use as the drop target. If the drop is too forward (left) in the stack, then returns null i.e. can't drop there.</returns>
		private static UnitCard GetDropTarget(UnitCard ct)
		{
			float cardPos = ct.transform.localPosition.x;
			
			//find out which location the dragged card is nearer to:
			for(int i = 0; i < CurrentStack.NumUnits; i++)
			{
				if(unitCards[i] == ct)
				{
					continue;
				}
				
				// The test is against the card's middle: the card at x = 0 with width W catches
				// any drop left of W/2.
				if(cardPos < unitCards[i].transform.localPosition.x + UnitCardHelper.CardWidth/2)
				{
					return unitCards[i];
				}
			}
			
			//check if the unit is at the end (greater than the middle of the last card)
			int last = CurrentStack.NumUnits - 1;
			if(unitCards[last] != ct)
			{
				return unitCards[last];
			}
			
			return null;
		}
		
		/// <summary>
		/// Updates the leader display panel using the current selections
		/// </summary>
		private static void UpdateLeaderDisplay()
		{
			Leader leader = null;
			
			if(numSelectedUnits == 0)
			{
				leader = Leader.StackLeader(CurrentStack, ActiveSplit);
			}
			else
			{
				List<GameUnit> units = new List<GameUnit>();
				
				foreach (UnitCard unitCard in unitCards)
				{
					// This checks the component's enabled flag, not whether the card is active.
					// Selected cards always have a unit, since DeselectAll runs whenever the cards
					// are reset.
					if (unitCard.enabled && unitCard.Selected)
					{
						units.Add(unitCard.Unit);
					}
				}
				
				leader = Leader.StackLeader(CurrentStack, units);
			}
			
			// do the leader and troop skill display
			if(leader != null)
			{
				LeaderDisplay.Open(leader);
			}
			else
			{
				LeaderDisplay.Close();
			}
		}
		
		//inner class needed to enable drag and drop
		private class DnDAdaptor : IDragDropAdaptor
		{
			public DnDAdaptor()
			{
			}
			
			public bool CanAccept(UnityEngine.Component ct)
			{
				//the container accepts draggable unit with same UserType on top of itself
				if(!(ct is UnitCard))
				{
					return false;
				}
				
				UnitCard dragged = ct as UnitCard;
				UnitCard dTarget = GetDropTarget(dragged);

				if(dTarget == null)
				{
					return false;
				}
				
				// Cards can only be reordered within their own group, either the main stack or a
				// single split.
				if(dTarget.UserData != dragged.UserData)
				{
					//cant drop in other split
					return false;
				}
				
				return true;
			}
			
			public void Drop(UnityEngine.Component ct)
			{
				Transform tr = ct.transform;
				UnitCard dragged = ct as UnitCard;
				
				//reset parent, depth, position
				tr.parent = cardHolder.transform;
				
				Vector3 localPos = tr.localPosition;
				localPos.z = 0;//drop back to correct layer	- hard code reset ok because this is a subtle rendering layer, not gameplay
				tr.localPosition = localPos;
				
				//get the new position
				UnitCard dTarget = GetDropTarget(dragged);
				
				int row, col;
				// Row and column come from whichever formation owns the target: the stack's for
				// -1, otherwise the split's, looked up by its index within that split.
				if(dTarget.UserData == -1)
				{
					int unitIndex = StackDisplay.CurrentStack.GetUnitIndex(dTarget.Unit);
					row = StackDisplay.CurrentStack.Formation.GetRow(unitIndex);
					col = StackDisplay.CurrentStack.Formation.GetColumn(unitIndex);
				}
				else
				{
					StackSplit ss =  StackDisplay.CurrentStack.Splits[dTarget.UserData];
					int unitIndex = ss.GetUnitIndex(dTarget.Unit);
					row = ss.Formation.GetRow(unitIndex);
					col = ss.Formation.GetColumn(unitIndex);
				}
				
				//update the stack with the new order if the position has changed
				
				dragged.Unit.PreferredFormationRow = (byte)row;
				int newCol = col;
				
				//if dragged on to the right side of the unit card, the new col will be one more. ignoring that would mean the card could not be moved any distance.
				if(dragged.transform.localPosition.x > dTarget.transform.localPosition.x)
				{
					newCol++;
				}
				
				dragged.Unit.PreferredFormationPos = (byte)newCol;
				
				StackDisplay.CurrentStack.MoveUnitInFormation(dragged.Unit, row, newCol);
				// Update rebuilds every card from the new order, so the dragged card snaps into
				// its slot.
				StackDisplay.Update();
			}
		}
	}
}
