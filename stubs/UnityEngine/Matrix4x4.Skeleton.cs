// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial struct Matrix4x4
	{
		public Matrix4x4() { }
		public UnityEngine.Vector4 GetRow(int i) { throw null; }
		public static UnityEngine.Matrix4x4 identity { get; set; }
		public float m00;
		public float m01;
		public float m02;
		public float m03;
		public float m10;
		public float m11;
		public float m12;
		public float m13;
		public float m20;
		public float m21;
		public float m22;
		public float m23;
		public float m30;
		public float m31;
		public float m32;
		public float m33;
		public UnityEngine.Vector3 MultiplyPoint3x4(UnityEngine.Vector3 v) { throw null; }
		public UnityEngine.Vector3 MultiplyVector(UnityEngine.Vector3 v) { throw null; }
		public static UnityEngine.Matrix4x4 operator *(UnityEngine.Matrix4x4 a, UnityEngine.Matrix4x4 b) { throw null; }
		public void SetRow(int i, UnityEngine.Vector4 v) { throw null; }
		public void SetTRS(UnityEngine.Vector3 pos, UnityEngine.Quaternion q, UnityEngine.Vector3 s) { throw null; }
		public static UnityEngine.Matrix4x4 TRS(UnityEngine.Vector3 pos, UnityEngine.Quaternion q, UnityEngine.Vector3 s) { throw null; }
	}
}
