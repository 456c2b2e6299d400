// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GeometryUtility
	{
		public static UnityEngine.Plane[] CalculateFrustumPlanes(UnityEngine.Camera camera) { throw null; }
		public static bool TestPlanesAABB(UnityEngine.Plane[] planes, UnityEngine.Bounds bounds) { throw null; }
	}
}
