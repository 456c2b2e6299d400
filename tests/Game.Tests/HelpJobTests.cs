/*
 * Checks the help screen and the advisor in a game started by StartedGame and shared across the
 * class through IClassFixture. The execution-phase test starts a game of its own, since it ends
 * the turn. Help pages are told apart by their title text, matched as a substring.
 */
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.HelpAndAdvice;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.HUD;
using Irrelevant.Assets.Scripts.UI.Panels;
using Irrelevant.Assets.Scripts.UnityUtils;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The help screen and the advisor, in the started game.</summary>
	[Collection("Game")]
	public class HelpJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public HelpJobTests(StartedGame game)
		{
			this.game = game;
		}

		static string Title()
		{
			return Hud.Label("Panel_HelpScreen(Clone)", "Label Title");
		}

		[Fact]
		public void F1OpensTheMapsHelpPageWhoseLinkBackForwardAndContentsMoveBetweenPages() => game.Run(() =>
		{
			Hud.Key(KeyCode.F1);
			Assert.True(HelpScreen.IsOpen);
			Assert.Contains("HPTitle MapUI", Title());
			// The map page's first link goes to the Armies page, and Back and Forward then step
			// through the pages visited.
			Hud.Click("Label Link Template(Clone)");
			Assert.Contains("HPTitle Armies", Title());
			Hud.Click("Button Back");
			Assert.Contains("HPTitle MapUI", Title());
			Hud.Click("Button Forward");
			Assert.Contains("HPTitle Armies", Title());
			Hud.Click("Button Contents");
			Assert.Contains("HPTitle Contents", Title());
			Hud.Key(KeyCode.F1);
			Assert.False(HelpScreen.IsOpen);
		});

		[Fact]
		public void F1WithAnArmySelectedOpensTheUnitStacksPage() => game.Run(() =>
		{
			// With the first land army selected, F1 must open the unit stacks page instead.
			StackUIManager.SelectStack(UnitStack.OfPlayer(GameController.CurrentPlayer).First(s => !s.IsNaval));
			Hud.Key(KeyCode.F1);
			Assert.Contains("HPTitle UnitStacks", Title());
			Assert.Contains("HPText UnitStacks", Hud.Label("Panel_HelpScreen(Clone)", "Label Paragraph Template(Clone)"));
			Hud.Key(KeyCode.F1);
			// The selection is cleared so that later tests in the shared game start with none.
			StackUIManager.SelectStack(null);
		});

		/// <summary>While the orders play out, F1 and the HUD's Esc-menu button open their panels.</summary>
		[Fact]
		public void InTheExecutionPhaseF1OpensItsPageAndTheEscMenuButtonThePauseMenu()
		{
			new StartedGame().Run(ExecutionPhase);
		}

		static void ExecutionPhase()
		{
			UICamera.Notify(GameObject.Find("Image Button EndTurn"), "OnClick", null);
			// The turn end gets up to 600 frames to reach order execution, and any confirmation
			// panel that shows on the way is ticked.
			for (int i = 0; i < 600 && UIManager.CurrentScreen != UIManager.Screen.OrderExecution; i++)
			{
				foreach (string warning in new[] { "Panel_ConfirmationOptionLrg(Clone)", "Panel_ConfirmationOptionLrgDontShow(Clone)" })
					if (GameObject.Find(warning) != null)
						UICamera.Notify(GameObject.Find(warning).GetChildByName("Image Button PaperTick"), "OnClick", null);
				Hud.Frames(1);
			}
			Assert.Equal(UIManager.Screen.OrderExecution, UIManager.CurrentScreen);
			Hud.Key(KeyCode.F1);
			Assert.Contains("HPTitle Execution Phase", Title());
			Hud.Key(KeyCode.F1);

			// In this phase the pause button sits on the battle HUD's right-corner panel.
			Hud.Click("Panel_BattleHudRightCorner(Clone)", "Image Button Pause");
			Assert.True(PauseMenu.IsOpen);
		}

		/// <summary>The Welcome advice comes once, when the map first opens (if no earlier run showed it).</summary>
		[Fact]
		public void TheAdvisorWelcomesThePlayerAndSpaceHidesTheSpeech() => game.Run(() =>
		{
			Assert.True(AdvisorControl.SpeechWindowVisible);
			Assert.Equal("Welcome", Advisor.LastItem.ID);
			Assert.Contains(Advisor.LastItem.Text, GameObject.Find("Label Speech").GetComponent<UILabel>().text);
			Hud.Key(KeyCode.Space);
			Assert.False(AdvisorControl.SpeechWindowVisible);
		});
	}
}
