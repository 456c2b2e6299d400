// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Bounds
	{
		public Bounds() { }
		public Bounds(UnityEngine.Vector3 center, UnityEngine.Vector3 size) { }
		public UnityEngine.Vector3 center { get { throw null; } set { } }
		public void Encapsulate(UnityEngine.Bounds b) { throw null; }
		public void Encapsulate(UnityEngine.Vector3 p) { throw null; }
		public UnityEngine.Vector3 extents { get { throw null; } set { } }
		public bool IntersectRay(UnityEngine.Ray r, out float distance) { throw null; }
		public bool IntersectRay(UnityEngine.Ray r) { throw null; }
		public UnityEngine.Vector3 size { get { throw null; } set { } }
	}
}
