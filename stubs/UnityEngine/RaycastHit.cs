// Stands in for Unity's UnityEngine.RaycastHit: what a ray hit.
namespace UnityEngine
{
	public partial struct RaycastHit
	{
		internal float m_distance;

		public UnityEngine.Collider collider { get; internal set; }
	}
}
