// Skeleton stand-in, generated from the members the project calls; to be replaced by the real stand-in.
namespace UnityEngine
{
	public partial class Mesh : Object
	{
		public Mesh() { }
		public UnityEngine.Matrix4x4[] bindposes { get { throw null; } set { } }
		public UnityEngine.BoneWeight[] boneWeights { get { throw null; } set { } }
		public UnityEngine.Bounds bounds { get { throw null; } set { } }
		public void Clear() { throw null; }
		public UnityEngine.Color[] colors { get { throw null; } set { } }
		public UnityEngine.Color32[] colors32 { get { throw null; } set { } }
		public int[] GetTriangles(int submesh) { throw null; }
		public void MarkDynamic() { throw null; }
		public UnityEngine.Vector3[] normals { get { throw null; } set { } }
		public void RecalculateBounds() { throw null; }
		public void SetTriangles(int[] triangles, int submesh) { throw null; }
		public int subMeshCount { get { throw null; } set { } }
		public UnityEngine.Vector4[] tangents { get { throw null; } set { } }
		public int[] triangles { get { throw null; } set { } }
		public UnityEngine.Vector2[] uv { get { throw null; } set { } }
		public UnityEngine.Vector2[] uv2 { get { throw null; } set { } }
		public int vertexCount { get { throw null; } set { } }
		public UnityEngine.Vector3[] vertices { get { throw null; } set { } }
	}
}
