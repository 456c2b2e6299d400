// Stands in for Unity's UnityEngine.Profiler: there is no profiler; the flag is held.
namespace UnityEngine
{
	public partial class Profiler
	{
		public static bool enabled { get; set; }
	}
}
