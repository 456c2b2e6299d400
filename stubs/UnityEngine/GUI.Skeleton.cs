// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GUI
	{
		public static void BeginGroup(UnityEngine.Rect r) { throw null; }
		public static UnityEngine.Vector2 BeginScrollView(UnityEngine.Rect pos, UnityEngine.Vector2 scroll, UnityEngine.Rect view) { throw null; }
		public static void Box(UnityEngine.Rect r, string text) { throw null; }
		public static bool Button(UnityEngine.Rect r, string text, UnityEngine.GUIStyle s) { throw null; }
		public static bool Button(UnityEngine.Rect r, string text) { throw null; }
		public static bool Button(UnityEngine.Rect r, UnityEngine.Texture t) { throw null; }
		public static UnityEngine.Color color { get; set; }
		public static void DragWindow() { throw null; }
		public static void DragWindow(UnityEngine.Rect r) { throw null; }
		public static void DrawTexture(UnityEngine.Rect r, UnityEngine.Texture t, UnityEngine.ScaleMode m, bool alphaBlend) { throw null; }
		public static void DrawTexture(UnityEngine.Rect r, UnityEngine.Texture t) { throw null; }
		public static bool enabled { get; set; }
		public static void EndGroup() { throw null; }
		public static void EndScrollView() { throw null; }
		public static string GetNameOfFocusedControl() { throw null; }
		public static void Label(UnityEngine.Rect r, string text, UnityEngine.GUIStyle s) { throw null; }
		public static void Label(UnityEngine.Rect r, string text) { throw null; }
		public static void Label(UnityEngine.Rect r, UnityEngine.Texture t) { throw null; }
		public static void SetNextControlName(string n) { throw null; }
		public static UnityEngine.GUISkin skin { get; set; }
		public static string TextArea(UnityEngine.Rect r, string text) { throw null; }
		public static string TextField(UnityEngine.Rect r, string text, int maxLength) { throw null; }
		public static string TextField(UnityEngine.Rect r, string text) { throw null; }
		public static bool Toggle(UnityEngine.Rect r, bool v, string text) { throw null; }
		public static float VerticalSlider(UnityEngine.Rect r, float v, float t, float b) { throw null; }
		public static UnityEngine.Rect Window(int id, UnityEngine.Rect r, UnityEngine.GUI.WindowFunction f, string text, UnityEngine.GUIStyle s) { throw null; }
		public static UnityEngine.Rect Window(int id, UnityEngine.Rect r, UnityEngine.GUI.WindowFunction f, string text) { throw null; }
		public delegate void WindowFunction(int id);
	}
}
