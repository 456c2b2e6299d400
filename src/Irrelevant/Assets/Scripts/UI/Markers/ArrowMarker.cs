using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Markers {
	/// <summary>
	/// One arrow of a marked path: a ribbon on the terrain along a spline through the squares of
	/// one turn's move. The arrow that reaches the destination ends in a head pointing the way the
	/// unit will face. Active and inactive styles use the arrow's own colours.
	/// </summary>
	public class ArrowMarker : PathMarker {
		static int ms_count = 0;
		protected override int objectCount {
			get { return ms_count; }
		}

		/// <summary>
		/// Facing, in degrees, of the unit at the end of the path.
		/// </summary>
		public float unitFacing;
		public Color32 activeColor = new Color32(255, 255, 255, 255);
		public Color32 inactiveColor = new Color32(128, 128, 128, 255);

		[SerializeField]
		float m_halfWidth = 4f;
		[SerializeField]
		float m_headHalfWidth = 9f;
		[SerializeField]
		float m_headLength = 14f;
		[SerializeField]
		float m_heightAboveTerrain = 1f;
		/// <summary>
		/// The first arrow of a path starts this far from the centre of the stack's square, so it
		/// does not lie under the stack.
		/// </summary>
		[SerializeField]
		float m_startGap = 20f;

		SplinePath spline = new SplinePath();
		bool continuesPath;
		bool reachesEnd;
		Vector3[] verts;
		Vector3[] normals;
		Vector2[] uvs;
		int[] tris;

		public override MarkerManager.MarkerStyle style {
			get { return m_style; }
			set {
				m_style = value;
				bool active = (value == MarkerManager.MarkerStyle.ActivePath || value == MarkerManager.MarkerStyle.ActivePath2);
				m_material.color = active ? activeColor : inactiveColor;
			}
		}

		protected override void Awake() {
			base.Awake();
			++ms_count;
		}

		/// <summary>
		/// Shows the arrow through the squares. continues is false for the first arrow of a path;
		/// reachesEnd is true for the one that ends at the destination.
		/// </summary>
		public void SetPath(List<SPos> squares, MarkerManager.MarkerStyle _style, bool continues, bool reachesEnd) {
			continuesPath = continues;
			this.reachesEnd = reachesEnd;
			spline.controlPoints.Clear();
			foreach (SPos s in squares) {
				Vector3 w = SMap.SquareCenterToWorld(s);
				spline.controlPoints.Add(new Vector2(w.x, w.z));
			}
			mapPos = squares[0];
			style = _style;
			this.gameObject.SetActive(true);
			ChangeLOD(ComputeLOD());
		}

		protected override void ChangeLOD(int lod) {
			BuildMesh(lod);
			base.ChangeLOD(lod);
		}

		protected override Vector3[] GetVertices(int lod) { return verts; }
		protected override Vector3[] GetNormals(int lod) { return normals; }
		protected override Vector2[] GetUVs(int lod) { return uvs; }
		protected override int[] GetIndices(int lod) { return tris; }

		/// <summary>
		/// Two vertices (right, left) per spline point, joined by two triangles per step, clockwise
		/// seen from above; then the head, if any.
		/// </summary>
		void BuildMesh(int lod) {
			List<Vector3> v = new List<Vector3>();
			List<Vector2> uv = new List<Vector2>();
			List<int> t = new List<int>();
			if (spline.controlPoints.Count >= 2) {
				// 8 points per square at LOD 0, halving with each LOD, at least 2.
				spline.ComputePath(Mathf.Max(2, 8 >> lod));
				Vector2[] points = spline.pathPoints;
				Vector2[] tangents = spline.pathTangents;
				int first = 0;
				if (!continuesPath) {
					while (first < points.Length - 2 && (points[first] - points[0]).magnitude < m_startGap)
						first++;
				}
				for (int i = first; i < points.Length; i++) {
					Vector2 back = new Vector2(tangents[i].y, -tangents[i].x) * m_halfWidth;
					v.Add(GroundPoint(points[i] + back));
					v.Add(GroundPoint(points[i] - back));
					uv.Add(new Vector2(i - first, 0f));
					uv.Add(new Vector2(i - first, 1f));
					if (i > first) {
						int r = v.Count - 4;
						t.AddRange(new int[] { r, r + 1, r + 3, r, r + 3, r + 2 });
					}
				}
				if (reachesEnd) {
					Vector2 end = points[points.Length - 1];
					Vector2 dir = GameUtils.FacingToVec2(unitFacing);
					Vector2 side = new Vector2(dir.y, -dir.x) * m_headHalfWidth;
					int h = v.Count;
					v.Add(GroundPoint(end + side));
					v.Add(GroundPoint(end - side));
					v.Add(GroundPoint(end + dir * m_headLength));
					uv.Add(new Vector2(0f, 0f));
					uv.Add(new Vector2(0f, 1f));
					uv.Add(new Vector2(1f, 0.5f));
					t.AddRange(new int[] { h, h + 1, h + 2 });
				}
			}
			verts = v.ToArray();
			uvs = uv.ToArray();
			tris = t.ToArray();
			normals = new Vector3[verts.Length];
			for (int i = 0; i < normals.Length; i++)
				normals[i] = Vector3.up;
		}

		// A map point (x, z) on the terrain, relative to the marker's position.
		Vector3 GroundPoint(Vector2 p) {
			float y = HeightMapManager.GetLimitedHeightAtPoint(p.x, p.y) + m_heightAboveTerrain;
			return new Vector3(p.x, y, p.y) - worldPos;
		}
	}
}
