// Stands in for Unity's UnityEngine.GUIStyle: holds its values; the copy gets its own state.
namespace UnityEngine
{
	public partial class GUIStyle
	{
		public GUIStyle() { }
		public GUIStyle(UnityEngine.GUIStyle other) { alignment = other.alignment; normal.textColor = other.normal.textColor; wordWrap = other.wordWrap; }
		public UnityEngine.TextAnchor alignment { get; set; }
		public UnityEngine.GUIStyleState normal { get; set; } = new UnityEngine.GUIStyleState();
		public bool wordWrap { get; set; }
		public float fixedWidth { get; set; }
		public float fixedHeight { get; set; }
	}
}
