// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Vector4
	{
		public Vector4(float x, float y, float z, float w) { }
		public Vector4(float x, float y) { }
		public static implicit operator UnityEngine.Vector2(UnityEngine.Vector4 v) { throw null; }
		public static implicit operator UnityEngine.Vector3(UnityEngine.Vector4 v) { throw null; }
		public static implicit operator UnityEngine.Vector4(UnityEngine.Vector3 v) { throw null; }
		public static bool operator !=(UnityEngine.Vector4 a, UnityEngine.Vector4 b) { throw null; }
		public static bool operator ==(UnityEngine.Vector4 a, UnityEngine.Vector4 b) { throw null; }
		public float this[int i] { get { throw null; } set { } }
		public float w;
		public float x;
		public float y;
		public float z;
		public static UnityEngine.Vector4 zero { get; set; }
	}
}
