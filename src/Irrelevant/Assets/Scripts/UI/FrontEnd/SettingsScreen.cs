/*
 * Shows a settings screen either as a full front-end screen or as a modal overlay on top of a
 * running game, sharing one set of audio, video and game content panels between two frames. The
 * first call to either open method runs Init once, which loads the panel prefabs, finds the
 * widgets, fills the drop-downs, attaches handlers and translates labels. The static flags open,
 * closing and openedFromFrontEnd carry state between calls and decide where each change goes. From
 * the front end, changes are stored as defaults in PlayerPrefs; in game, difficulty and turn limit
 * go to GameData.Current and the hex grid is redrawn. Each tab set picks which content panel is
 * shown, and closing saves PlayerPrefs before the panels are hidden.
 */
using UnityEngine;
using System;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Avatars;
using static Irrelevant.Assets.Scripts.UI.HotKey;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.UI.HUD;


namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
	//============================================================
	static class SettingsScreen
	{
		//--------------------------------------------------------
		class KeyHandler : InputManager.IHotKeyConsumer
		{
			/// <summary>
			/// Consumes only the PauseMenu command and returns true for it even when nothing
			/// happens, so no other handler sees it; every other command returns false and passes
			/// on.
			/// </summary>
			public bool OnKey( HotKeyCommand command,bool down )
			{
				if( command == HotKeyCommand.PauseMenu )
				{
					// From the front end, a second press while closing is ignored so GoBack cannot
					// run twice; in game the overlay is closed directly.
					if( openedFromFrontEnd == true )
					{
						if( closing == false )
						{
							Sound2D.PlayUI("DefaultClosePanel");
							GoBack();
						}
					}
					else
					{
						Sound2D.PlayUI("DefaultClosePanel");
						ClosePanel();
					}
					return true;
				}
				return false;
			}
		}


		/// <summary>
		/// Set once by Init; both open methods check it, so prefabs are loaded and handlers
		/// attached only on the first open.
		/// </summary>
		static bool initialized;
		/// <summary>
		/// True while this screen's panels are shown; it keeps an open call or a ScreenOpening
		/// event from enabling them a second time.
		/// </summary>
		static bool open;
		/// <summary>
		/// Set by BeginClosing and cleared on each open, so Back and PauseMenu do nothing while a
		/// front-end close is under way.
		/// </summary>
		static bool closing;
		/// <summary>
		/// Picks which frame is shown and whether setting changes become PlayerPrefs defaults or
		/// apply to the current game.
		/// </summary>
		static bool openedFromFrontEnd;

		/// <summary>
		/// Content panels used by both frames; EnablePanels hides all three and ActivatePanelForTab
		/// then shows one.
		/// </summary>
		static GameObject audioSettingsPanel;
		static GameObject videoSettingsPanel;
		static GameObject gameSettingsPanel;

		/// <summary>
		/// Front-end frame: title, button bar and tab panel.
		/// </summary>
		static GameObject FE_TitlePanel;
		static GameObject FE_ButtonPanel;
		static GameObject FE_CenterPanel;

		/// <summary>
		/// In-game frame, holding its own tabs plus close, accept and defaults buttons.
		/// </summary>
		static GameObject Game_CenterPanel;

		static UIButton feAcceptButton;
		static UIButton feBackButton;
		static UIButton feDefaultsButton;

		static UIButton gameCloseButton;
		static UIButton gameAcceptButton;
		static UIButton gameDefaultsButton;

		static TabSet feTabs;
		static TabSet gameTabs;

		/// <summary>
		/// Last tab chosen in each frame, kept so a reopen shows the same tab; null until a tab is
		/// first activated.
		/// </summary>
		static UITabBase feActiveTab;
		static UITabBase gameActiveTab;

		static UITabBase feAudioTab;
		static UITabBase feVideoTab;
		static UITabBase feGameTab;

		static UITabBase gameAudioTab;
		static UITabBase gameVideoTab;
		static UITabBase gameGameTab;

		static UIToggle gridToggle;
		static UIToggle altSymbolsToggle;

		static UIPopupList difficultyLevelList;

		/// <summary>
		/// Turn-limit field; the buttons below step it by 50.
		/// </summary>
		static UIInput gameTurnsInput;
		static UIButton incTurnsButton;
		static UIButton decTurnsButton;

		static UISlider scrollRateSlider;

		/// <summary>
		/// Hidden together with altSymbolsToggle whenever the screen is shown in game.
		/// </summary>
		static UILabel altSymbolsLabel;

		static UISlider masterVolumeSlider;
		static UISlider musicVolumeSlider;
		static UISlider fxVolumeSlider;
		static UISlider uiVolumeSlider;

		/// <summary>
		/// Not saved anywhere: it starts unchecked and is refreshed from SoundManager.Muted each
		/// time the audio panel is shown.
		/// </summary>
		static UIToggle muteToggle;

		static UIPopupList graphicsQualityList;
		static UIPopupList screenResolutionList;
		static UIToggle windowedToggle;

		//--------------------------------------------------------
		static public void OpenFromFrontEnd()
		{
			// Init is lazy and shared with OpenFromGame, whichever runs first.
			if( initialized == false )
			{
				Init();
			}
		
			// This only asks for a screen change; the panels are enabled later in
			// UIManager_ScreenOpening when FE_Settings is announced, which is why
			// openedFromFrontEnd is set before ChangeScreen.
			if( open == false )
			{
				openedFromFrontEnd = true;
				UIManager.ChangeScreen(UIManager.Screen.FE_Settings);
			}
		}

		//--------------------------------------------------------
		static public void OpenFromGame()
		{
			if( initialized == false )
			{
				Init();
			}

			if( open == false )
			{
				openedFromFrontEnd = false;

				// Pushed here and popped in ClosePanel; these two calls must stay paired or the
				// modal handler stack drifts.
				InputManager.AddModalKeyHandler(new KeyHandler());

				ModalDimmer.Dim();
				// The Screen argument is only read on the front-end path of EnablePanels, so
				// Screen.Game has no effect here.
				EnablePanels(true,UIManager.Screen.Game);
				open = true;
				closing = false;

				// On the first open the audio tab is selected through the tab set, whose
				// ActiveChanged handler records the tab and shows its panel.
				if( gameActiveTab == null )
				{
					gameTabs.SetActiveTab(gameAudioTab);
				}
				else
				{
					// On later opens the remembered tab is shown again directly, since
					// EnablePanels has just hidden all content panels.
					ActivatePanelForTab(gameActiveTab);
				}
			}
		}

		//--------------------------------------------------------
		static private void Init()
		{
			// Order matters: widgets are looked up inside the loaded panels, and handlers are
			// attached only after the widgets exist.
			LoadPrefabs();
			InitComponents();
			LinkToEvents();

			initialized = true;
		}

		//--------------------------------------------------------
		static private void LinkToEvents()
		{
			// Attached once, so every later screen change reaches UIManager_ScreenOpening, whether
			// or not this screen is open.
			UIManager.ScreenOpening += new UIManager.Transition(UIManager_ScreenOpening);
		}

		//--------------------------------------------------------
		static private void LoadPrefabs()
		{
			// Seven panels come from one folder: three for the front-end frame, one for the
			// in-game frame and three shared content panels.
			string prefabHome = "UI/Panels/UI_Settings";

			FE_CenterPanel	= CreateHUD.LoadAndAttachPanel(prefabHome,"Panel_SettingsMenuFE",CreateHUD.anchor_CC);
			FE_ButtonPanel	= CreateHUD.LoadAndAttachPanel(prefabHome,"Panel_SettingsButtonsFE",CreateHUD.anchor_BR);
			FE_TitlePanel	= CreateHUD.LoadAndAttachPanel(prefabHome,"Panel_SettingsTitleFE",CreateHUD.anchor_TC);

			Game_CenterPanel = CreateHUD.LoadAndAttachPanel(prefabHome,"Panel_SettingsMenu",CreateHUD.anchor_CC);

			videoSettingsPanel = CreateHUD.LoadAndAttachPanel(prefabHome,"Panel_SettingsVideo",CreateHUD.anchor_CC);
			audioSettingsPanel = CreateHUD.LoadAndAttachPanel(prefabHome,"Panel_SettingsAudio",CreateHUD.anchor_CC);
			gameSettingsPanel = CreateHUD.LoadAndAttachPanel(prefabHome,"Panel_SettingsGame",CreateHUD.anchor_CC);
		}
		
		//--------------------------------------------------------
		static private void InitComponents()
		{
			// Widgets are found by child name inside the prefabs, so renaming a child in a prefab
			// means changing the string here too.
			feBackButton		= FE_ButtonPanel.GetComponentInChild<UIButton>("Image Button Back");
			feAcceptButton		= FE_ButtonPanel.GetComponentInChild<UIButton>("Image Button Accept");
			feDefaultsButton	= FE_ButtonPanel.GetComponentInChild<UIButton>("Image Button Defaults");
			
			gameCloseButton		= Game_CenterPanel.GetComponentInChild<UIButton>("Button Exit");
			gameAcceptButton	= Game_CenterPanel.GetComponentInChild<UIButton>("Image Button Accept");
			gameDefaultsButton	= Game_CenterPanel.GetComponentInChild<UIButton>("Image Button Defaults");

			//==
			gridToggle = gameSettingsPanel.GetComponentInChild<UIToggle>("Toggle HexGrid");
			difficultyLevelList	= gameSettingsPanel.GetComponentInChild<UIPopupList>("Drop Down AILevel");
			gameTurnsInput = gameSettingsPanel.GetComponentInChild<UIInput>("NumberField_Misc");
			incTurnsButton = gameSettingsPanel.GetComponentInChild<UIButton>("Sprite (Increase)");
			decTurnsButton = gameSettingsPanel.GetComponentInChild<UIButton>("Sprite (Decrease)");
			scrollRateSlider = gameSettingsPanel.GetComponentInChild<UISlider>("Slider ScrollSpeed");
			altSymbolsToggle = gameSettingsPanel.GetComponentInChild<UIToggle>("Toggle FactionSymbols");
			altSymbolsLabel = gameSettingsPanel.GetComponentInChild<UILabel>("Label (FactionSymbols)");

			//==
			masterVolumeSlider = audioSettingsPanel.GetComponentInChild<UISlider>("Slider MasterVolume");
			musicVolumeSlider = audioSettingsPanel.GetComponentInChild<UISlider>("Slider Music Volume");
			fxVolumeSlider = audioSettingsPanel.GetComponentInChild<UISlider>("Slider SFX Volume");
			uiVolumeSlider = audioSettingsPanel.GetComponentInChild<UISlider>("Slider UI Volume");
			muteToggle = audioSettingsPanel.GetComponentInChild<UIToggle>("Toggle Mute");

			//==
			graphicsQualityList = videoSettingsPanel.GetComponentInChild<UIPopupList>("Drop Down Rendering");
			screenResolutionList = videoSettingsPanel.GetComponentInChild<UIPopupList>("Drop Down Resolution");
			windowedToggle = videoSettingsPanel.GetComponentInChild<UIToggle>("Toggle Windowed");

			// Must run before TranslateText, which reads the tab fields set by CreateTabSet.
			CreateTabSet();

			FillDropsDowns();

			SetInitialValues();

			// Handlers are attached only after the drop-downs and sliders are filled, so those
			// first assignments cannot reach a handler and write PlayerPrefs.
			LinkUpControls();
			TranslateText();
			AddToolTips();
		}

		//--------------------------------------------------------
		static private void SetInitialValues()
		{
			// Slider positions come from PlayerSettings, the same values the change handlers write
			// back.
			masterVolumeSlider.value = PlayerSettings.Instance.MasterVolume;
			musicVolumeSlider.value = PlayerSettings.Instance.MusicVolume;
			uiVolumeSlider.value = PlayerSettings.Instance.UIVolume;
			fxVolumeSlider.value = PlayerSettings.Instance.SFXVolume;
			// Mute is always shown unchecked at first; the real state is loaded when the audio
			// panel is opened.
			muteToggle.value = false;
			scrollRateSlider.value = PlayerSettings.Instance.KeyScrollRate;

			// Windowed is the inverse of the current fullscreen state.
			windowedToggle.value = !Screen.fullScreen;
		}

		// Can't populate the drop down lists with Prefabs. They want a List<object>,
		// and my list of screen resolutions and
		// quality settings are editable, and contain context specific
		// info that might change the array.
		//--------------------------------------------------------
		static private void FillDropsDowns()
		{
			// The position of each item is its difficulty value: 0 Easy through 3 Very Hard.
			// DifficultyLevelChanged and ActivateGameSettingsPanel convert between position and
			// DifficultyLevel by index, so this order must match the enum.
			difficultyLevelList.items.Clear();
			difficultyLevelList.items.Add(TextManager.Translate("AI Difficulty Easy"));
			difficultyLevelList.items.Add(TextManager.Translate("AI Difficulty Normal"));
			difficultyLevelList.items.Add(TextManager.Translate("AI Difficulty Hard"));
			difficultyLevelList.items.Add(TextManager.Translate("AI Difficulty Very Hard"));
			
			// Resolutions smaller than 1024 by 768 are skipped, and defResIndex records where the
			// current resolution lands. Example: 800x600, 1280x1024 and 1920x1080 with 1920x1080
			// current gives the list ["1280 x 1024", "1920 x 1080"] and defResIndex 1. Modes that
			// differ only in refresh rate give duplicate strings, and the last match wins.
			screenResolutionList.Clear();
			int defResIndex = -1;
			string defaultRes = ResToString(Screen.currentResolution);
			Resolution[] reses = Screen.resolutions;
			foreach( Resolution re in reses )
			{
				// This is to cut out some really small resolutions
				if( re.width < 1024 || re.height < 768 )
					continue;

				string resString = ResToString(re);
				screenResolutionList.AddItem(resString);
				if( defaultRes == resString )
				{
					defResIndex = screenResolutionList.items.Count - 1;
				}
			}

			// If the current resolution was filtered out or not listed, no item is selected.
			if( defResIndex != -1 )
			{
				screenResolutionList.value = screenResolutionList.items[defResIndex];
			}


			// Careful, because the UIPopupList item labels have to be
			// set in code instead of from prefabs, the order of the list is
			// important. The values are added in the order that the enums are
			// listed, so list indices match the enum values.
			graphicsQualityList.Clear();
			// Item i is quality level i when Fastest is 0, and both this selection and
			// QualityChangedHandler depend on that. Six levels are added; if CurrentLevel is not
			// among them, item 0 stays selected.
			int defQualityIndex = 0;
			for( QualityManager.QualityLevel ql = QualityManager.QualityLevel.Fastest;
					(int) ql < 6; ql++ )
			{
			    if( ql == QualityManager.CurrentLevel )
		        {
		            defQualityIndex = (int) ql;
		        }
		    
				// The translation key is "Quality " followed by the enum name.
				graphicsQualityList.AddItem(TextManager.Translate("Quality "+ql.ToString()));
			}
			graphicsQualityList.value = graphicsQualityList.items[defQualityIndex];
		}

		//--------------------------------------------------------
		static private void CreateTabSet()
		{
			// Both tab sets look up the same three child names, each under its own frame, and
			// start with no active tab.
			feTabs = new TabSet();
			feTabs.ActiveChanged += new Action(feTabs_ActiveChanged);
			feActiveTab = null;
			
			feAudioTab = FE_CenterPanel.GetComponentInChild<UIColorTab>("Tab Audio");
			feVideoTab = FE_CenterPanel.GetComponentInChild<UIColorTab>("Tab Video");
			feGameTab = FE_CenterPanel.GetComponentInChild<UIColorTab>("Tab Game");

			feTabs.AddTab(feAudioTab);
			feTabs.AddTab(feVideoTab);
			feTabs.AddTab(feGameTab);

			//
			
			gameTabs = new TabSet();
			gameTabs.ActiveChanged += new Action(gameTabs_ActiveChanged);
			gameActiveTab = null;

			gameAudioTab = Game_CenterPanel.GetComponentInChild<UIColorTab>("Tab Audio");
			gameVideoTab = Game_CenterPanel.GetComponentInChild<UIColorTab>("Tab Video");
			gameGameTab = Game_CenterPanel.GetComponentInChild<UIColorTab>("Tab Game");
			
			gameTabs.AddTab(gameAudioTab);
			gameTabs.AddTab(gameVideoTab);
			gameTabs.AddTab(gameGameTab);
		}
		
		//--------------------------------------------------------
		static private void AddToolTips()
		{
		}

		//--------------------------------------------------------
		static private void TranslateText()
		{
			// Labels are found by child name and given translated text; tab and button captions
			// are taken from the first UILabel under each widget.
			UILabel turnsL = gameSettingsPanel.GetComponentInChild<UILabel>("Label (Game Turns)");
			turnsL.text = TextManager.Translate("UI Settings Game Turns");
			
			UILabel aiL = gameSettingsPanel.GetComponentInChild<UILabel>("Label (AILevel)");
			aiL.text = TextManager.Translate("UI Settings AI Level");

			UILabel hexL = gameSettingsPanel.GetComponentInChild<UILabel>("Label (HexGrid)");
			hexL.text = TextManager.Translate("UI Settings Hex Grid");
			
			UILabel ctrlL = gameSettingsPanel.GetComponentInChild<UILabel>("Label (ScrollSpeed)");
			ctrlL.text = TextManager.Translate("UI Settings Scroll Rate");
			
			altSymbolsLabel.text = TextManager.Translate("UI Alternate Banner Symbols");

			//==
			UILabel mastervolume = audioSettingsPanel.GetComponentInChild<UILabel>("Label (Master volume)");
			mastervolume.text = TextManager.Translate("UI Settings Master Volume");

			UILabel musicvolume = audioSettingsPanel.GetComponentInChild<UILabel>("Label (Music volume)");
			musicvolume.text = TextManager.Translate("UI Settings Music Volume");

			UILabel fxvolume = audioSettingsPanel.GetComponentInChild<UILabel>("Label (SFX volume)");
			fxvolume.text = TextManager.Translate("UI Settings FX Volume");

			UILabel uivolume = audioSettingsPanel.GetComponentInChild<UILabel>("Label (UI volume)");
			uivolume.text = TextManager.Translate("UI Settings UI Volume");

			UILabel mute = audioSettingsPanel.GetComponentInChild<UILabel>("Label (Mute)");
			mute.text = TextManager.Translate("UI Settings Mute");

			//==
			UILabel rendering = videoSettingsPanel.GetComponentInChild<UILabel>("Label (Rendering)");
			rendering.text = TextManager.Translate("UI Settings Graphics Quality");

			UILabel resolution = videoSettingsPanel.GetComponentInChild<UILabel>("Label (Resolution)");
			resolution.text = TextManager.Translate("UI Settings Screen Resolution");

			UILabel windowed = videoSettingsPanel.GetComponentInChild<UILabel>("Label (Windowed)");
			windowed.text = TextManager.Translate("UI Settings Windowed");

			//==
			UILabel title = Game_CenterPanel.GetComponentInChild<UILabel>("Label Title");
			title.text = TextManager.Translate("UI Settings Title");

			//==
			UILabel gameAudioLabel  = gameAudioTab.gameObject.GetComponentInChild<UILabel>();
			gameAudioLabel.text = TextManager.Translate("UI Settings Audio Tab");
			
			UILabel gameVideoLabel  = gameVideoTab.gameObject.GetComponentInChild<UILabel>();
			gameVideoLabel.text = TextManager.Translate("UI Settings Video Tab");
			
			UILabel gameGameLabel  = gameGameTab.gameObject.GetComponentInChild<UILabel>();
			gameGameLabel.text = TextManager.Translate("UI Settings Game Settings Tab");
			
			UILabel labelOK  = gameAcceptButton.gameObject.GetComponentInChild<UILabel>();
			labelOK.text = TextManager.Translate("UI Settings OK");
			
			//==
			
			UILabel title_fe = FE_TitlePanel.GetComponentInChild<UILabel>("Label (Selected)");
			title_fe.text = TextManager.Translate("UI Settings Title");
			
			UILabel lu_00 = feBackButton.gameObject.GetComponentInChild<UILabel>();
			lu_00.text = TextManager.Translate("UI Settings Back Button");

			UILabel feAudioLabel  = feAudioTab.gameObject.GetComponentInChild<UILabel>();
			feAudioLabel.text = TextManager.Translate("UI Settings Audio Tab");

			UILabel feVideoLabel  = feVideoTab.gameObject.GetComponentInChild<UILabel>();
			feVideoLabel.text = TextManager.Translate("UI Settings Video Tab");

			UILabel feGameLabel  = feGameTab.gameObject.GetComponentInChild<UILabel>();
			feGameLabel.text = TextManager.Translate("UI Settings Game Settings Tab");
		}

		//--------------------------------------------------------
		static private void LinkUpControls()
		{
			// The in-game accept and close buttons both just close, because every control applies
			// its setting as soon as it changes.
			UIEventListener.Get(feBackButton.gameObject).onClick +=new UIEventListener.VoidDelegate(BackButtonHandler);
			UIEventListener.Get(gameCloseButton.gameObject).onClick +=new UIEventListener.VoidDelegate(CloseButtonHandler);
			UIEventListener.Get(gameAcceptButton.gameObject).onClick +=new UIEventListener.VoidDelegate(CloseButtonHandler);
			
			// The turn buttons register through EventListenerEx instead of UIEventListener.
			EventListenerEx.Get(incTurnsButton.gameObject).onClick +=new UIEventListener.VoidDelegate(IncreaseTurnsHandler);
			EventListenerEx.Get(decTurnsButton.gameObject).onClick +=new UIEventListener.VoidDelegate(DecreaseTurnsHandler);
			
			difficultyLevelList.onChange.Add(new EventDelegate(DifficultyLevelChanged));
			
			gridToggle.onChange.Add(new EventDelegate(GridToggleChangeHandler));
			altSymbolsToggle.onChange.Add(new EventDelegate(AltSymbolsToggleChangeHandler));
			
			scrollRateSlider.onChange.Add(new EventDelegate(ScrollRateChangeHandler));
			
			// One delegate serves both controls, so changing either the resolution or the windowed
			// toggle reapplies both size and fullscreen mode together.
			EventDelegate ed = new EventDelegate(ScreenResChangeHandler);
			screenResolutionList.onChange.Add(ed);
			windowedToggle.onChange.Add(ed);

			graphicsQualityList.onChange.Add(new EventDelegate(QualityChangedHandler));
			masterVolumeSlider.onChange.Add(new EventDelegate(MasterVolumeChangeHandler));
			fxVolumeSlider.onChange.Add(new EventDelegate(FXVolumeChangeHandler));
			musicVolumeSlider.onChange.Add(new EventDelegate(MusicVolumeChangeHandler));
			uiVolumeSlider.onChange.Add(new EventDelegate(UIVolumeChangeHandler));
			
			muteToggle.onChange.Add(new EventDelegate(MuteToggleChangeHandler));
		}

		//--------------------------------------------------------
		static private void UIManager_ScreenOpening( UIManager.Screen next )
        {
            // Opening FE_Settings enables the front-end panels; any other screen change while open
            // hides them.
            if( next == UIManager.Screen.FE_Settings )
            {
				if( open == false )
				{
                    EnablePanels(true,next);
					open = true;
					closing = false;
					// The first front-end open starts on the video tab, unlike the in-game open,
					// which starts on audio.
					if( openedFromFrontEnd == true )
					{
						if( feActiveTab == null )
						{
							feTabs.SetActiveTab(feVideoTab);
						}
						else
						{
							ActivatePanelForTab(feActiveTab);
						}
					}
				}
			}
			else if( open == true )
			{
                // Passing the next screen lets EnablePanels leave the shared front-end panels on
                // when returning to the main menu.
                EnablePanels(false,next);
				open = false;
			}
		}

		//--------------------------------------------------------
		static private void BackButtonHandler(GameObject go)
		{
			// Ignores clicks after BeginClosing so the menu change is requested only once.
			if( closing == true )
			{
				return;
			}
			
			Sound2D.PlayUI("DefaultButton");
			GoBack();
		}

		//--------------------------------------------------------
		static private void CloseButtonHandler(GameObject go)
		{
			Sound2D.PlayUI("DefaultButton");
			ClosePanel();
		}

		//--------------------------------------------------------
		static private void feTabs_ActiveChanged()
		{
			// The tab is stored so that the next open of this frame returns to it.
			feActiveTab = feTabs.ActiveTab;
			ActivatePanelForTab(feActiveTab);
		}
		
		//--------------------------------------------------------
		static private void gameTabs_ActiveChanged()
		{
			gameActiveTab = gameTabs.ActiveTab;
			ActivatePanelForTab(gameActiveTab);
		}

		//--------------------------------------------------------
		static private void ScreenResChangeHandler()
		{
			Sound2D.PlayUI("DefaultButton");
			
			Resolution newRes;
			// The list string is matched against Screen.resolutions, and the first mode with the
			// same width and height supplies the refresh rate; if nothing matches, the mode is
			// left alone.
			if( StringToRes(screenResolutionList.value,out newRes ) == false )
			{
				return;
			}
			
			bool fullScreen = !windowedToggle.value;
		 
			// Fullscreen is taken from the toggle, so the resolution and window mode are always
			// applied together.
			Screen.SetResolution( newRes.width, newRes.height, fullScreen, newRes.refreshRate );
			
			// Called after every mode change, since a resolution or window change can discard
			// textures.
			SoldierSpriteManager.OnTexturesPossiblyLost();
		}

		//--------------------------------------------------------
		static private void QualityChangedHandler()
		{
			string qualityChoice = graphicsQualityList.value;
			try
			{
				// Because items are added in enum order, the position of the chosen string is the
				// quality level. Example: the third item gives index 2, which is cast to the level
				// with value 2.
				int qualityIndex = graphicsQualityList.items.IndexOf(qualityChoice);
				if( qualityIndex == -1 )
				{
					return;
				}
	            QualityManager.QualityLevel newQL = (QualityManager.QualityLevel) qualityIndex;

				Sound2D.PlayUI("DefaultButton");

				if( newQL != QualityManager.CurrentLevel )
				{
					// Only an actual change is applied, and the screen's origin is passed along
					// with it.
					QualityManager.SetNewQuality(newQL,openedFromFrontEnd);
				}
			}
			catch
			{
			}
		}

		//--------------------------------------------------------
		static private void MasterVolumeChangeHandler()
		{
            // Each volume handler writes the value to PlayerPrefs and PlayerSettings. Master and
            // music also notify SoundManager; the FX and UI handlers below only store the value.
            PlayerPrefs.SetFloat("SoundMasterVolume", masterVolumeSlider.value);
		    PlayerSettings.Instance.MasterVolume = masterVolumeSlider.value;
		    SoundManager.MasterVolumeChanged();
		}

		//--------------------------------------------------------
		static private void FXVolumeChangeHandler()
		{
            PlayerPrefs.SetFloat("SoundFXVolume", fxVolumeSlider.value);
		    PlayerSettings.Instance.SFXVolume = fxVolumeSlider.value;
		}

		//--------------------------------------------------------
		static private void MusicVolumeChangeHandler()
		{
            PlayerPrefs.SetFloat("SoundMusicVolume", musicVolumeSlider.value);
		    PlayerSettings.Instance.MusicVolume = musicVolumeSlider.value;
		    SoundManager.MusicVolumeChanged();
		}

		//--------------------------------------------------------
		static private void UIVolumeChangeHandler()
		{
            PlayerPrefs.SetFloat("SoundUIVolume", uiVolumeSlider.value);
		    PlayerSettings.Instance.UIVolume = uiVolumeSlider.value;
		}
		
		//--------------------------------------------------------
		static private void MuteToggleChangeHandler()
		{
			// Mute goes only to SoundManager and is not written to PlayerPrefs.
			SoundManager.Mute(muteToggle.value);
		}

		//--------------------------------------------------------
		static private void DifficultyLevelChanged()
		{
			Sound2D.PlayUI("DefaultButton");

			// The item's position is the difficulty value, e.g. the third item gives 2. In game it
			// changes the current game; from the front end it only becomes the stored default.
			int newLevel = difficultyLevelList.items.IndexOf(difficultyLevelList.value);
			if( newLevel != -1 )
			{
				if( openedFromFrontEnd == false )
				{
					GameData.Current.DifficultyLevel = (DifficultyLevel) newLevel;
				}
				else
				{
					PlayerPrefs.SetInt("DefaultDifficulty",newLevel);
				}
			}
		}
		
		//--------------------------------------------------------
        static private void GridToggleChangeHandler()
        {
            // Stored as 1 or 0 and kept in PlayerSettings either way; the map grid is updated only
            // when a game is running.
            PlayerPrefs.SetInt("DefaultShowGrid", gridToggle.value ? 1 : 0 );
            PlayerSettings.Instance.showHexGrid = gridToggle.value;

            if( openedFromFrontEnd == false )
            {
                MapPatch.SetGridEnabled(gridToggle.value);
            }
        }

		//--------------------------------------------------------
        static private void AltSymbolsToggleChangeHandler()
        {
            // This toggle is only visible from the front end, so this handler only stores the
            // default.
            PlayerPrefs.SetInt("DefaultUseAltBannerSymbols", altSymbolsToggle.value ? 1 : 0 );
            PlayerSettings.Instance.UseAltBannerSymbols = altSymbolsToggle.value;
        }
        
		//--------------------------------------------------------
		static private void IncreaseTurnsHandler(GameObject go)
		{			
			Sound2D.PlayUI("SpinnerIncrease");
			
			int turns = 0;
			
			// The displayed label text is parsed, not the UIInput value, so it must be kept
			// current (see UpdateLabel below).
			UILabel label = gameTurnsInput.GetComponent<UILabel>();
			
			if( int.TryParse(label.text,out turns) == true )
			{
				// Steps up by 50, capped at 9999; e.g. 300 gives 350, while 9980 gives 10030,
				// which is clamped to 9999. Text that is not a number resets to 500.
				turns += 50;
				if( turns > 9999 )
				{
					turns = 9999;
				}
			}
			else
			{
				turns = 500;
			}
			
			label.text = turns.ToString();
			
			TurnLimitChanged(turns);
		}
		
		//--------------------------------------------------------
		static private void DecreaseTurnsHandler(GameObject go)
		{			
			Sound2D.PlayUI("SpinnerDecrease");
			
			UILabel label = gameTurnsInput.GetComponent<UILabel>();
			
			int turns = 0;
			
			if( int.TryParse(label.text,out turns) == true )
			{
				// Steps down by 50, floored at 0; e.g. 30 gives -20, which is clamped to 0. Text
				// that is not a number resets to 500, the same as increase.
				turns -= 50;
				if( turns < 0 )
				{
					turns = 0;
				}
			}
			else
			{
				turns = 500;
			}
			
			label.text = turns.ToString();
			
			TurnLimitChanged(turns);
		}
		
        //---------------------------------------------------------
        static private void TurnLimitChanged(int turns)
        {
        	// From the front end the limit is a stored default; in game it changes the current
        	// game.
        	if( openedFromFrontEnd == true )
        	{
				PlayerPrefs.SetInt("DefaultTurnLimit", turns );
        	}
        	else
        	{
	            GameData.Current.TurnLimit = turns;
	        }
        }
		
		//--------------------------------------------------------
        static private void ScrollRateChangeHandler()
        {
            PlayerPrefs.SetFloat("KeyScrollRate", scrollRateSlider.value );
            PlayerSettings.Instance.KeyScrollRate = scrollRateSlider.value;
        }

		//--------------------------------------------------------
        static private void EnablePanels( bool toggle, UIManager.Screen next )
        {
        	// The shared front-end panels are switched on when opening, and off when closing to
        	// any screen other than the main menu. Example: GoBack leads to EnablePanels(false,
        	// FE_MainMenu), which hides the settings panels but leaves those shared panels on.
        	if( openedFromFrontEnd == true )
        	{
	        	if( toggle == true || next != UIManager.Screen.FE_MainMenu )
	        	{
	        		FECommon.EnablePanels(toggle);
	        	}
        	}
        	
        	if( openedFromFrontEnd == true )
        	{
		    	NGUITools.SetActive(FE_TitlePanel,toggle);
				NGUITools.SetActive(FE_ButtonPanel,toggle);
				NGUITools.SetActive(FE_CenterPanel,toggle);
			}
			else
			{
		    	NGUITools.SetActive(Game_CenterPanel,toggle);
			}

			//==
			
			NGUITools.SetActive(audioSettingsPanel,false);
			NGUITools.SetActive(videoSettingsPanel,false);
			NGUITools.SetActive(gameSettingsPanel,false);

			// The alternate banner symbols option is shown only from the front end.
			NGUITools.SetActive(altSymbolsToggle.gameObject, openedFromFrontEnd );
			NGUITools.SetActive(altSymbolsLabel.gameObject, openedFromFrontEnd );
		}
		
		//--------------------------------------------------------
		static private void ActivateAudioSettingsPanel()
		{
			NGUITools.SetActive(audioSettingsPanel,true);
			NGUITools.SetActive(videoSettingsPanel,false);
			NGUITools.SetActive(gameSettingsPanel,false);

			// Refreshed on every show, since mute is not kept anywhere else on this screen.
			muteToggle.value = SoundManager.Muted;
		}
		
		//--------------------------------------------------------
		static private void ActivateVideoSettingsPanel()
		{
			NGUITools.SetActive(audioSettingsPanel,false);
			NGUITools.SetActive(videoSettingsPanel,true);
			NGUITools.SetActive(gameSettingsPanel,false);
		}
		
		//--------------------------------------------------------
		static private void ActivateGameSettingsPanel()
		{
			if( openedFromFrontEnd == true )
			{
				// Without a stored default the turn limit shows 300. That differs from the 500 the
				// +/- buttons use when the text is not a number.
				if( PlayerPrefs.HasKey("DefaultTurnLimit") == true )
				{
					gameTurnsInput.value = PlayerPrefs.GetInt("DefaultTurnLimit").ToString();
				}
				else
				{
					gameTurnsInput.value = "300";
				}
				
				// These would have been set from options on the first map.
				gridToggle.value = PlayerSettings.Instance.showHexGrid;
				altSymbolsToggle.value = PlayerSettings.Instance.UseAltBannerSymbols;
				
	            if( PlayerPrefs.HasKey("DefaultDifficulty") == true )
	            {
	                // The stored int is used directly as an item index, matching how
	                // DifficultyLevelChanged saved it.
	                difficultyLevelList.value = difficultyLevelList.items[PlayerPrefs.GetInt("DefaultDifficulty")];
	            }
	            else
	            {
	                difficultyLevelList.value = difficultyLevelList.items[1]; // "Normal".
	            }
			}
			else
			{
				gridToggle.value = PlayerSettings.Instance.showHexGrid;
				altSymbolsToggle.value = PlayerSettings.Instance.UseAltBannerSymbols;
				// In game the values come from the running game: the DifficultyLevel is cast to an
				// item index, and the turn limit comes from GameData.Current.
				difficultyLevelList.value = difficultyLevelList.items[(int) GameData.Current.DifficultyLevel];
				gameTurnsInput.value = GameData.Current.TurnLimit.ToString();
			}
			
			// Pushes the new value to the label that the +/- handlers parse.
			gameTurnsInput.UpdateLabel();

			//==

			NGUITools.SetActive(audioSettingsPanel,false);
			NGUITools.SetActive(videoSettingsPanel,false);
			NGUITools.SetActive(gameSettingsPanel,true);
		}

		//--------------------------------------------------------
		static private void ActivatePanelForTab( UITabBase tab )
		{
            // Each frame's three tabs map onto the same three content panels; a null or unknown
            // tab shows nothing.
            if(tab == feAudioTab)
            {
                ActivateAudioSettingsPanel();
            }
            else if(tab == feVideoTab)
            {
                ActivateVideoSettingsPanel();
            }
            else if(tab == feGameTab)
            {
                ActivateGameSettingsPanel();
            }
			else if(tab == gameAudioTab)
			{
				ActivateAudioSettingsPanel();
			}
			else if(tab == gameVideoTab)
			{
				ActivateVideoSettingsPanel();
			}
			else if(tab == gameGameTab)
			{
				ActivateGameSettingsPanel();
			}
		}

		//--------------------------------------------------------
		static private void ClosePanel()
		{
			// Undoes OpenFromGame in reverse: hides the panels, pops the modal key handler,
			// removes the dimmer and clears open. closing stays true until the next open.
			BeginClosing();
			EnablePanels(false,UIManager.CurrentScreen);
			InputManager.PopModalKeyHandler();
			ModalDimmer.UnDim();
			open = false;
		}
					
		//--------------------------------------------------------
		static private void GoBack()
		{
			BeginClosing();
			// Panels are not hidden here; that happens when UIManager announces FE_MainMenu to
			// UIManager_ScreenOpening.
			UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
		}
		
		//--------------------------------------------------------
		static private void BeginClosing()
		{
			// Saves every PlayerPrefs write made by the handlers; both closing paths pass through
			// here.
			PlayerPrefs.Save();
			closing = true;
		}
		
		//--------------------------------------------------------
		static string ResToString( Resolution r )
		{
			// Width and height only, e.g. "1920 x 1080", so modes that differ only in refresh rate
			// give the same string.
			return( r.width + " x " + r.height );
		}
		
		//--------------------------------------------------------
		static bool StringToRes( string s, out Resolution result  )
		{
			foreach( Resolution r in Screen.resolutions )
			{
				if( ResToString(r) == s)
				{
					result = r;
					return true;
				}
			}
			// On no match, a default Resolution is returned along with false, which callers must
			// check.
			result = new Resolution();
			return false;
		}
	}
}
