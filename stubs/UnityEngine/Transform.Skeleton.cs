// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Transform : Component, System.Collections.IEnumerable
	{
		public int childCount { get { throw null; } set { } }
		public UnityEngine.Vector3 eulerAngles { get { throw null; } set { } }
		public UnityEngine.Vector3 forward { get { throw null; } set { } }
		public UnityEngine.Transform GetChild(int index) { throw null; }
		public System.Collections.IEnumerator GetEnumerator() { throw null; }
		public UnityEngine.Vector3 localEulerAngles { get { throw null; } set { } }
		public UnityEngine.Vector3 localPosition { get { throw null; } set { } }
		public UnityEngine.Quaternion localRotation { get { throw null; } set { } }
		public UnityEngine.Vector3 localScale { get { throw null; } set { } }
		public UnityEngine.Matrix4x4 localToWorldMatrix { get { throw null; } set { } }
		public UnityEngine.Vector3 lossyScale { get { throw null; } set { } }
		public UnityEngine.Transform parent { get { throw null; } set { } }
		public UnityEngine.Vector3 position { get { throw null; } set { } }
		public UnityEngine.Vector3 right { get { throw null; } set { } }
		public UnityEngine.Quaternion rotation { get { throw null; } set { } }
		public void SetParent(UnityEngine.Transform p, bool worldPositionStays) { throw null; }
		public UnityEngine.Vector3 up { get { throw null; } set { } }
		public UnityEngine.Matrix4x4 worldToLocalMatrix { get { throw null; } set { } }
	}
}
