// Stands in for Unity's UnityEngine.GUIContent: the text of a control.
namespace UnityEngine
{
	public partial class GUIContent
	{
		public GUIContent() : this("") { }
		public GUIContent(string text) { this.text = text; }
		public string text { get; set; }
	}
}
