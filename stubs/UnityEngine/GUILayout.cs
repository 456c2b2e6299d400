// Stands in for Unity's UnityEngine.GUILayout: nothing is laid out or drawn, so a layout control has no
// rect to be clicked in (its button is never pressed); the rest returns its input.
namespace UnityEngine
{
	public partial class GUILayout
	{
		public static void BeginArea(UnityEngine.Rect r) { }
		public static void EndArea() { }
		public static UnityEngine.Vector2 BeginScrollView(UnityEngine.Vector2 p, bool h, bool v, params UnityEngine.GUILayoutOption[] o) { return p; }
		public static void EndScrollView() { }
		public static void BeginVertical(params UnityEngine.GUILayoutOption[] o) { }
		public static void EndVertical() { }
		public static bool Button(string t, UnityEngine.GUIStyle s, params UnityEngine.GUILayoutOption[] o) { return false; }
		public static void Label(string t, params UnityEngine.GUILayoutOption[] o) { }
		public static void Space(float p) { }
	}
}
