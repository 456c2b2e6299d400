// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GUIContent
	{
		public GUIContent() { }
		public GUIContent(string text) { }
		public string text { get { throw null; } set { } }
	}
}
