/*
 * Checks what Hud.StartGame builds: one player per base faction with exactly one human, a map the
 * size of the China picture with real terrain, and turn one with the money label set. The stack
 * count test runs in a fresh program, so its stacks come only from this start.
 */
using System.Collections.Generic;
using System.Linq;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class StartTests
	{
		[Fact]
		public void TheStartMakesThePlayersTheMapAndTheFirstTurn()
		{
			// What other tests left: the start must make its own players and map.
			Player.ClearForNewGame();
			// The old map is kept to check that the start replaces it.
			SMap before = SMap.Current;
			UnityHost.Reset();
			Hud.StartGame();

			Assert.Equal(Faction.BaseFactions.Select(f => f.ID), Player.Players.Select(p => p.Faction.ID));
			Player human = Assert.Single(Player.Players, p => p.IsHuman);

			Assert.NotSame(before, SMap.Current);
			var picture = (Texture2D)Resources.Load("Maps/China", typeof(Texture2D));
			// The map is one square per pixel of the picture. Every square's terrain must be set,
			// and there must be more than one kind.
			Assert.Equal(picture.width, SMap.Current.Width);
			Assert.Equal(picture.height, SMap.Current.Height);
			var terrain = new HashSet<TerrainType>();
			for (int x = 0; x < SMap.Current.Width; x++)
				for (int y = 0; y < SMap.Current.Height; y++)
					terrain.Add(SMap.Current.GetTerrain(x, y));
			Assert.DoesNotContain(null, terrain);
			Assert.True(terrain.Count > 1);

			Assert.Equal(1, GameController.CurrentTurn);
			Assert.Same(human, GameController.CurrentPlayer);
			// The money equals this turn's income minus its expenses, so the starting money is
			// counted as income. For example, 500 income and 0 expenses gives 500.
			Assert.Equal(human.IncomeThisTurn.Total - human.ExpensesThisTurn.Total, human.Money);
			Assert.Equal(human.Money.ToString(), GameObject.Find("Label Money").GetComponent<UILabel>().text);
		}

		[Fact]
		public void TheTestStacksOfTheStartHoldTheNumbersOfUnitsAsked()
		{
			FreshProgram.Run(typeof(StartTests), nameof(CountTheTestStacks));
		}

		static void CountTheTestStacks()
		{
			Hud.StartGame();

			Player human = Assert.Single(Player.Players, p => p.IsHuman);
			// Single fails if there is no stack on the square or more than one.
			Assert.Equal(2, UnitStack.OfPlayer(human).Single(s => s.LastMapPos == new SPos(50, 109)).NumUnits);
			Assert.Equal(4, UnitStack.OfPlayer(human).Single(s => s.LastMapPos == new SPos(70, 134)).NumUnits);
		}
	}
}
