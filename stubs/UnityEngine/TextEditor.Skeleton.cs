// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class TextEditor
	{
		public UnityEngine.Vector2 graphicalCursorPos { get { throw null; } set { } }
		public void MoveTextEnd() { throw null; }
		public int selectPos { get { throw null; } set { } }
	}
}
