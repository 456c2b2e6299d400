/*
 * Checks map rules without starting the scene: hex directions, adjacency and distance; road
 * networks as saved into a SavedGame; and the coast bits worked out from a sea and land grid. The
 * road test sets SMap.Current, which is static.
 */
using System.Linq;
using System.Numerics;
using Irrelevant.Assets.Scripts.CoreGame.Serialization;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Terrain.MapGeneration;
using Xunit;

namespace Game.Tests
{
	[Collection("Game")]
	public class MapRulesTests
	{
		/// <summary>
		/// One even row and one odd row, so both row parities of the hex grid are covered.
		/// </summary>
		[Theory]
		[InlineData(4, 4)]
		[InlineData(4, 5)]
		public void HexDirectionsAndNeighboursAgreeOnBothRowParities(int x, int y)
		{
			var p = new SPos(x, y);
			for (Dir6 d = Dir6.FirstDir; d <= Dir6.West; d++)
			{
				SPos n = p.GetAdjacent(d);
				Assert.Equal(d, p.GetDirection(n));
				Assert.Equal(SPos.GetOppositeDir(d), n.GetDirection(p));
				Assert.True(p.IsAdjacent(n));
				Assert.Equal(1, p.Distance(n));
			}
			Assert.Equal(6, p.Neighbours().Distinct().Count());
			Assert.All(p.Neighbours(), n => Assert.NotEqual(Dir6.None, p.GetDirection(n)));
			// Clipped at a corner of a 10 x 10 map.
			Assert.Equal(2, new SPos(0, 0).Neighbours(10, 10).Count());
		}

		[Fact]
		public void RoadsFormNetworksThatMergeWhenARoadJoinsThem()
		{
			SMap.SetCurrent(new SMap(12, 12));
			// Networks are static, so any left by earlier tests are cleared first.
			RoadNetwork.ClearForNewGame();
			var sg = new SavedGame();
			foreach (int x in new[] { 1, 2, 5 })
				RoadNetwork.AddRoad(new SPos(x, 1));
			RoadNetwork.SaveGame(sg);
			// Hexes 1 and 2 of row 1 join into one network of two; hex 5 stands alone.
			Assert.Equal(new[] { 2, 1 }, sg.RoadNetworks.Select(n => n.Hexes.Count));
			Assert.True(RoadNetwork.Map[new SPos(5, 1)]);
			Assert.False(RoadNetwork.Map[new SPos(3, 1)]);
			Assert.True(RoadNetwork.Map.AnyInPatch(new SPos(4, 0)));
			Assert.False(RoadNetwork.Map.AnyInPatch(new SPos(8, 0)));

			RoadNetwork.AddRoad(new SPos(4, 1));
			RoadNetwork.AddRoad(new SPos(3, 1));
			RoadNetwork.SaveGame(sg);
			// Roads at 4 and 3 fill the gap, merging both networks into one of five hexes.
			Assert.Equal(5, Assert.Single(sg.RoadNetworks).Hexes.Count);
		}

		[Fact]
		public void EveryHexGetsOneCoastBitForEachSeaHexNextToIt()
		{
			const int w = 6, h = 6;
			var sea = new[] { new SPos(2, 2), new SPos(3, 3) };
			byte[] seaLand = Enumerable.Repeat((byte)PlaceType.Land, w * h).ToArray();
			foreach (SPos s in sea)
				seaLand[s.Y * w + s.X] = (byte)PlaceType.Sea;

			byte[] coast = SeaAndCoastGenerator.GetSeaAdjacency(seaLand, w, h);

			// Hex (1, 2) lies west of the sea at (2, 2), so its bit is East; hex (4, 3), east of
			// the sea at (3, 3), gets West.
			Assert.Equal((byte)CoastBits.East, coast[2 * w + 1]);
			Assert.Equal((byte)CoastBits.West, coast[3 * w + 4]);
			for (int i = 0; i < w * h; i++)
			{
				var hex = new SPos(i % w, i / w);
				Assert.Equal(sea.Count(s => hex.Distance(s) == 1), BitOperations.PopCount(coast[i]));
			}
		}
	}
}
