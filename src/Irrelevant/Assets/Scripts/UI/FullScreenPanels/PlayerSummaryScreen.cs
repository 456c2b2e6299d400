/*
 * Builds and drives the full-screen player summary: a static screen with four tabs showing the
 * current player's faction, victory progress, authority and culture sources, and automation
 * switches. Start subscribes UIManager_ScreenOpening. The first time the summary screen opens,
 * Initialize loads the prefab panels, finds their widgets, fills in translated labels and wires
 * the toggle handlers, in that order because each step uses objects the previous one stored. Each
 * opening shows the top and bottom panels plus the active tab's panel and refills that tab from
 * GameController.CurrentPlayer, while opening any other screen hides them. Influence rows are
 * cloned from detached template labels and stacked at a spacing measured from the prefab.
 */
using System;

using UnityEngine;

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Diplomacy;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;

using TM = Irrelevant.Assets.Scripts.CoreGame.Rules.GeneralRules;

namespace Irrelevant.Assets.Scripts.UI.FullScreenPanels
{
	/// <summary>
	/// Every widget reference is held in static fields, so there is one summary screen and its
	/// state, including the active tab, persists between openings.
	/// </summary>
	static class PlayerSummaryScreen
	{
		/// <summary>
		/// Number of advantage slots in the player panel; factionFeaturesLabel and factionBullets
		/// hold one entry per slot, paired by index.
		/// </summary>
		const int MAX_FACTION_FEATURES = 6;
		/// <summary>
		/// The victory arrays below are indexed 0 conquest, 1 culture, 2 points, 3 SOH, the order
		/// in which GetVictoryComponents fills them.
		/// </summary>
		const int NUM_VICTORY_AREAS = 4;

		/// <summary>
		/// Set once Initialize has run; the prefabs are loaded on the first opening of the summary
		/// screen, not at Start.
		/// </summary>
		static bool initialized;
		/// <summary>
		/// True while the summary is the current screen; Open uses it to skip a repeat change, and
		/// UIManager_ScreenOpening uses it to hide the panels only when leaving this screen.
		/// </summary>
		static bool open;
		static GameObject topPanel;
		static GameObject bottomPanel;
		static GameObject playerInfoPanel;
		static GameObject influencePanel;
		static GameObject victoryPanel;
		static GameObject automationPanel;
		static GameObject statusPanel;

		static TabSet tabs;
		static UITabBase playerTab;
		static UITabBase victoryTab;
		static UITabBase influenceTab;
        static UITabBase automationTab;

		static GameObject descriptionScrollPanel;
		static GameObject advantagesScrollPanel;

		static UILabel descriptionLabel;
		static UILabel factionNameLabel;

		static UISprite factionSymbolBG;
		static UITexture factionSymbol;

		static UILabel[] factionFeaturesLabel = new UILabel[MAX_FACTION_FEATURES];

		static UISprite[] factionBullets = new UISprite[MAX_FACTION_FEATURES];

		/// <summary>
		/// Faction whose symbol and texts the player tab last showed; SetPlayerTabData returns
		/// early when the current faction is the same one.
		/// </summary>
		static Faction lastFactionShown = null;

		static GameObject influenceTextScrollPanel;
		static GameObject authorityScrollPanel;
		static GameObject cultureScrollPanel;

		static UILabel influenceText;
		static UILabel authorityPointsLabel;
		static UILabel culturePointsLabel;

		/// <summary>
		/// Detached, inactive copies of the first authority and culture rows from the prefab;
		/// AddInfluenceItem clones them into the scroll panels for every listed factor.
		/// </summary>
		static GameObject authorityItemTemplate;
		static GameObject authorityNumberTemplate;
		static GameObject cultureItemTemplate;
		static GameObject cultureNumberTemplate;

		/// <summary>
		/// Local positions of the first row in each list, captured before the templates are
		/// detached; each rebuild restarts from them.
		/// </summary>
		static Vector3 authorityItemFirstPos;
		static Vector3 authorityNumberItemFirstPos;
		static Vector3 cultureItemFirstPos;
		static Vector3 cultureNumberItemFirstPos;
		/// <summary>
		/// Vertical distance between consecutive rows, taken from the prefab's first and second
		/// sample labels; the number column reuses the label spacing.
		/// </summary>
		static float cultureItemOffset;
		static float authorityItemOffset;

		static UIToggle authorityToggle;
		static UIToggle cultureToggle;

		/// <summary>
		/// Running positions for the next row in each list; SetInfluenceItems resets them, and each
		/// AddInfluenceItem call moves them down one offset.
		/// </summary>
		static Vector3 cultureItemNextLabelPos;
		static Vector3 cultureItemNextNumberPos;
		static Vector3 authorityItemNextLabelPos;
		static Vector3 authorityItemNextNumberPos;

		static UIToggle autoTechToggle;
		static UIToggle autoNewSettlementsToggle;
		static UIToggle autoFarmingToggle;

