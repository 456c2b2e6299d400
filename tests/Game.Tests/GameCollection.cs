using Xunit;

namespace Game.Tests
{
	/// <summary>The game is full of statics: its tests run one at a time.</summary>
	[CollectionDefinition("Game")]
	public class GameCollection
	{
	}
}
