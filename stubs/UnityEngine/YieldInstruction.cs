// Stands in for Unity's UnityEngine.YieldInstruction: the base of what a coroutine yields to wait.
namespace UnityEngine
{
	public partial class YieldInstruction
	{
	}
}