		static GameObject victoryTextScrollPanel;
		static UILabel victoryDescriptionText;
		static UILabel[] victoryRankLabel = new UILabel[NUM_VICTORY_AREAS];
		static UILabel[] victoryPercentLabel = new UILabel[NUM_VICTORY_AREAS];
		static UISprite[] victoryFillSprites = new UISprite[NUM_VICTORY_AREAS];
		static UIToggle[] victoryToggles = new UIToggle[NUM_VICTORY_AREAS];

		/// <summary>
		/// Only subscribes to screen changes; no panels exist until the summary screen is first
		/// opened.
		/// </summary>
		public static void Start()
		{
			LinkToEvents();
		}

		/// <summary>
		/// Only requests the screen change; the panels themselves are shown in
		/// UIManager_ScreenOpening, not here.
		/// </summary>
		public static void Open()
		{
			if(open)
				return;

			UIManager.ChangeScreen(UIManager.Screen.PlayerSummary);
			StackDisplay.Close();
			LeaderDisplay.Close();
		}

		public static void LinkToEvents()
		{
			UIManager.ScreenOpening += UIManager_ScreenOpening;
		}

		/// <summary>
		/// Order matters: FindComponents needs the panels from LoadPrefabPanels, TranslateText
		/// reads the tabs and influenceText found by FindComponents, and AddEventHandlers needs the
		/// toggles.
		/// </summary>
		static void Initialize()
		{
			LoadPrefabPanels();
			FindComponents();
			TranslateText();
			AddEventHandlers();

			initialized = true;
		}

		/// <summary>
		/// The title panel is anchored top-centre and the others bottom-centre; the four tab panels
		/// share one anchor and are switched by ActivateTabPanel so only the active one shows.
		/// </summary>
		static void LoadPrefabPanels()
		{
			string prefabName = @"UI/Panels/UI_FullScreenStatus/Panel_TopTitleStatus";
			topPanel = CreateHUD.LoadAndAttachPanel(prefabName, CreateHUD.anchor_TC);

			prefabName = @"UI/Panels/UI_FullScreenStatus/Panel_BottomStatusBG";
			bottomPanel = CreateHUD.LoadAndAttachPanel(prefabName, CreateHUD.anchor_BC);

			prefabName = @"UI/Panels/UI_FullScreenStatus/Panel_BottomStatusPlayer";
			playerInfoPanel = CreateHUD.LoadAndAttachPanel(prefabName, CreateHUD.anchor_BC);

			prefabName = @"UI/Panels/UI_FullScreenStatus/Panel_BottomStatusInfluence";
			influencePanel = CreateHUD.LoadAndAttachPanel(prefabName, CreateHUD.anchor_BC);

			prefabName = @"UI/Panels/UI_FullScreenStatus/Panel_BottomStatusVictory";
			victoryPanel = CreateHUD.LoadAndAttachPanel(prefabName, CreateHUD.anchor_BC);

			prefabName = @"UI/Panels/UI_FullScreenStatus/Panel_BottomStatusAutomation";
			automationPanel = CreateHUD.LoadAndAttachPanel(prefabName, CreateHUD.anchor_BC);

			prefabName = @"UI/Panels/UI_FullScreenStatus/Panel_BottomStatusStatus";
			statusPanel = CreateHUD.LoadAndAttachPanel(prefabName, CreateHUD.anchor_BC);
		}

		static void FindComponents()
		{
			// The tab set is built first so the tab references exist for TranslateText.
			CreateTabSet();
			GetPlayerInfoComponents();
			GetInfluenceComponents();
            GetVictoryComponents();
			GetAutomationComponents();
		}

		static void GetPlayerInfoComponents()
		{
			// Labels and bullet sprites are looked up by their prefab names; slots 01 to 06 map to
			// indices 0 to 5.
			advantagesScrollPanel = playerInfoPanel.GetChildByName("Advantages Scroll Panel", true);
			descriptionScrollPanel = playerInfoPanel.GetChildByName("Description Scroll Panel", true);

			factionSymbolBG = playerInfoPanel.GetComponentInChild<UISprite>("Sprite Faction Symbol BG");
			factionSymbol = playerInfoPanel.GetComponentInChild<UITexture>("Texture FactionSymbolPosition");
			descriptionLabel = descriptionScrollPanel.GetComponentInChild<UILabel>(true);
			factionNameLabel = playerInfoPanel.GetComponentInChild<UILabel>("Label (FactionName)");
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
		}

