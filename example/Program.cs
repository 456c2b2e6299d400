using System;

namespace Example
{
	/// <summary>
	/// The start: does the Unity scene's part (creates the objects that the code finds by name or type,
	/// then the TerrainTest component that starts AppController) and runs frames.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			Console.WriteLine("The start is not joined up yet: the game's scripts are still being brought into the build.");
			return 0;
		}
	}
}
