// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Object
	{
		public static void Destroy(UnityEngine.Object obj) { throw null; }
		public static void DestroyImmediate(UnityEngine.Object obj, bool allowDestroyingAssets) { throw null; }
		public static void DestroyImmediate(UnityEngine.Object obj) { throw null; }
		public static void DontDestroyOnLoad(UnityEngine.Object target) { throw null; }
		public static T FindObjectOfType<T>() { throw null; }
		public static UnityEngine.Object FindObjectOfType(System.Type type) { throw null; }
		public static UnityEngine.Object[] FindObjectsOfType(System.Type type) { throw null; }
		public int GetInstanceID() { throw null; }
		public UnityEngine.HideFlags hideFlags { get { throw null; } set { } }
		public static UnityEngine.Object Instantiate(UnityEngine.Object original, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation) { throw null; }
		public static UnityEngine.Object Instantiate(UnityEngine.Object original) { throw null; }
		public string name { get { throw null; } set { } }
		public static bool operator ==(UnityEngine.Object x, UnityEngine.Object y) { throw null; }
		public static implicit operator bool(UnityEngine.Object exists) { throw null; }
		public static bool operator !=(UnityEngine.Object x, UnityEngine.Object y) { throw null; }
	}
}
