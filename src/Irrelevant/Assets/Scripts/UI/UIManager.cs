/*
 * Coordinates every switch between game screens and drives the black fade that covers each switch,
 * along with hotkey handling, hiding of map banners and UI, the map camera toggle and the delayed
 * map tooltip. A faded ChangeScreen sets NextScreen, raises ScreenClosing, parks CurrentScreen on
 * Transition and starts a fade to black. Update then advances the change once each fade ends. All
 * of this runs through static fields shared with the single instance created in Awake. Init must
 * run before any faded change, because it builds the fader that BeginFade and UpdateFade use.
 */
using UnityEngine;
using System.IO;

using Custom.NGUI;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.BattleHUD;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;

namespace Irrelevant.Assets.Scripts.UI
{
	/// <summary>
	/// This class is responsible co-ordinating the changes in the game
	/// UI state. This is achieved by disabling the screen that is active
	/// and then enabling the next screen.
	/// </summary>
	internal class UIManager : MonoBehaviour, InputManager.IHotKeyConsumer
	{
		/// <summary>
		/// Defines the different screens within the game
		/// </summary>
		public enum Screen
		{			
			Game,
			Settlement,
			WaitForOtherPlayers,
			AIThinking,
			OrderExecution,
			Edicts,
			Tech,
			Diplomacy,
			Finance,
			PlayerSummary,
			Charts,
			Negotiation,
			VictoryDefeat,
			FE_MainMenu,
			FE_FactionSelect,
			FE_GameTypeSelect,
			FE_CustomMapSetup,
			FE_Settings,
			/// <summary>
			/// Awake puts both CurrentScreen and NextScreen here, so the first ChangeScreen call
			/// always differs from the current value.
			/// </summary>
			None,
			/// <summary>
			/// Only ChangeScreen puts this into CurrentScreen, and only while a fade-out runs;
			/// requesting it directly logs an error, but the change still goes ahead.
			/// </summary>
			Transition,
		}

        /// <summary>
        /// For all three events the argument is the screen being changed to, never the one being
        /// left.
        /// </summary>
        public delegate void Transition(UIManager.Screen next);
        /// <summary>
        /// Raised at the start of ChangeScreen, before any fade. CurrentScreen still holds the
        /// screen being left, or Transition if a faded change is already under way.
        /// </summary>
        public static event Transition ScreenClosing;
        /// <summary>
        /// Raised after the fade to black completes and before the fade-in starts; a handler may
        /// call ChangeScreen again.
        /// </summary>
        public static event Transition ScreenOpening;
        /// <summary>
        /// Raised only after CurrentScreen has been set to the new screen.
        /// </summary>
        public static event Transition ScreenOpened;

		/// <summary>
		/// Assigned by the first Awake only; any later instance leaves it unchanged.
		/// </summary>
		public static UIManager Instance = null;

		/// <summary>
		/// Update does not advance a pending screen change while this is true.
		/// </summary>
		public static bool FadeActive = false;

		/// <summary>
		/// CurrentScreen and NextScreen differ only while a change is pending.
		/// </summary>
		public static Screen CurrentScreen;
		public static Screen NextScreen;
		/// <summary>
		/// Flipped by the ToggleBanner hotkey; UIHidden is flipped by ToggleUI and also stops map
		/// tooltips in UpdateToolTip.
		/// </summary>
		public static bool BannersHidden;
		public static bool UIHidden;

		private Vector3 oldMousePosition;
		private static bool _mapDisplayEnabled;
		private bool toolTipActive;

        private static Camera mainCamera;

		/// <summary>
		/// Seconds left before a tooltip is shown; zero means no countdown is running.
		/// </summary>
		private float countdownToShow = 0f;

