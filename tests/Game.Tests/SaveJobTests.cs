/*
 * End-to-end tests of saving, loading, Continue, a broken save and the pause menu. Each [Fact]
 * runs its static body in a fresh program through FreshProgram.Run, so every body starts the game
 * over from new statics. GameState gives a text snapshot that is taken before saving and compared
 * after loading. Money is changed in between, so that an equal snapshot proves the load restored
 * it. EndTurn and LoadFromThePauseMenu drive the UI one frame at a time.
 */
using System;
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.Data_Management;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class SaveJobTests
	{
		/// <summary>Who plays, the turn, each player's money and each stack's place and units.</summary>
		static string GameState()
		{
			// The stacks are listed in the order UnitStack.OfPlayer returns them, so that order
			// must be the same after a load for the snapshots to match.
			return "turn " + GameController.CurrentTurn + "; " + string.Join("; ", Player.Players.Select(p =>
				p.Faction.ID + (p.IsHuman ? " (human)" : "") + " " + p.Money + " [" +
				string.Join(", ", UnitStack.OfPlayer(p).Select(s => s.LastMapPos + " " + string.Join("+", s.Units.Select(u => u.UnitType.ID)))) + "]"));
		}

		/// <summary>
		/// Once the player's turn has come, End Turn, yes to its warnings, fast forward through the
		/// orders, until the next turn's planning is on screen (the fade to the map may end after
		/// the AI's turn: keys wait for it).
		/// </summary>
		internal static void EndTurn()
		{
			// The current turn is kept so the loop can wait for a later one.
			int turn = GameController.CurrentTurn;
			Hud.UntilPlayerTurn();
			UICamera.Notify(Playing.Shown("Image Button EndTurn"), "OnClick", null);
			// The loop runs at most 3000 frames. It stops once the turn has advanced, the phase is
			// PlayerTurn and the game screen is shown. If the bound runs out it simply returns,
			// and callers check the turn afterwards.
			for (int i = 0; i < 3000 && !(GameController.CurrentTurn > turn && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn
				&& UIManager.CurrentScreen == UIManager.Screen.Game); i++)
			{
				// Either confirmation panel is answered with its tick in any frame where it is
				// shown.
				foreach (string warning in new[] { "Panel_ConfirmationOptionLrg(Clone)", "Panel_ConfirmationOptionLrgDontShow(Clone)" })
					if (Playing.Shown(warning) != null)
						UICamera.Notify(ObjectHelper.GetChildByName(Playing.Shown(warning), "Image Button PaperTick"), "OnClick", null);
				// Fast forward is clicked only on the order execution screen while the game speed
				// is 0.
				if (UIManager.CurrentScreen == UIManager.Screen.OrderExecution && GameController.GameSpeed == 0)
					UICamera.Notify(Playing.Shown("Image Button BattleFastForwardButton"), "OnClick", null);
				Playing.Frames(1);
			}
		}

		/// <summary>The pause menu's Load, the saved game's row, then Load on the file panel.</summary>
		static void LoadFromThePauseMenu(string name)
		{
			Playing.Key(KeyCode.Escape);
			Playing.Click("Image Button Load");
			// The save's row is found through the label that shows its name. The click goes to the
			// ButtonBG child of that label's parent.
			Playing.Click(ObjectHelper.GetChildByName(Playing.Label("Label Name", name).transform.parent.gameObject, "ButtonBG"));
			Playing.Click("Image Button LoadSave");
		}

		[Fact]
		public void TheGameSavedFromThePauseMenuLoadsBack() { FreshProgram.Run(typeof(SaveJobTests), nameof(SaveAndLoad)); }

		static void SaveAndLoad()
		{
			Playing.Start();
			Hud.UntilPlayerTurn();
			string name = GameData.Current.GetSuggestedGameName();
			// The full path allows comparison with the base directory. Deleting any earlier file
			// means the ReadLines below can only see this save.
			string path = Path.GetFullPath(Path.Combine(PathConfigManager.SaveGameFolder, name + ".oesave"));
			Assert.StartsWith(AppContext.BaseDirectory, path);   // under the test output (the current folder), not in the repo
			File.Delete(path);
			string saved = GameState();

			Playing.Key(KeyCode.Escape);
			Playing.Click("Image Button Save");
			// The save panel's name field starts filled with the suggested name.
			Assert.Equal(name, Playing.Shown("Label Name").GetComponent<UIInput>().value);
			Playing.Click("Image Button LoadSave");

			Assert.StartsWith(SavedGame.MAGIC_STRING, File.ReadLines(path).First());
			// Adding 1000 makes the state differ, and NotEqual proves it does. The equal snapshot
			// after the load then shows the load restored it.
			Player.Players.Single(p => p.IsHuman).AddMoney(IncomeSummary.Source.Starting, 1000);
			Assert.NotEqual(saved, GameState());

			LoadFromThePauseMenu(name);

			Assert.Equal(saved, GameState());
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
		}

		[Fact]
		public void AGameLoadedAfterTheRenderingQualityWasRaisedInThePauseMenuLoadsBack() { FreshProgram.Run(typeof(SaveJobTests), nameof(LoadAfterQualityRaised)); }

		/// <summary>The game's soldier models are pooled by quality level: Good keeps 500, Fantastic 800.</summary>
		static void LoadAfterQualityRaised()
		{
			Playing.Start();
			Hud.UntilPlayerTurn();
			string name = GameData.Current.GetSuggestedGameName();
			File.Delete(Path.Combine(PathConfigManager.SaveGameFolder, name + ".oesave"));
			string saved = GameState();
			Playing.Key(KeyCode.Escape);
			Playing.Click("Image Button Save");
			Playing.Click("Image Button LoadSave");

			Playing.Key(KeyCode.Escape);
			Playing.Click("Image Button Settings");
			Playing.Click("Tab Video");
			UIPopupList quality = Playing.Shown("Drop Down Rendering").GetComponent<UIPopupList>();
			// The item is picked by the enum's value as an index, so the popup's items are in the
			// enum's order.
			quality.value = quality.items[(int)QualityManager.QualityLevel.Fantastic];
			Playing.Key(KeyCode.Escape);
			Assert.Equal(QualityManager.QualityLevel.Fantastic, QualityManager.CurrentLevel);

			LoadFromThePauseMenu(name);

			Assert.Equal(saved, GameState());
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
		}

		[Fact]
		public void ContinueLoadsTheAutosaveOfTheGameLeftAtTurnTwo() { FreshProgram.Run(typeof(SaveJobTests), nameof(Continue)); }

		static void Continue()
		{
			// These options make the game start at the front end, so the body clicks through the
			// menus to a new game.
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Playing.Click("Image Button Single Player");
			Playing.Click("Image Button GrandCampaign");
			Playing.Click("Image Button PlayGame");
			// Deleting the autosave first means its existence after EndTurn proves the new turn
			// wrote it.
			File.Delete(PathConfigManager.AutosaveFilePath);
			EndTurn();
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.True(File.Exists(PathConfigManager.AutosaveFilePath));   // the new turn's
			string left = GameState();

			Playing.Key(KeyCode.Escape);
			Playing.Click("Image Button Quit");
			Playing.Click("Panel_ConfirmationOption(Clone)", "Image Button PaperTick");
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
			// ChangeExtension with null strips ".oesave", so a path X.oesave becomes X~1.oesave.
			// This is the quit's save, kept alongside the turn's autosave.
			Assert.True(File.Exists(Path.ChangeExtension(PathConfigManager.AutosaveFilePath, null) + "~1.oesave"));   // quitting's, the turn's kept
			// Money is changed after quitting, so Continue must restore the state the game was
			// left in.
			Player.Players.Single(p => p.IsHuman).AddMoney(IncomeSummary.Source.Starting, 1000);

			Playing.Click("Image Button Continue");

			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.True(UIManager.MapDisplayEnabled);
			Assert.Equal(left, GameState());
		}

		[Fact]
		public void AFileThatIsNoSaveLoadedFromTheMainMenuBringsTheMenuBack() { FreshProgram.Run(typeof(SaveJobTests), nameof(BrokenSaveFromMainMenu)); }

		static void BrokenSaveFromMainMenu()
		{
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			// The file has the save extension but no save content, so it shows in the load list
			// and fails to load.
			File.WriteAllText(Path.Combine(PathConfigManager.SaveGameFolder, "Broken.oesave"), "not a save");

			Playing.Click("Image Button Load");
			Playing.Click(ObjectHelper.GetChildByName(Playing.Label("Label Name", "Broken").transform.parent.gameObject, "ButtonBG"));
			Playing.Click("Image Button LoadSave");
			// The frames give the failed load time to return to the menu.
			Playing.Frames(30);

			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
			Assert.False(UIManager.MapDisplayEnabled);
			// The main menu must still answer clicks after the failed load.
			Playing.Click("Image Button Single Player");
			Assert.Equal(UIManager.Screen.FE_GameTypeSelect, UIManager.CurrentScreen);
		}

		[Fact]
		public void EscapeOpensThePauseMenuWhoseButtonsLeadOn() { FreshProgram.Run(typeof(SaveJobTests), nameof(PauseMenuButtons)); }

		static void PauseMenuButtons()
		{
			Playing.Start("SkipFrontEnd=false", "UseDemoFrontEnd=false");
			Playing.Click("Image Button Single Player");
			Playing.Click("Image Button GrandCampaign");
			Playing.Click("Image Button PlayGame");

			Playing.Key(KeyCode.Escape);
			Assert.True(PauseMenu.IsOpen);
			Assert.NotNull(Playing.Shown("Panel_PauseMenu(Clone)"));
			// ContinueGame closes the pause menu.
			Playing.Click("Image Button ContinueGame");
			Assert.Null(Playing.Shown("Panel_PauseMenu(Clone)"));

			Playing.Key(KeyCode.Escape);
			Playing.Click("Image Button Settings");
			// Settings replaces the pause menu. Escape then closes the settings and leaves the
			// pause menu closed too.
			Assert.Null(Playing.Shown("Panel_PauseMenu(Clone)"));
			Assert.NotNull(Playing.Shown("Panel_SettingsMenu(Clone)"));
			Playing.Key(KeyCode.Escape);
			Assert.Null(Playing.Shown("Panel_SettingsMenu(Clone)"));
			Assert.False(PauseMenu.IsOpen);

			Playing.Key(KeyCode.Escape);
			Playing.Click("Image Button Quit");
			Playing.Click("Panel_ConfirmationOption(Clone)", "Image Button PaperTick");
			Assert.Equal(UIManager.Screen.FE_MainMenu, UIManager.CurrentScreen);
			Assert.False(UIManager.MapDisplayEnabled);
			// After quitting, the main menu offers Continue.
			Assert.NotNull(Playing.Shown("Image Button Continue"));
		}
	}
}
