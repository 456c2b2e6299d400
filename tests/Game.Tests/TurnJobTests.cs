using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UI;
using Irrelevant.Assets.Scripts.UI.FullScreenPanels;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>The turn cycle as the player plays it from the started game.</summary>
	static class Turn
	{
		/// <summary>
		/// End Turn on the HUD, yes to each warning, fast forward while the orders play out, then
		/// frames until the next turn's planning.
		/// </summary>
		public static void End()
		{
			UICamera.Notify(GameObject.Find("Image Button EndTurn"), "OnClick", null);
			PlayOut();
		}

		/// <summary>The rest of <see cref="End"/>, once End Turn is clicked.</summary>
		public static void PlayOut()
		{
			int turn = GameController.CurrentTurn;
			for (int i = 0; i < 3000 && !(GameController.CurrentTurn > turn && GameController.CurrentPhase == GameController.GamePhase.PlayerTurn); i++)
			{
				GameObject yes = GameObject.Find("Image Button PaperTick");
				if (yes != null)
					UICamera.Notify(yes, "OnClick", null);
				if (UIManager.CurrentScreen == UIManager.Screen.OrderExecution && GameController.GameSpeed == 0)
					UICamera.Notify(GameObject.Find("Image Button BattleFastForwardButton"), "OnClick", null);
				UnityHost.RunFrame();
			}
		}

		/// <summary>The errors the game wrote to its error log, but for the missing translations (by design).</summary>
		public static IEnumerable<string> LoggedErrors()
		{
			return MyDebug.m_EffList.SelectMany(l => l).Where(d => d.m_area != "Text").Select(d => d.m_area + ": " + d.m_msg);
		}
	}

	[Collection("Game")]
	public class EndTurnJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public EndTurnJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void EndTurnRunsTheOrderPhasesAndOpensTheNextTurnsPlanning() => game.Run(() =>
		{
			var phases = new List<GameController.GamePhase>();
			GameController.NotifyPhaseBeginning += () => phases.Add(GameController.CurrentPhase);

			Turn.End();

			Assert.Equal(new[] { GameController.GamePhase.WaitForOtherPlayers, GameController.GamePhase.PreExecution,
				GameController.GamePhase.OrderExecution, GameController.GamePhase.PostExecution, GameController.GamePhase.StartRound,
				GameController.GamePhase.AITurn, GameController.GamePhase.PlayerTurn }, phases);
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.Equal("2", GameObject.Find("Label TurnNumber").GetComponent<UILabel>().text);
			Assert.Empty(StartedGame.Errors);
			Assert.Empty(Turn.LoggedErrors());
		});
	}

	[Collection("Game")]
	public class NewRoundJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public NewRoundJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void ANewRoundPaysTheUpkeepCollectsTheIncomeAndMovesResearchOn() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			int money = human.Money;

			Turn.End();

			// The first turn's upkeep was paid when its orders had run; this turn's income is in.
			Assert.True(human.ExpensesLastTurn.Total > 0);
			Assert.Equal(money - human.ExpensesLastTurn.Total + human.IncomeThisTurn.Total, human.Money);
			Assert.Equal(human.Money.ToString(), GameObject.Find("Label Money").GetComponent<UILabel>().text);
			// The research chosen when the turn ended has had one turn's points.
			List<TechManager.ResearchInstance> research = human.TechManager.Research.Where(r => r.Count > 0).Select(r => r[0]).ToList();
			Assert.NotEmpty(research);
			Assert.All(research, r => Assert.Equal(GameData.Current.ResearchRate, r.Points));
		});
	}

	[Collection("Game")]
	public class AITurnJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public AITurnJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void TheAIPlayersTurnsChooseTheirResearch() => game.Run(() =>
		{
			// The start's first round has run the AI players' turns; their orders play out when the turn ends.
			Turn.End();

			List<Player> ai = Player.Players.Where(p => p.IsAI && !p.Eliminated).ToList();
			Assert.NotEmpty(ai);
			Assert.All(ai, p => Assert.False(TechHelper.HasUnusedTechResearchSlot(p), p.Faction.ID));
			Assert.DoesNotContain(Turn.LoggedErrors(), e => e.StartsWith("AI:"));
		});
	}

	[Collection("Game")]
	public class AutomationJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public AutomationJobTests(StartedGame game)
		{
			this.game = game;
		}

		static void Click(string name)
		{
			UICamera.Notify(GameObject.Find(name), "OnClick", null);
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();
		}

		[Fact]
		public void WithResearchAutomatedEndTurnAsksOnlyAboutIdleArmiesAndTheResearchIsChosen() => game.Run(() =>
		{
			Player human = GameController.CurrentPlayer;
			Assert.True(TechHelper.HasUnusedTechResearchSlot(human));
			// The empire screen's automation tab.
			Click("Image Button Summary");
			Click("Tab Automation");
			Click("Toggle Tech");
			Click("Image Button Tick");
			Assert.True(human.Automation.ManageTech);

			UICamera.Notify(GameObject.Find("Image Button EndTurn"), "OnClick", null);

			Assert.Null(GameObject.Find("Panel_ConfirmationOptionLrg(Clone)"));
			Assert.NotNull(GameObject.Find("Panel_ConfirmationOptionLrgDontShow(Clone)"));
			Turn.PlayOut();
			Assert.Equal(2, GameController.CurrentTurn);
			Assert.False(TechHelper.HasUnusedTechResearchSlot(human));
			// The automanage phase has run the AI's worker for the human player too.
			Assert.DoesNotContain(Turn.LoggedErrors(), e => e.StartsWith("AI:"));
		});

		[Fact]
		public void TheFinanceScreensAutoSpendSliderShowsAndSetsTheAutomatedSpending() => game.Run(() =>
		{
			AutomationSettings automation = GameController.CurrentPlayer.Automation;
			Hud.Click("Image Button Finance");
			var slider = GameObject.Find("Sprite (Balance)").GetComponent<UISlider>();
			Assert.Equal(automation.AutomanageSpending, slider.value);

			slider.value = 0.9f;
			Assert.Equal(0.9f, automation.AutomanageSpending);
			Hud.Click("Image Button Tick");
		});
	}

	[Collection("Game")]
	public class VictoryJobTests : IClassFixture<StartedGame>
	{
		readonly StartedGame game;

		public VictoryJobTests(StartedGame game)
		{
			this.game = game;
		}

		[Fact]
		public void AtTheTurnLimitTheVictoryScreenShowsAndThePlayerMayCarryOn() => game.Run(() =>
		{
			// A game of two turns, as the custom game's turn limit sets it.
			GameData.Current.TurnLimit = 2;

			Turn.End();
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();

			Assert.Equal(UIManager.Screen.VictoryDefeat, UIManager.CurrentScreen);
			Assert.True(VictoryDefeatScreen.Active);
			Assert.True(GameObject.Find("Image Button Carry on Playing").GetComponent<UIButton>().isEnabled);

			UICamera.Notify(GameObject.Find("Image Button Carry on Playing"), "OnClick", null);
			for (int i = 0; i < 60; i++)
				UnityHost.RunFrame();
			Assert.Equal(UIManager.Screen.Game, UIManager.CurrentScreen);
			Assert.False(VictoryDefeatScreen.Active);
		});
	}
}
