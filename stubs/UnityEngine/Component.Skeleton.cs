// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Component : Object
	{
		public UnityEngine.Camera camera { get { throw null; } set { } }
		public UnityEngine.Collider collider { get { throw null; } set { } }
		public UnityEngine.GameObject gameObject { get { throw null; } set { } }
		public T GetComponent<T>() { throw null; }
		public T GetComponentInChildren<T>() { throw null; }
		public T[] GetComponents<T>() { throw null; }
		public T[] GetComponentsInChildren<T>() { throw null; }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { throw null; }
		public UnityEngine.Renderer renderer { get { throw null; } set { } }
		public UnityEngine.Transform transform { get { throw null; } set { } }
	}
}
