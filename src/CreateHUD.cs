/*
 * Builds the in-game HUD once and then keeps it matched to the current screen. Init finds the NGUI
 * root and its camera, creates nine screen anchors under that camera, loads panel prefabs from
 * Resources onto them, wires click handlers and tooltips, caches labels, and starts other UI
 * subsystems. After that, UIManager's ScreenOpening event drives EnableElementsForScreen, which
 * shows, hides or re-parents each cached panel for the incoming screen. The Update methods write
 * player data into the labels that Init cached. All state is static and shared, so Init must run
 * before any other member; a second call returns at once.
 */
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Irrelevant.Assets.Scripts.UI.City;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;

using Custom.NGUI;




/// <summary>
/// A static holder for the HUD. Every field below is filled by Init, and most members dereference
/// those fields without checking them.
/// </summary>
internal class CreateHUD {

	#region Public Vars
	public static GameObject uiRoot;
	public static GameObject cameraObject;
	/// <summary>
	/// Copied from the UI root's layer in Init. Every panel loaded here has its whole hierarchy
	/// moved onto this layer.
	/// </summary>
	public static int layer2D_UI;
	/// <summary>
	/// A mask with only the UI layer's bit set. For example, layer 8 gives 1 &lt;&lt; 8 = 256.
	/// </summary>
	public static int UILayerMask;
	
	// A set of anchors in which to attach a set of panels, makes it easy for cross resolution, they are children of the UICamera object
	public static GameObject anchor_BR;
	public static GameObject anchor_TC;
	public static GameObject anchor_TL;
    public static GameObject anchor_TR;
	public static GameObject anchor_MR;
	public static GameObject anchor_ML;
	public static GameObject anchor_CC;
	public static GameObject anchor_BC;
	public static GameObject anchor_BL;
	#endregion
	
	#region Private Vars
	/// <summary>
	/// Slots 0 to 3 for saved camera views. The three arrays are indexed together.
	/// </summary>
	const int NumBookMarks = 4;
	/// <summary>
	/// Marks which slots hold a saved view. A zero position in bookMarkPos is a valid position, so
	/// it cannot mean "unset".
	/// </summary>
	private static bool[] bookMarkSet = new bool[NumBookMarks];
	private static Vector3[] bookMarkPos = new Vector3[NumBookMarks];
	private static Vector3[] bookMarkRot = new Vector3[NumBookMarks];
	
	/// <summary>
	/// Flipped by MinimapButtonHandler. While it is true, the compass panel is kept hidden in every
	/// screen that would otherwise show it.
	/// </summary>
	public static bool MiniMapOpen = false;
	
	// Our panels
	private static GameObject endTurnPanel;
	private static GameObject topLeftPanel;
	private static GameObject topRightPanel;
    private static GameObject screenButtonMenu;
	private static GameObject factionStatsPanel;
	private static GameObject compassPanel;
	
	// Boxed in components
	private static UILabel moneyLabel;
	private static UILabel profitLabel;
	private static UILabel turnLabel;
	/// <summary>
	/// The profit label's colour as loaded from the prefab. A positive profit that follows a
	/// negative one is restored to this colour.
	/// </summary>
	private static Color profitLabelDefaultColor;
	private static UILabel authorityLabel;
	private static UILabel cultureLabel;
	private static GameObject compassSpriteObject;
	private static UITexture factionTexture;
	private static UISprite factionBackground;
	
	private static GameObject topLeftPanelBG;
	/// <summary>
	/// The block that is moved between two parents: the slider for game and settlement screens, and
	/// topLeftFullScreenContentPos for full-screen screens.
	/// </summary>
	private static GameObject topLeftPanelContent;
	private static GameObject topLeftPanelSlider;
	private static GameObject topLeftFullScreenContentPos;
	
	/// <summary>
	/// Toggled by the faction stats tab. While it is true, ShowStatsDisplay leaves the panel where
	/// the user put it.
	/// </summary>
	private static bool userHidStatsPanel = false;
	
	private static bool initialized = false;
	#endregion
	
	
	#region Public Functions
	/// <summary>
	/// Loads a prefab by Resources path and instantiates it as a child of the anchor. It moves the
	/// copy's hierarchy onto the UI layer and returns it inactive, so the caller decides when to
	/// show it. A missing resource is reported through MyDebug.Assert before the instance is used.
	/// </summary>
	public static GameObject LoadAndAttachPanel(string name, GameObject anchor)
	{
		GameObject instance = Resources.Load(name) as GameObject;
		MyDebug.Assert(instance != null, "UI", "Unable to load " + name);
		
		GameObject ChildObj = NGUITools.AddChild(anchor, instance);
		// setup base UI layer
		NGUITools.SetLayer(ChildObj, CreateHUD.layer2D_UI);
		NGUITools.SetActive(ChildObj,false);
		
		return ChildObj;
	}
	
