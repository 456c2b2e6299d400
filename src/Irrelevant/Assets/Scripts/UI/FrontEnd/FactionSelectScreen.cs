/*
 * Holds a static front-end screen where the player picks a faction, an AI difficulty and a turn
 * limit, then starts either a named scenario or a generated custom game. Open and OpenForCustom
 * initialize on first use by loading panels, caching widgets, hooking buttons and subscribing to
 * UIManager.ScreenOpening, then request the screen change. The real setup happens in the
 * ScreenOpening handler, which builds the list rows and map markers and reselects the remembered
 * faction. Every selection goes through SelectFaction, which refreshes the symbol, text, advantage
 * lines and map, and CheckMayStartGame decides whether Play is enabled. When Play is pressed and
 * the screen-opening event then fires for another screen, BeginGame builds the scenario map or
 * generates a custom one and starts the game. All state lives in static fields shared with the
 * nested FactionListItem, whose click handlers call back into the outer static methods.
 */
using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using System.Collections.Generic;
using System.IO;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
    // Screen used to pick a faction and game settings before beginning a scenario or a custom game
    public class FactionSelectScreen
    {
        // We are hard coding 6 to the number possible feature items each faction may have, due to screen space constraints 
        private const int MAX_FACTION_FEATURES = 6;

        /// <summary>
        /// Set by Init. Open and OpenForCustom check it so the panels are loaded and handlers
        /// hooked once; Init itself does not check it.
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// True while this screen is showing. The ScreenOpening handler uses it so setup runs once
        /// per visit and teardown runs only if the screen was open.
        /// </summary>
        private static bool open = false;

        /// <summary>
        /// Set by BeginClosing after Play or Back and cleared when the screen opens again. It lets
        /// both button handlers ignore repeat clicks while the screen change is under way.
        /// </summary>
        private static bool closing = false;

        /// <summary>
        /// Set by Play and cleared by Back. It is read on close to decide whether BeginGame runs,
        /// and by EnablePanels to decide whether the shared front-end panels are hidden as well.
        /// </summary>
        private static bool startingGame = false;

        /// <summary>
        /// The panels below are loaded and anchored by LoadPrefabs. InitComponents then finds
        /// widgets inside them by child name, so those names must match the prefabs.
        /// </summary>
        private static GameObject bottomButtonPanel;

        private static GameObject centerPanel;

        private static GameObject factionSymbolPanel;

        private static GameObject topPanel;

        private static GameObject factionMapPanel;

        /// <summary>
        /// Enabled or disabled by CheckMayStartGame, and disabled outright when the selection is
        /// cleared.
        /// </summary>
        private static UIButton playButton;

        private static UIButton backButton;

        private static GameObject factionScrollPanel;

        private static GameObject descriptionScrollPanel;

        private static GameObject advantagesScrollPanel;

        /// <summary>
        /// Parent under which every FactionListItem row is allocated. ReleaseItems walks its
        /// children to clear the list.
        /// </summary>
        private static UITable listTable;

        private static UILabel descriptionLabel;

        private static UILabel selectedFactionLabel;

        /// <summary>
        /// InitComponents fills this in the order Easy, Normal, Hard, Very Hard. SetGameValues
        /// indexes that order, and GetSelectedDifficulty compares the chosen text against the same
        /// translations.
        /// </summary>
        private static UIPopupList difficultyPopup;

        private static UISprite selectedFactionBG;

        private static UITexture selectedFactionSymbol;

        /// <summary>
        /// Shown over the map when no location map is active, which is the custom-game case.
        /// </summary>
        private static UITexture customGameMapCover;

        // There may be up to six faction advantages to show, so six sets of objects
        private static UILabel[] factionFeaturesLabel = new UILabel[MAX_FACTION_FEATURES];

        /// <summary>
        /// Paired by index with factionFeaturesLabel. Each advantage line shows one bullet and the
        /// label at the same index.
        /// </summary>
        private static UISprite[] factionBullets = new UISprite[MAX_FACTION_FEATURES];

        private static GameObject increaseTurnsButton;

        private static GameObject decreaseTurnsButton;

        /// <summary>
        /// The label text is itself the turn-limit value. The spinner handlers parse and rewrite
        /// it, and BeginGame parses it into the game's turn limit.
        /// </summary>
        private static UILabel maxTurnsLabel;

        /// <summary>
        /// SetFactionMapItems shows either the normal or the dimmed map and flavour image,
        /// depending on whether the selected faction is locked.
        /// </summary>
        private static UITexture factionMapTexture;

        private static UITexture factionMapTextureDimmed;

        private static UITexture factionFlavorElement;

        private static UITexture factionFlavorElementDimmed;

        /// <summary>
        /// Shows the reason Play is disabled. CheckMayStartGame sets its text and visibility.
        /// </summary>
        private static UILabel lockedFactionLabel;

        // Items currently shown in the faction list
        private static List<FactionListItem> factionItems = new List<FactionListItem>();

        /// <summary>
        /// Cloned for each list row by FactionListItem.Allocate.
        /// </summary>
        private static GameObject factionTemplate;

        /// <summary>
        /// Cloned only when no released marker is waiting in freeFactionPositionMarkers.
        /// </summary>
        private static GameObject positionMarkerTemplate;

        /// <summary>
        /// Cloned once in InitComponents into selectedFactionMarker.
        /// </summary>
        private static GameObject selectedFactionTemplate;

        /// <summary>
        /// Null means a custom game. Item building, marker creation, faction-count checks and
        /// BeginGame all branch on this.
        /// </summary>
        private static Scenario currentScenario;

        /// <summary>
        /// ID of the faction the player will control. It persists between visits so a reopened
        /// screen reselects it, and BeginGame passes it to game setup.
        /// </summary>
        private static string playerFactionID;

        /// <summary>
        /// Currently highlighted row, or null once BeginClosing runs. Play does nothing while it is
        /// null.
        /// </summary>
        private static FactionListItem selectedItem;

        // Each faction in a scenario may have a position marker on the UI map.
        // These are stored parallel to the list of scenario factions.
        private static GameObject[] perFactionPositionMarkers;

        // As we switch between scenarios with many faction markers, and scenarios without any markers
        // we store the markers for reuse to avoid generating garbage
        private static List<GameObject> freeFactionPositionMarkers = new List<GameObject>();

        /// <summary>
        /// One marker, reused for every selection, that shows the selected faction's colours and
        /// banner on the map.
        /// </summary>
        private static GameObject selectedFactionMarker;

        /// <summary>
        /// Top-left corner of the map background in panel-local units. A marker's X is added to the
        /// X start and its Y is subtracted from the Y start, because NGUI's local y axis points
        /// upward. For a background at (0,0) that is 800 by 600, the start is (-400, 300), and a
        /// marker at (100, 50) lands at (-300, 250).
        /// </summary>
        private static float factionPositionXStart;

        private static float factionPositionYStart;

        /// <summary>
        /// True when a scenario is shown and false for custom games, where SetFactionMapItems
        /// covers the map.
        /// </summary>
        private static bool locationMapActive;

        /// <summary>
        /// Loads the named scenario and requests this screen. The actual setup waits for UIManager
        /// to raise ScreenOpening. While the screen is open the call does nothing. If loading
        /// fails, it logs, plays Cancel and leaves the current screen unchanged.
        /// </summary>
        public static void Open(string scenarioName)
        {
            if (initialized == false)
            {
                Init();
            }

            if (open == false)
            {
                // Set before loading, so a scenario screen always shows its location map.
                locationMapActive = true;
                currentScenario = Scenario.LoadFromSimpleName(scenarioName);
                if (currentScenario == null)
                {
                    MyDebug.Error("Progress", "Failed to load scenario" + scenarioName);
                    Debug.LogError("Failded to load scenario " + scenarioName);
                    Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("Cancel");
                }
                else
                {
                    UIManager.ChangeScreen(UIManager.Screen.FE_FactionSelect);
                }
            }
        }

        /// <summary>
        /// Clearing currentScenario switches every later branch to the custom-game path: base
        /// factions, map-size limits, no position markers, and map generation in BeginGame.
        /// </summary>
        public static void OpenForCustom()
        {
            if (initialized == false)
            {
                Init();
            }

            if (open == false)
            {
                locationMapActive = false;
                currentScenario = null;

                UIManager.ChangeScreen(UIManager.Screen.FE_FactionSelect);
            }
        }

        /// <summary>
        /// The order matters. InitComponents reads the panels that LoadPrefabs attached, and screen
        /// events are hooked only after all widgets are cached.
        /// </summary>
        public static void Init()
        {
            LoadPrefabs();
            InitComponents();
            LinkToEvents();

            initialized = true;
        }

        private static void LinkToEvents()
        {
            UIManager.ScreenOpening += UIManager_ScreenOpening;
        }

        private static void LoadPrefabs()
        {
            // Each visible panel is loaded from its resource path and attached at the anchor
            // passed alongside it.
            string fullPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_BottomButtons";
            bottomButtonPanel = CreateHUD.LoadAndAttachPanel(fullPath, CreateHUD.anchor_BR);

            fullPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterFactionSelect";
            centerPanel = CreateHUD.LoadAndAttachPanel(fullPath, CreateHUD.anchor_CC);

            fullPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterFactionSymbol";
            factionSymbolPanel = CreateHUD.LoadAndAttachPanel(fullPath, CreateHUD.anchor_CC);

            fullPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_TopFactionSelectTitle";
            topPanel = CreateHUD.LoadAndAttachPanel(fullPath, CreateHUD.anchor_TC);

            fullPath = "UI/Panels/UI_FrontEndFactionSelect/Panel_CenterFactionPosition";
            factionMapPanel = CreateHUD.LoadAndAttachPanel(fullPath, CreateHUD.anchor_CC);

            // The three template panels are loaded without being attached, and only the named
            // child of each is kept for cloning later.
            fullPath = "UI/Panels/UI_FrontEndFactionSelect_Template/Panel_CenterFactionSelect_Template";
            GameObject go = CreateHUD.LoadTemplatePanel(fullPath);
            factionTemplate = ObjectHelper.GetChildByName(go, "Dummy_CenterFactionSelect", true);

            fullPath = "UI/Panels/UI_FactionSymbol_Template/Panel_FactionPositionMarker";
            go = CreateHUD.LoadTemplatePanel(fullPath);
            positionMarkerTemplate = ObjectHelper.GetChildByName(go, "Sprite (PositionMarker)", true);

            fullPath = "UI/Panels/UI_FactionSymbol_Template/Panel_FactionSymbolPosition";
            go = CreateHUD.LoadTemplatePanel(fullPath);
            selectedFactionTemplate = ObjectHelper.GetChildByName(go, "Dummy FactionSymbolPosition", true);
        }

        private static void InitComponents()
        {
            playButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button PlayGame");
            backButton = bottomButtonPanel.GetComponentInChild<UIButton>("Image Button Back");

            factionScrollPanel = centerPanel.GetChildByName("Faction Scroll Panel");
            descriptionScrollPanel = centerPanel.GetChildByName("Description Scroll Panel");
            advantagesScrollPanel = centerPanel.GetChildByName("Advantages Scroll Panel");

            // Takes the prefab's table if it has one, otherwise builds a substitute.
            listTable = factionScrollPanel.GetComponentInChild<UITable>("Table");
            // For the faction select screen we can create a list table if it does not exist
            if (listTable == null)
            {
                // The substitute is a single-column table that grows downward and keeps its rows
                // inside the scroll panel.
                listTable = NGUITools.AddChild<UITable>(factionScrollPanel);
                listTable.columns = 1;
                listTable.direction = UITable.Direction.Down;
                listTable.keepWithinPanel = true;
            }

            selectedFactionBG = factionSymbolPanel.GetComponentInChild<UISprite>("Sprite Faction Symbol BG");
            selectedFactionSymbol = factionSymbolPanel.GetComponentInChild<UITexture>("Texture FactionSymbolPosition");

            descriptionLabel = descriptionScrollPanel.GetComponentInChild<UILabel>("Label (Description)");
            selectedFactionLabel = centerPanel.GetComponentInChild<UILabel>("Label (SelectedFactionName)");

            factionFeaturesLabel[0] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 01");
            factionFeaturesLabel[1] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 02");
            factionFeaturesLabel[2] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 03");
            factionFeaturesLabel[3] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 04");
            factionFeaturesLabel[4] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 05");
            factionFeaturesLabel[5] = advantagesScrollPanel.GetComponentInChild<UILabel>("Label (Advantages) 06");

            factionBullets[0] = advantagesScrollPanel.GetComponentInChild<UISprite>("Sprite (Bullet) 01");
            factionBullets[1] = advantagesScrollPanel.GetComponentInChild<UISprite>("Sprite (Bullet) 02");
            factionBullets[2] = advantagesScrollPanel.GetComponentInChild<UISprite>("Sprite (Bullet) 03");
            factionBullets[3] = advantagesScrollPanel.GetComponentInChild<UISprite>("Sprite (Bullet) 04");
            factionBullets[4] = advantagesScrollPanel.GetComponentInChild<UISprite>("Sprite (Bullet) 05");
            factionBullets[5] = advantagesScrollPanel.GetComponentInChild<UISprite>("Sprite (Bullet) 06");

            difficultyPopup = centerPanel.GetComponentInChild<UIPopupList>("Drop Down Difficulty");

            maxTurnsLabel = centerPanel.GetComponentInChild<UILabel>("NumberField_Misc");
            increaseTurnsButton = centerPanel.GetChildByName("Sprite (Increase)");
            decreaseTurnsButton = centerPanel.GetChildByName("Sprite (Decrease)");

            factionMapTexture = factionMapPanel.GetComponentInChild<UITexture>("Texture MapBG");
            factionMapTextureDimmed = factionMapPanel.GetComponentInChild<UITexture>("Texture MapBG_Dimmed");

            factionFlavorElement = factionMapPanel.GetComponentInChild<UITexture>("Texture FactionElementPosition");
            factionFlavorElementDimmed = factionMapPanel.GetComponentInChild<UITexture>("Texture FactionElementPosition_Dimmed");

            lockedFactionLabel = factionMapPanel.GetComponentInChild<UILabel>("Label (LockText)");

            customGameMapCover = factionMapPanel.GetComponentInChild<UITexture>("Texture CustomGameBG");

            // Fixed captions are translated once, during initialization.
            UILabel titleLabel = topPanel.GetComponentInChild<UILabel>("Label (SelectedFactionName)");
            titleLabel.text = TextManager.Translate("UI Select Faction");

            UILabel gameLengthLabel = centerPanel.GetComponentInChild<UILabel>("Label (Turns)");
            gameLengthLabel.text = TextManager.Translate("UI Game Length");

            UILabel playText = playButton.gameObject.GetComponentInChild<UILabel>(false);
            playText.text = TextManager.Translate("FE Play");

            UILabel backText = backButton.gameObject.GetComponentInChild<UILabel>(false);
            backText.text = TextManager.Translate("FE Back");

            UILabel difficultyLabel = centerPanel.GetComponentInChild<UILabel>("Label (Difficulty)");
            difficultyLabel.text = TextManager.Translate("UI Game Difficulty");

            // Cleared first so the popup holds exactly these four entries, with index 0 for Easy
            // through index 3 for Very Hard.
            difficultyPopup.items.Clear();
            difficultyPopup.items.Add(TextManager.Translate("AI Difficulty Easy"));
            difficultyPopup.items.Add(TextManager.Translate("AI Difficulty Normal"));
            difficultyPopup.items.Add(TextManager.Translate("AI Difficulty Hard"));
            difficultyPopup.items.Add(TextManager.Translate("AI Difficulty Very Hard"));


            // NGUI widget width and height are integers, so they are halved with integer division:
            // an 801-wide map gives an offset of 400.
            UITexture mapBG = factionMapPanel.GetComponentInChild<UITexture>("Texture MapBG");
            Vector3 mapPos = mapBG.transform.localPosition;
            factionPositionXStart = mapPos.x - mapBG.width / 2;
            factionPositionYStart = mapPos.y + mapBG.height / 2;

            // Created once here and then moved, recoloured, shown or hidden by
            // SetSelectedFactionMarker.
            selectedFactionMarker = NGUITools.AddChild(factionMapPanel, selectedFactionTemplate);

            // Button clicks are hooked once, because Init runs once.
            EventListenerEx.Get(playButton.gameObject).onClick += PlayButtonHandler;
            EventListenerEx.Get(backButton.gameObject).onClick += BackButtonHandler;
            EventListenerEx.Get(increaseTurnsButton).onClick += IncreaseTurnsHandler;
            EventListenerEx.Get(decreaseTurnsButton).onClick += DecreaseTurnsHandler;
        }
        
        /// <summary>
        /// Runs on every screen change. Entering this screen while it is closed chooses a default
        /// faction, shows the panels, rebuilds the rows and markers, reselects the remembered
        /// faction and loads the saved defaults. Leaving while open hides the panels and, if Play
        /// was pressed, calls BeginGame, so the game is set up during the change to the Game
        /// screen.
        /// </summary>
        private static void UIManager_ScreenOpening(UIManager.Screen next)
        {
            if (next == UIManager.Screen.FE_FactionSelect)
            {
                if (open == false)
                {
                    // Only the first visit picks a default. Later visits keep the previous choice.
                    if (playerFactionID == null)
                    {
                        playerFactionID = GetFirstFactionOfScenario().ID;
                    }

                    EnablePanels(true, next);
                    SetItems();

                    // The remembered ID may not be in the new list, for example when it came from
                    // another scenario or was filtered out of the custom list. In that case the
                    // first row is used.
                    FactionListItem capital = factionItems.Find(x => x.faction.ID == playerFactionID);
                    if (capital == null)
                    {
                        // We can't get to the screen without a player faction
                        capital = factionItems[0];
                        playerFactionID = capital.faction.ID;
                    }

                    // Cleared so that SelectFaction does not call SetSelected on a row from the
                    // previous list, which SetItems has already released.
                    selectedItem = null;
                    SelectFaction(capital);
                    open = true;
                    closing = false;
                    // Turn limit and difficulty go back to the saved defaults on every visit.
                    SetGameValues();
                }
            }
            else
            {
                if (open == true)
                {
                    EnablePanels(false, next);
                    if (startingGame)
                    {
                        BeginGame();
                    }
                    open = false;
                }
            }
        }

        /// <summary>
        /// Returns the scenario's first faction, or the first base faction in a custom game. If
        /// that base faction is one SetItems skips, the opening handler falls back to the first
        /// listed row.
        /// </summary>
        private static Faction GetFirstFactionOfScenario()
        {
            if (currentScenario != null)
            {
                return currentScenario.Factions[0];
            }

            return Faction.BaseFactions[0];
        }

        /// <summary>
        /// Fills the turn spinner and difficulty popup from values saved in PlayerPrefs, with 300
        /// turns and Normal when a key is absent.
        /// </summary>
        private static void SetGameValues()
        {
            // Store at least some last selected defaults which can be stored between sessions
            if (PlayerPrefs.HasKey("DefaultTurnLimit"))
            {
                int turns = PlayerPrefs.GetInt("DefaultTurnLimit");
                maxTurnsLabel.text = turns.ToString();
            }
            else
            {
                maxTurnsLabel.text = "300"; // A 'fun' default
            }

            // Index 1 is the Normal entry added in InitComponents. A stored value is used directly
            // as an index into those four entries.
            int difficulty = 1;
            if (PlayerPrefs.HasKey("DefaultDifficulty"))
            {
                difficulty = PlayerPrefs.GetInt("DefaultDifficulty");
            }

            difficultyPopup.value = difficultyPopup.items[difficulty];
        }

        /// <summary>
        /// Does nothing while closing or with no selection, and plays a fail sound for a locked
        /// faction. Otherwise it marks the game as starting, clears the selection, and requests the
        /// Game screen; the ScreenOpening handler then runs BeginGame. playerFactionID survives
        /// because SelectFaction(null) does not change it.
        /// </summary>
        private static void PlayButtonHandler(GameObject go)
        {
            if (closing == true)
            {
                return;
            }

            if (selectedItem == null)
            {
                // Nothing selected is not a click
                return;
            }

            // Checked again here, independently of the Play button's enabled state.
            if (!PlayerCanSelect(selectedItem.faction))
            {
                Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("MoveFail");
                return;
            }

            Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("EndTurn");
            startingGame = true;

            BeginClosing();

            UIManager.ChangeScreen(UIManager.Screen.Game);
            Irrelevant.Assets.Scripts.Sound.SoundManager.StartSetIfNotPlaying("Ambient", true, false);
        }

        /// <summary>
        /// Releases the rows immediately and returns to the main menu. Because startingGame is
        /// false, the ScreenOpening handler only hides the panels.
        /// </summary>
        private static void BackButtonHandler(GameObject go)
        {
            if (closing == true)
            {
                return;
            }

            Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("Cancel");

            startingGame = false;

            BeginClosing();
            ReleaseItems();

            UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
        }

        /// <summary>
        /// Steps the limit up by 50 and caps it at 9999, so 9980 becomes 9999 rather than 10030.
        /// Text that does not parse resets the value to 500.
        /// </summary>
        private static void IncreaseTurnsHandler(GameObject go)
        {
            Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("SpinnerIncrease");
            int turns = 0;
            if (int.TryParse(maxTurnsLabel.text, out turns))
            {
                turns += 50;
                if (turns > 9999)
                {
                    turns = 9999;
                }
            }
            else
            {
                turns = 500;
            }

            maxTurnsLabel.text = turns.ToString();
        }

        /// <summary>
        /// Steps the limit down by 50 with a floor of 0, so 30 becomes 0 rather than -20. Text that
        /// does not parse resets the value to 500.
        /// </summary>
        private static void DecreaseTurnsHandler(GameObject go)
        {
            Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("SpinnerDecrease");
            int turns = 0;
            if (int.TryParse(maxTurnsLabel.text, out turns))
            {
                turns -= 50;
                if (turns < 0)
                {
                    turns = 0;
                }
            }
            else
            {
                turns = 500;
            }

            maxTurnsLabel.text = turns.ToString();
        }

        /// <summary>
        /// Maps a clicked marker back to its row. perFactionPositionMarkers follows the scenario's
        /// faction order, and SetItems adds one row per scenario faction in that same order, so
        /// index i names both. Null entries, for factions without markers, never match.
        /// </summary>
        private static void FactionLocationClickHandler(GameObject go)
        {
            for (int i = 0; i < perFactionPositionMarkers.Length; i++)
            {
                if (perFactionPositionMarkers[i] == go)
                {
                    Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("DefaultButton");
                    FactionListItem item = factionItems[i];
                    SelectFaction(item);
                    break;
                }
            }
        }
        
        /// <summary>
        /// The shared front-end panels are shown on open but hidden on close only when a game is
        /// starting, so going back to the main menu leaves them up. The symbol panel is always
        /// hidden, although SelectFaction still updates its widgets.
        /// </summary>
        private static void EnablePanels(bool toggle, UIManager.Screen next)
        {
            if (toggle == true || startingGame == true)
            {
                FECommon.EnablePanels(toggle);
            }

            NGUITools.SetActive(bottomButtonPanel, toggle);
            NGUITools.SetActive(centerPanel, toggle);
            NGUITools.SetActive(factionSymbolPanel, false);
            NGUITools.SetActive(factionMapPanel, toggle);
            NGUITools.SetActive(topPanel, toggle);
        }

        /// <summary>
        /// Rebuilds the faction rows for the current mode, then rebuilds the map markers to match.
        /// </summary>
        private static void SetItems()
        {
            // Always do this as a new scenario might be selected causing the list of factions to be different
            ReleaseItems();

            // Start scrolling from the top, even though factions might already be scrolled because they are in a new place
            UIScrollView scroll = factionScrollPanel.GetComponent<UIScrollView>();
            scroll.ResetPosition();

            if (currentScenario != null)
            {
                for (int i = 0; i < currentScenario.Factions.Count; i++)
                {
                    Faction faction = currentScenario.Factions[i];
                    // Scenario rows are never human-controlled, always present and have both
                    // toggles hidden; only the lock state varies.
                    FactionListItem item = FactionListItem.Allocate(factionTemplate, listTable);
                    bool isLocked = !PlayerCanSelect(faction);
                    item.SetItemDetails(faction, false, true, isLocked);
                    item.SetWidgetsToSHow(false, false);

                    factionItems.Add(item);
                }
            }
            else
            {
                // We are showing base factions in custom game, and a reduced set of factions depending upon the map size
                for (int i = 0; i < Faction.BaseFactions.Count; i++)
                {
                    Faction faction = Faction.BaseFactions[i];
                    if (faction.IsBandit || faction.IsPeasantRebel || faction.IsNobleRebel)
                    {
                        // Bandits and rebels are not playable factions
                        continue;
                    }

                    FactionListItem item = FactionListItem.Allocate(factionTemplate, listTable);

                    bool isLocked = !PlayerCanSelect(faction);
                    // Counts rows added so far, so the first MaxPlayers playable factions start
                    // present. With MaxPlayers 4 and six playable factions, the last two start
                    // absent.
                    bool isPresent = factionItems.Count < CustomMapScreen.GetSelectedMapSize().MaxPlayers; // Place as many factions as possible on the map
                    item.SetItemDetails(faction, true, isPresent, isLocked);
                    // In a custom game the present toggle is shown so the player can choose which
                    // factions take part.
                    item.SetWidgetsToSHow(true, false);

                    factionItems.Add(item);
                }
            }

            // Lays out the new rows, then scrolls again to the top of the laid-out content.
            listTable.Reposition();
            scroll.ResetPosition();

            // Built after the rows so that marker indexes line up with factionItems.
            CreateFactionPositionMarkers();
        }

        /// <summary>
        /// Returns every marker in use to the free list, then, for a scenario only, places one
        /// marker per faction that asks for one, reusing free markers before cloning new ones.
        /// </summary>
        private static void CreateFactionPositionMarkers()
        {
            // Release any previously used objects on the map
            if (perFactionPositionMarkers != null)
            {
                for (int i = 0; i < perFactionPositionMarkers.Length; i++)
                {
                    GameObject obj = perFactionPositionMarkers[i];
                    if (obj == null)
                    {
                        continue;
                    }
                    
                    NGUITools.SetActive(obj, false);
                    freeFactionPositionMarkers.Add(obj);

                    perFactionPositionMarkers[i] = null;
                }
            }

            if (currentScenario == null)
            {
                // Since we refresh this list every time, if we have no scenario, we have no objects.
                return;
            }

            // There might or might not be any objects on the map
            perFactionPositionMarkers = new GameObject[currentScenario.Factions.Count];

            for (int i = 0; i < currentScenario.Factions.Count; i++)
            {
                Faction faction = currentScenario.Factions[i];
                if (faction.Selection.ShowPositionMarker == false)
                {
                    continue;
                }

                GameObject newItem;
                if (freeFactionPositionMarkers.Count > 0)
                {
                    // Reuse one of the items we might have released
                    int index = freeFactionPositionMarkers.Count - 1;
                    newItem = freeFactionPositionMarkers[index];
                    freeFactionPositionMarkers.RemoveAt(index);
                    NGUITools.SetActive(newItem, true);
                }
                else
                {
                    newItem = NGUITools.AddChild(factionMapPanel, positionMarkerTemplate);

                    // A new marker gets a collider sized to its sprite so it can be clicked. Its
                    // click handler is hooked only here, and reused markers keep it.
                    newItem.AddComponent<BoxCollider>();
                    newItem.GetComponent<UISprite>().ResizeCollider();

                    UIEventListener.Get(newItem).onClick += FactionLocationClickHandler;
                }

                Vector3 localPosition = new Vector3(factionPositionXStart + faction.Selection.MarkerX, factionPositionYStart - faction.Selection.MarkerY, 0);
                newItem.transform.localPosition = localPosition;
                
                perFactionPositionMarkers[i] = newItem;
            }
        }

        /// <summary>
        /// Hides the selection marker when there is no faction or the faction shows no marker.
        /// Otherwise it places the marker at the faction's map point and colours it with the
        /// faction's colour set and its SymbolName banner.
        /// </summary>
        private static void SetSelectedFactionMarker(Faction f)
        {
            if (f == null || f.Selection.ShowPositionMarker == false)
            {
                NGUITools.SetActive(selectedFactionMarker, false);
                return;
            }

            Vector3 localPosition = new Vector3(factionPositionXStart + f.Selection.MarkerX, factionPositionYStart - f.Selection.MarkerY, 0);
            selectedFactionMarker.transform.localPosition = localPosition;

            NGUITools.SetActive(selectedFactionMarker, true);

            Color primary = SymbolSet.GetPrimaryColorUI(f.ColorSetIndex);
            Color secondary = SymbolSet.GetSecondaryColorUI(f.ColorSetIndex);

            Texture2D symbol = SymbolSet.GetBannerTexture(f.SymbolName);

            UISprite bgColorSprite = selectedFactionMarker.GetComponentInChild<UISprite>("Sprite (FactionColor)");
            bgColorSprite.color = primary;

            UITexture factionSymbol = selectedFactionMarker.GetComponentInChild<UITexture>("Texture (FactionSymbol)");
            factionSymbol.mainTexture = symbol;
            factionSymbol.color = secondary;
        }

        // Allows 'locked' states to cage a player to being alowed to select only one faction
        private static bool PlayerCanSelect(Faction f)
        {
            // A player may always select
            if (f.Selection.Selection == Faction.SelectionInfo.SelectionType.Any)
            {
                return true;
            }

            // Once they have unlocked factions, a player may always select
            if (PlayerSettings.Instance.AllFactionsUnlocked == true)
            {
                return true;
            }

            // A LockedTurns faction unlocks once the highest turn stored under MaxTurnReached
            // reaches GeneralRules.TurnsToUnlockFaction; a missing key counts as 0. If the rule
            // were 100, a stored 99 would keep it locked and 100 would unlock it.
            if (f.Selection.Selection == Faction.SelectionInfo.SelectionType.LockedTurns)
            {
                int maxTurns = 0;
                if (PlayerPrefs.HasKey("MaxTurnReached"))
                {
                    maxTurns = PlayerPrefs.GetInt("MaxTurnReached");
                }

                if (maxTurns >= GeneralRules.TurnsToUnlockFaction)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            // Any other selection type stays locked unless all factions are unlocked.
            return false;
        }

        /// <summary>
        /// Moves the highlight to a row and shows its faction's symbol, name, description,
        /// advantages and map, then reevaluates Play. Passing null clears all of that and disables
        /// Play. Locked factions can still be selected; they show dimmed art and a reason instead.
        /// </summary>
        private static void SelectFaction(FactionListItem newItem)
        {
            // Disable the existing item, if any
            if (selectedItem != null)
            {
                // Only the previous row's visual highlight is turned off here.
                selectedItem.SetSelected(false);
            }

            selectedItem = newItem;

            // The null path is the one BeginClosing uses.
            if (newItem == null)
            {
                selectedFactionLabel.text = string.Empty;
                descriptionLabel.text = string.Empty;
                
                NGUITools.SetActive(selectedFactionBG.gameObject , false);
                NGUITools.SetActive(selectedFactionSymbol.gameObject , false);

                ClearFactionAdvantages();

                selectedFactionBG.color = Color.black;
                selectedFactionSymbol.color = Color.black;
                selectedFactionSymbol.mainTexture = null;

                SetFactionMapItems(null, false);

                CheckMayStartGame();
                playButton.isEnabled = false;

                return;
            }

            Faction f = newItem.faction;

            selectedFactionBG.color = SymbolSet.GetPrimaryColorUI(f.ColorSetIndex);
            selectedFactionSymbol.color = SymbolSet.GetSecondaryColorUI(f.ColorSetIndex);

            selectedFactionSymbol.mainTexture = SymbolSet.GetBannerTexture(f.SymbolName);

            NGUITools.SetActive(selectedFactionBG.gameObject , true);
            NGUITools.SetActive(selectedFactionSymbol.gameObject, true);

            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            selectedFactionLabel.text = f.FullName;
            descriptionLabel.text = f.Description;

            ShowFactionAdvantages(f);
            
            newItem.SetSelected(true);

            // Reset again after the labels and advantage lines change, so both views start at the
            // top of the new content.
            descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
            advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();

            SetFactionMapItems(newItem.faction, newItem.Locked);

            CheckMayStartGame();

            // Stored last, so a reopened screen and game setup both use the most recent selection.
            playerFactionID = newItem.faction.ID;
        }

        // Called when the present toggle of a faction is clicked
        private static void FactionPresentChanged(FactionListItem changedItem)
        {
            // Changing presence can affect both the selected row's own presence and the count
            // NumFactionsOk checks, so the Play state is worked out again.
            CheckMayStartGame();
        }

        /// <summary>
        /// Checks reasons in priority order: locked, then not present, then too many factions. Only
        /// the first failing reason is shown. For example, a present, unlocked selection on a
        /// four-player map with five factions present disables Play and reports the limit of 4.
        /// </summary>
        private static void CheckMayStartGame()
        {
            if (selectedItem == null)
            {
                playButton.isEnabled = false;
                NGUITools.SetActive(lockedFactionLabel.gameObject, false);
                return;
            }

            bool mayStart = true;
            string textToShow = null;
            if (selectedItem.Locked)
            {
                mayStart = false;

                Faction f = selectedItem.faction;

                // LockedTurns shows the number of turns needed. Every other locked type shows the
                // AI-only text.
                if (f.Selection.Selection == Faction.SelectionInfo.SelectionType.LockedTurns)
                {
                    textToShow = TextManager.TranslateFormatted("FE Locked Turns", GeneralRules.TurnsToUnlockFaction);
                }
                else
                {
                    // Could support lockd by triggers cases, but that's not needed now
                    textToShow = TextManager.Translate("FE AI Only");
                }
            }
            else if (!selectedItem.IsPresent)
            {
                mayStart = false;
                textToShow = TextManager.Translate("FE Must Select Faction");
            }
            else if (!NumFactionsOk())
            {
                mayStart = false;
                MapGenerationData.MapSize size = CustomMapScreen.GetSelectedMapSize();
                textToShow = TextManager.TranslateFormatted("FE Too Many Factions", size.MaxPlayers);
            }

            playButton.isEnabled = mayStart;

            if (textToShow != null)
            {
                lockedFactionLabel.text = textToShow;
                NGUITools.SetActive(lockedFactionLabel.gameObject, true);
            }
            else
            {
                NGUITools.SetActive(lockedFactionLabel.gameObject, false);
            }
        }

        // A custom game may have no more factions present than the maximum for the current map size.
        private static bool NumFactionsOk()
        {
            // Scenario games always pass this check.
            if (currentScenario != null)
            {
                return true; // Can't determin number from scratch yet.
            }

            MapGenerationData.MapSize size = CustomMapScreen.GetSelectedMapSize();

            int numPresent = 0;
            foreach (FactionListItem item in factionItems)
            {
                if (item.IsPresent)
                {
                    numPresent++;
                }
            }

            // Equality passes: four present factions on a four-player map are allowed.
            return numPresent <= size.MaxPlayers;
        }

        /// <summary>
        /// Shows the cover in custom games. With no faction it shows the plain map and hides the
        /// flavour art and marker. Otherwise locked factions swap to the dimmed map and flavour
        /// element.
        /// </summary>
        private static void SetFactionMapItems(Faction f, bool locked)
        {
            NGUITools.SetActive(customGameMapCover.gameObject, !locationMapActive);

            if (f == null)
            {
                NGUITools.SetActive(factionMapTexture.gameObject, true);
                NGUITools.SetActive(factionMapTextureDimmed.gameObject, false);
                NGUITools.SetActive(factionFlavorElement.gameObject, false);
                NGUITools.SetActive(factionFlavorElementDimmed.gameObject, false);
                SetSelectedFactionMarker(null);

                return;
            }

            NGUITools.SetActive(factionMapTexture.gameObject, !locked);
            NGUITools.SetActive(factionMapTextureDimmed.gameObject, locked);
            NGUITools.SetActive(factionFlavorElement.gameObject, !locked);
            NGUITools.SetActive(factionFlavorElementDimmed.gameObject, locked);
            SetSelectedFactionMarker(f);

            // The flavour image is read as a .png from the FrontEnd/Low_Resolution folder under
            // StreamingAssets and loaded in the background into whichever element, normal or
            // dimmed, is visible.
            if (string.IsNullOrEmpty(f.Selection.SelectionFlavorImage) == false)
            {
                string folder = PathConfigManager.StreamingAssetsFolder;
                folder = Path.Combine(folder, "FrontEnd");
                folder = Path.Combine(folder, "Low_Resolution");
                string fullPath = UIHelper.GetWWWFilePath(folder, f.Selection.SelectionFlavorImage, ".png");

                if (locked == false)
                {
                    UIHelper.LoadTextureInBackground(fullPath, factionFlavorElement, true);
                }
                else
                {
                    UIHelper.LoadTextureInBackground(fullPath, factionFlavorElementDimmed, true);
                }
            }
            else
            {
                NGUITools.SetActive(factionFlavorElement.gameObject, false);
                NGUITools.SetActive(factionFlavorElementDimmed.gameObject, false);
            }
        }

        /// <summary>
        /// Lists capabilities first, then a Farmers line and a Herders line when those tags exist.
        /// Lines past six are dropped, so five capabilities plus both tags show all five and
        /// Farmers, and lose Herders.
        /// </summary>
        private static void ShowFactionAdvantages(Faction f)
        {
            ClearFactionAdvantages();

            int lineIndex = 0;
            foreach (Capability cap in f.Capabilities)
            {
                SetFactionAdvantage(lineIndex++, cap);
            }

            if (f.Tags.ContainsKey("Farmers"))
            {
                SetFactionAdvantage(lineIndex++, TextManager.Translate("TAG Farmers"));
            }

            if (f.Tags.ContainsKey("Herders"))
            {
                SetFactionAdvantage(lineIndex++, TextManager.Translate("TAG Herders"));
            }
        }

        /// <summary>
        /// Indexes of six or more are ignored. Indexes start at 0, so they are never negative.
        /// </summary>
        private static void SetFactionAdvantage(int index, string text)
        {
            if (index >= MAX_FACTION_FEATURES)
            {
                return;
            }

            NGUITools.SetActive(factionBullets[index].gameObject, true);
            NGUITools.SetActive(factionFeaturesLabel[index].gameObject, true);
            factionFeaturesLabel[index].text = text;
        }

        private static void SetFactionAdvantage(int index, Capability cp)
        {
            SetFactionAdvantage(index, cp.Description);
        }

        /// <summary>
        /// Hides all six bullet and label pairs before new lines are shown.
        /// </summary>
        private static void ClearFactionAdvantages()
        {
            for (int i = 0; i < MAX_FACTION_FEATURES; i++)
            {
                NGUITools.SetActive(factionBullets[i].gameObject, false);
                NGUITools.SetActive(factionFeaturesLabel[i].gameObject, false);
            }
        }

        /// <summary>
        /// Walks the table's children and returns each list row through Release; any other child is
        /// destroyed. The shared item list is cleared afterwards. Map markers are recycled
        /// separately by CreateFactionPositionMarkers.
        /// </summary>
        private static void ReleaseItems()
        {
            List<GameObject> previous = listTable.gameObject.GetListOfChildren(false);
            foreach (GameObject go in previous)
            {
                FactionListItem item = go.GetComponent<FactionListItem>();
                if (item != null)
                {
                    item.Release();
                }
                else
                {
                    Object.Destroy(go);
                }
            }

            factionItems.Clear();
        }

        /// <summary>
        /// Only a true value changes the player faction; false leaves the previous choice in place.
        /// </summary>
        private static void SetHumanControl(string factionID, bool isHuman)
        {
            if (isHuman == false)
            {
                return;
            }

            playerFactionID = factionID;
        }

        /// <summary>
        /// Turns fog of war on, then builds the world: a scenario loads its map and initializes in
        /// Spring with the player faction and difficulty, while a custom game generates a new map.
        /// The turn limit is applied after that, and only if the label parses. The game then
        /// starts, the rows are released and the map display is enabled.
        /// </summary>
        private static void BeginGame()
        {
            PlayerSettings.Instance.fogOfWar = true;

            if (currentScenario != null)
            {
                DifficultyLevel difficulty = GetSelectedDifficulty();
                SMap.LoadOrCreateForScenario(currentScenario, string.Empty);
                GameWorldController.InitOnScenarioAndMapLoaded(SeasonType.Spring, playerFactionID, difficulty);
            }
            else
            {
                // Custom game
                InitForCustomGame();
            }

            int maxTurns = 0;
            if (int.TryParse(maxTurnsLabel.text, out maxTurns))
            {
                GameData.Current.TurnLimit = maxTurns;
            }

            GameController.BeginGame();
            ReleaseItems();

            // Hides and unhides object
            UIManager.MapDisplayEnabled = true;
        }

        /// <summary>
        /// Reads map size, style, climate and seed from CustomMapScreen and generates a map with
        /// the size's width and height. It collects the present factions in list order and hands
        /// them, with the player faction ID and difficulty, to CustomGameSetup.
        /// </summary>
        private static void InitForCustomGame()
        {
            // Get all the required data from the menus
            MapGenerationData.MapSize size = CustomMapScreen.GetSelectedMapSize();
            MapGenerationData.MapType type = CustomMapScreen.GetSelectedMapStyle();
            MapGenerationData.ClimateSet climateSet = CustomMapScreen.GetSelectedClimateSet();
            // We don't let players select orders of battle for this game at the moment as it will largely be determined by the chosen map size

            int seed = CustomMapScreen.GetRandomSeedValue();
            MapGenerator.GeneratedMapData data = MapGenerator.GenerateMap(size.Width, size.Height, climateSet, type, seed, false);

            DifficultyLevel difficulty = GetSelectedDifficulty();

            List<Faction> factions = new List<Faction>();
            foreach (FactionListItem item in factionItems)
            {
                if (item.IsPresent)
                {
                    factions.Add(item.faction);
                }
            }

            CustomGameSetup.CreateSPNormalGame(data, factions, playerFactionID, difficulty);
        }

        /// <summary>
        /// Clears the selection, which also disables Play, before marking the screen as closing.
        /// </summary>
        private static void BeginClosing()
        {
            SelectFaction(null); // Forget the selected item so we don't leak
            closing = true;
        }

        /// <summary>
        /// Maps the popup text back to a level by comparing it with the same translation keys used
        /// to fill the popup. Text that matches none of them logs an error and falls back to
        /// Normal.
        /// </summary>
        private static DifficultyLevel GetSelectedDifficulty()
        {
            string text = difficultyPopup.value;
            
            if (text == TextManager.Translate("AI Difficulty Easy"))
            {
                return DifficultyLevel.Easy;
            }

            if (text == TextManager.Translate("AI Difficulty Normal"))
            {
                return DifficultyLevel.Normal;
            }
            
            if (text == TextManager.Translate("AI Difficulty Hard"))
            {
                return DifficultyLevel.Hard;
            }

            if (text == TextManager.Translate("AI Difficulty Very Hard"))
            {
                return DifficultyLevel.VeryHard;
            }

            MyDebug.Error("Progress", "Unknown difficulty level in faction selection screen");

            return DifficultyLevel.Normal;
        }

        /// <summary>
        /// A pooled list row for one faction. It caches its widgets once in FindComponents, holds
        /// the faction and its lock state, and routes clicks back to the outer screen's static
        /// methods.
        /// </summary>
        private class FactionListItem : ExpandableListItem
        {
            public Faction faction;

            /// <summary>
            /// Set from PlayerCanSelect when the row is filled. It drives the lock icon, the dimmed
            /// map and CheckMayStartGame.
            /// </summary>
            public bool Locked;

            private UILabel factionNameLabel;

            private UISprite bgColorSprite;

            private UISprite selectedOutline;

            private UISprite selectedSymbolOutline;

            private UISprite templateBackground;

            private UISprite lockedSprite;
            private UISprite browseGradient;

            private UITexture factionSymbol;

            private UISprite dimmedSprite;

            private UIToggle humanToggle;

            private UIToggle playerPresentToggle;

            /// <summary>
            /// Reads the present toggle. In a scenario the toggle is hidden but set to true.
            /// </summary>
            public bool IsPresent
            {
                get
                {
                    return playerPresentToggle.value;
                }
            }

            /// <summary>
            /// Caches the creation delegate on first use so later allocations reuse it. The
            /// delegate adds a FactionListItem component to each new object.
            /// </summary>
            public static FactionListItem Allocate(GameObject template, UITable table)
            {
                if (createScript == null)
                {
                    createScript = CreateScript;
                }
                return AllocateInternal(template, table, createScript) as FactionListItem;
            }

            /// <summary>
            /// Fills the row and resets its selection visuals: outlines hidden and the unselected
            /// look applied. The alternate banner is used when the player setting is on and the
            /// faction has an alternate symbol name.
            /// </summary>
            public void SetItemDetails(Faction f, bool isHuman, bool isPresent, bool isLocked)
            {
                faction = f;
                this.Locked = isLocked;

                factionNameLabel.text = f.FullName;

                // Colours determined by faction symbol
                bgColorSprite.color = SymbolSet.GetPrimaryColorUI(f.ColorSetIndex);
                factionSymbol.color = SymbolSet.GetSecondaryColorUI(f.ColorSetIndex);

                string symbolToUse = f.SymbolName;
                if (PlayerSettings.Instance.UseAltBannerSymbols && string.IsNullOrEmpty(f.AltSymbolName) == false)
                {
                    symbolToUse = f.AltSymbolName;
                }
                factionSymbol.mainTexture = SymbolSet.GetBannerTexture(symbolToUse);

                humanToggle.value = isHuman;
                playerPresentToggle.value = isPresent;

                NGUITools.SetActive(selectedOutline.gameObject, false);
                NGUITools.SetActive(selectedSymbolOutline.gameObject, false);


                NGUITools.SetActive(lockedSprite.gameObject, isLocked);

                SetSelected(false);
            }

            /// <summary>
            /// A selected row shows the browse gradient and hides the dimmed overlay; an unselected
            /// row does the reverse.
            /// </summary>
            public void SetSelected(bool state)
            {
                NGUITools.SetActive(browseGradient.gameObject, state);
                NGUITools.SetActive(dimmedSprite.gameObject, !state);
            }

            /// <summary>
            /// Sets only the toggles' visibility; their values come from SetItemDetails.
            /// </summary>
            public void SetWidgetsToSHow(bool isPresent, bool isHuman)
            {
                NGUITools.SetActive(playerPresentToggle.gameObject, isPresent);
                NGUITools.SetActive(humanToggle.gameObject, isHuman);
            }

            protected override void InitComponents()
            {
                base.InitComponents();
            }

            /// <summary>
            /// Caches widgets by child name and starts both toggles hidden and off. It lets drags
            /// on the background scroll the list, makes background clicks select the row and
            /// present clicks recheck Play, and gives the lock icon a collider so its tooltip can
            /// show.
            /// </summary>
            protected override void FindComponents()
            {
                base.FindComponents();

                factionNameLabel = GameObject.GetComponentInChild<UILabel>("Label (Faction Name)", true);

                bgColorSprite = GameObject.GetComponentInChild<UISprite>("Sprite_FactionColorBG", false);
                selectedOutline = GameObject.GetComponentInChild<UISprite>("FactionSelect_Outline", false);
                selectedSymbolOutline = GameObject.GetComponentInChild<UISprite>("FactionSelect_Shape", false);
                browseGradient = GameObject.GetComponentInChild<UISprite>("Sprite_BrowseGradient", false);
                templateBackground = GameObject.GetComponentInChild<UISprite>("Sprite_TemplateBG", false);
                factionSymbol = GameObject.GetComponentInChild<UITexture>("Texture_FactionSymbol", false);

                humanToggle = GameObject.GetComponentInChild<UIToggle>("Sprite_PlayerType", false);
                playerPresentToggle = GameObject.GetComponentInChild<UIToggle>("Sprite_PlayerStatus", false);

                lockedSprite = GameObject.GetComponentInChild<UISprite>("Sprite_FactionLocked", false);
                dimmedSprite = GameObject.GetComponentInChild<UISprite>("Sprite_FactionColor_Dimmed", false);

                NGUITools.SetActive(playerPresentToggle.gameObject, false);
                NGUITools.SetActive(humanToggle.gameObject, false);
                playerPresentToggle.startsActive = false;
                humanToggle.startsActive = false;
                playerPresentToggle.value = false;
                humanToggle.value = false;

                // Uses the outer screen's scroll panel, which exists because rows are only
                // allocated from SetItems after Init.
                UIScrollView scroll = factionScrollPanel.GetComponent<UIScrollView>();
                if (scroll != null)
                {
                    UIDragScrollView dragScroll = templateBackground.gameObject.AddComponent<UIDragScrollView>();
                    dragScroll.scrollView = scroll;
                }

                EventListenerEx.Get(templateBackground.gameObject).onClick += BackgroundClickHandler;

                EventListenerEx.Get(playerPresentToggle.gameObject).onClick += PlayerPresentClickHandler;

                OETooltip.AddSimpleToolTipToObject(playerPresentToggle.gameObject, "TT Faction Present"); // 'Tis a lie for AIs if the faction is not present

                NGUIUtils.AddCollider(lockedSprite.gameObject);
                OETooltip.AddSimpleToolTipToObject(lockedSprite.gameObject, "TT Faction Locked");
            }

            // Toggles states based on input, so we can use the toggle value to modify other things.
            private void AIToggleChangeHandler()
            {
                Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("DefaultButton");
                // Turning on human control makes this faction the player's and refills the row as
                // present and unlocked, then selects it if it is not already selected.
                SetHumanControl(faction.ID, humanToggle.value);
                SetItemDetails(faction, humanToggle.value, true, false);

                if (humanToggle.value == true)
                {
                    if (this != selectedItem)
                    {
                        SelectFaction(this);
                    }
                }
            }

            /// <summary>
            /// Selects the row even when it is locked; CheckMayStartGame then explains why Play
            /// stays disabled.
            /// </summary>
            private void BackgroundClickHandler(GameObject go)
            {
                Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("DefaultButton");
                SelectFaction(this);
            }

            /// <summary>
            /// Plays a click sound, then has the outer screen reevaluate Play through
            /// FactionPresentChanged.
            /// </summary>
            private void PlayerPresentClickHandler(GameObject go)
            {
                Irrelevant.Assets.Scripts.Sound.Sound2D.PlayUI("DefaultButton");
                FactionPresentChanged(this);
            }

            /// <summary>
            /// Shows human-control or AI-control text depending on the human toggle, and hides the
            /// tooltip when show is false.
            /// </summary>
            private void HumanToggleToolTipHandler(GameObject go, bool show)
            {
                if (show == true)
                {
                    string textId = humanToggle.value == true ? "FE Human Control" : "FE AI Control";
                    string text = TextManager.Translate(textId);
                    OETooltip.ShowText(text);
                }
                else
                {
                    OETooltip.Hide();
                }
            }

            /// <summary>
            /// Shared by all rows and filled on the first Allocate call.
            /// </summary>
            private static CreateScriptDelegate createScript = null;
            private static ExpandableListItem CreateScript(GameObject go)
            {
                return go.AddComponent<FactionListItem>();
            }
        }

    }
}
