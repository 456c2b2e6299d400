namespace Irrelevant.Assets.Scripts.UI
{
	/// <summary>
	/// Local z positions that keep groups of UI objects in front of or behind each other.
	/// </summary>
	static class UILayers
	{
		public enum Layer
		{
			WorldCards
		}
	}
}
