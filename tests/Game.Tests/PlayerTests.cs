/*
 * Tests of player money, the income and expense summaries, upkeep, the turn rollover, activity,
 * and save and load. They use the game data from GameDataFixture, without a scene. xUnit makes a
 * new class instance for each test, so the constructor rebuilds a new game's players before every
 * test. The shared "Game" collection keeps these tests from running in parallel with other classes
 * that touch the same statics.
 */
using System.IO;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class PlayerTests : IClassFixture<GameDataFixture>
	{
		/// <summary>
		/// A new game's players as ScenarioTest.Setup makes them: one per base faction, player 0 human.
		/// </summary>
		public PlayerTests()
		{
			// The order matters: reset and game data come first, then the players are created and
			// activated. InitAferAllPlayersCreated runs only after every player exists.
			GameController.ResetForNewGame();
			GameData.CreateForCustom();
			foreach (Faction f in Faction.BaseFactions)
				new Player(f, (int)GameController.GameRandom.Next()).SetActive();
			Scenario.EnsurePeasantRebelAndBanditFactions();
			foreach (Player p in Player.Players)
				p.InitAferAllPlayersCreated();
			Player.Players[0].IsHuman = true;
		}

		/// <summary>A stack of infantry, as ScenarioTest.CreateTestStack fills one.</summary>
		static UnitStack AddStack(Player p, int numUnits, out UnitType infantry)
		{
			// Every stack is placed on square 80,100. The unit type is the first non-test type
			// whose move class is Infantry.
			var pos = new SPos(80, 100);
			var stack = new UnitStack(p, pos, null, false);
			infantry = UnitType.Types.Values.First(ut => !ut.Test && ut.MoveClass.Name == "Infantry");
			for (int i = 0; i < numUnits; i++)
				stack.AddUnit(new GameUnit(p, infantry, pos, -1));
			return stack;
		}

		[Fact]
		public void MoneyIsCountedInTheSummariesAndMayGoBelowZero()
		{
			Player p = Player.Players[0];
			// With start money S, adding 30 tax and spending S+50 gives S+30-(S+50) = -20.
			// Spending is not refused for lack of funds.
			int start = p.Money;

			p.AddMoney(IncomeSummary.Source.Tax, 30);
			p.SpendMoney(ExpenseSummary.Category.Construction, start + 50);

			Assert.Equal(-20, p.Money);
			Assert.Equal(30, p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Tax));
			Assert.Equal(30, p.IncomeInWholeGame.GetTotal(IncomeSummary.Source.Tax));
			Assert.Equal(start + 50, p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.Construction));
			Assert.Equal(start + 50, p.ExpensesInWholeGame.Total);
			// At -20 money, an amount of -20 is affordable and 0 is not, so the amount is compared
			// against the money held.
			Assert.True(p.CanAfford(-20));
			Assert.False(p.CanAfford(0));
		}

		[Fact]
		public void PayingExpensesChargesEachPlayerTheUpkeepOfItsUnits()
		{
			Player p = Player.Players[0], other = Player.Players[1];
			AddStack(p, 3, out UnitType infantry);
			int money = p.Money, otherMoney = other.Money;

			Player.PayExpensesForAll();

			// Asserting that upkeep is above zero keeps the equalities below from passing
			// trivially. The other player was given no stack, so its money must stay unchanged.
			int upkeep = 3 * infantry.UpkeepCost;
			Assert.True(upkeep > 0);
			Assert.Equal(upkeep, p.ExpensesThisTurn.GetTotal(ExpenseSummary.Category.ArmyUpkeep));
			Assert.Equal(money - upkeep, p.Money);
			Assert.Equal(otherMoney, other.Money);
		}

		[Fact]
		public void NewTurnMovesThisTurnsSummariesToLastTurnAndIncomeIsCollectedAfresh()
		{
			Player p = Player.Players[0];
			p.SpendMoney(ExpenseSummary.Category.ArmyUpkeep, 10);
			// This turn's income is captured now, so it can be compared with IncomeLastTurn after
			// the rollover.
			int income = p.IncomeThisTurn.Total;

			// The rollover empties this turn's summaries. CollectIncomeForAll then adds the basic
			// income, which is the faction's LeadersIncome plus the income from edicts.
			Player.StartNewTurnForAll();
			Assert.Equal(0, p.IncomeThisTurn.Total);
			Assert.Equal(0, p.ExpensesThisTurn.Total);
			int money = p.Money;
			Player.CollectIncomeForAll();

			int basic = p.Faction.LeadersIncome + p.Edicts.Income;
			Assert.True(basic > 0);
			Assert.Equal(basic, p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Basic));
			Assert.Equal(money + basic, p.Money);
			Assert.Equal(income, p.IncomeLastTurn.Total);
			Assert.Equal(10, p.ExpensesLastTurn.GetTotal(ExpenseSummary.Category.ArmyUpkeep));
		}

		[Fact]
		public void PlayerWithNoSettlementAndNoStackBecomesInactive()
		{
			// Player 1 gets a stack and so stays active. The new game gave it no settlement.
			Player p = Player.Players[1];
			UnitStack stack = AddStack(p, 1, out _);
			p.CheckStillActive();
			Assert.True(p.Active);

			stack.Destroy();
			p.CheckStillActive();

			Assert.False(p.Active);
			// Losing the last stack makes the player inactive but does not set Eliminated, so the
			// two flags are separate.
			Assert.False(p.Eliminated);
		}

		[Fact]
		public void SavedPlayersLoadBackThroughTheSaveGameFile()
		{
			Player human = Player.Players[0];
			human.AddMoney(IncomeSummary.Source.Tax, 25);
			human.SpendMoney(ExpenseSummary.Category.Construction, 5);
			// The faction order is captured before the reset, for comparison after loading.
			Faction[] factions = Player.Players.Select(x => x.Faction).ToArray();
			// The temporary file is deleted in the finally block even if the save or the load
			// throws.
			string path = Path.GetTempFileName();
			try
			{
				var sg = new SavedGame();
				// Factions are saved and loaded before players, and OnDeserialized runs only after
				// both loads.
				Faction.SaveGame(sg);
				Player.SaveGame(sg);
				using (FileStream fs = File.Create(path))
					sg.WriteToStream(fs);
				// Resetting before the load means the loaded players must be new objects, which
				// the NotSame check confirms.
				GameController.ResetForNewGame();

				SavedGame loaded = SaveHelper.LoadGame(path);
				Faction.LoadGame(loaded);
				Player.LoadGame(loaded);
				Player.OnDeserialized();
			}
			finally
			{
				File.Delete(path);
			}

			Assert.Equal(factions, Player.Players.Select(x => x.Faction));
			Player p = Player.Players[0];
			Assert.NotSame(human, p);
			Assert.True(p.IsHuman);
			Assert.False(Player.Players[1].IsHuman);
			Assert.Equal(human.Money, p.Money);
			Assert.Equal(25, p.IncomeThisTurn.GetTotal(IncomeSummary.Source.Tax));
			Assert.Equal(5, p.ExpensesInWholeGame.GetTotal(ExpenseSummary.Category.Construction));
		}
	}
}
