// Stands in for Unity's UnityEngine.Event: the GUI event that OnGUI code reads. The host or a test sets
// Event.current (a click is a MouseUp at mousePosition, in GUI coordinates with y down, which GUI gives
// in a group's, scroll view's or window's own coordinates while its controls run; typing is a KeyDown
// with keyCode and character; a turn of the mouse wheel is a ScrollWheel with its delta, a move with
// the button held a MouseDrag); by default it is a Layout event, which is neither. Keys pressed and
// released through Input also come to OnGUI as KeyDown and KeyUp events (see UnityHost.RunFrame).
namespace UnityEngine
{
	public partial class Event
	{
		public static UnityEngine.Event current { get; set; } = new Event();
		public UnityEngine.EventType type { get; set; } = EventType.Layout;
		public UnityEngine.EventType rawType => type;
		public UnityEngine.KeyCode keyCode { get; set; }
		public char character { get; set; }
		public UnityEngine.EventModifiers modifiers { get; set; }
		public UnityEngine.Vector2 mousePosition { get; set; }
		public UnityEngine.Vector2 delta { get; set; }
		public int button { get; set; }
		public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
		public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
	}
}