		static void GetInfluenceComponents()
		{
			influenceTextScrollPanel = influencePanel.GetChildByName("Description Scroll Panel", true);
			influenceText = influenceTextScrollPanel.GetComponentInChild<UILabel>(false);
			authorityPointsLabel = influencePanel.GetComponentInChild<UILabel>("Label (AuthorityPoints)");
			culturePointsLabel = influencePanel.GetComponentInChild<UILabel>("Label (CulturePoints)");

			authorityScrollPanel = influencePanel.GetChildByName("Authority Factors Scroll Panel", true);
			cultureScrollPanel = influencePanel.GetChildByName("Culture Factors Scroll Panel", true);

			// The prefab holds two sample rows per list. The first becomes the template, and the
			// gap between the two gives the row spacing: samples at y 0 and y -30 give an offset
			// of -30, so rows land at 0, -30 and -60.
			GameObject aItem1 = authorityScrollPanel.GetChildByName("Label (AuthorityFactor01)");
			GameObject aItem2 = authorityScrollPanel.GetChildByName("Label (AuthorityFactor02)");

			authorityItemFirstPos = aItem1.transform.localPosition;
			authorityItemOffset = aItem2.transform.localPosition.y - authorityItemFirstPos.y;

			authorityItemTemplate = aItem1;
			// Detaching the template from the scroll panel keeps it out of DestroyAllChildren in
			// SetInfluenceItems, and deactivating it hides the template itself; the second sample
			// is only needed for measuring and is destroyed.
			aItem1.transform.parent = null;
			NGUITools.SetActive(aItem1, false);
			UnityEngine.Object.Destroy(aItem2);

			GameObject cItem1 = cultureScrollPanel.GetChildByName("Label (CultureFactor01)");
			GameObject cItem2 = cultureScrollPanel.GetChildByName("Label (CultureFactor02)");

			cultureItemFirstPos = cItem1.transform.localPosition;
			cultureItemOffset = cItem2.transform.localPosition.y - cultureItemFirstPos.y;

			cultureItemTemplate = cItem1;
			cItem1.transform.parent = null;
			NGUITools.SetActive(cItem1, false);
			UnityEngine.Object.Destroy(cItem2);


			// Only the first number's position is kept; number rows step by the label offset, so
			// the two columns stay aligned row for row.
			GameObject aNumber1 = authorityScrollPanel.GetChildByName("Label (AuthorityPoints01)");
			GameObject aNumber2 = authorityScrollPanel.GetChildByName("Label (AuthorityPoints02)");

			authorityNumberItemFirstPos = aNumber1.transform.localPosition;

			authorityNumberTemplate = aNumber1;
			aNumber1.transform.parent = null;
			NGUITools.SetActive(aNumber1, false);
			UnityEngine.Object.Destroy(aNumber2);

			GameObject cNumber1 = cultureScrollPanel.GetChildByName("Label (CulturePoints01)");
			GameObject cNumber2 = cultureScrollPanel.GetChildByName("Label (CulturePoints02)");

			cultureNumberItemFirstPos = cNumber1.transform.localPosition;

			cultureNumberTemplate = cNumber1;
			cNumber1.transform.parent = null;
			NGUITools.SetActive(cNumber1, false);
			UnityEngine.Object.Destroy(cNumber2);


			authorityToggle = influencePanel.GetComponentInChild<UIToggle>("Toggle Authority");
			cultureToggle = influencePanel.GetComponentInChild<UIToggle>("Toggle Culture");
		}

		static void GetVictoryComponents()
        {
			// Slots are filled in the fixed index order conquest, culture, points, SOH, which
			// SetVictoryTabData and UpdateVictoryText rely on.
			victoryTextScrollPanel = victoryPanel.GetChildByName("Description Scroll Panel", true);
			victoryDescriptionText = victoryTextScrollPanel.GetComponentInChild<UILabel>(false);

			victoryRankLabel[0] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest Rank)");
			victoryPercentLabel[0] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest Turns)");

