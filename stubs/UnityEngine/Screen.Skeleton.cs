// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Screen
	{
		public static UnityEngine.Resolution currentResolution { get; set; }
		public static float dpi { get; set; }
		public static bool fullScreen { get; set; }
		public static int height { get; set; }
		public static UnityEngine.Resolution[] resolutions { get; set; }
		public static void SetResolution(int w, int h, bool full, int preferredRefreshRate) { throw null; }
		public static int width { get; set; }
	}
}
