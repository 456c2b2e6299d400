// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class RenderSettings
	{
		public static UnityEngine.Color ambientLight { get; set; }
		public static bool fog { get; set; }
		public static UnityEngine.Color fogColor { get; set; }
		public static float fogDensity { get; set; }
		public static UnityEngine.Material skybox { get; set; }
	}
}
