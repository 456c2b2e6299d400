// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Quaternion
	{
		public Quaternion(float x, float y, float z, float w) { }
		public static UnityEngine.Quaternion AngleAxis(float angle, UnityEngine.Vector3 axis) { throw null; }
		public static UnityEngine.Quaternion Euler(float x, float y, float z) { throw null; }
		public static UnityEngine.Quaternion Euler(UnityEngine.Vector3 e) { throw null; }
		public UnityEngine.Vector3 eulerAngles { get { throw null; } set { } }
		public static UnityEngine.Quaternion identity { get; set; }
		public static UnityEngine.Quaternion Lerp(UnityEngine.Quaternion a, UnityEngine.Quaternion b, float t) { throw null; }
		public static UnityEngine.Quaternion operator *(UnityEngine.Quaternion a, UnityEngine.Quaternion b) { throw null; }
		public static UnityEngine.Vector3 operator *(UnityEngine.Quaternion q, UnityEngine.Vector3 v) { throw null; }
		public static UnityEngine.Quaternion Slerp(UnityEngine.Quaternion a, UnityEngine.Quaternion b, float t) { throw null; }
		public float w;
		public float x;
		public float y;
		public float z;
	}
}
