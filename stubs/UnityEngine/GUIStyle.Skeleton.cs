// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GUIStyle
	{
		public GUIStyle() { }
		public GUIStyle(UnityEngine.GUIStyle other) { }
		public UnityEngine.TextAnchor alignment { get { throw null; } set { } }
		public UnityEngine.GUIStyleState normal { get { throw null; } set { } }
		public bool wordWrap { get { throw null; } set { } }
	}
}
