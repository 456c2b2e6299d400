/*
 * Drives the HUD of the shared started game by clicking named buttons, then compares the report
 * labels with the human player's figures. The body captures nothing, as Run requires. It clicks
 * Tick at the end so that the game screen is left open for the other tests of the fixture.
 */
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.UI;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The empire's reports (finance, summary, charts), opened from the HUD of the started game.</summary>
	[Collection("Game")]
	public class ReportJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public ReportJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TheFinanceSummaryAndChartScreensShowThePlayersFigures() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Hud.Click("Image Button Finance");
			Assert.Equal(UIManager.Screen.Finance, UIManager.CurrentScreen);
			// Labels are looked up inside this cloned finance panel by name.
			const string finance = "Panel_CenterFinanceMain(Clone)";
			int income = int.Parse(Hud.Label(finance, "Label (Income_Amount)"));
			// The projected treasury is the money plus the income shown. For example, money 100
			// and income 20 must show "120".
			Assert.Equal((human.Money + income).ToString(), Hud.Label(finance, "Label (Projected_Treasury_Amount)"));
			Assert.Equal(human.IncomeThisTurn.Total.ToString(), Hud.Label(finance, "Label Financial"));
			// The Total tab switches the Financial label from this turn's income to the whole
			// game's income.
			Hud.Click("Tab Total");
			Assert.Equal(human.IncomeInWholeGame.Total.ToString(), Hud.Label(finance, "Label Financial"));

			Hud.Click("Image Button Summary");
			Assert.Equal(UIManager.Screen.PlayerSummary, UIManager.CurrentScreen);
			Assert.Equal(human.Faction.FullName, Hud.Label("Panel_BottomStatusPlayer(Clone)", "Label (FactionName)"));

			Hud.Click("Image Button Stats");
			Assert.Equal(UIManager.Screen.Charts, UIManager.CurrentScreen);
			Hud.Click("Toggle Stat03");
			// Stat03 is the settlements category. Contains is used because the label holds more
			// than the category's text.
			Assert.Contains("UI Stat Category Settlements", Hud.Label("Panel_CenterStatisticsBG(Clone)", "Label (Catagory Label)"));

			Hud.Click("Image Button Tick");
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
		});
	}
}