	/// <summary>
	/// Joins folder and name with a slash. For example, ("UI/Panels", "X") loads "UI/Panels/X".
	/// </summary>
	public static GameObject LoadAndAttachPanel(string resourceFolder, string name, GameObject anchor)
	{
		string resourceFileName = resourceFolder + "/" + name;
		return LoadAndAttachPanel(resourceFileName, anchor);
	}
	
	/// <summary>
	/// Works like LoadAndAttachPanel, but Object.Instantiate gives the copy no parent. That makes
	/// the result a standalone, inactive template rather than a HUD element.
	/// </summary>
	public static GameObject LoadTemplatePanel(string name)
	{
		GameObject instance = Resources.Load(name) as GameObject;
		MyDebug.Assert(instance != null, "UI", "Unable to load " + name);
		
		GameObject ChildObj = Object.Instantiate(instance) as GameObject;
		// setup base UI layer
		NGUITools.SetLayer(ChildObj, CreateHUD.layer2D_UI);
		
		NGUITools.SetActive(ChildObj, false);
		
		return ChildObj;
	}
	
	/// <summary>
	/// The order of steps matters. The layer must be known before any panel is loaded. Panels must
	/// exist before handlers are linked and components are found. Labels must be found before
	/// AddTooltips adds colliders to them. UIManager must be added and subscribed to before
	/// UIManager.Init and the first EnableElementsForScreen.
	/// </summary>
	public static void Init() {
		if (initialized) {
			return;
		}
		
		// The root is looked up by its exact object name in the scene.
		uiRoot = GameObject.Find("UI Root (2D)");
		MyDebug.Assert(uiRoot != null, "UI","Unable to find UIRoot");
		
		// Artificial children
		UICamera cameraObj = uiRoot.GetComponentInChildren<UICamera>();
		if (cameraObj != null) {
			cameraObject = cameraObj.gameObject;
		}
		MyDebug.Assert(cameraObject != null, "UI", "Unable to find UICamera");
		
		layer2D_UI      = uiRoot.layer;
		UILayerMask     = 1 << layer2D_UI;
		
		// Each anchor is an empty UIAnchor child of the camera pinned to one side. Together, the
		// nine anchors cover the four corners, the four edge midpoints and the centre.
		UIAnchor anchor_BRObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_BR = anchor_BRObj.gameObject;
		anchor_BR.name = "Anchor BR";
		anchor_BRObj.side = UIAnchor.Side.BottomRight;
		
		UIAnchor anchor_TCObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TC = anchor_TCObj.gameObject;
		anchor_TC.name = "Anchor TC";
		anchor_TCObj.side = UIAnchor.Side.Top;
		
		UIAnchor anchor_TLObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TL = anchor_TLObj.gameObject;
		anchor_TL.name = "Anchor TL";
		anchor_TLObj.side = UIAnchor.Side.TopLeft;
		
		UIAnchor anchor_TRObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_TR = anchor_TRObj.gameObject;
		anchor_TR.name = "Anchor TR";
		anchor_TRObj.side = UIAnchor.Side.TopRight;
		
		UIAnchor anchor_MRObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_MR = anchor_MRObj.gameObject;
		anchor_MR.name = "Anchor MR";
		anchor_MRObj.side = UIAnchor.Side.Right;
		
		UIAnchor anchor_MLObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_ML = anchor_MLObj.gameObject;
		anchor_ML.name = "Anchor ML";
		anchor_MLObj.side = UIAnchor.Side.Left;
		
		UIAnchor anchor_CCObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_CC = anchor_CCObj.gameObject;
		anchor_CC.name = "Anchor CC";
		anchor_CCObj.side = UIAnchor.Side.Center;
		
		UIAnchor anchor_BCObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_BC = anchor_BCObj.gameObject;
		anchor_BC.name = "Anchor BC";
		anchor_BCObj.side = UIAnchor.Side.Bottom;
		
		UIAnchor anchor_BLObj = NGUITools.AddChild<UIAnchor>(cameraObject);
		anchor_BL = anchor_BLObj.gameObject;
		anchor_BL.name = "Anchor BL";
		anchor_BLObj.side = UIAnchor.Side.BottomLeft;
		
		UIPanel rootPanel = NGUITools.AddChild<UIPanel>(anchor_CC);
		// Depth 300 puts drag-and-drop content above the HUD panels and above the tooltip panel,
		// which uses depth 198.
		rootPanel.depth   = 300; // so it always on top
		NGUITools.AddChild<UIDragDropRoot>(rootPanel.gameObject);
		
		string endTurnPanelName = "UI/Panels/UI_GameHud/Panel_RightEndTurn";
		GameObject endTurnInstance = Resources.Load(endTurnPanelName) as GameObject;
		MyDebug.Assert(endTurnInstance != null, "UI", "Unable to load " + endTurnPanelName);
		
		// This panel, the top-left panel and the screen button menu are added directly with
		// AddChild. Unlike panels from LoadAndAttachPanel, they are not deactivated here.
		endTurnPanel = NGUITools.AddChild(anchor_BR, endTurnInstance);
		// setup base UI layer
		NGUITools.SetLayer(endTurnPanel, CreateHUD.layer2D_UI);
		
		
		string factionCirclePanelName = "UI/Panels/UI_GameHud/Panel_LeftFactionCircle";
		factionStatsPanel = LoadAndAttachPanel(factionCirclePanelName,anchor_BL);
		
		string topLeftPanelName = "UI/Panels/UI_GameHud/Panel_HudLeftCorner";
		GameObject topLeftInstance = Resources.Load(topLeftPanelName) as GameObject;
		MyDebug.Assert(topLeftInstance != null, "UI", "Unable to load " + topLeftPanelName);
		
		topLeftPanel = NGUITools.AddChild(anchor_TL, topLeftInstance);
		// setup base UI layer
		NGUITools.SetLayer(topLeftPanel, CreateHUD.layer2D_UI);
		
		// These four children are found by name. They are the pieces that EnableElementsForScreen
		// shows, hides and re-parents.
		topLeftPanelBG				= topLeftPanel.GetChildByName("Hidable Background", true);
		topLeftPanelContent     	= topLeftPanel.GetChildByName("Content", true);
		topLeftPanelSlider      	= topLeftPanel.GetChildByName("Panel Slider", true);
		topLeftFullScreenContentPos = topLeftPanel.GetChildByName("Full Screen Position", true);
		
		
		string topRightPanelName = "UI/Panels/UI_GameHud/Panel_HudRightCorner";
		topRightPanel = LoadAndAttachPanel(topRightPanelName, anchor_TR);
		
		string compassPanelName = "UI/Panels/UI_GameHud/Panel_HudCompass";
		// The compass shares the top-right anchor with the top-right panel. Only its visibility,
		// not its anchor, depends on MiniMapOpen.
		compassPanel = LoadAndAttachPanel(compassPanelName, anchor_TR);
		
		
		string screenButtonMenuName = "UI/Panels/UI_GameHud/Panel_RightCamera";
		GameObject screenButtonMenuInstance = Resources.Load(screenButtonMenuName) as GameObject;
		MyDebug.Assert(screenButtonMenuInstance != null, "UI", "Unable to load " + screenButtonMenuName);
		
		screenButtonMenu = NGUITools.AddChild(anchor_MR, screenButtonMenuInstance);
		// setup base UI layer
		NGUITools.SetLayer(screenButtonMenu, CreateHUD.layer2D_UI);
		
		// LinkUpEndTurnPanel searches the whole scene for the button by name, so it can only
		// succeed after endTurnPanel has been instantiated above.
		LinkUpEndTurnPanel();
		LinkUpControls();
		
		
		// find some components to active later
		FindComponents();
		
		// Called once every HUD panel has been attached under uiRoot. The choice between HD and
		// standard assets comes from QualityManager.Use_HD_UI.
		AtlasAndFontHelper.GetFontsAndAtlases(uiRoot, QualityManager.Use_HD_UI);
		
		// load the tooltip system
		LoadToolTipTemplate();
		AddTooltips();
		
		// add the ui manager
		uiRoot.AddComponent<UIManager>();
		
		// From here on, every screen change calls EnableElementsForScreen with the incoming
		// screen.
		UIManager.ScreenOpening += new UIManager.Transition(UIManager_ScreenOpening);
		
		// Setup the circle for the faction
		FactionSymbolTemplate.LoadTemplate();
		
		// Setup specific panel stuff
		TweenPosition advisorTweenPosition = topLeftPanel.GetComponentInChild<TweenPosition>("Panel Slider");
		// The advisor is driven by the slide tween on the top-left panel's "Panel Slider" child.
		AdvisorControl.Start(topLeftPanel, advisorTweenPosition);
		
		ExecutionPhaseHUD.Start();
		StackDisplay.Start();
		
		CityCommon.Start();
		FullScreenCommon.Start();
		HelpScreen.Start();
		
		LeaderDisplay.Start();
		ListDisplay.Start();
		
		EventMessagePanel.Start();
		LeaderMessagePanel.Start();
		BattleReportPanel.Start();
		FactionMessagePanel.Start();
		FactionNewsPanel.Start();
		HintMessagePanel.Start();
		
		UIManager.Init();
		
		// Setup initial display
		EnableElementsForScreen(UIManager.Screen.None);
		
		// ListDisplay is hidden again explicitly after EnableForScreen(None) has run.
		ListDisplay.SetActive(false);
		
		// We're setup
		initialized = true;
	}
	
