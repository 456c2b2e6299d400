// Stands in for Unity's UnityEngine.Screen: the window's size and mode, 1280x720 windowed until
// SetResolution sets them; as in Unity, those are kept in PlayerPrefs ("Screenmanager Resolution
// Width", "... Height", "Screenmanager Is Fullscreen mode") for the next run. Nothing is drawn.
namespace UnityEngine
{
	public partial class Screen
	{
		const string WidthKey = "Screenmanager Resolution Width", HeightKey = "Screenmanager Resolution Height", FullKey = "Screenmanager Is Fullscreen mode";

		public static int width { get { return PlayerPrefs.HasKey(WidthKey) ? PlayerPrefs.GetInt(WidthKey) : 1280; } }
		public static int height { get { return PlayerPrefs.HasKey(HeightKey) ? PlayerPrefs.GetInt(HeightKey) : 720; } }
		public static float dpi { get; set; } = 96f;
		public static bool fullScreen { get { return PlayerPrefs.GetInt(FullKey) == 1; } }
		public static UnityEngine.Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
		public static UnityEngine.Resolution[] resolutions { get; set; } =
		{
			new Resolution { width = 1280, height = 720, refreshRate = 60 },
			new Resolution { width = 1920, height = 1080, refreshRate = 60 },
		};

		public static void SetResolution(int w, int h, bool full, int preferredRefreshRate)
		{
			PlayerPrefs.SetInt(WidthKey, w);
			PlayerPrefs.SetInt(HeightKey, h);
			PlayerPrefs.SetInt(FullKey, full ? 1 : 0);
		}
	}
}
