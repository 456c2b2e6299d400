// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class MonoBehaviour : Behaviour
	{
		public static void print(object message) { throw null; }
		public UnityEngine.Coroutine StartCoroutine(System.Collections.IEnumerator routine) { throw null; }
	}
}
