// Stands in for Unity's UnityEngine.AsyncOperation: what Resources.UnloadUnusedAssets returns; the work
// is done at once, and a coroutine yielding it waits one frame.
namespace UnityEngine
{
	public partial class AsyncOperation : YieldInstruction
	{
	}
}
