// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Random
	{
		public static float Range(float min, float max) { throw null; }
		public static int Range(int min, int max) { throw null; }
	}
}