	/// <summary>
	/// The profit sign decides text and colour. For example, 12 becomes " +12" in the default
	/// colour, -5 becomes " -5" in the enemy text colour, and 0 counts as non-negative, giving "
	/// +0".
	/// </summary>
	public static void UpdateMoneyDisplay(Player p) {
		moneyLabel.text = p.Money.ToString();
		
		int profit = p.ExpectedProfitPerTurn();
		
		if (profit >= 0) {
			profitLabel.text  = " +" + profit.ToString();
			profitLabel.color = profitLabelDefaultColor;
		} else {
			profitLabel.text  = " " + profit.ToString();
			profitLabel.color = UISettings.Instance.TextColor_Enemy;
		}
	}
	
	public static void UpdateTurnDisplay(int turn) {
		turnLabel.text = turn.ToString();
	}
	/// <summary>
	/// Authority and culture are written as plain numbers. The faction circle takes its background
	/// colour, symbol texture and tint from the player's SymbolSet.
	/// </summary>
	public static void UpdateFactionStatsDisplay(Player p){
		authorityLabel.text = p.GetAuthority().ToString();
		cultureLabel.text   = p.GetCulture().ToString();
		
		factionBackground.color = p.SymbolSet.PrimaryColorUI;
		
		factionTexture.mainTexture = p.SymbolSet.BannerSymbol;
		factionTexture.color = p.SymbolSet.SecondaryColorUI;

		// The era sprite is looked up by name on every call rather than cached by FindComponents.
		UISprite eraSprite = factionStatsPanel.GetComponentInChild<UISprite>("Sprite (Era)");
		
		// CurrentEra 0 picks the Era1 sprite and 1 picks the sprite without an era number. Any
		// other value, including a negative one, picks the Era3 sprite.
		if (p.CurrentEra == 0) {
			eraSprite.spriteName = "G_ImageHolder_Symbol_Era1_Large_01";
		} else
		if (p.CurrentEra == 1) {
			eraSprite.spriteName = "G_ImageHolder_Symbol_Large_01";
		} else
		{
			eraSprite.spriteName = "G_ImageHolder_Symbol_Era3_Large_01";
		}
	}
	