			victoryRankLabel[1] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory Rank)");
			victoryPercentLabel[1] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory Turns)");

			victoryRankLabel[2] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory Rank)");
			victoryPercentLabel[2] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory Turns)");

			victoryRankLabel[3] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven Rank)");
			victoryPercentLabel[3] = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven Turns)");

			victoryFillSprites[0] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory Conquest Image)");
			victoryFillSprites[1] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory Culture Image)");
			victoryFillSprites[2] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory Points Image)");
			victoryFillSprites[3] = victoryPanel.GetComponentInChild<UISprite>("Sprite (Victory SOH Image)");

			victoryToggles[0] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory Conquest");
			victoryToggles[1] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory Culture");
			victoryToggles[2] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory Points");
			victoryToggles[3] = victoryPanel.GetComponentInChild<UIToggle>("Toggle Victory SOH");
		}

		static void GetAutomationComponents()
		{
			autoTechToggle = automationPanel.GetComponentInChild<UIToggle>("Toggle Tech");
			autoNewSettlementsToggle = automationPanel.GetComponentInChild<UIToggle>("Toggle Settlements");
			autoFarmingToggle = automationPanel.GetComponentInChild<UIToggle>("Toggle Farming");
		}

        static void TranslateText()
        {
            // Static labels are translated once at initialization; each tab's caption is read from
            // that tab's child label.
            UILabel text = topPanel.GetComponentInChild<UILabel>(true);
            text.text = TextManager.Translate("UI Status Screen Title");

			text = playerTab.gameObject.GetComponentInChild<UILabel>(false);
			text.text = TextManager.Translate("Status Tab Player Info");

			text = victoryTab.gameObject.GetComponentInChild<UILabel>(false);
			text.text = TextManager.Translate("Status Tab Victory");

			text = influenceTab.gameObject.GetComponentInChild<UILabel>(false);
			text.text = TextManager.Translate("Status Tab Influence");

			text = automationTab.gameObject.GetComponentInChild<UILabel>(false);
			text.text = TextManager.Translate("Status Tab Automation");

			text = influencePanel.GetComponentInChild<UILabel>("Label (Authority)");
			text.text = TextManager.Translate("UI Influence Authority");
			
			text = influencePanel.GetComponentInChild<UILabel>("Label (Culture)");
			text.text = TextManager.Translate("UI Influence Culture");

			// Initial description text; UpdateInfluenceText replaces it each time the influence
			// tab is filled or an influence toggle is clicked.
			influenceText.text = TextManager.Translate("UI Influence Authority");

			// Victory
			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest)");
			text.text = TextManager.Translate("UI Status Conquest Victory Name");
			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Conquest Text)");
			text.text = TextManager.Translate("UI Status Conquest Victory Stat Text");

			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory)");
			text.text = TextManager.Translate("UI Status Culture Victory Name");
			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Cultural Victory Text)");
			text.text = TextManager.Translate("UI Status Culture Victory Stat Text");

			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory)");
			text.text = TextManager.Translate("UI Status Points Victory Name");
			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Points Victory Text)");
			text.text = TextManager.Translate("UI Status Points Victory Stat Text");

			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven)");
			text.text = TextManager.Translate("UI Status SOH Victory Name");
			text = victoryPanel.GetComponentInChild<UILabel>("Label (Victory Son of Heaven Text)");
			text.text = TextManager.Translate("UI Status SOH Victory Stat Text");

			text = automationPanel.GetComponentInChild<UILabel>("Label (AutoSettlements)");
			text.text = TextManager.Translate("UI Automation New Settlements");

			text = automationPanel.GetComponentInChild<UILabel>("Label (AutoTech)");
			text.text = TextManager.Translate("UI Automation Technology");

			text = automationPanel.GetComponentInChild<UILabel>("Label (AutoFarming)");
			text.text = TextManager.Translate("UI Automation Farming");
		}

		static void CreateTabSet()
		{
			// The handler is subscribed before the tabs are added, so tabs_ActiveChanged sees
			// every later change of active tab.
			tabs = new TabSet();
            tabs.ActiveChanged += tabs_ActiveChanged;

            playerTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab PlayerInfo");
            victoryTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab Victory");
			influenceTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab Influence");
			automationTab = bottomPanel.GetComponentInChild<UIColorTab>("Tab Automation");

			tabs.AddTab(playerTab, null);
			tabs.AddTab(victoryTab, null);
			tabs.AddTab(influenceTab, null);
            tabs.AddTab(automationTab, null);
        }

		static void AddEventHandlers()
		{
			// Influence and victory toggles react to clicks and only swap the description text,
			// while the automation toggles use onChange so their values are written back to the
			// player's settings.
			UIEventListener.Get(authorityToggle.gameObject).onClick += InfluencePanelToggleHandler;
			UIEventListener.Get(cultureToggle.gameObject).onClick += InfluencePanelToggleHandler;

			foreach(UIToggle _toggle in victoryToggles)
			{
				UIEventListener.Get(_toggle.gameObject).onClick += VictoryPanelToggleHandler;
			}

			autoTechToggle.onChange.Add(new EventDelegate(AutoTechChangeHandler));
			autoNewSettlementsToggle.onChange.Add(new EventDelegate(AutoSettlementChangeHandler));
			autoFarmingToggle.onChange.Add(new EventDelegate(AutoFarmingChangeHandler));
        }

        static void UIManager_ScreenOpening(UIManager.Screen next)
		{
			// Initialization waits for the first opening of this screen; after that, each opening
			// redraws the background, the head and body picture and the active tab for whoever is
			// the current player.
			if(next == UIManager.Screen.PlayerSummary)
			{
				if(initialized == false)
				{
					Initialize();
				}

				FullScreenCommon.SetDiplomacyBackground(GameController.CurrentPlayer);
				FullScreenCommon.SetHeadAndBody(GameController.CurrentPlayer, FullScreenCommon.PictureType.Friendly);

				EnablePanels(true);
				open = true;
			}
			else if(open)
			{
				// Leaving the summary hides its panels; a change between other screens while this
				// one is closed does nothing, not even initialization.
				EnablePanels(false);
				open = false;
			}
		}

		static void tabs_ActiveChanged()
		{
			// A null active tab hides every tab panel and skips the data refresh.
			UITabBase t = tabs.ActiveTab;
			ActivateTabPanel(t);

			if(t != null) UpdateTabData();
		}

		static void UpdateTabData()
		{
			// Refills only the visible tab; the others are refreshed when they become active.
			UITabBase t = tabs.ActiveTab;

			if(t == playerTab)
			{
				SetPlayerTabData();
			}
			else if(t == victoryTab)
			{
				SetVictoryTabData();
			}
			else if(t == influenceTab)
			{
				SetInfluenceTabData();
			}
			else if(t == automationTab)
			{
				SetAutomationTabData();
			}
		}

		static void ActivateTabPanel(UITabBase toActivate)
		{
			// Each panel is shown only if its tab equals toActivate, so passing null hides all
			// four.
			NGUITools.SetActive(playerInfoPanel, playerTab == toActivate);
			NGUITools.SetActive(victoryPanel, victoryTab == toActivate);
			NGUITools.SetActive(influencePanel, influenceTab == toActivate);
			NGUITools.SetActive(automationPanel, automationTab == toActivate);
		}

		static void SetStatusTabData()
		{
		}

		static void SetInfluenceTabData()
		{
			// These totals come straight from the player; the rows built below list their sources
			// and are not added up here.
			authorityPointsLabel.text = GameController.CurrentPlayer.GetAuthority().ToString();
			culturePointsLabel.text = GameController.CurrentPlayer.GetCulture().ToString();

			UpdateInfluenceText();

			// The scroll views are reset both before and after the rows are rebuilt, so the lists
			// start at the top with the new content.
			authorityScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			cultureScrollPanel.GetComponent<UIScrollView>().ResetPosition();

			SetInfluenceItems();

			authorityScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			cultureScrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}

		static void SetInfluenceItems()
		{
			// Rows from the previous fill are destroyed; the templates survive because
			// GetInfluenceComponents detached them.
			authorityScrollPanel.DestroyAllChildren();
			cultureScrollPanel.DestroyAllChildren();

			// Restarting the running positions from the first rows makes each rebuild stack its
			// rows from the top again.
			cultureItemNextLabelPos = cultureItemFirstPos;
			cultureItemNextNumberPos = cultureNumberItemFirstPos;
			authorityItemNextLabelPos = authorityItemFirstPos;
			authorityItemNextNumberPos = authorityNumberItemFirstPos;

			// Rows are added in a fixed order: faction capabilities, leader, succession crisis,
			// diplomatic modifiers, technologies, issued edicts, then cancelled edicts. Within
			// each list they appear top to bottom in that order.
			Player player = GameController.CurrentPlayer;
			// Only Authority and Culture capabilities produce rows; the false or true first
			// argument to AddInfluenceItem selects the authority or culture list.
			foreach(Capability capa in player.Faction.Capabilities)
			{
				if(capa.Ability == CapabilityType.Authority)
				{
					AddInfluenceItem(false, TextManager.Translate("UI Auth Faction Advantage"), capa.Level);
					continue;
				}

				if(capa.Ability == CapabilityType.Culture)
				{
					AddInfluenceItem(true, TextManager.Translate("UI Culture Faction Advantage"), capa.Level);
					continue;
				}
			}

			// No leader means no leader row, and a succession crisis value of zero likewise adds
			// nothing.
			Leader leader = Leader.GetFactionLeader(player);
			if(leader != null)
			{
				AddInfluenceItem(false, TextManager.Translate("UI Auth Leader"), leader.Authority);
			}

			if(player.SuccessionCrisis != 0)
			{
				AddInfluenceItem(false, TextManager.Translate("UI Auth Succession"), player.SuccessionCrisis);
			}

			AddDiplomaticAuthorityModifiers();

			// Authority and Culture Techs
			string techLabel = TextManager.Translate("UI Influence Tech") + " : ";
            // Every known technology is scanned, and each Authority or Culture capability on it
            // becomes its own row, so one technology can add several.
            foreach(TechManager.InventionRecord rec in player.TechManager.Tech)
			{
                Technology tech = rec.Item;
				foreach(Capability capTech in tech.Capabilities)
				{
					if(capTech.Ability == CapabilityType.Authority)
					{
						AddInfluenceItem(false, techLabel + tech.ScreenName, capTech.Level);
					}
					else if(capTech.Ability == CapabilityType.Culture)
					{
						AddInfluenceItem(true, techLabel + tech.ScreenName, capTech.Level);
					}
				}
			}

			// Authority and Culture Edicts
			string edictLabel = TextManager.Translate("UI Influence Edict") + " : ";
			foreach(Edict edict in player.Edicts.IssuedEdicts)
			{
				foreach(Edict.Effect effect in edict.Effects)
				{
					if(effect.EffectType == EdictEffectType.Authority)
					{
						// Effect values are cast to int, which truncates toward zero: 2.7 shows as
						// 2 and -1.5 as -1.
						AddInfluenceItem(false, edictLabel + edict.ScreenName, (int)effect.Value);
					}
					else if(effect.EffectType == EdictEffectType.Culture)
					{
						AddInfluenceItem(true, edictLabel + edict.ScreenName, (int)effect.Value);
					}
				}
			}
			// Cancelled edict effects give at most one row per list, and only when the value is
			// non-zero.
			float cancelledEdictEffect = player.Edicts.GetCancelledEdictEffect(EdictEffectType.Authority);
			if(cancelledEdictEffect != 0f)
			{
				AddInfluenceItem(false, TextManager.Translate("UI Influence Cancelled Edict"), (int)cancelledEdictEffect);
			}
			cancelledEdictEffect = player.Edicts.GetCancelledEdictEffect(EdictEffectType.Culture);
			if(cancelledEdictEffect != 0f)
			{
				AddInfluenceItem(true, TextManager.Translate("UI Influence Cancelled Edict"), (int)cancelledEdictEffect);
			}
		}

		static void AddDiplomaticAuthorityModifiers()
		{
			// numRecognizers starts as the count of players recognizing this one as emperor. It is
			// replaced by the direct or indirect vassal count when the player has an overlord or
			// recognizes another emperor.
			PlayerRelations rel = GameController.CurrentPlayer.Relations;
			int numRecognizers = rel.NumRecognizingUsAsEmperor;
			// The overlord case is checked first, so a player with both an overlord and a
			// recognized emperor gets only the vassal penalty.
			if(rel.OverlordIndex != -1) // This player has been conquered
			{
				AddInfluenceItem(false, TextManager.Translate("UI Vassal Authority Penalty"), -TM.VassalAuthorityPenalty);
				numRecognizers = rel.GetNumDirectOrIndirectVassals();
			}
			else if(rel.RecognizedEmperorIndex != -1) // This player recognizes an outside empire as emperor
			{
				AddInfluenceItem(false, TextManager.Translate("UI Other Emperor Authority Penalty"), -TM.RecognizeOtherEmperorPenalty);
				numRecognizers = rel.GetNumDirectOrIndirectVassals();
			}

			// Only the highest tier reached adds a row: 6 meets the 5 threshold and gets only that
			// bonus, while 0 adds nothing. Both branches use the same bonus values and differ only
			// in the label text.
			if(rel.RecognizedEmperorIndex != -1 || rel.OverlordIndex != -1)
			{
				if(numRecognizers >= 8) AddInfluenceItem(false, TextManager.Translate("UI 8 Vassals Authority Bonus"), TM.AuthorityBonus8Recognizers);
				else if(numRecognizers >= 5) AddInfluenceItem(false, TextManager.Translate("UI 5 Vassals Authority Bonus"), TM.AuthorityBonus5Recognizers);
				else if(numRecognizers >= 3) AddInfluenceItem(false, TextManager.Translate("UI 3 Vassals Authority Bonus"), TM.AuthorityBonus3Recognizers);
				else if(numRecognizers >= 1) AddInfluenceItem(false, TextManager.Translate("UI 1 Vassal Authority Bonus"), TM.AuthorityBonus1Recognizer);
			}
			else
			{
				if(numRecognizers >= 8) AddInfluenceItem(false, TextManager.Translate("UI 8 Recognizers Authority Bonus"), TM.AuthorityBonus8Recognizers);
				else if(numRecognizers >= 5) AddInfluenceItem(false, TextManager.Translate("UI 5 Recognizers Authority Bonus"), TM.AuthorityBonus5Recognizers);
				else if(numRecognizers >= 3) AddInfluenceItem(false, TextManager.Translate("UI 3 Recognizers Authority Bonus"), TM.AuthorityBonus3Recognizers);
				else if(numRecognizers >= 1) AddInfluenceItem(false, TextManager.Translate("UI 1 Recognizer Authority Bonus"), TM.AuthorityBonus1Recognizer);
			}
		}

		/// <summary>
		/// Adds one text row and one number row at the running positions of the chosen list, then
		/// moves both positions by that list's offset; isCulture selects the culture list,
		/// otherwise the authority list.
		/// </summary>
		static void AddInfluenceItem(bool isCulture, string text, int number)
		{
			GameObject label = null, numberObj = null;

			if(isCulture == true)
			{
				label = NGUITools.AddChild(cultureScrollPanel, cultureItemTemplate);
				label.transform.localPosition = cultureItemNextLabelPos;
				cultureItemNextLabelPos.y += cultureItemOffset;

				numberObj = NGUITools.AddChild(cultureScrollPanel, cultureNumberTemplate);
				numberObj.transform.localPosition = cultureItemNextNumberPos;
				cultureItemNextNumberPos.y += cultureItemOffset;
			}
			else
			{
				label = NGUITools.AddChild(authorityScrollPanel, authorityItemTemplate);
				label.transform.localPosition = authorityItemNextLabelPos;
				authorityItemNextLabelPos.y += authorityItemOffset;

				numberObj = NGUITools.AddChild(authorityScrollPanel, authorityNumberTemplate);
				numberObj.transform.localPosition = authorityItemNextNumberPos;
				authorityItemNextNumberPos.y += authorityItemOffset;
			}

			// The clones come from inactive templates, so both rows are switched on explicitly.
			NGUITools.SetActive(label, true);
			NGUITools.SetActive(numberObj, true);

			label.GetComponent<UILabel>().text = text;
			numberObj.GetComponent<UILabel>().text = number.ToString();
		}

		static void SetAutomationTabData()
		{
			AutomationSettings autoSettings = GameController.CurrentPlayer.Automation;

			// Copies the player's automation settings into the three toggles.
			autoTechToggle.value = autoSettings.ManageTech;
			autoNewSettlementsToggle.value = autoSettings.AutomanageNewSettlements;
			autoFarmingToggle.value = autoSettings.ManageFarming;
		}

		static void SetVictoryTabData()
		{
			// Ranks and progress are read after the static VPCounter.Update call.
			UpdateVictoryText();

			//Determine rank
			VPCounter.Update();
			VPCounter vpCounter = GameController.CurrentPlayer.VPCounter;

			//Conquest window
			int conquestPercent = vpCounter.ConquestVictoryPercent * 100 / TM.ConquestVictoryPercentRequired;
			victoryRankLabel[0].text = TextManager.GetOrdinalNumber(vpCounter.ConquestRank);
			victoryPercentLabel[0].text = conquestPercent + "%";
			victoryFillSprites[0].fillAmount = conquestPercent / 100.0f;

			//SOH window
			int sohPercent = vpCounter.SOHVictoryPercent * 100 / TM.SOHVictoryPercentRequired;
			victoryRankLabel[3].text = TextManager.GetOrdinalNumber(vpCounter.SOHRank);
			victoryPercentLabel[3].text = sohPercent + "%";
			victoryFillSprites[3].fillAmount = sohPercent / 100.0f;

			//Culture window
			int cultureTotal = VPCounter.GetCulturePointsToWin(GameController.CurrentPlayer);
			// Culture progress is measured against this player's GetCulturePointsToWin and
			// computed the same way as conquest and SOH.
			int culturePercent = (vpCounter.CultureVPS * 100) / cultureTotal;
			victoryRankLabel[1].text = TextManager.GetOrdinalNumber(vpCounter.CultureRank);
			victoryPercentLabel[1].text = culturePercent + "%";
			victoryFillSprites[1].fillAmount = culturePercent / 100.0f;

			//Points window
			if(GameData.Current.TurnLimit == 0 || GameData.Current.TurnLimit > 9999)
			{
				victoryRankLabel[2].text = string.Empty;
				victoryPercentLabel[2].text = string.Empty;
				victoryFillSprites[2].fillAmount = 0;
			}
			else
			{
				int turnsRemaining = GameData.Current.TurnLimit - GameController.CurrentTurn;
				float turnProgress = (float)GameController.CurrentTurn / (float)GameData.Current.TurnLimit;
				victoryRankLabel[2].text = TextManager.GetOrdinalNumber(vpCounter.GloryRank);
				victoryPercentLabel[2].text = turnsRemaining.ToString();
				victoryFillSprites[2].fillAmount = turnProgress;
			}
		}

		static void SetPlayerTabData()
		{
			Faction faction = GameController.CurrentPlayer.Faction;

			// On the first call lastFactionShown is null, so a non-null faction is filled in. For
			// the same faction again, the method returns before the name, description and
			// advantages are rewritten.
			if(lastFactionShown == faction)
			{
				return;
			}
			else
			{
				lastFactionShown = faction;

				factionSymbolBG.color = SymbolSet.GetPrimaryColorUI(faction.ColorSetIndex);
				factionSymbol.color = SymbolSet.GetSecondaryColorUI(faction.ColorSetIndex);
				factionSymbol.mainTexture = SymbolSet.GetBannerTexture(faction.SymbolName);
			}

			// Scroll views are reset before and after the texts change so both panels show the new
			// content from the top.
			descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			factionNameLabel.text = faction.FullName;
			descriptionLabel.text = faction.Description;
			ShowFactionAdvantages(faction);
			descriptionScrollPanel.GetComponent<UIScrollView>().ResetPosition();
			advantagesScrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}

		static void AutoTechChangeHandler()
		{
			AutomationSettings autoSettings = GameController.CurrentPlayer.Automation;

			// A change that already matches the setting, such as one caused by
			// SetAutomationTabData copying the setting into the toggle, writes nothing and plays
			// no sound. The other two handlers follow the same rule.
			if(autoSettings.ManageTech != autoTechToggle.value)
			{
				autoSettings.ManageTech = autoTechToggle.value;
				Sound.Sound2D.PlayUI("DefaultButton");
			}
		}

		static void AutoSettlementChangeHandler()
		{
			AutomationSettings autoSettings = GameController.CurrentPlayer.Automation;

			if(autoSettings.AutomanageNewSettlements != autoNewSettlementsToggle.value)
			{
				autoSettings.AutomanageNewSettlements = autoNewSettlementsToggle.value;
				Sound.Sound2D.PlayUI("DefaultButton");
			}
		}

		static void AutoFarmingChangeHandler()
		{
			AutomationSettings autoSettings = GameController.CurrentPlayer.Automation;

			if(autoSettings.ManageFarming != autoFarmingToggle.value)
			{
				autoSettings.ManageFarming = autoFarmingToggle.value;
				Sound.Sound2D.PlayUI("DefaultButton");
			}
		}

		private static void ShowFactionAdvantages(Faction f)
		{
			// Slots are hidden first, then filled in order: one per faction capability, then the
			// Farmers and Herders tags when present. Capabilities plus tags must fit the six
			// slots, because index addresses the fixed arrays directly.
			ClearFactionAdvantages();
			int index = 0;

			foreach(Capability cp in f.Capabilities)
			{
				SetFactionAdvantage(index++, cp);
			}

			if(f.Tags.ContainsKey(TagType.Farmers.ToString()))
			{
				SetFactionAdvantage(index++, TextManager.Translate("TAG Farmers"));
			}

			if(f.Tags.ContainsKey(TagType.Herders.ToString()))
			{
				SetFactionAdvantage(index++, TextManager.Translate("TAG Herders"));
			}
		}

		private static void SetFactionAdvantage(int index, string text)
		{
			// Shows the bullet and label of one slot and sets its text; index must be below
			// MAX_FACTION_FEATURES.
			NGUITools.SetActive(factionBullets[index].gameObject, true);
			NGUITools.SetActive(factionFeaturesLabel[index].gameObject, true);
			factionFeaturesLabel[index].text = text;
		}

		private static void SetFactionAdvantage(int index, Capability cp)
		{
			SetFactionAdvantage(index, cp.Description);
		}

		private static void ClearFactionAdvantages()
		{
			for(int ii = 0; ii < MAX_FACTION_FEATURES; ii++)
			{
				NGUITools.SetActive(factionBullets[ii].gameObject, false);
				NGUITools.SetActive(factionFeaturesLabel[ii].gameObject, false);
			}
		}

		private static void InfluencePanelToggleHandler(GameObject go)
		{
			// Clicks only change the description text; the points and row lists are left as they
			// are.
			Sound.Sound2D.PlayUI("DefaultTab");
			UpdateInfluenceText();
		}

		private static void VictoryPanelToggleHandler(GameObject go)
		{
            Sound.Sound2D.PlayUI("DefaultTab");
            UpdateVictoryText();
		}

		private static void EnablePanels(bool toggle)
		{
			// Hiding passes null to ActivateTabPanel, so every tab panel goes too. On show, the
			// first opening selects the player tab, and later openings re-show and refresh the tab
			// that was active when the screen closed.
			NGUITools.SetActive(topPanel, toggle);
			NGUITools.SetActive(bottomPanel, toggle);

			if(toggle == false)
			{
				ActivateTabPanel(null);
			}

			else if(tabs.ActiveTab == null)
			{
				tabs.SetActiveTab(playerTab);
			}
			else
			{
				ActivateTabPanel(tabs.ActiveTab);
				UpdateTabData();
			}
		}

		private static void UpdateInfluenceText()
		{
			influenceTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();

			// The authority description is shown while the authority toggle is on. Any other state
			// shows the culture description, a blank line, and the trade benefit text formatted
			// with culturePercentage.
			if(authorityToggle.value == true)
			{
				influenceText.text = TextManager.Translate("UI Authority Description");
			}
			else
			{
				float culturePercentage = 50f;
				influenceText.text = TextManager.Translate("UI Culture Description") 
					+ "\n\n" + TextManager.TranslateFormatted("UI Culture Trade Benefit", culturePercentage);
			}

			influenceTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();

		}

		private static void UpdateVictoryText()
		{
			// Toggles are checked in index order and the first one that is on decides the text;
			// with none on, the text stays as it was.
			victoryTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();

			// Update Conquest
			if(victoryToggles[0].value == true)
			{
				string text = TextManager.Translate("UI Conquest Victory Text");
				victoryDescriptionText.text = string.Format(text, TM.ConquestVictoryPercentRequired);
			}

			// Update Culture Victory
			else if(victoryToggles[1].value == true)
			{
				string text = TextManager.Translate("UI Culture Victory Text");
				// The margin is shown as a percentage above 100: a CultureVictoryMargin of 1.25
				// gives 125 - 100 = 25.
				int cultureMargin = (int)(GeneralRules.CultureVictoryMargin * 100) - 100;
				victoryDescriptionText.text = string.Format(text, GeneralRules.CultureVPSRequired, cultureMargin);
			}

			// Update Glory Victory
			else if(victoryToggles[2].value == true)
			{
				// Uses the same no-limit test as SetVictoryTabData, so the description and the
				// points column agree.
				if(GameData.Current.TurnLimit == 0 || GameData.Current.TurnLimit > 9999)
				{
					victoryDescriptionText.text = TextManager.Translate("UI No Points Victory Text");
				}
				else
				{
					string text = TextManager.Translate("UI Glory Victory Text");
					victoryDescriptionText.text = text;
				}
			}

			// Update SOH Victory
			else if(victoryToggles[3].value == true)
			{
				string text = TextManager.Translate("UI SOH Victory Text");
				victoryDescriptionText.text = string.Format(text, GeneralRules.SOHVictoryPercentRequired);
			}

			victoryTextScrollPanel.GetComponent<UIScrollView>().ResetPosition();
		}
	}
}