        /// <summary>
        /// Hotkey handler registered in Awake. The boolean goes back to InputManager. Most handled
        /// commands return true even when their screen or phase check fails. SaveGame, MaxSpeed and
        /// PauseMenu return false when their condition fails, and any command not listed returns
        /// false.
        /// </summary>
        bool InputManager.IHotKeyConsumer.OnKey(HotKey.HotKeyCommand command, bool down)
        {
            switch (command)
            {
                case (HotKey.HotKeyCommand.ToggleGrid):
                    if (CurrentScreen == Screen.Game || CurrentScreen == Screen.OrderExecution)
                    {
                        // Reads the live grid state rather than the stored setting, so the setting
                        // and the map are brought back into step on every toggle.
                        PlayerSettings.Instance.showHexGrid = !MapPatch.GridEnabled;
                        MapPatch.SetGridEnabled(PlayerSettings.Instance.showHexGrid);
                    }
                    return true;
                case (HotKey.HotKeyCommand.ToggleBanner):
                    if (CurrentScreen == Screen.Game)
                    {
                        BannersHidden = !BannersHidden;
                        UIHelper.ShowAllFieldStackBanners(!BannersHidden);
                        UIHelper.ShowAllSettlementTabsAndBanners(!BannersHidden);
                        UIHelper.ShowAllUnitBanners(!BannersHidden);
                    }
                    return true;
                case (HotKey.HotKeyCommand.ToggleUI):
                    if (CurrentScreen == Screen.Game)
                    {
                        UIHidden = !UIHidden;
                        CreateHUD.ShowUI(!UIHidden);
                        ExecutionPhaseHUD.ShowUI(!UIHidden);

                        // Searches the scene on each toggle; the FPS display may not exist, hence
                        // the null check.
                        HUDFPS fps = FindObjectOfType(typeof(HUDFPS)) as HUDFPS;
                        if (fps != null)
                        {
                            fps.gameObject.SetActive(!UIHidden);
                        }
                    }
                    return true;
                case (HotKey.HotKeyCommand.EndTurn):
                    if (CurrentScreen == Screen.Game
                        && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && GameController.InGame)
                    {
                        UIHelper.AttemptToEndPlayerTurn(0);
                    }
                    return true;
                case (HotKey.HotKeyCommand.Mute):
                    SoundManager.Mute(!SoundManager.Muted);
                    return true;
                case (HotKey.HotKeyCommand.ShowHelp):
                    HelpScreen.Open();
                    return true;
                case (HotKey.HotKeyCommand.FirstDebugCommand):
                    if (ObjectEditor.Active)
                    {
                        ObjectEditor.Close();
                    }
                    else
                    {
                        ObjectEditor.Open();
                    }
                    return true; //Debug command.  
                case (HotKey.HotKeyCommand.BattleDebugWindow):
                    BattleDebugWindow.Toggle();
                    return true;
                case (HotKey.HotKeyCommand.LoadGame):
                    if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && !VictoryDefeatScreen.Active)
                    {
                        // The panel later calls the callback with the chosen file name, or with
                        // null or empty when nothing was chosen.
                        FileSelectionPanel.OpenForLoad(PathConfigManager.SaveGameFolder, "oesave",
                            LoadGameCallBack);
                        return true;
                    }
                    return true;
                case (HotKey.HotKeyCommand.SaveGame):
                    if (GameController.CurrentPhase == GameController.GamePhase.PlayerTurn && !VictoryDefeatScreen.Active)
                    {
                        string suggested = GameData.Current.GetSuggestedGameName();
                        FileSelectionPanel.OpenForSave(PathConfigManager.SaveGameFolder, "oesave", 
                            SaveGameCallBack, suggested);
                        return true;
                    }
                    // Unlike LoadGame, a save that could not be opened reports false.
                    return false;
                case (HotKey.HotKeyCommand.MaxSpeed):
                    // Outside order execution this key only hides the advisor's speech window, if
                    // it is showing. During order execution it returns false.
                    if (CurrentScreen != Screen.OrderExecution)
                    {
                        // cancel advice window if it's up
                        if (AdvisorControl.SpeechWindowVisible)
                        {
                            AdvisorControl.HideSpeechWindow();
                        }
                        return true;
                    }
                    return false;
                case (HotKey.HotKeyCommand.PauseMenu):
                    if (CurrentScreen == Screen.Game)
                    {
                        PauseMenu.Open();
                        return true;
                    }
                    return false;
            }

