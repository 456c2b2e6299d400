// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GUIStyleState
	{
		public UnityEngine.Color textColor { get { throw null; } set { } }
	}
}
