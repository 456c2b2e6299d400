// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Collider : Component
	{
		public bool enabled { get { throw null; } set { } }
		public bool Raycast(UnityEngine.Ray ray, out UnityEngine.RaycastHit hitInfo, float maxDistance) { throw null; }
	}
}
