/*
 * Static controller for the main menu screen, which can start a preset scenario, begin a new
 * campaign through faction selection, or quit. Open stores the scenario loader, map name and
 * season, builds the nine panels and the handlers once, and then requests the main menu screen.
 * Panel visibility follows UIManager.ScreenOpening. The play button only arms a flag; the scenario
 * actually loads when that handler sees another screen replace this menu.
 */
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Sound;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UI.NGUI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.FrontEnd
{
	internal class DemoMenu
	{
		public static void Open(ScenarioTest sct, string mapName, SeasonType season)
		{
			// Overwritten on every call, even after initialization, and read later by BeginDemo.
			scenTest = sct;
			nameForMap = mapName;
			startSeason = season;
			if (initialized == false)
			{
				Init();
			}
			if (open == false)
			{
				UIManager.ChangeScreen(UIManager.Screen.FE_MainMenu);
			}
		}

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
			// On wide layouts three panels use their _Wide prefab variants; the other six are the
			// same for both layouts.
			bool wide = QualityManager.UseWideLayout();
			string panelName = wide ? "UI/Front End Panels/Demo/Panel_Bottom RightButtons_Wide" : "UI/Front End Panels/Demo/Panel_Bottom RightButtons";
			buttonPanel = CreateHUD.LoadAndAttachPanel(panelName, CreateHUD.anchor_BR);
			string panelName2 = "UI/Front End Panels/Demo/Panel_BottomBorder";
			bottomBorderPanel = CreateHUD.LoadAndAttachPanel(panelName2, CreateHUD.anchor_BC);
			string panelName3 = "UI/Front End Panels/Demo/Panel_TopBorder";
			topBorderPanel = CreateHUD.LoadAndAttachPanel(panelName3, CreateHUD.anchor_TC);
			string panelName4 = "UI/Front End Panels/Demo/Panel_BottomRightBuildText";
			buildTextPanel = CreateHUD.LoadAndAttachPanel(panelName4, CreateHUD.anchor_BR);
			string panelName5 = "UI/Front End Panels/Demo/Panel_CenterBG";
			backgroundPanel = CreateHUD.LoadAndAttachPanel(panelName5, CreateHUD.anchor_CC);
			string panelName6 = "UI/Front End Panels/Demo/Panel_LeftBlackGradient";
			leftGradientPanel = CreateHUD.LoadAndAttachPanel(panelName6, CreateHUD.anchor_ML);
			string panelName7 = "UI/Front End Panels/Demo/Panel_RightBlackGradient";
			rightGradientPanel = CreateHUD.LoadAndAttachPanel(panelName7, CreateHUD.anchor_MR);
			string panelName8 = wide ? "UI/Front End Panels/Demo/Panel_LeftPortrait_Wide" : "UI/Front End Panels/Demo/Panel_LeftPortrait";
			portraitPanel = CreateHUD.LoadAndAttachPanel(panelName8, CreateHUD.anchor_BL);
			string panelName9 = wide ? "UI/Front End Panels/Demo/Panel_Top RightLogo_Wide" : "UI/Front End Panels/Demo/Panel_Top RightLogo";
			logoPanel = CreateHUD.LoadAndAttachPanel(panelName9, CreateHUD.anchor_TR);
		}

		private static void InitComponents()
		{
			// The buttons are bound as UISprite components, and their GameObjects receive the
			// click listeners.
			playButton = buttonPanel.GetComponentInChild<UISprite>("Image Button Play", true);
			quitButton = buttonPanel.GetComponentInChild<UISprite>("Image Button Quit", true);
			newButton = buttonPanel.GetComponentInChild<UISprite>("Image Button New", true);
			buildLabel = buildTextPanel.GetComponentInChild<UILabel>("Label", true);
			UILabel componentInChild = buttonPanel.GetComponentInChild<UILabel>("Label (Play)", true);
			UILabel componentInChild2 = buttonPanel.GetComponentInChild<UILabel>("Label (Quit)", true);
			buildLabel.text = "Oriental Empires Development Build 17 December 2014";
			EventListenerEx.Get(playButton.gameObject).onClick += PlayButtonHandler;
			EventListenerEx.Get(quitButton.gameObject).onClick += QuitButtonHandler;
			EventListenerEx.Get(newButton.gameObject).onClick += NewButtonHandler;
		}

		private static void UIManager_ScreenOpening(UIManager.Screen next)
		{
			if (next == UIManager.Screen.FE_MainMenu)
			{
				if (open == false)
				{
					EnablePanels(true);
					UIManager.MapDisplayEnabled = false;
					open = true;
				}
			}
			else if (open)
			{
				EnablePanels(false);
				open = false;
				// Starting the game waits until the menu has been hidden, and happens only while
				// the flag is set.
				if (beginDemoOnScreenClose)
				{
					BeginDemo();
				}
			}
		}

		private static void PlayButtonHandler(GameObject go)
		{
			// Set before the screen change so the flag is already true when the screen-opening
			// handler closes this menu.
			beginDemoOnScreenClose = true;
			Sound2D.PlayUI("EndTurn");
			UIManager.ChangeScreen(UIManager.Screen.Game);
			// Starts the ambient sound set only if it is not already playing.
			SoundManager.StartSetIfNotPlaying("Ambient", true, false);
		}

		private static void NewButtonHandler(GameObject go)
		{
			// Cleared so that moving to faction selection hides the menu without starting the
			// preset scenario.
			beginDemoOnScreenClose = false;
			Sound2D.PlayUI("EndTurn");
			PlayerSettings.Instance.fogOfWar = true;
			FactionSelectScreen.Open("Grand Campaign");
		}

		private static void QuitButtonHandler(GameObject go)
		{
			beginDemoOnScreenClose = false;
			// Application.Quit has no effect in the Unity editor.
			Application.Quit();
		}

		/// <summary>
		/// Unlike the custom map screen, this does not switch on the shared front-end panels.
		/// </summary>
		private static void EnablePanels(bool toggle)
		{
			NGUITools.SetActive(buttonPanel, toggle);
			NGUITools.SetActive(buildTextPanel, toggle);
			NGUITools.SetActive(bottomBorderPanel, toggle);
			NGUITools.SetActive(topBorderPanel, toggle);
			NGUITools.SetActive(backgroundPanel, toggle);
			NGUITools.SetActive(leftGradientPanel, toggle);
			NGUITools.SetActive(rightGradientPanel, toggle);
			NGUITools.SetActive(portraitPanel, toggle);
			NGUITools.SetActive(logoPanel, toggle);
		}

		private static void BeginDemo()
		{
			// Fog of war is off for the preset scenario, whereas the new-game and custom paths
			// switch it on.
			PlayerSettings.Instance.fogOfWar = false;
			// Loads the scenario from the stored map name and season before the game controller
			// begins. The map display, turned off when the menu opened, is re-enabled at the end.
			scenTest.LoadFromScenario(nameForMap, startSeason);
			Irrelevant.Assets.Scripts.CoreGame.GameController.BeginGame();
			UIManager.MapDisplayEnabled = true;
		}

		private static bool initialized;

		private static bool open;

		private static GameObject buttonPanel;

		private static GameObject buildTextPanel;

		private static GameObject bottomBorderPanel;

		private static GameObject topBorderPanel;

		private static GameObject backgroundPanel;

		private static GameObject leftGradientPanel;

		private static GameObject rightGradientPanel;

		private static GameObject portraitPanel;

		private static GameObject logoPanel;

		private static UISprite quitButton;

		private static UISprite playButton;

		private static UISprite newButton;

		private static UILabel buildLabel;

		private static ScenarioTest scenTest;

		private static string nameForMap;

		private static SeasonType startSeason;

		/// <summary>
		/// Set true only by the play button and set false by new game and quit.
		/// </summary>
		private static bool beginDemoOnScreenClose;
	}
}