            return false;
        }

		/// <summary>
		/// The setter only calls EnableMapDisplay when the value changes, so setting the current
		/// value has no effect.
		/// </summary>
		public static bool MapDisplayEnabled
		{
			get
			{
				return _mapDisplayEnabled;
			}
			set
			{
				if (value != _mapDisplayEnabled)
				{
					EnableMapDisplay(value);
				}
			}		
		}

		/// <summary>
		/// CreateFadeObject parents the fader under CreateHUD.anchor_CC, so that anchor must exist
		/// before this call.
		/// </summary>
		public static void Init()
		{
			//Add the fade scene object
			CreateFadeObject();
		}

		/// <summary>
		/// Restarts the timer and sets the start alpha: fading to black goes from alpha 0 to 1,
		/// fading in goes from 1 to 0. UpdateFade then moves the alpha each frame.
		/// </summary>
		public static void BeginFade(bool fadeToBlack, float time)
		{
			FadeActive = true;
			fadeTime = time;
			fadeDeltaTime = 0;
			fadeOut = fadeToBlack;

			//Show the fade object
			NGUITools.SetActive(fader.gameObject, true);

			if (fadeOut)
				fader.alpha = 0.0f;
			else
				fader.alpha = 1.0f;

			//Resize the fader clip to the screen size
			int width = UnityEngine.Screen.width;
			// The fader is resized on every fade, so it follows any change in screen resolution.
			int height = UnityEngine.Screen.height;

			fader.width = width;
			fader.height = height;
            fader.ResizeCollider();
		}

		public static void ChangeScreen(Screen newScreen)
		{
			ChangeScreen(newScreen, true);
		}

		public static void ChangeScreen(Screen newScreen, bool useFade)
		{
			if (newScreen == Screen.Transition)
			{
				MyDebug.Error("UI", "Attempting to change to transition screen");
			}

			// NextScreen is set before ScreenClosing fires, so handlers can already read the
			// destination.
			NextScreen = newScreen;

			if (ScreenClosing != null)
			{
				ScreenClosing(newScreen);
			}

			if (useFade)
			{
				float fadeTime;

				// Changes into or out of Settlement take 0.3 s each way, about 0.6 s in total; all
				// other changes take 0.5 s each way, about 1.0 s.
				if (newScreen == Screen.Settlement || CurrentScreen == Screen.Settlement)
					fadeTime = 0.3f;
				else
					fadeTime = 0.5f;

				// Parking on Transition keeps CurrentScreen different from NextScreen, so Update
				// picks the change up once the fade-out ends.
				CurrentScreen = Screen.Transition;
				BeginFade(true, fadeTime);
			}
			else
			{

                // Without a fade, both events fire within this call and the screen is committed
                // immediately.
                if (ScreenOpening != null)
                {
                    ScreenOpening(NextScreen);
                }

				CurrentScreen = NextScreen;
				
                if (ScreenOpened != null)
				{
					ScreenOpened(NextScreen);
				}
			}
		}

        public static void LoadGameCallBack(string fileName)
        {
            // A null name returns before the stack is deselected, leaving the game untouched.
            if (fileName == null) return;

            // make sure stack board unfocused
            StackUIManager.DeselectStack();

            string path = Path.Combine(PathConfigManager.SaveGameFolder, fileName);

            SavedGame savedGame = SaveHelper.LoadGame(path);

            // If loading yields null, only the stack deselection has taken effect.
            if (savedGame != null)
            {
                GameWorldController.LoadGame(savedGame);
                // The camera is snapped to the pose stored in the save before play resumes.
                CameraController.Instance.MoveInstant(savedGame.CameraPosition, savedGame.CameraRotation.eulerAngles);
                GameController.ResumeGame();
            }
        }

