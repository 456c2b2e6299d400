using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Markers {
	/// <summary>
	/// A marker laid on the ground over one map square: the selection circles and the order
	/// feedback. Its mesh is a square of m_size units fitted to the terrain, finer at nearer LODs;
	/// the prefab's material gives its look.
	/// </summary>
	public class CommandMarker : PathMarker {
		static int ms_count = 0;
		protected override int objectCount {
			get { return ms_count; }
		}

		[SerializeField]
		float m_size = 64f;
		[SerializeField]
		float m_heightAboveTerrain = 0.5f;

		protected override void Awake() {
			base.Awake();
			++ms_count;
		}

		/// <summary>
		/// Moves the marker to the square and shows it.
		/// </summary>
		public virtual void InitForSquare(SPos pos, MarkerManager.MarkerStyle _style) {
			mapPos = pos;
			style = _style;
			this.gameObject.SetActive(true);
			ChangeLOD(ComputeLOD());
		}

		// Cells along each side: 8 at LOD 0, halving with each LOD, at least 1.
		static int Cells(int lod) {
			return Mathf.Max(1, 8 >> lod);
		}

		protected override Vector3[] GetVertices(int lod) {
			int n = Cells(lod);
			Vector3 centre = worldPos;
			Vector3[] verts = new Vector3[(n + 1) * (n + 1)];
			for (int z = 0; z <= n; z++) {
				for (int x = 0; x <= n; x++) {
					Vector3 v = new Vector3(((float)x / n - 0.5f) * m_size, 0f, ((float)z / n - 0.5f) * m_size);
					v.y = HeightMapManager.GetLimitedHeightAtPoint(centre.x + v.x, centre.z + v.z) + m_heightAboveTerrain - centre.y;
					verts[z * (n + 1) + x] = v;
				}
			}
			return verts;
		}

		protected override Vector3[] GetNormals(int lod) {
			int n = Cells(lod);
			Vector3[] normals = new Vector3[(n + 1) * (n + 1)];
			for (int i = 0; i < normals.Length; i++) {
				normals[i] = Vector3.up;
			}
			return normals;
		}

		protected override Vector2[] GetUVs(int lod) {
			int n = Cells(lod);
			Vector2[] uvs = new Vector2[(n + 1) * (n + 1)];
			for (int z = 0; z <= n; z++) {
				for (int x = 0; x <= n; x++) {
					uvs[z * (n + 1) + x] = new Vector2((float)x / n, (float)z / n);
				}
			}
			return uvs;
		}

		// Two triangles per cell, clockwise seen from above.
		protected override int[] GetIndices(int lod) {
			int n = Cells(lod);
			int[] tris = new int[n * n * 6];
			int t = 0;
			for (int z = 0; z < n; z++) {
				for (int x = 0; x < n; x++) {
					int a = z * (n + 1) + x;
					int c = a + n + 1;
					tris[t++] = a;
					tris[t++] = c;
					tris[t++] = c + 1;
					tris[t++] = a;
					tris[t++] = c + 1;
					tris[t++] = a + 1;
				}
			}
			return tris;
		}
	}
}
