using System.Linq;
using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests
{
	public class MapRulesTests
	{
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
	}
}
