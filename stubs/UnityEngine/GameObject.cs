// Stands in for Unity's UnityEngine.GameObject: a named object holding its components (the Transform
// first), its own active flag, its layer and its tag. A component added to an object that is active in
// the scene gets Awake and OnEnable at once; objects loaded from Resources are templates (assets) that
// never run until they are instantiated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public partial class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal bool m_activeSelf = true;
		/// <summary>Set on the root of a template loaded from Resources, or of a copy while it is built.</summary>
		internal bool m_asset;
		/// <summary>The tag, "Untagged" unless the prefab's plain form gives one.</summary>
		internal string m_tag = "Untagged";
		Transform m_transform;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name)
		{
			this.name = name;
			m_transform = new Transform();
			Attach(m_transform);
			UnityHost.Objects.Add(this);
		}

		public bool activeInHierarchy { get { return m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy); } }
		public bool activeSelf { get { return m_activeSelf; } }
		/// <summary>Active and in the scene (not part of a template): the objects whose components run.</summary>
		internal bool Live { get { return m_activeSelf && (m_transform.m_parent == null ? !m_asset : m_transform.m_parent.gameObject.Live); } }
		public int layer { get; set; }
		public UnityEngine.Transform transform { get { return m_transform; } }
		public UnityEngine.GameObject gameObject { get { return this; } }
		public UnityEngine.Camera camera { get { return GetComponent<Camera>(); } }
		public UnityEngine.Collider collider { get { return GetComponent<Collider>(); } }
		public UnityEngine.Light light { get { return GetComponent<Light>(); } }
		public UnityEngine.Renderer renderer { get { return GetComponent<Renderer>(); } }

		public void SetActive(bool value)
		{
			if (m_activeSelf == value) return;
			bool was = Live;
			m_activeSelf = value;
			ActiveChanged(was);
		}

		internal void ActiveChanged(bool was)
		{
			if (was != Live) UnityHost.Propagate(this, !was);
		}

		/// <summary>Adds first the components that [RequireComponent] asks for and that are missing.</summary>
		public T AddComponent<T>() { return (T)(object)AddComponent(typeof(T)); }
		public Component AddComponent(System.Type type)
		{
			foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
				if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
			Component c = (Component)System.Activator.CreateInstance(type, true);
			Attach(c);
			if (Live) UnityHost.Wake(c as MonoBehaviour);
			return c;
		}

		internal void Attach(Component c)
		{
			c.m_gameObject = this;
			m_components.Add(c);
			if (c is MonoBehaviour mb) UnityHost.Behaviours.Add(mb);
		}

		public static UnityEngine.GameObject CreatePrimitive(UnityEngine.PrimitiveType type)
		{
			GameObject go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
			go.AddComponent<MeshRenderer>();
			return go;
		}

		/// <summary>An active object by name, or by path ("A/B"; "/A/B" starts at a root).</summary>
		public static UnityEngine.GameObject Find(string name)
		{
			string[] parts = name.Split('/');
			foreach (GameObject go in UnityHost.Objects)
				if (!go.m_destroyed && go.Live && Matches(go.m_transform, parts)) return go;
			return null;
		}

		static bool Matches(Transform t, string[] parts)
		{
			for (int i = parts.Length - 1; i >= 0; i--, t = t.m_parent)
			{
				if (i == 0 && parts[0].Length == 0) return t == null;
				if (t == null || t.gameObject.name != parts[i]) return false;
			}
			return true;
		}

		/// <summary>The active objects in the scene that carry the tag.</summary>
		public static UnityEngine.GameObject[] FindGameObjectsWithTag(string tag) { return UnityHost.Objects.Where(go => !go.m_destroyed && go.Live && go.m_tag == tag).ToArray(); }

		public T GetComponent<T>()
		{
			foreach (Component c in m_components)
				if (c is T t) return t;
			return default(T);
		}
		public UnityEngine.Component GetComponent(string type) { return m_components.FirstOrDefault(c => c.GetType().Name == type); }
		public UnityEngine.Component GetComponent(System.Type type) { return m_components.FirstOrDefault(type.IsInstanceOfType); }
		public UnityEngine.Component[] GetComponents(System.Type type) { return m_components.Where(type.IsInstanceOfType).ToArray(); }
		public T GetComponentInChildren<T>()
		{
			T[] all = GetComponentsInChildren<T>(false);
			return all.Length > 0 ? all[0] : default(T);
		}
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			Collect(list, includeInactive);
			return list.ToArray();
		}

		void Collect<T>(List<T> list, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return;
			list.AddRange(m_components.OfType<T>());
			foreach (Transform child in m_transform.m_children)
				child.gameObject.Collect(list, includeInactive);
		}
	}
}