	/// <summary>
	/// Plays the stats panel's slide tween forward when show is true and in reverse when it is
	/// false. After the user has hidden the panel with its tab, this call has no effect.
	/// </summary>
	public static void ShowStatsDisplay(bool show){
		
		if (!userHidStatsPanel) {
			TweenPosition tween = 
				factionStatsPanel.GetComponentInChild<TweenPosition>("Panel Slider");
			tween.Play(show);
		}
	}

	/// <summary>
	/// Counter-rotates the compass sprite against the main camera's yaw. For example, a camera yaw
	/// of 90 gives a sprite z rotation of -90. It does nothing if the compass sprite was not found.
	/// </summary>
	public static void UpdateCompass(){
		if(compassSpriteObject != null){
	    	float angle = -(Camera.main.gameObject.transform.eulerAngles.y);
    	
			compassSpriteObject.transform.eulerAngles = 
				new Vector3(0,0, angle);
		}
	}

	/// <summary>
	/// Passing true restores the panels for UIManager.CurrentScreen through the normal per-screen
	/// rules. Passing false hides every HUD panel and the list display, whatever the screen.
	/// </summary>
	public static void ShowUI(bool toggle){
		
		if (toggle) {
			EnableElementsForScreen(UIManager.CurrentScreen);
		} else {			
			endTurnPanel.SetActive(false);
			topLeftPanel.SetActive(false);
			topLeftPanelBG.SetActive(false);
			topRightPanel.SetActive(false);
			screenButtonMenu.SetActive(false);
			factionStatsPanel.SetActive(false);
			compassPanel.SetActive(false);
			ListDisplay.SetActive(false);
		}
	}
	#endregion
	
	
	#region Private Functions
	/// <summary>
	/// A missing end-turn button only logs a warning. LinkUpControls, by contrast, uses its lookups
	/// without any check.
	/// </summary>
	private static void LinkUpEndTurnPanel() {
		GameObject go = GameObject.Find("Image Button EndTurn");
		if (go != null) {
			EventListenerEx.Get(go).onClick += EndTurnButtonHandler;
		} else {
			MyDebug.Warning("UI", "Image Button EndTurn not found");
		}
	}
	
