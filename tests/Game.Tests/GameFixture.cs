using Irrelevant.Assets.Scripts.Terrain;
using Xunit;

namespace Game.Tests
{
	/// <summary>The game is full of statics: its tests run one at a time.</summary>
	[CollectionDefinition("Game")]
	public class GameCollection
	{
	}

	/// <summary>The game world of <see cref="GameWorldFixture"/> on the start's map, with the height map that stacks stand on.</summary>
	public sealed class GameDataFixture
	{
		public GameDataFixture()
		{
			new GameWorldFixture();
			SMap.SetCurrent(new SMap("Maps/China"));
			HeightMapManager.SetMap(SMap.Current);
		}
	}
}
