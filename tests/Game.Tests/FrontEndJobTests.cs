/*
 * Drives the program's front end as a player would. Each Fact hands a static method to
 * FreshProgram.Run, which calls it in a newly loaded copy of the game. That method starts the
 * scene through Playing with "key=value" settings, clicks NGUI objects found by name, presses
 * keys, and asserts on UIManager's screen and the game's state. Playing keeps player data in one
 * folder: Start empties it and Again keeps it, so a later program can read what an earlier one
 * saved.
 */
using System;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// A player at the program: starts it as the example does, with PlayerPrefs of its own (in the
	/// test output), clicks NGUI buttons (UICamera.Notify) and presses keys, and lets the game run
	/// over a second at the captured frame rate after each, so screen changes fade through.
	/// </summary>
	static class Playing
	{
		/// <summary>
		/// Shared by every run in the process; Start deletes it, and Again reuses what the last run
		/// wrote there.
		/// </summary>
		static readonly string PlayerData = Path.Combine(AppContext.BaseDirectory, "Player data");

		public static void Start(params string[] settings)
		{
			if (Directory.Exists(PlayerData))
				Directory.Delete(PlayerData, true);
			Again(settings);
		}

		/// <summary>A new start that finds the player's data as the last run left it.</summary>
		public static void Again(params string[] settings)
		{
			Application.persistentDataPath = PlayerData;
			// "scenario=Grand Campaign" gives the key "scenario" and the value "Grand Campaign". A
			// setting without '=' throws IndexOutOfRangeException, and a repeated key makes
			// ToDictionary throw. A value holding '=' is cut there, so "a=b=c" gives "b".
			Example.Scene.Load(settings.ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1]));
			// Each frame then advances game time by 1/30 s however long it takes, so the 60 frames
			// below are two seconds of game time.
			Time.captureFramerate = 30;
			Frames(60);
		}

		public static void Frames(int n)
		{
			for (int i = 0; i < n; i++)
				UnityHost.RunFrame();
		}

		/// <summary>The active object of that name (the one a player sees).</summary>
		public static GameObject Shown(string name) { return GameObject.Find(name); }

		public static void Click(string name) { Click(Shown(name)); }

		/// <summary>The button of that name on the shown panel of that name (another panel may have one of the name).</summary>
		public static void Click(string panel, string name) { Click(ObjectHelper.GetChildByName(Shown(panel), name)); }

		/// <summary>
		/// The null check makes a missing button fail at the click itself. The 30 frames after
		/// OnClick are one second of game time, for the screen change to finish.
		/// </summary>
		public static void Click(GameObject button)
		{
			Assert.NotNull(button);
			UICamera.Notify(button, "OnClick", null);
			Frames(30);
		}

		/// <summary>Press and release: the key is held for a frame (its GUI events come with Input.SetKey).</summary>
		public static void Key(KeyCode key)
		{
			// The key is down for exactly one frame, so the game sees the press in one frame and
			// the release in the next.
			Input.SetKey(key, true);
			Frames(1);
			Input.SetKey(key, false);
			Frames(30);
		}

		/// <summary>The shown label of that name with that text.</summary>
		public static UILabel Label(string name, string text)
		{
			return UnityEngine.Object.FindObjectsOfType(typeof(UILabel)).Cast<UILabel>().First(l => l.name == name && l.text == text);
		}
	}

	[Collection("Game")]
	public class FrontEndJobTests
	{
		/// <summary>
		/// Each Fact only names a method for FreshProgram.Run. That method must be static and take
		/// no arguments, and it may be private, since Run also looks up non-public methods.
		/// </summary>
		[Fact]
		public void TheDemoTitleScreensPlayStartsTheDemoScenario() { FreshProgram.Run(typeof(FrontEndJobTests), nameof(DemoPlay)); }

		/// <summary>
		/// From the main menu, one click on Play must open the map with the scenario's factions in
		/// play, the first of them the human's, and the camera on a town the human owns.
		/// </summary>
		static void DemoPlay()
		{
			Playing.Start("SkipFrontEnd=false", "scenario=Grand Campaign");
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
			Assert.False(UIManager.MapDisplayEnabled);

			Playing.Click("Image Button Play");

			Assert.Null(Playing.Shown("Image Button Play"));
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.True(UIManager.MapDisplayEnabled);
			Assert.False(PlayerSettings.Instance.fogOfWar);
			Assert.Equal(1, GameController.CurrentTurn);
			// Sequence equality checks count and order, so the active non-bandit players must
			// follow the scenario's faction list one for one.
			Assert.Equal(Scenario.Current.Factions.Select(f => f.ID), Player.Players.Where(p => p.Active && !p.Faction.IsBandit).Select(p => p.Faction.ID));
			Assert.Equal(Scenario.Current.Factions[0].ID, Player.Players.Single(p => p.IsHuman).Faction.ID);
			Assert.Equal(Player.Players.Single(p => p.IsHuman), TownInView().Owner);
		}

		/// <summary>The town at the middle of the screen, shown on the map.</summary>
		static Settlement TownInView()
		{
			// A ray from the screen's middle, (960, 540) on a 1920 x 1080 screen, finds the map
			// square under it; Settlement.Map.Get then gives the settlement on that square.
			Settlement town = Settlement.Map.Get(SMap.Current.GetRayIntersectionSquare(Camera.main.ScreenPointToRay(new Vector3(Screen.width / 2f, Screen.height / 2f, 0f))));
			Assert.NotNull(town?.Avatar);
			return town;
		}

		[Fact]
		public void TheMainMenuOpensItsScreensAndQuits() { FreshProgram.Run(typeof(FrontEndJobTests), nameof(MainMenuButtons)); }

		/// <summary>
		/// Each screen opened is left by its own Back or Exit, so every next button is looked for
		/// on the main menu again; the steps follow a player's path.
		/// </summary>
		static void MainMenuButtons()
		{
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);

			Playing.Click("Image Button Options");
			Assert.Equal(UIManager.Screen.FE_Settings, UIManager.CurrentScreen);
			Assert.Null(Playing.Shown("Image Button Options"));
			Playing.Click("Image Button Back");
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);

			Playing.Click("Image Button Load");
			Assert.NotNull(Playing.Shown("Panel_Load_Save(Clone)"));
			Playing.Click("Button Exit");
			Assert.Null(Playing.Shown("Panel_Load_Save(Clone)"));

			Playing.Click("Image Button Single Player");
			Assert.Equal(UIManager.Screen.FE_GameTypeSelect, UIManager.CurrentScreen);
			Assert.Null(Playing.Shown("Image Button Single Player"));
			Playing.Click("Image Button GrandCampaign");
			Playing.Click("Image Button Back");
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);

			Assert.False(UnityHost.QuitRequested);
			Playing.Click("Image Button Quit");
			Assert.True(UnityHost.QuitRequested);
		}

		[Fact]
		public void AGrandCampaignStartsWithThePickedFactionDifficultyAndTurnLimit() { FreshProgram.Run(typeof(FrontEndJobTests), nameof(GrandCampaign)); }

		static void GrandCampaign()
		{
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Playing.Click("Image Button Single Player");
			Playing.Click("Image Button GrandCampaign");
			Assert.Equal(UIManager.Screen.FE_FactionSelect, UIManager.CurrentScreen);

			string chu = Faction.GetFromID("Chu").FullName;
			// The faction's row is the parent of the label showing its full name; the click goes
			// to that row's background sprite.
			Playing.Click(ObjectHelper.GetChildByName(Playing.Label("Label (Faction Name)", chu).transform.parent.gameObject, "Sprite_TemplateBG"));
			Assert.Equal(chu, Playing.Label("Label (SelectedFactionName)", chu).text);
			UIPopupList difficulty = Playing.Shown("Drop Down Difficulty").GetComponent<UIPopupList>();
			// Setting the value by index relies on the items following DifficultyLevel's values in
			// order.
			difficulty.value = difficulty.items[(int)DifficultyLevel.Hard];
			// One increase click must bring the turn-limit field to 350, which GameData's
			// TurnLimit must then hold.
			Playing.Click("Sprite (Increase)");
			Assert.Equal("350", Playing.Shown("NumberField_Misc").GetComponent<UILabel>().text);
			Playing.Click("Image Button PlayGame");

			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.True(UIManager.MapDisplayEnabled);
			Assert.Equal(1, GameController.CurrentTurn);
			Assert.Equal("Chu", Player.Players.Single(p => p.IsHuman).Faction.ID);
			Assert.Equal(new[] { "Qin", "Chu", "Qi", "Yan" }, Player.Players.Where(p => p.Active && !p.Faction.IsBandit).Select(p => p.Faction.ID));
			Assert.Equal(DifficultyLevel.Hard, GameData.Current.DifficultyLevel);
			Assert.Equal(350, GameData.Current.TurnLimit);
			Assert.Equal("Chu", TownInView().Owner.Faction.ID);

			SaveJobTests.EndTurn();
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);   // no victory or defeat screen
			Assert.False(GameData.Current.GameHasBeenWonOutright);
			// Distinct keeps first-seen order, so after a turn each of the four must still own a
			// settlement and no other faction any, first seen in this order.
			Assert.Equal(new[] { "Qin", "Chu", "Qi", "Yan" }, Settlement.Settlements.Select(s => s.Owner.Faction.ID).Distinct());
		}

		/// <summary>
		/// The runs go in order. Settings begins with Start, which empties the player data, and
		/// SettingsKept begins with Again, which keeps it, so the second program sees only what the
		/// first saved.
		/// </summary>
		[Fact]
		public void TheSettingsScreenChangesQualityResolutionVolumeAndGameOptionsKeptForTheNextStart()
		{
			FreshProgram.Run(typeof(FrontEndJobTests), nameof(Settings));
			FreshProgram.Run(typeof(FrontEndJobTests), nameof(SettingsKept));
		}

		static void Settings()
		{
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Playing.Click("Image Button Options");

			UIPopupList quality = Playing.Shown("Drop Down Rendering").GetComponent<UIPopupList>();
			// QualityManager is read with no frames run, so the new level must apply as soon as
			// the value is set.
			quality.value = quality.items[(int)QualityManager.QualityLevel.Fast];
			Assert.Equal(QualityManager.QualityLevel.Fast, QualityManager.CurrentLevel);
			UIPopupList resolution = Playing.Shown("Drop Down Resolution").GetComponent<UIPopupList>();
			resolution.value = resolution.items.Last();
			Assert.Equal(resolution.items.Last(), Screen.width + " x " + Screen.height);

			Playing.Click("Tab Audio");
			Playing.Shown("Slider MasterVolume").GetComponent<UISlider>().value = 0.25f;
			Assert.Equal(0.25f, PlayerSettings.Instance.MasterVolume);

			Playing.Click("Tab Game");
			Playing.Shown("Toggle HexGrid").GetComponent<UIToggle>().value = false;
			Assert.False(PlayerSettings.Instance.showHexGrid);
			UIPopupList difficulty = Playing.Shown("Drop Down AILevel").GetComponent<UIPopupList>();
			difficulty.value = difficulty.items[(int)DifficultyLevel.Easy];
			Playing.Click("Image Button Back");

			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
			Assert.Equal(0.25f, PlayerPrefs.GetFloat("SoundMasterVolume"));
			Assert.Equal(0, PlayerPrefs.GetInt("DefaultShowGrid"));
			Assert.Equal((int)DifficultyLevel.Easy, PlayerPrefs.GetInt("DefaultDifficulty"));
		}

		static void SettingsKept()
		{
			Playing.Again("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Assert.Equal(QualityManager.QualityLevel.Fast, QualityManager.CurrentLevel);
			// The first run's last resolution item must be 1920 x 1080 for the second start to
			// come up at that size.
			Assert.Equal((1920, 1080), (Screen.width, Screen.height));
		}

		[Fact]
		public void TheStartOnANewMachineWhoseHomeIsEmptyLogsNoError() { FreshProgram.Run(typeof(FrontEndJobTests), nameof(NewMachine)); }

		/// <summary>
		/// Unlike Playing, this start sets no data path, so the game must find one under HOME,
		/// which points at a new empty folder.
		/// </summary>
		static void NewMachine()
		{
			string home = Path.Combine(AppContext.BaseDirectory, "Empty home"), was = Environment.GetEnvironmentVariable("HOME");
			if (Directory.Exists(home))
				Directory.Delete(home, true);
			Directory.CreateDirectory(home);
			int errors = 0;
			UnityHost.Logged += (text, type) => { if (type == LogType.Error || type == LogType.Exception) errors++; };
			// HOME is process-wide; the finally block restores it even when loading throws.
			Environment.SetEnvironmentVariable("HOME", home);
			try
			{
				Example.Scene.Load(new System.Collections.Generic.Dictionary<string, string>());
				Time.captureFramerate = 30;
				Playing.Frames(60);
			}
			finally { Environment.SetEnvironmentVariable("HOME", was); }
			Assert.Equal(0, errors);
			Assert.StartsWith(home, Application.persistentDataPath);
		}

		[Fact]
		public void ACustomGameStartsOnAGeneratedMapOfTheChosenSize() { FreshProgram.Run(typeof(FrontEndJobTests), nameof(CustomGame)); }

		static void CustomGame()
		{
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Playing.Click("Image Button Single Player");
			Playing.Click("Image Button CustomGame");
			Assert.Equal(UIManager.Screen.FE_CustomMapSetup, UIManager.CurrentScreen);
			UIPopupList size = Playing.Shown("Drop Down MapSize").GetComponent<UIPopupList>();
			// Item 1 of the drop-down and StandardMapSizes[1] must be the same size, since the map
			// is compared with that entry.
			size.value = size.items[1];
			Playing.Click("Image Button PlayGame");
			Assert.Equal(UIManager.Screen.FE_FactionSelect, UIManager.CurrentScreen);
			string qi = Faction.GetFromID("Qi").FullName;
			Playing.Click(ObjectHelper.GetChildByName(Playing.Label("Label (Faction Name)", qi).transform.parent.gameObject, "Sprite_TemplateBG"));
			Playing.Click("Image Button PlayGame");

			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.Equal(1, GameController.CurrentTurn);
			MapGenerationData.MapSize small = MapGenerationData.StandardMapSizes[1];
			Assert.Equal((small.Width, small.Height), (SMap.Current.Width, SMap.Current.Height));
			Assert.Equal("Qi", Player.Players.Single(p => p.IsHuman).Faction.ID);
			Player[] playing = Player.Players.Where(p => p.Active && !p.Faction.IsBandit).ToArray();
			Assert.Equal(new[] { "Qin", "Chu", "Qi", "Yan" }, playing.Select(p => p.Faction.ID));
			// Each playing player must own its capital and have at least one unit stack at turn 1.
			Assert.All(playing, p => Assert.Equal(p, p.Capital.Owner));
			Assert.All(playing, p => Assert.NotEmpty(UnitStack.OfPlayer(p)));
		}
	}
}