	/// <summary>
	/// Screen buttons get their own handlers. The slide tabs share
	/// CommonHandlers.PanelSliderClicked, except the faction stats tab, which goes through
	/// factionStatsPanelHandler so that the user's choice to hide it is remembered.
	/// </summary>
	private static void LinkUpControls(){
		GameObject go;
		
		go = screenButtonMenu.GetChildByName("Image Button Diplomacy");
		EventListenerEx.Get(go).onClick += DiplomacyButtonHandler;
		
		go = screenButtonMenu.GetChildByName("Image Button Tech");
		EventListenerEx.Get(go).onClick += TechButtonHandler;
		
		
		go = screenButtonMenu.GetChildByName("Image Button Edicts");
		EventListenerEx.Get(go).onClick += EdictButtonHandler;
		
		go = screenButtonMenu.GetChildByName("Image Button Finance");
		EventListenerEx.Get(go).onClick += FinanceButtonHandler;
		
		go = screenButtonMenu.GetChildByName("Image Button Summary");
		EventListenerEx.Get(go).onClick += SummaryButtonHandler;
		
		go = screenButtonMenu.GetChildByName("Image Button Stats");
		EventListenerEx.Get(go).onClick += StatsButtonHandler;
		
		go = topRightPanel.GetChildByName("Image Button Info");
		EventListenerEx.Get(go).onClick += HelpButtonHandler;
		
		go = topRightPanel.GetChildByName("Image Button Pause");
		EventListenerEx.Get(go).onClick += PauseButtonHandler;
		
		CommonHandlers.AddClickHandler(topRightPanel, "Checkbox Button Map", MinimapButtonHandler);
		CommonHandlers.AddClickHandler(factionStatsPanel, "Image Button Tab Right", factionStatsPanelHandler); 
		CommonHandlers.AddClickHandler(endTurnPanel, "Image Button Tab Right", CommonHandlers.PanelSliderClicked); 
		CommonHandlers.AddClickHandler(topRightPanel,"Image Button Tab Left Corner", CommonHandlers.PanelSliderClicked); 
		CommonHandlers.AddClickHandler(topLeftPanel, "Image Button Tab Left Corner", CommonHandlers.PanelSliderClicked); 
		CommonHandlers.AddClickHandler(screenButtonMenu, "Image Button Tab Right", CommonHandlers.PanelSliderClicked); 
	}

	/// <summary>
	/// The profit label's default colour is read as soon as the label is found, before
	/// UpdateMoneyDisplay can recolour it.
	/// </summary>
	private static void FindComponents() {
		moneyLabel			= topLeftPanel.GetComponentInChild<UILabel>("Label Money");
		profitLabel			= topLeftPanel.GetComponentInChild<UILabel>("Label Profit");
		profitLabelDefaultColor = profitLabel.color;
		turnLabel			= topLeftPanel.GetComponentInChild<UILabel>("Label TurnNumber");
		
		compassSpriteObject	= compassPanel.GetChildByName("Sprite (Compass)");
		
		authorityLabel		= factionStatsPanel.GetComponentInChild<UILabel>("Label (Power)", true);
		cultureLabel		= factionStatsPanel.GetComponentInChild<UILabel>("Label (Culture)", true);
		
		factionTexture		= factionStatsPanel.GetComponentInChild<UITexture>("Texture (FactionSymbol)");
		factionBackground	= factionStatsPanel.GetComponentInChild<UISprite>("Sprite (FactionSymbolBackground)");
	}	
	
