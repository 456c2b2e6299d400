// Stands in for Unity's UnityEngine.KeyCode: the keys the code asks Input about.
namespace UnityEngine
{
	public enum KeyCode { A, B, BackQuote, Backspace, D, Delete, DownArrow, Escape, F1, F11, F12, G, L, LeftAlt, LeftArrow, LeftCommand, LeftControl, LeftShift, None, O, P, PageDown, PageUp, Return, RightAlt, RightArrow, RightCommand, RightControl, RightShift, S, Space, U, UpArrow, W, X, Z }
}
