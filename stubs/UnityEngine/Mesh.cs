// Stands in for Unity's UnityEngine.Mesh: holds the vertex data and the triangles of each submesh.
// As in Unity, the arrays are copied in and out, and setting triangles recalculates the bounds.
using System.Linq;

namespace UnityEngine
{
	public partial class Mesh : Object
	{
		UnityEngine.Vector3[] vertexArray = new UnityEngine.Vector3[0], normalArray = new UnityEngine.Vector3[0];
		UnityEngine.Vector4[] tangentArray = new UnityEngine.Vector4[0];
		UnityEngine.Vector2[] uvArray = new UnityEngine.Vector2[0], uv2Array = new UnityEngine.Vector2[0];
		UnityEngine.Color[] colorArray = new UnityEngine.Color[0];
		UnityEngine.BoneWeight[] weightArray = new UnityEngine.BoneWeight[0];
		UnityEngine.Matrix4x4[] bindposeArray = new UnityEngine.Matrix4x4[0];
		int[][] submeshes = { new int[0] };

		static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

		public Mesh() { }
		public UnityEngine.Vector3[] vertices { get => Copy(vertexArray); set => vertexArray = Copy(value); }
		public UnityEngine.Vector3[] normals { get => Copy(normalArray); set => normalArray = Copy(value); }
		public UnityEngine.Vector4[] tangents { get => Copy(tangentArray); set => tangentArray = Copy(value); }
		public UnityEngine.Vector2[] uv { get => Copy(uvArray); set => uvArray = Copy(value); }
		public UnityEngine.Vector2[] uv2 { get => Copy(uv2Array); set => uv2Array = Copy(value); }
		public UnityEngine.Color[] colors { get => Copy(colorArray); set => colorArray = Copy(value); }
		public UnityEngine.Color32[] colors32
		{
			get => colorArray.Select(c => new Color32(Texture2D.ToByte(c.r), Texture2D.ToByte(c.g), Texture2D.ToByte(c.b), Texture2D.ToByte(c.a))).ToArray();
			set => colorArray = value == null ? new UnityEngine.Color[0] : value.Select(c => (UnityEngine.Color)c).ToArray();
		}
		public UnityEngine.BoneWeight[] boneWeights { get => Copy(weightArray); set => weightArray = Copy(value); }
		public UnityEngine.Matrix4x4[] bindposes { get => Copy(bindposeArray); set => bindposeArray = Copy(value); }
		public int vertexCount => vertexArray.Length;
		public UnityEngine.Bounds bounds { get; set; }

		public int subMeshCount
		{
			get => submeshes.Length;
			set { int[][] s = submeshes; System.Array.Resize(ref s, value); for (int i = submeshes.Length; i < value; i++) s[i] = new int[0]; submeshes = s; }
		}

		/// <summary>All submeshes' triangles in one list; setting it leaves one submesh.</summary>
		public int[] triangles
		{
			get => submeshes.SelectMany(t => t).ToArray();
			// Indices are stored here without checks. Unity refuses, and logs an error for, a
			// triangle array whose length is not a multiple of three or that refers to a vertex
			// past the end of vertices.
			set { submeshes = new[] { Copy(value) }; RecalculateBounds(); }
		}

		public int[] GetTriangles(int submesh) { return Copy(submeshes[submesh]); }
		public void SetTriangles(int[] triangles, int submesh)
		{
			int[][] s = (int[][])submeshes.Clone();
			s[submesh] = Copy(triangles);
			submeshes = s;
			RecalculateBounds();
		}

		public void Clear()
		{
			vertexArray = normalArray = new UnityEngine.Vector3[0];
			tangentArray = new UnityEngine.Vector4[0];
			uvArray = uv2Array = new UnityEngine.Vector2[0];
			colorArray = new UnityEngine.Color[0];
			weightArray = new UnityEngine.BoneWeight[0];
			submeshes = new int[submeshes.Length][];
			for (int i = 0; i < submeshes.Length; i++) submeshes[i] = new int[0];
			bounds = new UnityEngine.Bounds(Vector3.zero, Vector3.zero);
		}

		public void RecalculateBounds()
		{
			UnityEngine.Bounds b = new UnityEngine.Bounds(vertexArray.Length > 0 ? vertexArray[0] : Vector3.zero, Vector3.zero);
			foreach (Vector3 v in vertexArray) b.Encapsulate(v);
			bounds = b;
		}

		/// <summary>A hint for the GPU buffers; nothing to do here.</summary>
		public void MarkDynamic() { }
	}
}
