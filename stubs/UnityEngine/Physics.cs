// Stands in for Unity's UnityEngine.Physics: a ray is tested against the enabled colliders of the
// active objects (except those on layer 2, "Ignore Raycast"); the nearest hit wins.
namespace UnityEngine
{
	public partial class Physics
	{
		public static bool Raycast(UnityEngine.Ray ray, out UnityEngine.RaycastHit hitInfo)
		{
			hitInfo = default(RaycastHit);
			foreach (GameObject go in UnityHost.Objects)
			{
				if (go.m_destroyed || go.layer == 2 || !go.Live) continue;
				foreach (Component c in go.m_components)
				{
					Collider col = c as Collider;
					RaycastHit hit;
					if (col != null && col.enabled && col.Raycast(ray, out hit, hitInfo.collider == null ? float.PositiveInfinity : hitInfo.m_distance))
						hitInfo = hit;
				}
			}
			return hitInfo.collider != null;
		}
	}
}