        public static void SaveGameCallBack(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;  // Back pressed

            // Only the name without its extension is stored, so "turn5.oesave" becomes "turn5";
            // the full name is still used for the path.
            GameData.Current.FileName = Path.GetFileNameWithoutExtension(fileName);

            string path = Path.Combine(PathConfigManager.SaveGameFolder, fileName);

            SaveHelper.SaveGame(path);
        }

		private void Awake()
		{
 			// A second instance returns here, so it never registers for hotkeys and does not reset
 			// the shared screen state.
 			if (Instance != null)
				return;

			Instance = this;
			CurrentScreen = Screen.None;
			NextScreen = Screen.None;

			_mapDisplayEnabled = true;

            InputManager.RegisterForHotKeyEvents(this, (int)InputManager.Priority.UIController);
		}

		/// <summary>
		/// The fade advances before the screen-change check, so a fade that ends this frame is
		/// acted on in the same frame.
		/// </summary>
		private void Update()
		{
			UpdateFade();

			//Update the global advisor for any advice messages it needs to relay to the player
			Advisor.Update(Time.deltaTime);

			// This is a two-step change. When a fade-out ends, ScreenOpening fires and a fade-in
			// starts, which clears fadeOut. When that fade-in ends, NextScreen is committed and
			// ScreenOpened fires. A handler that changes the screen again has begun a new fade-out,
			// which goes on.
			if (CurrentScreen != NextScreen && !FadeActive)
			{
				// fadeOut still holds the direction of the fade that just ended, so true here
				// means the screen has just gone black.
				if (fadeOut)
				{
                    if (ScreenOpening != null)
                    {
                        ScreenOpening(NextScreen);
                    }

					// The fade-in reuses the fade-out's duration, so both halves take the same
					// time.
					if (!FadeActive)
						BeginFade(false, fadeTime);
				}
				else
				{
					// Reached when the fade-in has ended, or when NextScreen was changed with no
					// fade running.
					CurrentScreen = NextScreen;

					if (ScreenOpened != null)
					{
						ScreenOpened(NextScreen);
					}
				}
			}

			UpdateToolTip();
		}
				
		/// <summary>
		/// Static fade state shared by BeginFade, UpdateFade and Update. fadeOut keeps its value
		/// after a fade ends, because Update reads it to tell which half has just finished.
		/// </summary>
		private static UITexture fader;
		private static float fadeDeltaTime;
		private static float fadeTime;
		private static bool fadeOut;

		/// <summary>
		/// Builds a black full-screen texture on its own NGUI panel under the HUD's centre anchor
		/// and leaves it hidden until BeginFade.
		/// </summary>
		private static void CreateFadeObject()
		{
			Material newMaterial = new Material(Shader.Find("Unlit/Transparent Colored"));
			newMaterial.color = Color.black;

            GameObject go = NGUITools.AddChild(CreateHUD.anchor_CC);

			go.name = "Fader";

			UIPanel panel = go.AddComponent<UIPanel>();
			// A panel depth of 199 keeps the fader drawn above any panel with a lower depth.
			panel.depth = 199;

			fader = NGUITools.AddWidget<UITexture>(go);
			fader.material = newMaterial;
			// The texture content does not matter; the widget's black colour and alpha set what is
			// shown.
			fader.mainTexture = new Texture2D(2, 2);
			fader.color = Color.black;
            fader.alpha = 0f;
			panel.AddWidget(fader);

			fader.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
			fader.transform.localPosition = new Vector3(0.0f, 0.0f, 0.0f);

			// Gives the fader a hit area, which BeginFade resizes to cover the screen.
			fader.gameObject.AddComponent<BoxCollider>();

			//Hide the fade object
			NGUITools.SetActive(fader.gameObject, false);
		}

