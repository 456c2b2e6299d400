// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Time
	{
		public static int captureFramerate { get; set; }
		public static float deltaTime { get; set; }
		public static float fixedDeltaTime { get; set; }
		public static float realtimeSinceStartup { get; set; }
		public static float timeScale { get; set; }
	}
}
