// Stands in for Unity's UnityEngine.Component: a part of a GameObject; the lookups go to its object,
// and the Unity 4 shortcuts (camera, collider, renderer) are GetComponent of that type.
namespace UnityEngine
{
	public partial class Component : Object
	{
		internal GameObject m_gameObject;

		public UnityEngine.GameObject gameObject { get { return m_gameObject; } }
		public UnityEngine.Transform transform { get { return m_gameObject.transform; } }
		public UnityEngine.Camera camera { get { return GetComponent<Camera>(); } }
		public UnityEngine.Collider collider { get { return GetComponent<Collider>(); } }
		public UnityEngine.Renderer renderer { get { return GetComponent<Renderer>(); } }
		public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
		public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
		public T[] GetComponents<T>() { return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<T>(m_gameObject.m_components)); }
		public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
	}
}
