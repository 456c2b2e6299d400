// Stands in for UnityEngine.Plane: the points p with Dot(normal, p) + distance == 0; the normal
// points to the positive side.
namespace UnityEngine
{
	public partial struct Plane
	{
		public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }

		public Vector3 normal { get; set; }
		public float distance { get; set; }

		public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(normal, p) + distance;
	}
}
