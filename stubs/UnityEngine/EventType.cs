// Stands in for Unity's UnityEngine.EventType, with Unity's numbers; Layout is what an event is
// when nothing was pressed (the type of the default Event.current); Used, an event that a control
// has taken (a focused text field's KeyDown, a wheel turn that scrolled a scroll view, a press or
// move that drags a window), which other code then leaves alone.
namespace UnityEngine
{
	public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Layout = 8, Used = 12 }
}
