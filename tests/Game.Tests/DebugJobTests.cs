/*
 * Drives the debug overlay and console as a player would, running the engine one frame at a time
 * with one GUI event or key state per frame. Gui turns clicks, typing and key presses into
 * Event.current and Input state followed by UnityHost.RunFrame. DebugConsole builds on Gui to open
 * the CommandMode page and run a line, reading the reply from CommandManager.m_msg. Each test
 * class shares one StartedGame fixture and runs its bodies inside game.Run, so the overlay's page,
 * the console text and the log lists carry over between tests. Tests that need an untouched
 * overlay build their own StartedGame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.ArtTest;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.DebuggingInfo;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The player's hand on the IMGUI overlays: each event is one frame's GUI event.</summary>
	static class Gui
	{
		/// <summary>
		/// Event.current is set only for the frame run here and is then replaced by a blank Event,
		/// so the next frame's GUI pass does not see the same event again.
		/// </summary>
		public static void Send(Event e)
		{
			Event.current = e;
			UnityHost.RunFrame();
			Event.current = new Event();
		}

		/// <summary>A left click at a point in GUI coordinates (y down), with the mouse button as Input sees it.</summary>
		public static void Click(float x, float y)
		{
			// Input.mousePosition counts y up from the bottom, while GUI coordinates count down
			// from the top. For example, a click at y 245 on a 720-high screen puts the mouse at
			// 475.
			Input.mousePosition = new Vector3(x, Screen.height - y, 0f);
			// The button stays held during the MouseUp frame so Input and the GUI event agree. It
			// is then released, and one more frame lets code that polls Input see the release.
			Input.SetMouseButton(0, true);
			Send(new Event { type = EventType.MouseUp, mousePosition = new Vector2(x, y), button = 0 });
			Input.SetMouseButton(0, false);
			UnityHost.RunFrame();
		}

		public static void Type(string text)
		{
			// Each character is its own KeyDown event in its own frame.
			foreach (char c in text)
				Send(new Event { type = EventType.KeyDown, character = c });
		}

		public static void Key(KeyCode key)
		{
			// Two frames, one with the key down and one after release, so code polling for the
			// press and code polling for the release each get a frame.
			Input.SetKey(key, true);
			UnityHost.RunFrame();
			Input.SetKey(key, false);
			UnityHost.RunFrame();
		}
	}

	/// <summary>The debug console (GUIManager's CommandMode page) as the player types into it.</summary>
	static class DebugConsole
	{
		/// <summary>The CommandMode tab of the overlay, which opens in DebugMode, then a click in its text area.</summary>
		public static void Open()
		{
			// Order matters: the tab click switches the overlay to the CommandMode page, and only
			// then does the click at (100, 400) land in its text area and focus it.
			Gui.Click(180f, 245f);
			Gui.Click(100f, 400f);
		}

		/// <summary>Types a line and presses Enter (the key's KeyDown brings the new line, its KeyUp runs the line); gives the console's reply.</summary>
		public static string Run(string line, KeyCode enter = KeyCode.Return)
		{
			Gui.Type(line);
			Gui.Key(enter);
			// If the line ran nothing, m_msg keeps its earlier value, which is how the tests
			// detect a command that did not run.
			return CommandManager.m_msg;
		}
	}

	[Collection("Game")]
	public class ConsoleJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public ConsoleJobTests(StartedGame game)
		{
			this.game = game;
		}

		/// <summary>
		/// Single throws unless exactly one player is human.
		/// </summary>
		static Player Human => Player.Players.Single(p => p.IsHuman);

		/// <summary>A town of the human player.</summary>
		static Settlement NewTown()
		{
			return new Settlement(SettlementDescription.FindFromID("Chinese Town"), new SPos(60, 60), Human);
		}

		[Fact]
		public void SteamCommandsFailWhileSteamIsNotRunningAndTheAchievementStaysLocked() => game.Run(() =>
		{
			DebugConsole.Open();

			Assert.Equal("Steam not initialized", DebugConsole.Run("UnlockAchievement ACH_Settler"));
			Assert.Equal("Steam not initialized", DebugConsole.Run("SetSteamStat BattlesWon 10"));

			// Besides giving the error reply, neither command may change achievement state: the
			// achievement stays locked and the progress stays 0.
			Assert.False(Achievement.GetFromID("ACH_Settler").Achieved);
			Assert.Equal(0, Achievement.GetFromID("ACH_GreatGeneral").Progress);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void VideoCaptureIsEnabledFromTheConsoleAndStartedWithF12() => game.Run(() =>
		{
			var capture = Camera.main.GetComponent<FrameCapture>();
			// Capture starts disabled. The console command only enables the component, and each
			// F12 press toggles recording.
			Assert.False(capture.enabled);
			DebugConsole.Open();

			Assert.Equal("Video capture enabled. Use key F12 to start and stop recording", DebugConsole.Run("EnableVideoCapture Siege"));
			Gui.Key(KeyCode.F12);

			Assert.Equal("Siege", capture.seqName);
			Assert.True(capture.IsActive());
			Assert.True(Directory.Exists(capture.folder));
			Gui.Key(KeyCode.F12);
			Assert.False(capture.IsActive());
			Time.captureFramerate = 30;
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void ReturnOnAnEmptyLineRunsNothingAndAddMoneyRunsOnceByTheKeypadEnterGivingMoneyThatTheHudShowsAndEndingNoTurn() => game.Run(() =>
		{
			int money = Human.Money;
			DebugConsole.Open();
			// Clearing first leaves the text area empty, so the Return below runs on an empty line
			// and must change nothing.
			Gui.Click(500f, 545f);   // Clear
			Gui.Key(KeyCode.Return);   // on the empty line

			DebugConsole.Run("AddMoney 250", KeyCode.KeypadEnter);

			// Money rising by exactly 250 shows the line ran once, even though Enter passes
			// through both a down frame and an up frame.
			Assert.Equal(money + 250, Human.Money);
			Assert.Null(GameObject.Find("Panel_ConfirmationOptionLrg(Clone)"));   // End Turn's research warning
			Assert.Equal(Human.Money.ToString(), GameObject.Find("Label Money").GetComponent<UILabel>().text);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void ReturnInTheNewConsoleBeforeItsTextAreaIsClickedRunsNothing()
		{
			// A fresh StartedGame is used instead of the shared fixture, so this overlay has never
			// had its text area clicked.
			new StartedGame().Run(ReturnInTheUnfocusedConsole);
		}

		static void ReturnInTheUnfocusedConsole()
		{
			Gui.Click(180f, 245f);   // the CommandMode tab; the text area is not clicked, so Return brings no new line
			Gui.Key(KeyCode.Return);

			Assert.Empty(StartedGame.Errors);
		}

		[Fact]
		public void SetPeasantLocalUnrestActsOnTheSettlement() => game.Run(() =>
		{
			Settlement town = NewTown();
			DebugConsole.Open();

			Assert.Equal("Peasant unrest set to 7", DebugConsole.Run("SetPeasantLocalUnrest 7"));

			// PeasantFactors is indexed by the enum value cast to int.
			Assert.Equal(7f, town.Unrest.PeasantFactors[(int)UnrestManager.PeasantUnrestFactors.LocalFactors]);
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void DoEventMakesTheEventHappenInTheNamedSettlement() => game.Run(() =>
		{
			// The town's owner is an AI the human knows, so the flood yields an
			// OtherFactionEventMessage among the human's messages.
			Player ai = Player.Players.First(p => p.IsAI && Human.Relations.Known(p));
			Settlement town = new Settlement(SettlementDescription.FindFromID("Chinese Town"), new SPos(62, 60), ai);
			RandomEvent flood = RandomEvent.GetFromID("Flood");
			Hud.Click("Tab_Events");
			DebugConsole.Open();

			DebugConsole.Run("DoEvent Flood " + town.Name);

			Assert.Equal(flood.Effects.Select(e => e.Type), town.EventEffects.Select(r => r.Effect));
			Assert.All(town.EventEffects, r => Assert.Same(flood, r.Event));
			// m_WarnList is a list of lists; it is flattened to check that no warning about an
			// unsuitable effect was logged.
			Assert.DoesNotContain(MyDebug.m_WarnList.SelectMany(l => l), d => d.m_msg.StartsWith("Unsuitable event effect"));
			Hud.OpenMessage(Human.Messages.OfType<OtherFactionEventMessage>().Single());   // its row is in the list at once
			Assert.Equal(ai.Faction.FullName, Hud.Label("Panel_CenterNotificationEventTP(Clone)", "Faction Label 1"));
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void GridOnAfterAltGShowsTheGridAgain() => game.Run(() =>
		{
			Hud.Key(KeyCode.G, KeyCode.LeftAlt);
			if (MapPatch.GridEnabled)   // it started off (a saved setting): Alt+G once more
				Hud.Key(KeyCode.G, KeyCode.LeftAlt);
			DebugConsole.Open();

			// The grid is off at this point, so the reply and GridEnabled together show that the
			// command itself turned it on.
			Assert.Equal("Hex grid On", DebugConsole.Run("Grid On"));
			Assert.True(MapPatch.GridEnabled);
		});

		[Fact]
		public void PutBuildingOnPlacementDotsPlacesBuildingsOnTheGrasslandsDots() => game.Run(() =>
		{
			DebugConsole.Open();

			string reply = DebugConsole.Run("PutBuildingOnPlacementDots Watchtower 255 0 0");

			// Buildings are found by their clone name. Distinct on their positions catches two
			// buildings placed on one dot, and the reply's count must match what is in the scene.
			Vector3[] placed = Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>().Where(o => o.name == "Watchtower(Clone)").Select(o => o.transform.position).ToArray();
			Assert.NotEmpty(placed);
			Assert.Equal(placed.Length, placed.Distinct().Count());   // one building per dot
			Assert.Equal("Placed " + placed.Length + " Items", reply);
			Assert.Empty(StartedGame.Errors);
		});
	}

	[Collection("Game")]
	public class DebugOverlayJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public DebugOverlayJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TheBackquoteKeyReopensTheClosedOverlayAndATypedCommandRuns() => game.Run(() =>
		{
			DebugConsole.Open();
			Gui.Click(690f, 222f);   // the close icon of the 715-wide command window
			string before = CommandManager.m_msg;
			// With the window closed, the typed line runs nothing and the previous reply stays.
			DebugConsole.Run("CountWords");
			Assert.Equal(before, CommandManager.m_msg);

			Gui.Key(KeyCode.BackQuote);
			// Reopening does not focus the text area, so it is clicked again before typing.
			Gui.Click(100f, 400f);

			Assert.StartsWith("Total Word Count = ", DebugConsole.Run("CountWords"));
			// The most recent command is the first line of RecentCmd.txt, stored with a trailing
			// space.
			Assert.Equal("CountWords ", File.ReadLines(Path.Combine(PathConfigManager.ConfigDataFolder, "RecentCmd.txt")).First());
			Assert.Empty(StartedGame.Errors);
		});

		[Fact]
		public void AWarningTheEngineLogsIsListedInTheLogViewerCutBeforeItsFileName() => game.Run(() =>
		{
			int warnings = MyDebug.m_numWarning;

			// The logged text is cut where the file part begins, keeping the space before it.
			Debug.LogWarning("Texture not found File Terrain/Grass.png");

			Assert.Equal(warnings + 1, MyDebug.m_numWarning);
			// The new entry is the last one in the global list, tagged with the engine's area and
			// the warning type.
			DebugInfo entry = MyDebug.m_globalDebugList.Last();
			Assert.Equal("Texture not found ", entry.m_msg);
			Assert.Equal("Unity Debug", entry.m_area);
			Assert.Equal("Warning", entry.m_type);
		});
	}

	[Collection("Game")]
	public class LogViewerJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public LogViewerJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void AClickedRowOfTheLogViewerShowsItsEntryAndTheMinimiseIconShrinksTheOverlay() => game.Run(() =>
		{
			Debug.LogWarning("Tower not found");
			Debug.LogWarning("Wall not found");
			GUIManager overlay = Object.FindObjectOfType<GUIManager>();
			// The current page object is read from the overlay's m_curpage field, because the
			// click changes that page's highlight index and dest.
			object page = Inspector.Get<object>(overlay, "m_curpage");

			Gui.Click(200f, 337f);   // the second row of the list, 100 px down the window at (0, 200)

			DebugInfo entry = MyDebug.m_globalDebugList[1];
			Assert.Equal(1, Inspector.Get<int>(page, "m_hilightIndex"));
			// The detail text is the entry's message followed by its destination.
			Assert.Equal(entry.m_msg + entry.m_debugdest, Inspector.Get<string>(page, "dest"));
			Gui.Click(359f, 222f);   // the minimise icon
			// Minimising shrinks the overlay's width to 240.
			Assert.Equal(240f, overlay.m_guixsize);
			Assert.Empty(StartedGame.Errors);
		});
	}
}
