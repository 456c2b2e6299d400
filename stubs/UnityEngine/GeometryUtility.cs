// Stands in for UnityEngine.GeometryUtility: a camera's frustum planes and the box test against them.
namespace UnityEngine
{
	public partial class GeometryUtility
	{
		// The camera's world-to-clip matrix: projection * view, where the view is the inverse of the
		// camera's transform with z flipped (camera space looks down -z).
		public static Plane[] CalculateFrustumPlanes(Camera camera)
		{
			Transform t = camera.transform;
			Matrix4x4 proj = camera.orthographic
				? Matrix4x4.Ortho(-camera.orthographicSize * camera.aspect, camera.orthographicSize * camera.aspect, -camera.orthographicSize, camera.orthographicSize, camera.nearClipPlane, camera.farClipPlane)
				: Matrix4x4.Perspective(camera.fieldOfView, camera.aspect, camera.nearClipPlane, camera.farClipPlane);
			return CalculateFrustumPlanes(proj * Matrix4x4.TRS(t.position, t.rotation, new Vector3(1, 1, -1)).inverse);
		}

		// Left, right, bottom, top, near and far planes, their normals pointing inside.
		public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
		{
			Vector4 r3 = worldToProjectionMatrix.GetRow(3);
			Plane[] planes = new Plane[6];
			for (int i = 0; i < 6; i++)
			{
				Vector4 r = worldToProjectionMatrix.GetRow(i / 2);
				float s = i % 2 == 0 ? 1 : -1;
				Vector3 n = new Vector3(r3.x + s * r.x, r3.y + s * r.y, r3.z + s * r.z);
				float m = n.magnitude;
				planes[i] = new Plane(n, (r3.w + s * r.w) / m);
			}
			return planes;
		}

		// False only when the box lies wholly outside one of the planes.
		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			Vector3 c = bounds.center, e = bounds.extents;
			foreach (Plane p in planes)
			{
				Vector3 n = p.normal;
				if (p.GetDistanceToPoint(c) + e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z) < 0)
					return false;
			}
			return true;
		}
	}
}
