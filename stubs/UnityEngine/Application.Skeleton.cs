// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Application
	{
		public static void CaptureScreenshot(string filename) { throw null; }
		public static string dataPath { get; set; }
		public static bool isEditor { get; set; }
		public static string persistentDataPath { get; set; }
		public static UnityEngine.RuntimePlatform platform { get; set; }
		public static void Quit() { throw null; }
		public static void RegisterLogCallback(UnityEngine.Application.LogCallback handler) { throw null; }
		public static string streamingAssetsPath { get; set; }
		public static UnityEngine.SystemLanguage systemLanguage { get; set; }
		public static int targetFrameRate { get; set; }
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
	}
}
