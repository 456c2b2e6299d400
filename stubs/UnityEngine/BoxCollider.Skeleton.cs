// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class BoxCollider : Collider
	{
		public UnityEngine.Vector3 center { get { throw null; } set { } }
		public UnityEngine.Vector3 size { get { throw null; } set { } }
	}
}
