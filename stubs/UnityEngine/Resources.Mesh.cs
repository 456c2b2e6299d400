// Stands in for Unity's imported mesh assets (the meshes of a model file), in a plain XML form made
// for this build: a .mesh file under Resources is one Mesh, named as the file. Each element sets the
// Mesh property of its name from a list of values separated by white space, each value's numbers
// separated by ',': vertices, normals "x,y,z"; tangents "x,y,z,w"; uv, uv2 "u,v"; colors "r,g,b,a";
// boneWeights "bone,weight[,bone,weight...]" (up to four pairs); bindposes sixteen numbers, row by
// row. Each <triangles> element is the next submesh's vertex indices, three to a triangle.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine
{
	public partial class Resources
	{
		static Mesh LoadMesh(string file)
		{
			Mesh m = new Mesh();
			List<int[]> submeshes = new List<int[]>();
			foreach (XElement e in XDocument.Load(file).Root.Elements())
			{
				float[][] v = e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
					.Select(x => x.Split(',').Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray()).ToArray();
				switch (e.Name.LocalName)
				{
					case "vertices": m.vertices = v.Select(f => new Vector3(f[0], f[1], f[2])).ToArray(); break;
					case "normals": m.normals = v.Select(f => new Vector3(f[0], f[1], f[2])).ToArray(); break;
					case "tangents": m.tangents = v.Select(f => new Vector4(f[0], f[1], f[2], f[3])).ToArray(); break;
					case "uv": m.uv = v.Select(f => new Vector2(f[0], f[1])).ToArray(); break;
					case "uv2": m.uv2 = v.Select(f => new Vector2(f[0], f[1])).ToArray(); break;
					case "colors": m.colors = v.Select(f => new Color(f[0], f[1], f[2], f[3])).ToArray(); break;
					case "boneWeights": m.boneWeights = v.Select(BoneWeightOf).ToArray(); break;
					case "bindposes": m.bindposes = v.Select(f => { Matrix4x4 b = new Matrix4x4(); for (int i = 0; i < 16; i++) b[i / 4, i % 4] = f[i]; return b; }).ToArray(); break;
					case "triangles": submeshes.Add(v.Select(f => (int)f[0]).ToArray()); break;
					default: Debug.LogError("Mesh " + file + ": no member " + e.Name.LocalName); break;
				}
			}
			m.subMeshCount = Math.Max(1, submeshes.Count);
			for (int i = 0; i < submeshes.Count; i++) m.SetTriangles(submeshes[i], i);
			return m;
		}

		static BoneWeight BoneWeightOf(float[] f)
		{
			float[] p = f.Concat(new float[8]).ToArray();
			return new BoneWeight
			{
				boneIndex0 = (int)p[0], weight0 = p[1], boneIndex1 = (int)p[2], weight1 = p[3],
				boneIndex2 = (int)p[4], weight2 = p[5], boneIndex3 = (int)p[6], weight3 = p[7],
			};
		}
	}
}