		/// <summary>
		/// The alpha follows elapsed time divided by duration, capped at 1. For example, 0.2 s into
		/// a 0.5 s fade gives 0.4: alpha 0.4 when fading to black, 0.6 when fading in.
		/// </summary>
		private void UpdateFade()
		{
			if (FadeActive)
			{
				fadeDeltaTime += Time.deltaTime;

				float fadeFactor = fadeDeltaTime / fadeTime;

				if (fadeFactor > 1.0f)
					fadeFactor = 1.0f;

				if (fadeFactor == 1.0f)
				{
					FadeActive = false;

					// After a fade to black the fader stays visible and opaque until the fade-in
					// ends, so the screen swap happens out of sight.
					if (!fadeOut)
					{
						//Hide the fade object
						NGUITools.SetActive(fader.gameObject, false);
					}
				}

				if (!fadeOut)
					fadeFactor = 1.0f - fadeFactor;
								
				fader.alpha = fadeFactor;
			}
		}

		private static void EnableMapDisplay(bool toggle)
		{
            // The camera is cached once. This lets re-enabling reach it after its object was
            // deactivated, since Camera.main only finds enabled cameras.
            if (mainCamera == null)
            {
                mainCamera = Camera.main;
            }

			if (toggle)
			{
				mainCamera.gameObject.SetActive(true);

				//If we have a stack selected, reopen the stack screen for it
				if (StackUIManager.SelectedStack != null)
				{
					StackDisplay.OpenForStack(StackUIManager.SelectedStack);
				}
			}
			else
			{
				mainCamera.gameObject.SetActive(false);
			}

			_mapDisplayEnabled = toggle;
		}

		/// <summary>
		/// Shows a map tooltip after the mouse has been still, with no button held and not over UI,
		/// for about 0.67 s. Any click or movement hides it.
		/// </summary>
		private void UpdateToolTip()
		{
			if (!_mapDisplayEnabled || UIHidden)
			{
				if(toolTipActive)
					HideMapItemToolTip();

				return;
			}

			// This returns before oldMousePosition is updated, so the stored position is not
			// refreshed under touch control.
			if (InputManager.IsTouchControlled)
			{
				return;
			}

			Vector3 currentMousePosition = Input.mousePosition;

			bool mouseClick = Input.GetMouseButton((int)InputManager.MouseButtons.Left)
				|| Input.GetMouseButton((int)InputManager.MouseButtons.Right)
				|| Input.GetMouseButton((int)InputManager.MouseButtons.Middle);

			// Movement is measured between consecutive frames, so any change in position, however
			// small, counts.
			float mouseMovement = (currentMousePosition - oldMousePosition).magnitude;

			oldMousePosition = currentMousePosition;

			if (toolTipActive)
			{
				if ((mouseClick || mouseMovement > 0))
					HideMapItemToolTip();
			}
			else
			{	
				if (!mouseClick && !UICamera.isOverUI && mouseMovement == 0)
				{
					// The first still frame only arms the countdown at 0.67 s; later still frames
					// subtract frame time until it reaches zero or below.
					if (countdownToShow == 0f)
					{
						countdownToShow = 0.67f;
					}
					else
					{
						countdownToShow -= Time.deltaTime;
						if (countdownToShow <= 0f)
						{
							// If the show call returns false, the countdown stays at or below zero
							// and the show is retried on each further still frame.
							toolTipActive = ToolTipHelper.ShowMapItemToolTip(Input.mousePosition);
						}
					}
					
				}
				else
				{
					countdownToShow = 0f;
				}
			}
		}

		private void HideMapItemToolTip()
		{
			OETooltip.Hide();
			toolTipActive = false;

			// Resetting to zero makes the full delay start over before the next tooltip.
			countdownToShow = 0f;
		}				
	}
}
