// Stands in for Unity's UnityEngine.EventModifiers: flags, with Unity's numbers.
namespace UnityEngine
{
	[System.Flags]
	public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
}
