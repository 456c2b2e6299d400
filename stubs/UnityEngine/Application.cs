// Stands in for Unity's UnityEngine.Application. dataPath is the folder of the built program (the
// game's Resources folder is copied there), streamingAssetsPath its StreamingAssets folder, and
// persistentDataPath a writable folder under the user's local application data (named after the
// program; both are created when missing, as Unity's always exists); the host or a test may set
// dataPath and persistentDataPath. Quit asks the host to stop.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	public partial class Application
	{
		static string s_persistentDataPath;
		internal static LogCallback s_logCallback;

		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static string dataPath { get; set; } = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
		public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }
		public static string persistentDataPath
		{
			get
			{
				if (s_persistentDataPath == null)
				{
					s_persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Assembly.GetEntryAssembly().GetName().Name);
					Directory.CreateDirectory(s_persistentDataPath);
				}
				return s_persistentDataPath;
			}
			set { s_persistentDataPath = value; }
		}
		public static bool isEditor { get { return false; } }
		public static UnityEngine.RuntimePlatform platform
		{
			get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer; }
		}
		public static UnityEngine.SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
		public static int targetFrameRate { get; set; } = -1;

		public static void Quit() { UnityHost.QuitRequested = true; }
		/// <summary>Nothing is drawn, so there is nothing to capture.</summary>
		public static void CaptureScreenshot(string filename) { }
		/// <summary>One handler, as in Unity 4: a new one replaces the last, null removes it.</summary>
		public static void RegisterLogCallback(UnityEngine.Application.LogCallback handler) { s_logCallback = handler; }
	}
}
