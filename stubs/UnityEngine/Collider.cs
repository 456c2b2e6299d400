// Stands in for Unity's UnityEngine.Collider: a shape that rays can hit (BoxCollider is the one shape here).
namespace UnityEngine
{
	public partial class Collider : Component
	{
		public bool enabled { get; set; } = true;

		public bool Raycast(UnityEngine.Ray ray, out UnityEngine.RaycastHit hitInfo, float maxDistance)
		{
			float distance;
			bool hit = Hit(ray, maxDistance, out distance);
			hitInfo = hit ? new RaycastHit { collider = this, m_distance = distance } : default(RaycastHit);
			return hit;
		}

		/// <summary>The distance along the ray to where it enters the shape, if it does within maxDistance.</summary>
		internal virtual bool Hit(Ray ray, float maxDistance, out float distance) { distance = 0f; return false; }
	}
}
