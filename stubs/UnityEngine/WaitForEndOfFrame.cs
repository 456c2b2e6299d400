// Stands in for Unity's UnityEngine.WaitForEndOfFrame: a coroutine yielding it resumes at the end of the
// frame, after OnGUI.
namespace UnityEngine
{
	public partial class WaitForEndOfFrame : YieldInstruction
	{
		public WaitForEndOfFrame() { }
	}
}
