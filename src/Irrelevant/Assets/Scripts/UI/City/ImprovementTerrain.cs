/*
 * Runs the land-improvement mode of the settlement screen: static panels plus clickable
 * world-space cards, one per hex, for farms, land clearing, roads or external buildings. Start
 * must run once to load the panels, look up labels and buttons, translate text, wire handlers and
 * create the world panel that parents the cards; Open and Close then show and hide everything for
 * the current settlement. SetImprovementMarkers rebuilds the cards for the current mode from the
 * settlement's queues and the candidate hexes that helper classes report, recycling card objects
 * through a free list. Clicking a terrain card queues or dequeues it at once, while building cards
 * open a description panel whose construct and cancel buttons edit the external build queue; each
 * change ends by rebuilding the cards. All state is static and shared, and currentMode is kept
 * across Close and Open.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using UnityEngine;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.UI;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Custom.NGUI;

namespace Irrelevant.Assets.Scripts.UI.City
{
	/// <summary>
	/// Static-only controller; no instance state, so every method works on the shared fields below.
	/// </summary>
	class ImprovementTerrain
	{		
		/// <summary>
		/// Guards Start so panels are loaded and handlers subscribed only once; a second run would
		/// add each handler again and fire it twice per click.
		/// </summary>
		private static bool initialized = false;
		
		/// <summary>
		/// The bottom and top button panels are alternatives: EnablePanels shows one or the other
		/// depending on screen shape.
		/// </summary>
		private static GameObject bottomButtonPanel = null;
		private static UnityEngine.GameObject extBuildingDescriptionPanel = null;
		private static UnityEngine.GameObject topButtonPanel = null;
		private static UnityEngine.GameObject topTitlePanel = null;
		private static UnityEngine.GameObject topMessageBox = null;

		/// <summary>
		/// Parent of every card object, anchored at screen centre and given its own UIPanel
		/// component in Start.
		/// </summary>
		private static GameObject worldPanel = null;
		
		/// <summary>
		/// Card pool: GetOrCreateImprovementCard moves cards from here to activeCardList, and
		/// ClearCards moves them back, so card objects are reused rather than destroyed.
		/// </summary>
		private static List<ImprovementCard> freeCardList = new List<ImprovementCard>();
		private static List<ImprovementCard> activeCardList = new List<ImprovementCard>();
		
		/// <summary>
		/// Each mode has a button on both the bottom and top panels; handlers compare the clicked
		/// object against both copies.
		/// </summary>
		private static GameObject bottomFarmButton = null;
		private static GameObject bottomClearButton = null;
		private static GameObject bottomRoadButton = null;
		private static GameObject bottomBuildingButton = null; 
		
		private static GameObject topFarmButton = null;
		private static GameObject topClearButton = null;
		private static GameObject topRoadButton = null;
		private static GameObject topBuildingButton = null;
		
		private static UIButton constructExternalButton = null;
		private static UIButton cancelExternalButton = null;
		private static UIButton closeExternalButton = null;
		private static UIButton externalAdvancedDetailsButton = null;
		
		private static UILabel extBuildingNameLabel = null;
        private static UILabel extBuildingDescLabel = null;
		private static UILabel extBuildingCostLabel = null;
		private static UILabel extBuildingTurnsLabel = null;
		private static UILabel extBuildingUpkeepLabel = null;
			
		private static UISprite extBuildingCostSprite = null;
		private static UISprite extBuildingTurnsSprite = null;
		private static UISprite extBuildingUpkeepSprite = null;
		private static UISprite[] extBuildingEffectIcons = null;

		/// <summary>
		/// Size and vertical offset of the description panel's background, read once in
		/// FindComponents and used to place the panel beside a card and the details panel below it.
		/// </summary>
		private static float extBuildingPanelWidth;
		private static float extBuildingPanelHeight;
		private static float extBuildingPanelOffset;

		private static System.Predicate< Requirement > ckr = null;

		/// <summary>
		/// Stays true while the user has details toggled on, so OpenExtBuildingPanel can reopen and
		/// reposition the details panel for a newly selected card.
		/// </summary>
		private static bool advancedDetailsOpen;

		/// <summary>
		/// Defaults to Farm and is never reset on Close, so reopening shows the last mode used.
		/// </summary>
		private static TerrainImprovement.Type currentMode = TerrainImprovement.Type.Farm;

		/// <summary>
		/// Card whose description panel is shown, or null. The construct, cancel and close handlers
		/// dereference it without a check, so they must only be reachable while
		/// OpenExtBuildingPanel has set it.
		/// </summary>
		private static ImprovementCard currentlySelectedCard = null;
		
		/// <summary>
		/// The order matters: FindComponents, TranslateText and LinkupControls look up children of
		/// panels created by LoadPanelPrefabs, and AddTooltips uses buttons and labels found by the
		/// earlier steps.
		/// </summary>
		public static void Start()
		{		
			if( initialized )
				return;
			
			LoadPanelPrefabs();
			
			FindComponents();
			
			TranslateText();
			
			LinkupControls();
			
			AddTooltips();
			
			// Cards are parented here, so this must exist before Open can build any card.
			worldPanel = NGUITools.AddChild(CreateHUD.anchor_CC);
			worldPanel.AddComponent< UIPanel >();
		
			initialized = true;
		}
		
		/// <summary>
		/// Shows the panels for the current screen shape, hides stale details, and builds cards
		/// only when the current player may improve this settlement's terrain; otherwise no cards
		/// appear.
		/// </summary>
		public static void Open( bool freshOpen )
		{
			EnablePanels( true );
			
			HideAdvancedDetails();
			
			if( CityCommon.CurrentSettlement.CanImproveTerrain( GameController.CurrentPlayer ) )
				SetImprovementMarkers();
			
			// Grey out mode buttons whose capability or technology is missing; ModeButtonHandler
			// later ignores clicks on them.
			SetModeButtonDisabled();
		}
		
		/// <summary>
		/// Cards go back to the pool before the panels are hidden, which also drops the selected
		/// card.
		/// </summary>
		public static void Close()
		{
			CapturedCityActionPanel.Close();
			
			ClearCards();

			EnablePanels( false );
			
			HideAdvancedDetails();
		}
		
		/// <summary>
		/// Loads the card template and the four HUD panels plus the building description panel,
		/// attaching each to a screen anchor.
		/// </summary>
		private static void LoadPanelPrefabs()
		{
			string imageButtonTemplatePath = "UI/Panels/UI_ExtConstruction_Template/Panel_ExtConstructionTemplate";
			// The template is not attached to the HUD; it is loaded only so ImprovementCardHelper
			// can record its elements, then deactivated.
			GameObject cardPrefab = Resources.Load( imageButtonTemplatePath ) as GameObject;
			ImprovementCardHelper.IdentifyCardTemplateElements( cardPrefab );
			cardPrefab.SetActive( false );
			
			string bottomButtonPath = "UI/Panels/UI_Settlement_Management/Panel_BottomImprovements";
			bottomButtonPanel = CreateHUD.LoadAndAttachPanel( bottomButtonPath, CreateHUD.anchor_BC );
			ObjectHelper.SetLocalZ( bottomButtonPanel, 1 );
			
			string topButtonPath = "UI/Panels/UI_Settlement_Management/Panel_TopImprovements";
			topButtonPanel = CreateHUD.LoadAndAttachPanel( topButtonPath, CreateHUD.anchor_TC );
			ObjectHelper.SetLocalZ( topButtonPanel, 1 );
			
			string titleTopPath = "UI/Panels/UI_Settlement_Management/Panel_TopTitleLandImprovements";
			topTitlePanel = CreateHUD.LoadAndAttachPanel( titleTopPath, CreateHUD.anchor_TC );
			
			string topMessagePath = "UI/Panels/UI_Settlement_Management/Panel_TopMessageBox";
			topMessageBox = CreateHUD.LoadAndAttachPanel( topMessagePath, CreateHUD.anchor_TC );
			
			
			string buildingDescriptionPath = "UI/Panels/UI_Buildings_Template/Panel_Center_ExternalBuildingInfoSegment";
			extBuildingDescriptionPanel = CreateHUD.LoadAndAttachPanel( buildingDescriptionPath, CreateHUD.anchor_CC );
		}
		
		/// <summary>
		/// Finds the eight mode buttons and the description-panel buttons and subscribes click
		/// handlers. Each mode button gets a ButtonColorHelper, which the click and tooltip
		/// handlers query to tell whether it is currently disabled.
		/// </summary>
		private static void LinkupControls()
		{
			bottomFarmButton = ObjectHelper.GetChildByName( bottomButtonPanel, "Image Button Farms", true );
			bottomFarmButton.AddComponent< ButtonColorHelper >();
			// All eight mode buttons share ModeButtonHandler, which works out the mode from the
			// object identity.
			EventListenerEx.Get( bottomFarmButton.gameObject ).onClick += ModeButtonHandler;
			
			bottomClearButton = ObjectHelper.GetChildByName( bottomButtonPanel, "Image Button LandClearance", true );
			bottomClearButton.AddComponent< ButtonColorHelper >();
			EventListenerEx.Get( bottomClearButton.gameObject ).onClick += ModeButtonHandler;
			
			bottomRoadButton = ObjectHelper.GetChildByName( bottomButtonPanel, "Image Button Roads", true );
			bottomRoadButton.AddComponent< ButtonColorHelper >();
			EventListenerEx.Get( bottomRoadButton.gameObject ).onClick += ModeButtonHandler;		
			
			bottomBuildingButton = ObjectHelper.GetChildByName( bottomButtonPanel, "Image Button Buildings", true );
			bottomBuildingButton.AddComponent< ButtonColorHelper >();
			EventListenerEx.Get( bottomBuildingButton ).onClick += ModeButtonHandler;
			
			topFarmButton = ObjectHelper.GetChildByName( topButtonPanel, "Image Button Farms", true );
			topFarmButton.AddComponent< ButtonColorHelper >();
			EventListenerEx.Get( topFarmButton.gameObject ).onClick += ModeButtonHandler;
			
			topClearButton = ObjectHelper.GetChildByName( topButtonPanel, "Image Button LandClearance", true );
			topClearButton.AddComponent< ButtonColorHelper >();
			EventListenerEx.Get( topClearButton.gameObject ).onClick += ModeButtonHandler;
			
			topRoadButton = ObjectHelper.GetChildByName( topButtonPanel, "Image Button Roads", true );
			topRoadButton.AddComponent< ButtonColorHelper >();
			EventListenerEx.Get( topRoadButton.gameObject ).onClick += ModeButtonHandler;		
			
			topBuildingButton = ObjectHelper.GetChildByName( topButtonPanel, "Image Button Buildings", true );
			topBuildingButton.AddComponent< ButtonColorHelper >();
			EventListenerEx.Get( topBuildingButton ).onClick += ModeButtonHandler;
			
			constructExternalButton = ObjectHelper.GetComponentInChild< UIButton >( extBuildingDescriptionPanel, "Image Button BuildBuilding", true );
			EventListenerEx.Get( constructExternalButton.gameObject ).onClick += ConstructButtonHandler;
			cancelExternalButton = ObjectHelper.GetComponentInChild< UIButton >( extBuildingDescriptionPanel, "Image Button Destroy", true );
			EventListenerEx.Get( cancelExternalButton.gameObject ).onClick += CancelButtonHandler;
			closeExternalButton = ObjectHelper.GetComponentInChild< UIButton >( extBuildingDescriptionPanel, "Button Exit", true );
			EventListenerEx.Get( closeExternalButton.gameObject ).onClick += CloseExternalButtonHandler;
			
			externalAdvancedDetailsButton = ObjectHelper.GetComponentInChild< UIButton >( extBuildingDescriptionPanel, "Image Button AdvancedDetails", true );
			EventListenerEx.Get( externalAdvancedDetailsButton.gameObject ).onClick += ExternalAdvancedDetailsButtonHandler;
		}
		
		/// <summary>
		/// Caches the description panel's labels and icons so SetDescriptionInfo and AddTooltips
		/// can use them without searching again.
		/// </summary>
		private static void FindComponents()
		{			
			extBuildingNameLabel = ObjectHelper.GetComponentInChild< UILabel >( extBuildingDescriptionPanel, "Label Building Type", true );
		    extBuildingDescLabel = ObjectHelper.GetComponentInChild< UILabel >( extBuildingDescriptionPanel, "Label Building Description", true );
			extBuildingCostLabel = ObjectHelper.GetComponentInChild< UILabel >( extBuildingDescriptionPanel, "Label Cost", true );
			extBuildingTurnsLabel = ObjectHelper.GetComponentInChild< UILabel >( extBuildingDescriptionPanel, "Label Turns", true );
			extBuildingUpkeepLabel = ObjectHelper.GetComponentInChild< UILabel >( extBuildingDescriptionPanel, "Label Upkeep", true );
        
			extBuildingCostSprite = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Cost)", true );
			extBuildingTurnsSprite = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Turns)", true );
			extBuildingUpkeepSprite = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Upkeep)", true );
			
			// Five effect icon slots; SetDescriptionInfo hides all of them each time a building is
			// shown.
			extBuildingEffectIcons = new UISprite[ 5 ];
			extBuildingEffectIcons[ 0 ] = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Effect 1)", true );
			extBuildingEffectIcons[ 1 ] = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Effect 2)", true );
			extBuildingEffectIcons[ 2 ] = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Effect 3)", true );
			extBuildingEffectIcons[ 3 ] = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Effect 4)", true );
			extBuildingEffectIcons[ 4 ] = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite (Icon Effect 5)", true );
			
			// The background's size and local y are recorded once; later layout assumes the panel
			// does not change size.
			UISprite extBuildingBackground = ObjectHelper.GetComponentInChild< UISprite >( extBuildingDescriptionPanel, "Sprite Background", true );
			extBuildingPanelWidth = extBuildingBackground.width;
			extBuildingPanelHeight = extBuildingBackground.height;
			extBuildingPanelOffset = extBuildingBackground.transform.localPosition.y;
		}
		
		private static void TranslateText()
		{
			UILabel buildText = ObjectHelper.GetComponentInChild< UILabel >( extBuildingDescriptionPanel, "Label Build", true );
			buildText.text = TextManager.Translate( "TI Construct" );
			
			UILabel destroyText = ObjectHelper.GetComponentInChild< UILabel >( extBuildingDescriptionPanel, "Label Destroy", true );
			destroyText.text = TextManager.Translate( "TI Cancel" );	
			
			UILabel titleLandText = ObjectHelper.GetComponentInChild< UILabel >( topTitlePanel, true );
			titleLandText.text = TextManager.Translate( "UI Land Improvements Title" );
		}
		
		/// <summary>
		/// When opening, tall screens get the top buttons and title while other screens get the
		/// bottom buttons without a title; when closing, all three are hidden.
		/// </summary>
		private static void EnablePanels( bool toggle )
		{
			if( toggle )
			{
				if( QualityManager.TallScreen )
				{
					NGUITools.SetActive( bottomButtonPanel, false );
					NGUITools.SetActive( topButtonPanel, true );
					NGUITools.SetActive( topTitlePanel, true );
				}
				else
				{
					NGUITools.SetActive( bottomButtonPanel, true );
					NGUITools.SetActive( topButtonPanel, false );
					NGUITools.SetActive( topTitlePanel, false );
				}
			}
			else
			{
				NGUITools.SetActive( bottomButtonPanel, false );
				NGUITools.SetActive( topButtonPanel, false );
				NGUITools.SetActive( topTitlePanel, false );
			}
			
			// The description panel and message box are hidden on both open and close, so each
			// opening starts with neither visible.
			NGUITools.SetActive( extBuildingDescriptionPanel, false );
			NGUITools.SetActive( topMessageBox, false );
			
		}
		
		/// <summary>
		/// Mode buttons get a handler that chooses text per button and state; cost, turns and
		/// upkeep labels and icons get fixed tooltip keys. A collider is added to each label and
		/// sprite so NGUI can deliver hover events to it.
		/// </summary>
		private static void AddTooltips()
		{
			EventListenerEx.Get( topFarmButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
			EventListenerEx.Get( topRoadButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
			EventListenerEx.Get( topClearButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
			EventListenerEx.Get( topBuildingButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
			EventListenerEx.Get( bottomFarmButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
			EventListenerEx.Get( bottomRoadButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
			EventListenerEx.Get( bottomClearButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
			EventListenerEx.Get( bottomBuildingButton.gameObject ).onTooltip += ModeButtonToolTipHandler;
	        
			NGUIUtils.AddCollider( extBuildingCostLabel.gameObject );
			OETooltip.AddSimpleToolTipToLabel( extBuildingCostLabel, "TT Cost To Construct" );
			
			NGUIUtils.AddCollider( extBuildingUpkeepLabel.gameObject );
			OETooltip.AddSimpleToolTipToLabel( extBuildingUpkeepLabel, "TT Upkeep" );
		
			NGUIUtils.AddCollider( extBuildingTurnsLabel.gameObject );
			OETooltip.AddSimpleToolTipToLabel( extBuildingTurnsLabel, "TT Turns To Constrct" );
		
			NGUIUtils.AddCollider( extBuildingCostSprite.gameObject );
			OETooltip.AddSimpleToolTipToSprite( extBuildingCostSprite, "TT Cost To Construct" );
			
			NGUIUtils.AddCollider( extBuildingTurnsSprite.gameObject );
			OETooltip.AddSimpleToolTipToSprite( extBuildingTurnsSprite, "TT Turns To Constrct" );
			
			NGUIUtils.AddCollider( extBuildingUpkeepSprite.gameObject );
			OETooltip.AddSimpleToolTipToSprite( extBuildingUpkeepSprite, "TT Upkeep" );
						
		}
		
		/// <summary>
		/// Rebuilds every card for currentMode: first cards for items already queued, then cards
		/// for free sites, collecting blocked hexes along the way. Shows a top message when turmoil
		/// blocks all work or when no free site exists.
		/// </summary>
		private static void SetImprovementMarkers()
		{
			// All cards return to the pool first; any previously selected card is dropped.
			ClearCards();
			
			Settlement set = CityCommon.CurrentSettlement;
			// During turmoil the cards stay cleared, so even queued items have no card.
			if( set.TurmoilTurnsLeft > 0 )
			{
				ShowTopMessage( TextManager.Translate( "UI No Improvements Turmoil" ) );
				return;
			}
			
			List< SPos > coveredHexesList = set.GetCoveredHexes();
			List< SPos > setImprovementHexes = null;
			BuildingQueue constructionQ = null;
			float laborForConstruction = 0.0f;
			short[] laborAllocation = set.PopManager.GetLaborAllocation();
			// Picks the existing-improvement list, the construction queue and the labour share for
			// the mode; building mode has no improvement list, so it gets an empty one.
			switch( currentMode )
			{
			case TerrainImprovement.Type.Farm:
				setImprovementHexes = set.FarmImprovements;
				constructionQ = set.FarmImprovementQueue;
				laborForConstruction = laborAllocation[ (int) PopulationManager.LabourTask.FarmImprovements ];
				break;
			case TerrainImprovement.Type.Clearing:
				setImprovementHexes = set.ClearanceImprovements;
				constructionQ = set.ClearanceImprovementQueue;
				laborForConstruction = laborAllocation[ (int) PopulationManager.LabourTask.Clearing ];
				break;
			case TerrainImprovement.Type.Road:
				setImprovementHexes = set.RoadImprovements;
				constructionQ = set.RoadImprovementQueue;
				laborForConstruction = laborAllocation[ (int) PopulationManager.LabourTask.RoadConstruction ];
				break;
			case TerrainImprovement.Type.Building:
				setImprovementHexes = new List< SPos >();
				constructionQ = set.ExternalBuildQueue;
				laborForConstruction = laborAllocation[ (int) PopulationManager.LabourTask.ExternalConstruction ];
				break;
			}
			
			List< SPos > improvableHexesClone = new List< SPos >( setImprovementHexes.Count );
			foreach( SPos p in setImprovementHexes )
				improvableHexesClone.Add( p );
			
			// Hex of every facility's external building; these block terrain improvements and are
			// passed separately to building card creation.
			List< SPos > allExistingExternalBuildings = new List< SPos >();
			foreach( Facility f in set.Facilities )
			{
				if( f.ExtBuilding == null )
					continue;
				allExistingExternalBuildings.Add( f.ExtBuilding.Square );
			}
			
			// Create cards for existing or queued improvements first
			List< SPos > unallowableHexes = new List< SPos >( constructionQ.Items.Count );
			int totalTurnsLeft = 0;
			// One card per queued item, and its hex becomes unavailable for new sites.
			foreach( BuildingQueue.QueueItem item in constructionQ.Items )
			{
				unallowableHexes.Add( item.Pos );
				// totalTurnsLeft is summed before each card is customized, so every card shows
				// turns until it finishes after the items ahead of it; items needing 3 and 2 turns
				// show 3 and 5.
				totalTurnsLeft += item.GetTurnsLeft( laborForConstruction );

				ImprovementCard ic = GetOrCreateImprovementCard();
				Vector3 pos = SMap.SquareCenterToWorld( item.Pos );
				ic.WorldPos = pos;
				ic.Improvement = item.Improvement;
				ic.CurrentStatus = item.Stalled ? ImprovementCard.Status.Stalled : ImprovementCard.Status.Queued;
				// Fraction of the needed labour already spent, shown as the card's progress.
				float constructionPercent = item.LabourSpent / item.LabourNeeded;
				if( currentMode == TerrainImprovement.Type.Building )
				{
					ic.Building = item.Building;
					ImprovementCardHelper.CustomizeCard( ic.gameObject, item.Building, ic.CurrentStatus,
						totalTurnsLeft, constructionPercent, false );
				}
				else
				{
					ic.Building = null;
					ImprovementCardHelper.CustomizeCard( ic.gameObject, item.Improvement, ic.CurrentStatus,
						totalTurnsLeft, constructionPercent, false );
				}
				
				ic.Select( false ); // Make sure all cards are not selected first.
			}
			
			// These are all hexes that are not allowed for anything ( i.e. construction/existing facilities )
			List< SPos > allUnallowableHexes = new List< SPos >( unallowableHexes );
			// Farms may go on the settlement's covered hexes except its own square; every other
			// mode excludes all covered hexes.
			if( currentMode != TerrainImprovement.Type.Farm )
			{
				allUnallowableHexes.AddRange( coveredHexesList );
			}
			else
				allUnallowableHexes.Add( set.Square );
			
			int totalCards = 0;
			if( currentMode == TerrainImprovement.Type.Building )
			{
				totalCards = CreateCardsForExternalBuildings( set, allUnallowableHexes, allExistingExternalBuildings );
			}
			else
			{
				// Terrain modes may not use hexes holding external buildings; building mode
				// handles those hexes inside CreateCardsForExternalBuildings.
				allUnallowableHexes.AddRange( allExistingExternalBuildings );
				if( currentMode == TerrainImprovement.Type.Road )
				{
					totalCards = CreateCardsForPotentialRoads( set, allUnallowableHexes );
				}
				else
				{
					totalCards = CreateCardsForPotentialImprovements( set, allUnallowableHexes );
				}
			}
			
			// totalCards counts only free-site cards, not the queued cards made above, so the
			// message can appear while queued cards are visible.
			if( totalCards == 0 )
			{
				ShowMessageForNoActionsAvailable();
			}
			else
			{
				HideTopMessage();
			}	
		}
		
		/// <summary>
		/// Picks the translation key explaining why the current mode has no free site. For farms
		/// the reasons are checked in order: missing Agriculture capability, then the farm limit
		/// (for example 4 farm hexes existing or under construction with a population of 4), then
		/// plain lack of sites.
		/// </summary>
		private static void ShowMessageForNoActionsAvailable()
		{
			string msg = null;
			if( currentMode == TerrainImprovement.Type.Building )
			{
				msg = "UI No Sites For External Buildings";
			}
			else if( currentMode == TerrainImprovement.Type.Road )
			{
				msg = "UI No Sites For Roads";
			}
			else if( currentMode == TerrainImprovement.Type.Clearing )
			{
				msg = "UI No Sites For Clearing";
			}
			else if( currentMode == TerrainImprovement.Type.Farm )
			{
				Settlement set = CityCommon.CurrentSettlement;
				
				// Determine reason
				if( !set.Owner.Capabilities.Has( CapabilityType.Agriculture ) )
				{
					msg = "UI No Agriculture";
				}
				else if( SettlementHelper.CountFarmHexesExistingOrUnderConstruction( set ) >= set.PopManager.TotalPopulation )
				{
					msg = "UI Farm Limit Reached";
				}
				else
				{
					msg = "UI No Sites For Farms";
				}
			}
			
			ShowTopMessage( TextManager.Translate( msg ) );
		}
		
		/// <summary>
		/// Builds one Available card per hex and building type pair that ConstructionHelper allows,
		/// returning the count. Returns 0 at once when no external type is buildable given the
		/// current queue.
		/// </summary>
		private static int CreateCardsForExternalBuildings( Settlement set, List< SPos > disallowedHexes, List< SPos > builtOnHexes )
		{
			int totalCardsCreated = 0;
			List< BuildingType > buildableExternalTypes = ConstructionHelper.GetExternalTypesBuildable( set, set.ExternalBuildQueue );
			if( buildableExternalTypes.Count == 0 )
				return 0; // We can't create any cards if we can't build any kind of building.
			
			List< SPos > potentialSquares = ConstructionHelper.GetHexesForPotentialExternalProduction( set );
			List< Pair< SPos, BuildingType > > allowableBuildingHexPairs = ConstructionHelper.GetAllowableExternalBuildings
				( set, buildableExternalTypes, potentialSquares );
			
			foreach( Pair< SPos, BuildingType > p in allowableBuildingHexPairs )
			{
				ImprovementCard ic = GetOrCreateImprovementCard();
				Vector3 pos = SMap.SquareCenterToWorld( p.first );
				ic.WorldPos = pos;
				ic.Building = p.second;
				ic.Improvement = null;
				ic.CurrentStatus = ImprovementCard.Status.Available;
				// New-site cards show zero turns and zero progress.
				ImprovementCardHelper.CustomizeCard( ic.gameObject, p.second, ic.CurrentStatus, 0, 0.0f, false );
				ic.Select( false );
				
				totalCardsCreated++;
			}
			
			return totalCardsCreated;
		}
		
		/// <summary>
		/// Builds Available cards for farm or clearing sites reported by
		/// TerrainImprovement.GetImprovableHexes and returns how many were made.
		/// </summary>
		private static int CreateCardsForPotentialImprovements( Settlement set, List< SPos > disallowedHexes )
		{
			int totalCreated = 0;
			
			// Clearing searches a radius of 10; farming uses the settlement's CityMinRange
			// capability level as the radius.
			int radius = ( currentMode == TerrainImprovement.Type.Clearing ) ? 10:
				set.Capabilities.Level( CapabilityType.CityMinRange );
			List< Pair< SPos, TerrainType.ImprovementPotential > > availableImprovements = TerrainImprovement.GetImprovableHexes
				( currentMode, set.Owner, set, set.Square, radius, disallowedHexes );
			bool farmLimitReached = false;
			// Same farm limit as in ShowMessageForNoActionsAvailable: farm hexes existing or under
			// construction must stay below total population.
			if( currentMode == TerrainImprovement.Type.Farm &&
			    SettlementHelper.CountFarmHexesExistingOrUnderConstruction( set ) >= set.PopManager.TotalPopulation )
			{
				farmLimitReached = true;
			}
			
			foreach( Pair< SPos, TerrainType.ImprovementPotential > p in availableImprovements )
			{
				// Once the limit is reached only hexes already in FarmImprovements keep a card;
				// with population 3 and 3 farm hexes, every new site is skipped.
				if( farmLimitReached && !set.FarmImprovements.Contains( p.first ) )
					continue;
				ImprovementCard ic = GetOrCreateImprovementCard();
				Vector3 pos = SMap.SquareCenterToWorld( p.first );
				ic.WorldPos = pos;
				ic.Improvement = p.second;
				ic.Building = null;
				ic.CurrentStatus = ImprovementCard.Status.Available;
				ImprovementCardHelper.CustomizeCard( ic.gameObject, ic.Improvement, ic.CurrentStatus, 0, 0.0f, false );
				ic.Select( false );
				
				totalCreated++;
			}
			
			return totalCreated;
		}
		
		/// <summary>
		/// Builds one Available road card for each hex RoadNetwork reports as a possible road, all
		/// using the road improvement potential.
		/// </summary>
		private static int CreateCardsForPotentialRoads( Settlement set, List< SPos > disallowedHexes )
		{
			int totalCreated = 0;
			
			List< SPos > availableRoadHexes = RoadNetwork.GetPossibleRoadHexes( set, null );
			
			foreach( SPos p in availableRoadHexes )
			{
				ImprovementCard ic = GetOrCreateImprovementCard();
				Vector3 pos = SMap.SquareCenterToWorld( p );
				ic.WorldPos = pos;
				ic.Improvement = TerrainType.ImprovementPotential.RoadImprovement;
				ic.Building = null;
				ic.CurrentStatus = ImprovementCard.Status.Available;
				ImprovementCardHelper.CustomizeCard( ic.gameObject, ic.Improvement, ic.CurrentStatus, 0, 0.0f, false );
				ic.Select( false );
				
				totalCreated++;
			}
			
			return totalCreated;
		}
		
		/// <summary>
		/// Takes a card from the end of the free list, or builds a new one under worldPanel, and
		/// records it as active.
		/// </summary>
		private static ImprovementCard GetOrCreateImprovementCard()
		{
			ImprovementCard returnCard;
			
			if( freeCardList.Count == 0 )
			{
				// A new card gets its sprites, a box collider matching the card size so it can be
				// clicked, and the click handler. The subscription is made only here, so reused
				// cards keep it and are never subscribed twice.
				GameObject cardObj = NGUITools.AddChild( worldPanel );
				cardObj.name = "Improvement Card";
				ObjectHelper.SetLocalZ( cardObj, (int) UILayers.Layer.WorldCards );
	
				ImprovementCardHelper.AddCardSprites( cardObj, -1, true );
				
				returnCard = cardObj.AddComponent< ImprovementCard >();
				
				BoxCollider cardCollider = cardObj.AddComponent< BoxCollider >();
				cardCollider.size = new Vector3( ImprovementCardHelper.CardWidth, ImprovementCardHelper.CardHeight, 0.0f );
				
				returnCard.Clicked += ic_Clicked;
				returnCard.CanDrag = false;
			}
			else
			{
				// Taking the last element avoids shifting the list.
				int indexLast = freeCardList.Count - 1;
				returnCard = freeCardList[ indexLast ];
				freeCardList.RemoveAt( indexLast );
			}
			
			activeCardList.Add( returnCard );
			// Pooled cards were deactivated by ClearCards, so every returned card is re-enabled
			// here.
			returnCard.gameObject.EnableObjectAndSprites( true );	
			
			return returnCard;
		}
		
		/// <summary>
		/// Deactivates all active cards and moves them to the free list. The selection is dropped
		/// because its card object may be handed out again with different content.
		/// </summary>
		private static void ClearCards()
		{
			currentlySelectedCard = null;
			
			foreach( ImprovementCard ic in activeCardList )
			{
				NGUITools.SetActive( ic.gameObject, false );
			}
			
			freeCardList.AddRange( activeCardList );
			activeCardList.Clear();
		}
		
		/// <summary>
		/// Refreshes the settlement's labour results and the detail display, then rebuilds the
		/// cards so they reflect the changed queues.
		/// </summary>
		private static void UpdateAfterCardChange()
		{
			CityCommon.UpdateSettlementAfterLaborChange();
			CityCommon.UpdateDetails();
		
			SetImprovementMarkers();
		}
		
		/// <summary>
		/// Handles a card click. The hex comes from the card's world x and z; the queue follows the
		/// card's improvement type, and a card with no improvement is a building card using the
		/// external queue.
		/// </summary>
		private static void ic_Clicked( ImprovementCard ic, bool modifier )
		{
			Settlement set = CityCommon.CurrentSettlement;
			SPos pos = SMap.WorldToSquare( ic.WorldPos.x, ic.WorldPos.z );
			BuildingQueue theQueue = null;
			if( ic.Improvement != null )
			{
				switch( ic.Improvement.ImprovementType )
				{
				case TerrainImprovement.Type.Farm:
					theQueue = set.FarmImprovementQueue;
					break;
				case TerrainImprovement.Type.Clearing:
					theQueue = set.ClearanceImprovementQueue;
					break;
				case TerrainImprovement.Type.Road:
					theQueue = set.RoadImprovementQueue;
					break;
				}
			}
			else
				theQueue = set.ExternalBuildQueue;
				
			bool settlementNeedsUpdating = false;
			// Available terrain cards are queued at once; Available building cards toggle the
			// description panel instead.
			if( ic.CurrentStatus == ImprovementCard.Status.Available )
			{
				if( ic.Improvement == null )
				{
					// Clicking the selected building card again deselects it and closes the panel.
					if( ic == currentlySelectedCard )
					{
						ic.Select( false );
						CloseExtBuildingPanel();
					}
					else
						OpenExtBuildingPanel( ic );
				}
				else
				{
					theQueue.AddToQueue( ic.Improvement, pos );
					settlementNeedsUpdating = true;
				}
			}
			else if( ic.CurrentStatus == ImprovementCard.Status.Existing )
			{
				return;
			} 
			else
			{
				// Remaining statuses (queued or stalled): building cards again toggle the panel,
				// while terrain cards are removed from their queue.
				if( ic.Improvement == null )
				{
					if( ic == currentlySelectedCard )
					{
						ic.Select( false );
						CloseExtBuildingPanel();
					}
					else
						OpenExtBuildingPanel( ic );
				}
				else
				{
					// Matches by hex only, taking the first queued item at this position.
					BuildingQueue.QueueItem foundItem = theQueue.Items.Find( x => x.Pos == pos );
					if( foundItem != null )
					{
						theQueue.Remove( foundItem, true );
						settlementNeedsUpdating = true;
					}
				}
			}
			
			// Only a queue change triggers the refresh; panel toggles leave the cards as they are.
			if( settlementNeedsUpdating )
				UpdateAfterCardChange();
		}
		
		/// <summary>
		/// Switches mode from a mode button click; buttons showing disabled colours are ignored
		/// without sound, since their tooltip explains why.
		/// </summary>
		private static void ModeButtonHandler( GameObject go )
		{
			ButtonColorHelper helper = go.GetComponent< ButtonColorHelper >();
			if( helper != null && helper.DisabledColorsActive )
				return;

			Sound2D.PlayUI( "DefaultButton" );
			// The description panel closes before the switch because its selected card is about to
			// be recycled.
			CloseExtBuildingPanel();
			
			if( go == bottomFarmButton || go == topFarmButton )
			{
				SetCurrentMode( TerrainImprovement.Type.Farm );
			}
			else if( go == bottomRoadButton || go == topRoadButton )
			{
				SetCurrentMode( TerrainImprovement.Type.Road );
			}
			else if( go == bottomClearButton || go == topClearButton )
			{
				SetCurrentMode( TerrainImprovement.Type.Clearing );
			}
			else if( go == bottomBuildingButton || go == topBuildingButton )
			{
				SetCurrentMode( TerrainImprovement.Type.Building );
			} 
		}
		
		/// <summary>
		/// Queues the selected card's building at its hex, then closes the panel and refreshes the
		/// settlement, money display and cards. Deselection and closing come before
		/// SetImprovementMarkers, which recycles the card.
		/// </summary>
		private static void ConstructButtonHandler( GameObject go )
		{
			Sound2D.PlayUI( "DefaultButton" );
			
			ImprovementCard ic = currentlySelectedCard;
			Settlement set = CityCommon.CurrentSettlement;
			SPos pos = SMap.WorldToSquare( ic.WorldPos.x, ic.WorldPos.z );
			BuildingQueue bq = set.ExternalBuildQueue;
			bq.AddToQueue( ic.Building, pos );
			
			ic.Select( false );
			CloseExtBuildingPanel();
			CityCommon.UpdateSettlementAfterLaborChange();
			CityCommon.UpdateDetails();
			CreateHUD.UpdateMoneyDisplay( GameController.CurrentPlayer );
			SetImprovementMarkers();	
		}
		
		/// <summary>
		/// Asks for confirmation only when the queued item was paid for and labour was already
		/// spent, warning there is no refund; otherwise cancels at once.
		/// </summary>
		private static void CancelButtonHandler( GameObject go )
		{
			Sound2D.PlayUI( "DefaultButton" );
			
			ImprovementCard ic = currentlySelectedCard;
			BuildingQueue.QueueItem cancelled = FindConstructionQueueItemForBuildingCard( ic );
			if( cancelled.PaidFor && cancelled.LabourSpent > 0 )
			{
				ConfirmationBox.OpenSmallYesNo( ic.Building.ScreenName,
					TextManager.Translate( "UI Confirm Cancel Construction No Refund" ), ConfirmCancelConstructionCallback );
			}
			else
			{
				ic.Select( false );
				CancelBuildingImprovement( ic );			
				CloseExtBuildingPanel();
			}
		}
		
		/// <summary>
		/// Runs later from the confirmation box and re-reads currentlySelectedCard; declining
		/// leaves the panel open and the queue unchanged.
		/// </summary>
		private static void ConfirmCancelConstructionCallback( bool ok )
		{
			if( ok )
			{
				ImprovementCard ic = currentlySelectedCard;
				ic.Select( false );
				CancelBuildingImprovement( ic );			
				CloseExtBuildingPanel();
			}
		}
		
		/// <summary>
		/// Deselects the card and closes the panel, leaving the queue untouched.
		/// </summary>
		private static void CloseExternalButtonHandler( GameObject go )
		{
			Sound2D.PlayUI( "DefaultClosePanel" );
			
			currentlySelectedCard.Select( false );
			CloseExtBuildingPanel();
		}
		
		/// <summary>
		/// Toggles the external building details panel for the selected card.
		/// </summary>
		private static void ExternalAdvancedDetailsButtonHandler( GameObject go )
		{
			if( advancedDetailsOpen )
				CloseAdvancedDetails();
			else
				OpenAdvancedDetails();	
		}
		
		/// <summary>
		/// Hiding always clears the tooltip. Disabled clear and road buttons explain the missing
		/// technology; other disabled buttons get no tip, and enabled buttons describe their mode.
		/// </summary>
		private static void ModeButtonToolTipHandler( GameObject go, bool show )
		{
			if( !show )
			{
				OETooltip.Hide();
				return;
			}
			
			string tip = null;
			
			ButtonColorHelper helper = go.GetComponent< ButtonColorHelper >();
			if( helper != null && helper.DisabledColorsActive )
			{
				if( go == topClearButton || go == bottomClearButton )
				{
					tip = "TT Need Tech To Clear";
				}
				else if( go == topRoadButton || go == bottomRoadButton )
				{
					tip = "TT Need Road Tech";
				}
			}
			else if( go == topClearButton || go == bottomClearButton )
			{
				tip = "TT Mode Clear Land";
			}
			else if( go == topRoadButton || go == bottomRoadButton )
			{
				tip = "TT Mode Build Roads";
			}
			else if( go == topFarmButton || go == bottomFarmButton )
			{
				tip = "TT Mode Build Farms";
			}
			else if( go == topBuildingButton || go == bottomBuildingButton )
			{
				tip = "TT Mode External Buildings";
			}
			
			if( tip != null )
			{
				tip = TextManager.Translate( tip );
				OETooltip.ShowText( tip );	
			}
		}
		
		/// <summary>
		/// The flag check keeps the sound and panel opening from repeating when already open.
		/// </summary>
		private static void OpenAdvancedDetails()
		{
			if( !advancedDetailsOpen ){
				advancedDetailsOpen = true;
				Sound2D.PlayUI( "DefaultOpenPanel" );
				
				SetAdvancedDetails();
			}
		}
		
		private static void CloseAdvancedDetails()
		{
			if( advancedDetailsOpen ){
				advancedDetailsOpen = false;
				Sound2D.PlayUI( "DefaultClosePanel" );
				
				ExternalBuildingDetailsPanel.Close();
			}
		}
		
		/// <summary>
		/// Opens the details panel below the description panel: y is lowered by the panel height
		/// and raised by the background offset. With the panel at y 100, height 300 and offset 20,
		/// the details open at y -180.
		/// </summary>
		private static void SetAdvancedDetails()
		{
			BuildingType bt = currentlySelectedCard.Building;
			
			Vector3 vect3 = extBuildingDescriptionPanel.transform.localPosition;
			vect3.y -= extBuildingPanelHeight;
			vect3.y += extBuildingPanelOffset;
			
			ExternalBuildingDetailsPanel.Open( vect3, CityCommon.CurrentSettlement, bt );
			
		}
		
		/// <summary>
		/// Closes the details panel but leaves advancedDetailsOpen set, so the next
		/// OpenExtBuildingPanel shows the details again for the new card.
		/// </summary>
		private static void HideAdvancedDetails()
		{
			if( advancedDetailsOpen ){	
				ExternalBuildingDetailsPanel.Close();
			}
		}
		
		/// <summary>
		/// The mode is stored first because SetImprovementMarkers reads it; the selected-button
		/// highlight is updated last.
		/// </summary>
		private static void SetCurrentMode( TerrainImprovement.Type newMode )
		{
			currentMode = newMode;
			CloseExtBuildingPanel();
			SetImprovementMarkers();
			SetModeSelectedButton();
		}
		
		/// <summary>
		/// Roads need the RoadBuilding capability; clearing needs at least one clearing improvement
		/// whose technology requirements are all met; farm and building modes are always allowed
		/// here.
		/// </summary>
		private static bool ModeAllowed( TerrainImprovement.Type testMode )
		{
			Player player = CityCommon.CurrentSettlement.Owner;
			if( testMode == TerrainImprovement.Type.Road )
				return player.Capabilities.Has( CapabilityType.RoadBuilding );
			else if( testMode == TerrainImprovement.Type.Clearing )
			{
				// Only allow clearing if a technology unlocks it.
				foreach( TerrainType.ImprovementPotential improv in TerrainType.ImprovementPotential.ImprovementsList )
				{
					if( improv.ImprovementType != TerrainImprovement.Type.Clearing )
						continue;
					// See if we have the tech.
					List< Requirement > techReqs = improv.Requirements.FindAll
						( x => x is RequireTechnology );
					// True when any technology requirement is missing; an improvement with no
					// technology requirements counts as met.
					bool lacksTechReq = techReqs.Exists
						( x => !player.TechManager.HasTechnology( ( x as RequireTechnology ).Item ) );
					if( !lacksTechReq )
						return true;
				}
				
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// A null or empty message hides the box, which is how HideTopMessage works.
		/// </summary>
		private static void ShowTopMessage( string msg )
		{
			if( string.IsNullOrEmpty( msg ) )
			{
				NGUITools.SetActive( topMessageBox, false );
				return;
			}
			
			UILabel label = ObjectHelper.GetComponentInChild< UILabel >( topMessageBox, true );
			label.text = msg;
			// The label is processed before the box is shown so its layout matches the new text.
			label.ProcessText();
			NGUITools.SetActive( topMessageBox, true );
		}
		
		private static void HideTopMessage()
		{
			ShowTopMessage( null );
		}
		
		/// <summary>
		/// Shows the Selected highlight only on the two buttons of the current mode.
		/// </summary>
		private static void SetModeSelectedButton()
		{
			SetSelectedSpriteOnButton( bottomFarmButton, currentMode == TerrainImprovement.Type.Farm );
			SetSelectedSpriteOnButton( topFarmButton, currentMode == TerrainImprovement.Type.Farm );
			SetSelectedSpriteOnButton( bottomRoadButton, currentMode == TerrainImprovement.Type.Road );
			SetSelectedSpriteOnButton( topRoadButton, currentMode == TerrainImprovement.Type.Road );
			SetSelectedSpriteOnButton( bottomClearButton, currentMode == TerrainImprovement.Type.Clearing );
			SetSelectedSpriteOnButton( topClearButton, currentMode == TerrainImprovement.Type.Clearing );
			SetSelectedSpriteOnButton( bottomBuildingButton, currentMode == TerrainImprovement.Type.Building );
			SetSelectedSpriteOnButton( topBuildingButton, currentMode == TerrainImprovement.Type.Building );
		}
		
		/// <summary>
		/// Buttons without a Selected child are skipped.
		/// </summary>
		private static void SetSelectedSpriteOnButton( GameObject button, bool active )
		{
			GameObject selected = ObjectHelper.GetChildByName( button, "Selected", false );
			if( selected != null )
				NGUITools.SetActive( selected, active );
		}
		
		/// <summary>
		/// Each mode's pair of buttons gets disabled or normal colours from ModeAllowed;
		/// ModeButtonHandler and the tooltip handler then read these colours.
		/// </summary>
		private static void SetModeButtonDisabled()
		{
			SetDisabledColorsOnButton( bottomFarmButton, !ModeAllowed( TerrainImprovement.Type.Farm ) );
			SetDisabledColorsOnButton( topFarmButton, !ModeAllowed( TerrainImprovement.Type.Farm ) );
			SetDisabledColorsOnButton( bottomRoadButton, !ModeAllowed( TerrainImprovement.Type.Road ) );
			SetDisabledColorsOnButton( topRoadButton, !ModeAllowed( TerrainImprovement.Type.Road ) );
			SetDisabledColorsOnButton( bottomClearButton, !ModeAllowed( TerrainImprovement.Type.Clearing ) );
			SetDisabledColorsOnButton( topClearButton, !ModeAllowed( TerrainImprovement.Type.Clearing ) );
			SetDisabledColorsOnButton( bottomBuildingButton, !ModeAllowed( TerrainImprovement.Type.Building ) );
			SetDisabledColorsOnButton( topBuildingButton, !ModeAllowed( TerrainImprovement.Type.Building ) );					
		}
		
		private static void SetDisabledColorsOnButton( GameObject go, bool useDisabledColors )
		{
			ButtonColorHelper helper = go.GetComponent< ButtonColorHelper >();
			if( helper != null )
			{
				if( useDisabledColors )
					helper.SetDisabledColors();
				else
					helper.RestoreColors();
			}		
		}
		
		/// <summary>
		/// Selects the card, fills and shows the description panel, and places it beside the card.
		/// </summary>
		private static void OpenExtBuildingPanel( ImprovementCard ic )
		{
			if( currentlySelectedCard != null )
				currentlySelectedCard.Select( false );
			currentlySelectedCard = ic;
			ic.Select( true );
			
			Settlement set = CityCommon.CurrentSettlement;
			
			NGUITools.SetActive( extBuildingDescriptionPanel, true );
			// Available sites show the construct button; queued items show the cancel button.
			if( ic.CurrentStatus == ImprovementCard.Status.Available )
			{
				SetDescriptionInfo( ic.Building );
			
				NGUITools.SetActive( constructExternalButton.gameObject, true );
				NGUITools.SetActive( cancelExternalButton.gameObject, false );
			
				// Construct is enabled when the owner can afford the cost, and also whenever the
				// external queue already holds items.
				bool canBuild = set.Owner.CanAfford( ic.Building.ConstructionCost );

				if( set.ExternalBuildQueue.Items.Count > 0 )
				{
					canBuild = true;
				}
				
				constructExternalButton.isEnabled = canBuild;
			} else {
				SetDescriptionInfo( ic.Building );
			
				NGUITools.SetActive( constructExternalButton.gameObject, false );
				NGUITools.SetActive( cancelExternalButton.gameObject, true );
			}
			
			Vector3 screenPos = CreateHUD.cameraObject.camera.WorldToViewportPoint( ic.transform.position );

			float newXPos, newYPos;
			
			float cardXPos = ic.transform.localPosition.x;
			
			// In the left half of the viewport the panel goes right of the card, otherwise left.
			// With card x -200, card width 100 and panel width 400: -200 + 50 + 10 + 200 = 60.
			if( screenPos.x < .5 )
			{
				newXPos = cardXPos + ImprovementCardHelper.CardWidth/2 + 10.0f + extBuildingPanelWidth/2;
			}
			else
			{
				newXPos = cardXPos - (ImprovementCardHelper.CardWidth/2 + 10 + extBuildingPanelWidth/2);
			}
			
			// The offset added and then removed cancels out, leaving card y plus half the panel
			// height.
			newYPos = ic.transform.localPosition.y;
			newYPos += extBuildingPanelHeight/2 - extBuildingPanelOffset;
			newYPos += extBuildingPanelOffset;
			
			int halfScreenHeight = Screen.height/2;
			
			// Clamp between halfScreen - 100 at the top and panel height + 150 - halfScreen at the
			// bottom; with screen height 1080 and panel height 300, y stays within -90 to 440.
			if( newYPos > halfScreenHeight - 100 )
			{
				newYPos = halfScreenHeight - 100;  
			}
			
			if( newYPos < extBuildingPanelHeight + 150 - halfScreenHeight )
			{
				newYPos = extBuildingPanelHeight + 150 - halfScreenHeight;  
			}
			
			// The background offset is removed so the background, not the panel origin, lands at
			// the clamped height.
			newYPos -= extBuildingPanelOffset;
			
			extBuildingDescriptionPanel.transform.localPosition = new Vector3( newXPos, newYPos, 0.0f );
			
			// Keeps an already open details panel attached to the moved description panel.
			if( advancedDetailsOpen )
				SetAdvancedDetails(); // Adjust advanced details box
		}
		
		/// <summary>
		/// Clears the selection and hides the panel without deselecting the card; callers call
		/// Select(false) themselves where needed.
		/// </summary>
		private static void CloseExtBuildingPanel()
		{
			currentlySelectedCard = null;
			NGUITools.SetActive( extBuildingDescriptionPanel, false );
			
			if( advancedDetailsOpen )
				HideAdvancedDetails();
		}
	
		/// <summary>
		/// Fills the description panel from a building type and hides every effect icon.
		/// </summary>
		private static void SetDescriptionInfo( BuildingType bt )
		{
			UIScrollView descScroll = extBuildingDescLabel.transform.parent.GetComponent< UIScrollView >();
			
			// The scroll view is reset before and after the text changes so a long description
			// starts at its top.
			descScroll.ResetPosition();
			
			extBuildingDescLabel.text = bt.Description;
			extBuildingNameLabel.text = bt.ScreenName;
		
			extBuildingTurnsLabel.text = bt.MinTurns.ToString();
			extBuildingUpkeepLabel.text = bt.Upkeep.ToString();
			extBuildingCostLabel.text = bt.ConstructionCost.ToString();
			
			extBuildingTurnsSprite.enabled = true;
			extBuildingCostSprite.enabled = true;
			
			for( int index = 0; index < extBuildingEffectIcons.Length; ++index )
			{
				extBuildingEffectIcons[ index ].enabled = false;
			}
			
			descScroll.ResetPosition();
		}
		
		/// <summary>
		/// Removes the card's queued building, if still found, and always refreshes the settlement
		/// and cards.
		/// </summary>
		private static void CancelBuildingImprovement( ImprovementCard ic )
		{
			Settlement set = CityCommon.CurrentSettlement;
			BuildingQueue.QueueItem bqInQ = FindConstructionQueueItemForBuildingCard( ic );
			if( bqInQ != null )
			{
				set.ExternalBuildQueue.Remove( bqInQ, true );
			}
			UpdateAfterCardChange();
		}
		
		/// <summary>
		/// Finds the external queue item at the card's hex, or null when none is queued there.
		/// </summary>
		private static BuildingQueue.QueueItem FindConstructionQueueItemForBuildingCard( ImprovementCard ic )
		{
			Settlement set = CityCommon.CurrentSettlement;
			SPos pos = SMap.WorldToSquare( ic.WorldPos.x, ic.WorldPos.z );
			BuildingQueue.QueueItem bqInQ = set.ExternalBuildQueue.Items.Find( x => x.Pos == pos );
			return bqInQ;
		}
	}
}
