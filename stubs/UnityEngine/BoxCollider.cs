// Stands in for Unity's UnityEngine.BoxCollider: a box (center and size in the object's local space)
// that rays are tested against.
namespace UnityEngine
{
	public partial class BoxCollider : Collider
	{
		public UnityEngine.Vector3 center { get; set; }
		public UnityEngine.Vector3 size { get; set; } = Vector3.one;

		/// <summary>The ray is taken into local space, then clipped against the box's three slabs.</summary>
		internal override bool Hit(Ray ray, float maxDistance, out float distance)
		{
			Matrix4x4 toLocal = transform.worldToLocalMatrix;
			Vector3 o = toLocal.MultiplyPoint3x4(ray.origin) - center, d = toLocal.MultiplyVector(ray.direction);
			float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
			float near = 0f, far = maxDistance;
			for (int i = 0; i < 3; i++)
			{
				float t1 = (-half[i] - os[i]) / ds[i], t2 = (half[i] - os[i]) / ds[i];
				near = System.Math.Max(near, System.Math.Min(t1, t2));
				far = System.Math.Min(far, System.Math.Max(t1, t2));
			}
			distance = near;
			return near <= far;
		}
	}
}
