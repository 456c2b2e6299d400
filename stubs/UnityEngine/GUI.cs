// Stands in for Unity's UnityEngine.GUI (immediate-mode GUI): nothing is drawn. Controls answer the
// current Event: a button is pressed, and a toggle flips, when Event.current is a MouseUp inside its
// rect; a text field adds the character of a KeyDown. Groups, scroll views and windows move the
// origin of the rects inside them, as in Unity. Everything else returns its input.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class GUI
	{
		static readonly Stack<Vector2> origins = new Stack<Vector2>();
		static Vector2 origin;
		static GUISkin defaultSkin;

		public delegate void WindowFunction(int id);

		public static UnityEngine.Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
		public static bool enabled { get; set; } = true;
		public static UnityEngine.GUISkin skin { get => defaultSkin ??= new GUISkin(); set => defaultSkin = value; }

		static void Push(float x, float y) { origins.Push(origin); origin = origin + new Vector2(x, y); }
		static void Pop() { origin = origins.Pop(); }

		static bool Clicked(Rect r)
		{
			Event e = Event.current;
			return enabled && e != null && e.type == EventType.MouseUp && new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height).Contains(e.mousePosition);
		}

		static string Typed(string text, int maxLength)
		{
			Event e = Event.current;
			if (!enabled || e == null || e.type != EventType.KeyDown || e.character == '\0' || text.Length >= maxLength) return text;
			TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
			editor.text = text + e.character;
			editor.selectPos = editor.text.Length;
			return editor.text;
		}

		public static void BeginGroup(UnityEngine.Rect r) { Push(r.x, r.y); }
		public static void EndGroup() { Pop(); }
		public static UnityEngine.Vector2 BeginScrollView(UnityEngine.Rect pos, UnityEngine.Vector2 scroll, UnityEngine.Rect view) { Push(pos.x - scroll.x, pos.y - scroll.y); return scroll; }
		public static void EndScrollView() { Pop(); }
		public static UnityEngine.Rect Window(int id, UnityEngine.Rect r, UnityEngine.GUI.WindowFunction f, string text, UnityEngine.GUIStyle s)
		{
			Push(r.x, r.y);
			f(id);
			Pop();
			return r;
		}
		public static UnityEngine.Rect Window(int id, UnityEngine.Rect r, UnityEngine.GUI.WindowFunction f, string text) { return Window(id, r, f, text, null); }
		public static void DragWindow() { }
		public static void DragWindow(UnityEngine.Rect r) { }

		public static bool Button(UnityEngine.Rect r, string text, UnityEngine.GUIStyle s) { return Clicked(r); }
		public static bool Button(UnityEngine.Rect r, string text) { return Clicked(r); }
		public static bool Button(UnityEngine.Rect r, UnityEngine.Texture t) { return Clicked(r); }
		public static bool Toggle(UnityEngine.Rect r, bool v, string text) { return Clicked(r) ? !v : v; }
		public static string TextField(UnityEngine.Rect r, string text, int maxLength) { return Typed(text, maxLength); }
		public static string TextField(UnityEngine.Rect r, string text) { return Typed(text, int.MaxValue); }
		public static string TextArea(UnityEngine.Rect r, string text) { return Typed(text, int.MaxValue); }
		public static float VerticalSlider(UnityEngine.Rect r, float v, float t, float b) { return v; }

		public static void Box(UnityEngine.Rect r, string text) { }
		public static void Label(UnityEngine.Rect r, string text, UnityEngine.GUIStyle s) { }
		public static void Label(UnityEngine.Rect r, string text) { }
		public static void Label(UnityEngine.Rect r, UnityEngine.Texture t) { }
		public static void DrawTexture(UnityEngine.Rect r, UnityEngine.Texture t, UnityEngine.ScaleMode m, bool alphaBlend) { }
		public static void DrawTexture(UnityEngine.Rect r, UnityEngine.Texture t) { }

		/// <summary>No control keeps the keyboard focus here, so no name is focused.</summary>
		public static string GetNameOfFocusedControl() { return ""; }
		public static void SetNextControlName(string n) { }
	}
}
