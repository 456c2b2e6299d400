// Stands in for Unity's UnityEngine.GUILayout: nothing is drawn; an area's controls are laid out down
// it, one under the other, each as wide as the area and a line (21 px) high with 4 px between (Space
// adds its pixels), and a layout button answers a click in its place as GUI.Button does. Scroll views
// and vertical groups return their input.
namespace UnityEngine
{
	public partial class GUILayout
	{
		static float y, width;	// where the next control goes in the area, and the area's width

		static Rect Next()
		{
			Rect r = new Rect(0, y, width, 21);
			y += 25;
			return r;
		}

		public static void BeginArea(UnityEngine.Rect r) { GUI.BeginGroup(r); y = 0; width = r.width; }
		public static void EndArea() { GUI.EndGroup(); }
		public static UnityEngine.Vector2 BeginScrollView(UnityEngine.Vector2 p, bool h, bool v, params UnityEngine.GUILayoutOption[] o) { return p; }
		public static void EndScrollView() { }
		public static void BeginVertical(params UnityEngine.GUILayoutOption[] o) { }
		public static void EndVertical() { }
		public static bool Button(string t, UnityEngine.GUIStyle s, params UnityEngine.GUILayoutOption[] o) { return GUI.Clicked(Next()); }
		public static void Label(string t, params UnityEngine.GUILayoutOption[] o) { Next(); }
		public static void Space(float p) { y += p; }
	}
}
