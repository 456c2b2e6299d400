// Stands in for Unity's UnityEngine.QualitySettings: Unity's six default levels, level 3 ("Good") current;
// each level keeps its own shadow distance.
namespace UnityEngine
{
	public partial class QualitySettings
	{
		static int level = 3;
		static readonly float[] shadowDistances = { 15f, 20f, 40f, 70f, 150f, 150f };

		public static string[] names { get; } = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
		public static int GetQualityLevel() { return level; }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = index; }
		public static float shadowDistance { get => shadowDistances[level]; set => shadowDistances[level] = value; }
	}
}
