using System;
using System.Collections.Generic;
using UnityEngine;

namespace Example
{
	/// <summary>
	/// The start: loads the scene (see <see cref="Scene"/>) and runs frames, as the engine would.
	/// Arguments are Name=value: Frames=N sets how many frames run (default 300); the others set
	/// public fields of TerrainTest and ScenarioTest.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			Dictionary<string, string> settings = Scene.ParseArgs(args);
			int frames = settings.TryGetValue("Frames", out string f) ? int.Parse(f) : 300;
			int errors = 0;
			UnityHost.Logged += (text, type) =>
			{
				if (type == LogType.Exception || type == LogType.Error) errors++;
			};
			Scene.Load(settings);
			for (int i = 0; i < frames && !UnityHost.QuitRequested; i++)
				UnityHost.RunFrame();
			UnityHost.Quit();
			Console.WriteLine("Ran " + frames + " frames; " + errors + " errors logged.");
			// The engine ends the process when the player quits, worker threads and all.
			Environment.Exit(errors == 0 ? 0 : 1);
			return 0;
		}
	}
}
