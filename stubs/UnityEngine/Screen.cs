// Stands in for Unity's UnityEngine.Screen: the window's size and mode, set by the host or a test
// (1280x720 windowed unless set) and by SetResolution; nothing is drawn.
namespace UnityEngine
{
	public partial class Screen
	{
		public static int width { get; set; } = 1280;
		public static int height { get; set; } = 720;
		public static float dpi { get; set; } = 96f;
		public static bool fullScreen { get; set; }
		public static UnityEngine.Resolution currentResolution { get { return new Resolution { width = width, height = height, refreshRate = 60 }; } }
		public static UnityEngine.Resolution[] resolutions { get; set; } =
		{
			new Resolution { width = 1280, height = 720, refreshRate = 60 },
			new Resolution { width = 1920, height = 1080, refreshRate = 60 },
		};

		public static void SetResolution(int w, int h, bool full, int preferredRefreshRate)
		{
			width = w;
			height = h;
			fullScreen = full;
		}
	}
}
