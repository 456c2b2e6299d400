// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Debug
	{
		public static void Log(object m) { throw null; }
		public static void LogError(object m) { throw null; }
		public static void LogWarning(object m) { throw null; }
	}
}