	#region Tooltip stuff
	/// <summary>
	/// NGUI sends hover events only to objects that have a collider. The plain labels therefore get
	/// a BoxCollider that resizes with the text before tooltips are attached to them.
	/// </summary>
	private static void AddTooltips(){
		// Tooltips
		
		OETooltip.AddTooltipHandler(factionStatsPanel, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler); 
		
		OETooltip.AddSimpleToolTipToButton(endTurnPanel, "Image Button EndTurn", "TT End Turn");
		OETooltip.AddTooltipHandler(endTurnPanel, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler); 
		
		
		OETooltip.AddTooltipHandler(topRightPanel,"Image Button Tab Left Corner", CommonHandlers.PanelSliderTTHandler);
		OETooltip.AddSimpleToolTipToToggle(topRightPanel,"Checkbox Button Map", "TT Show MM", "TT Hide MM");
		OETooltip.AddSimpleToolTipToButton(topRightPanel,  "Image Button Info", "TT Help");
		OETooltip.AddSimpleToolTipToButton(topRightPanel, "Image Button Pause", "TT Pause Menu");
		
		
		moneyLabel.gameObject.AddComponent<BoxCollider>();
		moneyLabel.autoResizeBoxCollider = true;
		
		profitLabel.gameObject.AddComponent<BoxCollider>();
		profitLabel.autoResizeBoxCollider = true;
		
		turnLabel.gameObject.AddComponent<BoxCollider>();
		turnLabel.autoResizeBoxCollider = true;

		OETooltip.AddSimpleToolTipToButton(topLeftPanel, "Label Money","TT Money");
 		OETooltip.AddSimpleToolTipToButton(topLeftPanel, "Label Profit", "TT Profit");
		OETooltip.AddSimpleToolTipToButton(topLeftPanel, "Label TurnNumber","TT Turn");
		OETooltip.AddTooltipHandler(topLeftPanel, "Image Button Tab Left Corner", CommonHandlers.PanelSliderTTHandler);
		
		// This "Checkbox Button Map" belongs to the top-left panel, not the top-right one. Each
		// lookup is scoped to the panel passed in, so the same name can carry different tooltips.
		OETooltip.AddSimpleToolTipToToggle(topLeftPanel, "Checkbox Button Map","TT Hide Advice","TT Show Advice");
		
		cultureLabel.gameObject.AddComponent<BoxCollider>();
		cultureLabel.autoResizeBoxCollider = true;
		
		authorityLabel.gameObject.AddComponent<BoxCollider>();
		authorityLabel.autoResizeBoxCollider = true;
		
		OETooltip.AddSimpleHeadedToolTipToObject(cultureLabel.gameObject,   "TT Culture");
		OETooltip.AddSimpleHeadedToolTipToObject(authorityLabel.gameObject, "TT Authority");
		
		OETooltip.AddTooltipHandler(screenButtonMenu, "Image Button Tab Right", CommonHandlers.PanelSliderTTHandler);
		OETooltip.AddSimpleToolTipToButton(screenButtonMenu, "Image Button Diplomacy", "TT Diplomacy");
		OETooltip.AddSimpleToolTipToButton(screenButtonMenu, "Image Button Tech", "TT Tech");
		OETooltip.AddSimpleToolTipToButton(screenButtonMenu, "Image Button Edicts", "TT Edicts");
		OETooltip.AddSimpleToolTipToButton(screenButtonMenu, "Image Button Finance", "TT Finance");
		OETooltip.AddSimpleToolTipToButton(screenButtonMenu, "Image Button Summary", "TT Player");
		OETooltip.AddSimpleToolTipToButton(screenButtonMenu, "Image Button Stats", "TT Charts");
	}
	#endregion
	
	// Handlers
	
	#region Bookmark Handler
	private static void CameraBookmarkHandler(GameObject go)
	{
		// Bookmarks only respond on the None and OrderExecution screens.
		if (UIManager.CurrentScreen != UIManager.Screen.None && UIManager.CurrentScreen != UIManager.Screen.OrderExecution) {
			return;
		}
		
		// The button name selects slot 0 to 3. Any other name leaves the method without doing
		// anything.
		int bookmarkIndex = -1;
		if (go.name == "Image Button Bookmark1") {
			bookmarkIndex = 0;
		} else if (go.name == "Image Button Bookmark2") {
			bookmarkIndex = 1;
		} else if (go.name == "Image Button Bookmark3") {
			bookmarkIndex = 2;
		} else if (go.name == "Image Button Bookmark4") {
			bookmarkIndex = 3;
		} else {
			return;
		}

		// NGUI uses touch ID -2 for the right mouse button. A save, whether from that button or
		// from a touch whose clickTime exceeds 1.0, stores the main camera's position and Euler
		// rotation, marks the slot, and does not move the camera.
		if ((UICamera.currentTouchID == -2) ||
			(UICamera.currentTouchID >= 0 && UICamera.currentTouch.clickTime > 1.0f))
		{	// On mouseDown (-2), or Touch held down, set bookmark
			Transform trans = Camera.main.transform;
			bookMarkPos[bookmarkIndex] = trans.position;
			bookMarkRot[bookmarkIndex] = trans.rotation.eulerAngles;
			bookMarkSet[bookmarkIndex] = true;
			return;
		}

		// A recall needs both a CameraController on the main camera and a saved slot. An empty
		// slot leaves the camera where it is.
		CameraController cameraController = Camera.main.GetComponent<CameraController>();
		if (cameraController != null) {
			if (!bookMarkSet[bookmarkIndex]) {
				// No bookmark
				return;
			}
			
			cameraController.MoveTo(bookMarkPos[bookmarkIndex], bookMarkRot[bookmarkIndex]);
		}
	}
	#endregion
	
