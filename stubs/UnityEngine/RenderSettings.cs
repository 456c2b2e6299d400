// Stands in for Unity's UnityEngine.RenderSettings: the scene's render values, held.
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
