// Stands in for Unity's UnityEngine.GUI (immediate-mode GUI): nothing is drawn. Controls answer the
// current Event: a button is pressed, and a toggle flips, when Event.current is a MouseUp inside its
// rect; a slider takes the value at the point clicked. Groups, scroll views and windows give the
// controls inside them, and Event.current.mousePosition while they run, their own coordinates, as in
// Unity. A text field takes the keyboard focus when clicked, with the cursor after its text (no glyphs
// are laid out); the focused one uses up each KeyDown: Backspace and Delete remove a character, a
// typed character goes in at the cursor (a new line only in a TextArea). Text fields are numbered in
// drawing order in each event (UnityHost begins one before each round of OnGUI calls); the focus is
// lost in an event that does not draw the focused one. Everything else returns its input.
// A scroll view scrolls when a ScrollWheel event comes over it (by the event's delta times 20 pixels,
// as Unity's, kept within the view rect's extent beyond the visible one; no scrollbars are drawn or
// taken into account), and the controls inside it take no click outside its visible rect. A window
// moves with the mouse while a MouseDown on its drag area (DragWindow, in the window's own
// coordinates) is held: each MouseDrag moves the rect that Window returns by the mouse's movement,
// until a MouseUp.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class GUI
	{
		static readonly Stack<Vector2> offsets = new Stack<Vector2>();
		static GUISkin defaultSkin;
		static int lastId;	// the last number given to a text field in this event
		static bool focusDrawn;
		static string nextName;
		static readonly Dictionary<int, string> names = new Dictionary<int, string>();
		static readonly Stack<bool> hidden = new Stack<bool>();	// for each scroll view begun: the mouse is outside its visible rect
		static Rect window;	// the rect of the window whose function runs, as Window will return it
		static int windowId, dragged = -1;	// that window's id, and the id of the window held by its drag area (-1: none)
		static Vector2 grip;	// where, in that window's own coordinates, the mouse holds it

		public delegate void WindowFunction(int id);

		public static UnityEngine.Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
		public static bool enabled { get; set; } = true;
		public static UnityEngine.GUISkin skin { get => defaultSkin ??= new GUISkin(); set => defaultSkin = value; }

		static void Push(float x, float y) { Vector2 o = new Vector2(x, y); offsets.Push(o); Event.current.mousePosition -= o; }
		static void Pop() { Event.current.mousePosition += offsets.Pop(); }

		internal static void BeginEvent()
		{
			if (!focusDrawn) GUIUtility.keyboardControl = 0;
			focusDrawn = false;
			lastId = 0;
		}

		internal static bool Clicked(Rect r)
		{
			Event e = Event.current;
			return enabled && e != null && e.type == EventType.MouseUp && r.Contains(e.mousePosition) && !hidden.Contains(true);
		}

		static string Edit(Rect r, string text, int maxLength, bool multiline)
		{
			int id = ++lastId;
			names[id] = nextName;
			nextName = null;
			TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
			if (Clicked(r))
			{
				GUIUtility.keyboardControl = id;
				editor.selectPos = text.Length;
			}
			if (GUIUtility.keyboardControl != id) return text;
			focusDrawn = true;
			editor.text = text;
			Event e = Event.current;
			if (!enabled || e.type != EventType.KeyDown) return text;
			int pos = Mathf.Clamp(editor.selectPos, 0, text.Length);
			if (e.keyCode == KeyCode.Backspace && pos > 0) text = text.Remove(--pos, 1);
			else if (e.keyCode == KeyCode.Delete && pos < text.Length) text = text.Remove(pos, 1);
			else if (e.character != '\0' && (multiline || e.character != '\n')) text = text.Insert(pos++, e.character.ToString());
			if (text.Length > maxLength) text = text.Substring(0, maxLength);	// as Unity: inserted, then cut to the limit
			editor.text = text;
			editor.selectPos = pos;
			e.type = EventType.Used;
			return text;
		}

		public static void BeginGroup(UnityEngine.Rect r) { Push(r.x, r.y); }
		public static void EndGroup() { Pop(); }
		public static UnityEngine.Vector2 BeginScrollView(UnityEngine.Rect pos, UnityEngine.Vector2 scroll, UnityEngine.Rect view)
		{
			Event e = Event.current;
			hidden.Push(!pos.Contains(e.mousePosition));
			if (e.type == EventType.ScrollWheel && !hidden.Peek())
			{
				scroll.x = Mathf.Max(0f, Mathf.Min(scroll.x + e.delta.x * 20f, view.width - pos.width));
				scroll.y = Mathf.Max(0f, Mathf.Min(scroll.y + e.delta.y * 20f, view.height - pos.height));
				e.type = EventType.Used;
			}
			Push(pos.x - scroll.x - view.x, pos.y - scroll.y - view.y);
			return scroll;
		}
		public static void EndScrollView() { Pop(); hidden.Pop(); }
		public static UnityEngine.Rect Window(int id, UnityEngine.Rect r, UnityEngine.GUI.WindowFunction f, string text, UnityEngine.GUIStyle s)
		{
			window = r;
			windowId = id;
			Push(r.x, r.y);
			f(id);
			Pop();
			return window;
		}
		public static UnityEngine.Rect Window(int id, UnityEngine.Rect r, UnityEngine.GUI.WindowFunction f, string text) { return Window(id, r, f, text, null); }
		public static void DragWindow() { DragWindow(new Rect(0, 0, 10000, 10000)); }
		public static void DragWindow(UnityEngine.Rect r)
		{
			Event e = Event.current;
			if (e.type == EventType.MouseDown && r.Contains(e.mousePosition) && new Rect(0, 0, window.width, window.height).Contains(e.mousePosition))
			{
				dragged = windowId;
				grip = e.mousePosition;
				e.type = EventType.Used;
			}
			else if (e.type == EventType.MouseDrag && dragged == windowId)
			{
				window.x += e.mousePosition.x - grip.x;
				window.y += e.mousePosition.y - grip.y;
				e.type = EventType.Used;
			}
			else if (e.type == EventType.MouseUp && dragged == windowId) dragged = -1;
		}

		public static bool Button(UnityEngine.Rect r, string text, UnityEngine.GUIStyle s) { return Clicked(r); }
		public static bool Button(UnityEngine.Rect r, string text) { return Clicked(r); }
		public static bool Button(UnityEngine.Rect r, UnityEngine.Texture t) { return Clicked(r); }
		public static bool Toggle(UnityEngine.Rect r, bool v, string text) { return Clicked(r) ? !v : v; }
		public static string TextField(UnityEngine.Rect r, string text, int maxLength) { return Edit(r, text, maxLength, false); }
		public static string TextField(UnityEngine.Rect r, string text) { return Edit(r, text, int.MaxValue, false); }
		public static string TextArea(UnityEngine.Rect r, string text) { return Edit(r, text, int.MaxValue, true); }
		public static float VerticalSlider(UnityEngine.Rect r, float v, float t, float b) { return Clicked(r) ? Mathf.Lerp(t, b, (Event.current.mousePosition.y - r.y) / r.height) : v; }

		public static void Box(UnityEngine.Rect r, string text) { }
		public static void Label(UnityEngine.Rect r, string text, UnityEngine.GUIStyle s) { }
		public static void Label(UnityEngine.Rect r, string text) { }
		public static void Label(UnityEngine.Rect r, UnityEngine.Texture t) { }
		public static void DrawTexture(UnityEngine.Rect r, UnityEngine.Texture t, UnityEngine.ScaleMode m, bool alphaBlend) { }
		public static void DrawTexture(UnityEngine.Rect r, UnityEngine.Texture t) { }

		/// <summary>The name given (SetNextControlName) to the text field that has the keyboard focus, or "".</summary>
		public static string GetNameOfFocusedControl() { string n; return names.TryGetValue(GUIUtility.keyboardControl, out n) && n != null ? n : ""; }
		/// <summary>Names the next text field drawn.</summary>
		public static void SetNextControlName(string n) { nextName = n; }
	}
}
