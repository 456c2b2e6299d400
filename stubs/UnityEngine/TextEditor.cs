// Stands in for Unity's UnityEngine.TextEditor: the cursor of the text being typed (GUI.TextField and
// GUI.TextArea keep `text` and put the cursor at its end).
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
