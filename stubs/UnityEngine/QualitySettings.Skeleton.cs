// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class QualitySettings
	{
		public static int GetQualityLevel() { throw null; }
		public static string[] names { get; set; }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { throw null; }
		public static float shadowDistance { get; set; }
	}
}
