// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Vector3
	{
		public Vector3() { }
		public Vector3(float x, float y, float z) { }
		public Vector3(float x, float y) { }
		public static UnityEngine.Vector3 back { get; set; }
		public static UnityEngine.Vector3 Cross(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { throw null; }
		public static float Dot(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { throw null; }
		public static UnityEngine.Vector3 forward { get; set; }
		public static UnityEngine.Vector3 Lerp(UnityEngine.Vector3 a, UnityEngine.Vector3 b, float t) { throw null; }
		public float magnitude { get { throw null; } set { } }
		public void Normalize() { throw null; }
		public static UnityEngine.Vector3 one { get; set; }
		public static UnityEngine.Vector3 operator +(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { throw null; }
		public static UnityEngine.Vector3 operator /(UnityEngine.Vector3 a, float d) { throw null; }
		public static bool operator ==(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { throw null; }
		public static bool operator !=(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { throw null; }
		public static UnityEngine.Vector3 operator *(float d, UnityEngine.Vector3 a) { throw null; }
		public static UnityEngine.Vector3 operator *(UnityEngine.Vector3 a, float d) { throw null; }
		public static UnityEngine.Vector3 operator -(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { throw null; }
		public static UnityEngine.Vector3 operator -(UnityEngine.Vector3 a) { throw null; }
		public float sqrMagnitude { get { throw null; } set { } }
		public static UnityEngine.Vector3 up { get; set; }
		public float x;
		public float y;
		public float z;
		public static UnityEngine.Vector3 zero { get; set; }
	}
}
