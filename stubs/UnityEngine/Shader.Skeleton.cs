// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Shader : Object
	{
		public static UnityEngine.Shader Find(string name) { throw null; }
		public static int PropertyToID(string name) { throw null; }
		public static void SetGlobalColor(string n, UnityEngine.Color c) { throw null; }
		public static void SetGlobalFloat(string n, float f) { throw null; }
		public static void SetGlobalMatrix(string n, UnityEngine.Matrix4x4 m) { throw null; }
		public static void SetGlobalVector(string n, UnityEngine.Vector4 v) { throw null; }
	}
}
