// Stands in for Unity's UnityEngine.QualitySettings: Unity's six default levels, level 3 ("Good") current
// until one is set; as in Unity, the level set is kept in PlayerPrefs ("UnityGraphicsQuality") for the
// next run. Each level keeps its own shadow distance.
namespace UnityEngine
{
	public partial class QualitySettings
	{
		const string Key = "UnityGraphicsQuality";
		static readonly float[] shadowDistances = { 15f, 20f, 40f, 70f, 150f, 150f };

		static int level { get { return PlayerPrefs.HasKey(Key) ? PlayerPrefs.GetInt(Key) : 3; } }
		public static string[] names { get; } = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
		public static int GetQualityLevel() { return level; }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { PlayerPrefs.SetInt(Key, index); }
		public static float shadowDistance { get => shadowDistances[level]; set => shadowDistances[level] = value; }
	}
}
