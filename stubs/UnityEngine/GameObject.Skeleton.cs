// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class GameObject : Object
	{
		public GameObject() { }
		public GameObject(string name) { }
		public bool activeInHierarchy { get { throw null; } set { } }
		public bool activeSelf { get { throw null; } set { } }
		public T AddComponent<T>() { throw null; }
		public UnityEngine.Camera camera { get { throw null; } set { } }
		public UnityEngine.Collider collider { get { throw null; } set { } }
		public static UnityEngine.GameObject CreatePrimitive(UnityEngine.PrimitiveType type) { throw null; }
		public static UnityEngine.GameObject Find(string name) { throw null; }
		public static UnityEngine.GameObject[] FindGameObjectsWithTag(string tag) { throw null; }
		public UnityEngine.GameObject gameObject { get { throw null; } set { } }
		public T GetComponent<T>() { throw null; }
		public UnityEngine.Component GetComponent(string type) { throw null; }
		public UnityEngine.Component GetComponent(System.Type type) { throw null; }
		public T GetComponentInChildren<T>() { throw null; }
		public UnityEngine.Component[] GetComponents(System.Type type) { throw null; }
		public T[] GetComponentsInChildren<T>() { throw null; }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { throw null; }
		public int layer { get { throw null; } set { } }
		public UnityEngine.Light light { get { throw null; } set { } }
		public UnityEngine.Renderer renderer { get { throw null; } set { } }
		public void SetActive(bool value) { throw null; }
		public UnityEngine.Transform transform { get { throw null; } set { } }
	}
}
