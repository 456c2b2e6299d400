// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Vector2
	{
		public Vector2() { }
		public Vector2(float x, float y) { }
		public static float Dot(UnityEngine.Vector2 a, UnityEngine.Vector2 b) { throw null; }
		public float magnitude { get { throw null; } set { } }
		public void Normalize() { throw null; }
		public UnityEngine.Vector2 normalized { get { throw null; } set { } }
		public static UnityEngine.Vector2 operator +(UnityEngine.Vector2 a, UnityEngine.Vector2 b) { throw null; }
		public static UnityEngine.Vector2 operator /(UnityEngine.Vector2 a, float d) { throw null; }
		public static bool operator ==(UnityEngine.Vector2 a, UnityEngine.Vector2 b) { throw null; }
		public static implicit operator UnityEngine.Vector2(UnityEngine.Vector3 v) { throw null; }
		public static implicit operator UnityEngine.Vector3(UnityEngine.Vector2 v) { throw null; }
		public static bool operator !=(UnityEngine.Vector2 a, UnityEngine.Vector2 b) { throw null; }
		public static UnityEngine.Vector2 operator *(float d, UnityEngine.Vector2 a) { throw null; }
		public static UnityEngine.Vector2 operator *(UnityEngine.Vector2 a, float d) { throw null; }
		public static UnityEngine.Vector2 operator -(UnityEngine.Vector2 a, UnityEngine.Vector2 b) { throw null; }
		public static UnityEngine.Vector2 operator -(UnityEngine.Vector2 a) { throw null; }
		public float sqrMagnitude { get { throw null; } set { } }
		public float x;
		public float y;
		public static UnityEngine.Vector2 zero { get; set; }
	}
}
