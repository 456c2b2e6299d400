// Stands in for Unity's UnityEngine.Input: keys, mouse buttons, named buttons and axes are state that
// the host or a test sets (SetKey, SetMouseButton, SetButton, SetAxis, mousePosition). A press shows
// in GetKeyDown in the first frame that runs with it held, a release in GetKeyUp likewise.
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Input
	{
		static HashSet<object> s_held = new HashSet<object>(), s_heldLastFrame = new HashSet<object>();
		static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

		public static UnityEngine.Vector3 mousePosition { get; set; }
		public static bool mousePresent { get; set; } = true;
		public static int touchCount { get; set; }

		public static void SetKey(UnityEngine.KeyCode k, bool held) { Set(k, held); }
		public static void SetMouseButton(int b, bool held) { Set(b, held); }
		public static void SetButton(string n, bool held) { Set(n, held); }
		public static void SetAxis(string n, float value) { s_axes[n] = value; }

		public static float GetAxis(string n) { float v; return s_axes.TryGetValue(n, out v) ? v : 0f; }
		public static bool GetButtonUp(string n) { return Up(n); }
		public static bool GetKey(UnityEngine.KeyCode k) { return s_held.Contains(k); }
		public static bool GetKeyDown(UnityEngine.KeyCode k) { return Down(k); }
		public static bool GetKeyUp(UnityEngine.KeyCode k) { return Up(k); }
		public static bool GetMouseButton(int b) { return s_held.Contains(b); }
		public static bool GetMouseButtonDown(int b) { return Down(b); }
		public static bool GetMouseButtonUp(int b) { return Up(b); }

		static void Set(object input, bool held) { if (held) s_held.Add(input); else s_held.Remove(input); }
		static bool Down(object input) { return s_held.Contains(input) && !s_heldLastFrame.Contains(input); }
		static bool Up(object input) { return !s_held.Contains(input) && s_heldLastFrame.Contains(input); }

		/// <summary>The GUI events of the keys pressed and released since the last frame, with the modifier keys held
		/// (a KeyDown with the character its key types).</summary>
		internal static List<Event> KeyEvents()
		{
			EventModifiers m = (GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
				| (GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
				| (GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0)
				| (GetKey(KeyCode.LeftCommand) || GetKey(KeyCode.RightCommand) ? EventModifiers.Command : 0);
			var events = new List<Event>();
			foreach (object input in s_held)
				if (input is KeyCode k && Down(k)) events.Add(new Event { type = EventType.KeyDown, keyCode = k, character = Character(k, m), modifiers = m });
			foreach (object input in s_heldLastFrame)
				if (input is KeyCode k && Up(k)) events.Add(new Event { type = EventType.KeyUp, keyCode = k, modifiers = m });
			return events;
		}

		/// <summary>The character a key types, as its KeyDown carries it: its own for a printable key (a capital letter
		/// with Shift), a new line for Return and the keypad Enter; none for other keys or with Control, Alt or Command held.</summary>
		static char Character(KeyCode k, EventModifiers m)
		{
			int c = (int)k;
			if ((m & (EventModifiers.Control | EventModifiers.Alt | EventModifiers.Command)) != 0) return '\0';
			if (k == KeyCode.Return) return '\n';
			if (c >= 256 && c <= 272) return "0123456789./*-+\n="[c - 256];
			if (c < 32 || c > 126) return '\0';
			return (m & EventModifiers.Shift) != 0 ? char.ToUpperInvariant((char)c) : (char)c;
		}

		internal static void EndFrame() { s_heldLastFrame = new HashSet<object>(s_held); }

		internal static void Reset()
		{
			s_held.Clear();
			s_heldLastFrame.Clear();
			s_axes.Clear();
			mousePosition = default(Vector3);
			touchCount = 0;
		}
	}
}