	/// <summary>
	/// All three conditions must hold: the Game screen, the PlayerTurn phase and an active game.
	/// Otherwise the click is ignored.
	/// </summary>
	private static void EndTurnButtonHandler(GameObject go) {
		if (UIManager.CurrentScreen == UIManager.Screen.Game &&
			GameController.CurrentPhase == GameController.GamePhase.PlayerTurn &&
			GameController.InGame) 
		{			
			UIHelper.AttemptToEndPlayerTurn(0);
		}	
	}
	
	private static void HelpButtonHandler(GameObject go) {
		HelpScreen.Open();
	}
	
	private static void PauseButtonHandler(GameObject go) {
		PauseMenu.Open();
	}
	
	private static void UIManager_ScreenOpening(UIManager.Screen next)
	{
		EnableElementsForScreen(next);
	}
	
	
	// Full screen tooltip panel
	private static void LoadToolTipTemplate(){
		string toolTipFile = "UI/Panels/UI_ToolTip_Template/Panel_ToolTipDefault";
		GameObject toolTipObj = LoadAndAttachPanel(toolTipFile, anchor_CC);
		
		MyDebug.Assert(toolTipObj != null, "Resources", "Unable to load tooltip template");
		
		OETooltip toolTip = toolTipObj.GetComponentInChild<OETooltip>("Dummy ToolTipDefault");

		toolTip.uiCamera = CreateHUD.cameraObject.camera;
		toolTip.PublicStart();
		toolTipObj.GetComponent<UIPanel>().depth = 198;
		
		NGUITools.SetActive(toolTipObj, true);
	}
	
