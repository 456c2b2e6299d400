// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GUILayout
	{
		public static void BeginArea(UnityEngine.Rect r) { throw null; }
		public static UnityEngine.Vector2 BeginScrollView(UnityEngine.Vector2 p, bool h, bool v, params UnityEngine.GUILayoutOption[] o) { throw null; }
		public static void BeginVertical(params UnityEngine.GUILayoutOption[] o) { throw null; }
		public static bool Button(string t, UnityEngine.GUIStyle s, params UnityEngine.GUILayoutOption[] o) { throw null; }
		public static void EndArea() { throw null; }
		public static void EndScrollView() { throw null; }
		public static void EndVertical() { throw null; }
		public static void Label(string t, params UnityEngine.GUILayoutOption[] o) { throw null; }
		public static void Space(float p) { throw null; }
	}
}
