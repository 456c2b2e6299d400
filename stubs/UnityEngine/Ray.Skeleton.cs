// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Ray
	{
		public UnityEngine.Vector3 direction { get { throw null; } set { } }
		public UnityEngine.Vector3 origin { get { throw null; } set { } }
	}
}