	#region Screen buttons
	/// <summary>
	/// Each screen button works the same way. Outside the PlayerTurn phase the click is ignored.
	/// Otherwise it plays the open sound, calls SetReturnToGameOrSettlement, and then opens its
	/// screen.
	/// </summary>
	private static void DiplomacyButtonHandler(GameObject go) {
		
		if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
			
			Sound2D.PlayUI("DefaultOpenPanel");
			FullScreenCommon.SetReturnToGameOrSettlement();
	
			DiplomacyScreen.Open();
		}	
	}
	
	private static void TechButtonHandler(GameObject go) {
		if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
			Sound2D.PlayUI("DefaultOpenPanel");
			FullScreenCommon.SetReturnToGameOrSettlement();
	
			TechScreen.Open();
		}	
	}
	
	private static void EdictButtonHandler(GameObject go) {
		if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
			Sound2D.PlayUI("DefaultOpenPanel");
			FullScreenCommon.SetReturnToGameOrSettlement();
	
			EdictScreen.Open();
		}	
	}
	
	private static void FinanceButtonHandler(GameObject go) {
		if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
			Sound2D.PlayUI("DefaultOpenPanel");
			FullScreenCommon.SetReturnToGameOrSettlement();
	
			FinanceScreen.Open();
		}	
	}
	
	private static void SummaryButtonHandler(GameObject go) {
		if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
			Sound2D.PlayUI("DefaultOpenPanel");
			FullScreenCommon.SetReturnToGameOrSettlement();
	
			PlayerSummaryScreen.Open();
		}	
	}
	
	private static void StatsButtonHandler(GameObject go) {
		if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn) {
			Sound2D.PlayUI("DefaultOpenPanel");
			FullScreenCommon.SetReturnToGameOrSettlement();
	
			ChartScreen.Open();
		}	
	}
	#endregion
	
	#region Separate function panels
	// Minimap
	public static void MinimapButtonHandler(GameObject go){
		MiniMapOpen = !MiniMapOpen;
		
		if (MiniMapOpen) {
			Sound2D.PlayUI("PanelSlideIn");
		} else {
			Sound2D.PlayUI("PanelSlideOut");
		}
		
		NGUITools.SetActive(compassPanel, !MiniMapOpen);
	}
	
	// StatsPanel slider with a keep hidden command
	private static void factionStatsPanelHandler(GameObject go){
		userHidStatsPanel = !userHidStatsPanel;
		
		CommonHandlers.PanelSliderClicked(go);
	}
	#endregion
	#endregion
	
	
	
	
	#region Full screen mode helpers
	/// <summary>
	/// Showing is skipped while UIManager.UIHidden is set, but hiding is always applied. When
	/// showing, the top-left content goes back under the slider, undoing the full-screen placement.
	/// Passing false as the second argument to SetParent keeps its local position.
	/// </summary>
	static void EnablePlayerTurnElements(bool enable) {
		
		if (enable && UIManager.UIHidden) {
			return;
		}
		
		endTurnPanel.SetActive(enable);
		topLeftPanel.SetActive(enable);
		
		if (enable) {
			topLeftPanelContent.transform.SetParent(topLeftPanelSlider.transform,false);
		}
		
		topLeftPanelBG.SetActive(enable);
		topRightPanel.SetActive(enable);
		// Even when enabling, the compass stays hidden while the minimap is open.
		compassPanel.SetActive(enable && !MiniMapOpen);
		factionStatsPanel.SetActive(enable);
		screenButtonMenu.SetActive(enable);
	}
	#endregion


	#region Screen manager display
	/// <summary>
	/// Sets the visibility of every HUD panel for the incoming screen. Unlike the Game case, the
	/// other cases do not check UIManager.UIHidden. For every screen, ListDisplay is told the
	/// screen at the end.
	/// </summary>
	static void EnableElementsForScreen(UIManager.Screen next){
		switch(next){
		// Player Turn, we're not scrolling from another type of screen
		case UIManager.Screen.Game:
			EnablePlayerTurnElements(true);
			break;
		
		// No user ui here
		case UIManager.Screen.WaitForOtherPlayers:		
		// On these turn-processing screens only the compass can show, and only while the minimap
		// is closed.
		case UIManager.Screen.AIThinking:
		case UIManager.Screen.OrderExecution:
			endTurnPanel.SetActive(false);
			topLeftPanel.SetActive(false);
			topLeftPanelBG.SetActive(false);
			topRightPanel.SetActive(false);
			screenButtonMenu.SetActive(false);
			factionStatsPanel.SetActive(false);
			compassPanel.SetActive(!MiniMapOpen);
			break;


		// City manager
		case UIManager.Screen.Settlement:
			endTurnPanel.SetActive(false);
			topLeftPanel.SetActive(true);
			topLeftPanelContent.transform.SetParent(topLeftPanelSlider.transform,false);
			topLeftPanelBG.SetActive(true);
			topRightPanel.SetActive(true);
			screenButtonMenu.SetActive(true);
			factionStatsPanel.SetActive(true);

			compassPanel.SetActive(!MiniMapOpen);
			break;

		case UIManager.Screen.Edicts:
		case UIManager.Screen.Tech:
		case UIManager.Screen.Diplomacy:
		case UIManager.Screen.Finance:
		case UIManager.Screen.PlayerSummary:
		case UIManager.Screen.Charts:
		case UIManager.Screen.Negotiation:
		case UIManager.Screen.VictoryDefeat:
			endTurnPanel.SetActive(false);
			topLeftPanelBG.SetActive(false);
			// VictoryDefeat hides the top-left panel entirely. The other full-screen screens keep
			// it, with its content moved to the full-screen position.
			if (next == UIManager.Screen.VictoryDefeat) {
				topLeftPanel.SetActive(false);
			} else {
				topLeftPanel.SetActive(true);
				topLeftPanelContent.transform.SetParent(topLeftFullScreenContentPos.transform,false);
			}	
			
			topRightPanel.SetActive(false);
			
			// This checks VictoryDefeatScreen.Active itself rather than next. So while that screen
			// is active, the button menu stays hidden for any screen in this group.
			if (next == UIManager.Screen.Negotiation || 
			    VictoryDefeatScreen.Active)
			{
				screenButtonMenu.SetActive(false);
			}
			else 
			{
				screenButtonMenu.SetActive(true);
			}
			
			factionStatsPanel.SetActive(false);
			
			compassPanel.SetActive(false);
			break;

		// Covers Screen.None and every screen not listed above.
		default: // everything else hides everything
			endTurnPanel.SetActive(false);
			topLeftPanel.SetActive(false);
			topLeftPanelBG.SetActive(false);
			topRightPanel.SetActive(false);
			screenButtonMenu.SetActive(false);
			factionStatsPanel.SetActive(false);

			compassPanel.SetActive(false);
			break;
		}
		
		// Supported panels
		ListDisplay.EnableForScreen(next);
	}
	#endregion

}
