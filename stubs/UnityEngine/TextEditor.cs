// Stands in for Unity's UnityEngine.TextEditor: the cursor of the text being typed (the focused
// GUI.TextField or GUI.TextArea keeps `text` and the cursor, selectPos, here).
namespace UnityEngine
{
	public partial class TextEditor
	{
		internal string text = "";

		public UnityEngine.Vector2 graphicalCursorPos { get; set; }
		public void MoveTextEnd() { selectPos = text.Length; }
		public int selectPos { get; set; }
	}
}
