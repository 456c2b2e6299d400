using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.UI.Markers {

	/// <summary>
	/// Trade route overlay for one 4x4 block of hexes, built from the patch's RoutePatchData: each
	/// route strand is a ribbon from its entry edge (or the hex centre where a route starts) to each
	/// of its exits, shifted sideways by its offset, with one submesh per colour set. The u
	/// coordinate is the running route length, so scrolling it in Update moves the texture along
	/// the routes.
	/// </summary>
	class TradeRoutePatch {

		private const float halfWidth = 2f;
		private const float offsetSpacing = 5f;
		private const float heightOffset = 1.5f;
		/// <summary>
		/// Route length covered by one repeat of the texture.
		/// </summary>
		private const float textureLength = 16f;
		private const float scrollRate = 0.5f;

		/// <summary>
		/// Read by the tool tips: route tips show only while routes are drawn.
		/// </summary>
		public static bool TradeRoutesVisible = true;

		private static Material baseMaterial = (Material)Resources.Load("Materials/TradeRoute", typeof(Material));
		private static Dictionary<int, Material> colorSetMaterials = new Dictionary<int, Material>();
		private static float scroll;

		/// <summary>
		/// The mesh stays empty until the patch sets one from CreateMeshForPatch; the caller
		/// releases the object through DestroyGameObject.
		/// </summary>
		public static GameObject CreateGameObject(SPos hex) {
			GameObject go = new GameObject("Trade Routes " + hex);
			go.transform.position = Vector3.zero;
			MeshRenderer renderer = go.AddComponent<MeshRenderer>();
			renderer.castShadows = false;
			renderer.receiveShadows = false;
			go.AddComponent<MeshFilter>();
			return go;
		}

		public static void DestroyGameObject(GameObject go) {
			MeshFilter filter = go.GetComponent<MeshFilter>();
			Mesh mesh = filter.sharedMesh;
			filter.sharedMesh = null;
			if (mesh != null) {
				UnityEngine.Object.Destroy(mesh);
			}
			UnityEngine.Object.Destroy(go);
		}

		/// <summary>
		/// Returns null when no route passes through the patch.
		/// </summary>
		public static MapPatchLevel.MeshData CreateMeshForPatch(SPos patchPos, int terrainLOD) {
			RoutePatchData rpd = TradeRoute.GetPatchData(patchPos);
			if (rpd == null || rpd.HexDataList.Count == 0) {
				return null;
			}
			rpd.UpdateColorTable();

			var verts = new List<Vector3>();
			var uvs = new List<Vector2>();
			var tris = new List<int>[rpd.ColorSetTable.Count];
			var mats = new Material[tris.Length];
			for (int i = 0; i < tris.Length; i++) {
				tris[i] = new List<int>();
				mats[i] = GetMaterial(rpd.ColorSetTable[i]);
			}

			foreach (RoutePatchData.HexData hd in rpd.HexDataList) {
				Vector3 center = SMap.SquareCenterToWorld(hd.Pos);
				foreach (RoutePatchData.HexRouteData rd in hd.RouteData) {
					List<int> t = tris[rpd.ColorSetTable.IndexOf(rd.ColorSetIndex)];
					// The entry tangent points into the hex; a route's first hex starts at the centre.
					Vector3 inDir = rd.EntryDir == Dir6.None ? Vector3.zero : -HexHelper.GetDirection3(rd.EntryDir);
					Vector3 start = rd.EntryDir == Dir6.None ? center : HexHelper.GetEdgeCenter(center, rd.EntryDir);
					for (Dir6 exit = Dir6.FirstDir; exit <= Dir6.West; exit++) {
						if (rd.ExitStyle[(int)exit] == null) continue;
						Vector3 outDir = HexHelper.GetDirection3(exit);
						Vector3 startDir = rd.EntryDir == Dir6.None ? outDir : inDir;
						// Offsets shift each strand to its own side of the route; the exit uses the
						// offset of the strand it joins in the next hex so the ribbons meet.
						Vector3 p0 = start + Cross(startDir) * (rd.Offset * offsetSpacing);
						Vector3 p1 = HexHelper.GetEdgeCenter(center, exit) + Cross(outDir) * (rd.ExitOffsets[(int)exit] * offsetSpacing);
						LineHelper.AddSplineSegement(p0, p1, startDir * 32f, outDir * 32f, halfWidth,
							rd.entryRouteLength / textureLength, rd.exitRouteLengths[(int)exit] / textureLength,
							terrainLOD, heightOffset, verts, uvs, t);
					}
				}
			}

			var mData = new MapPatchLevel.MeshData();
			mData.vertices = verts.ToArray();
			mData.uv = uvs.ToArray();
			// The normals are left at zero, as for the territory borders.
			mData.normals = new Vector3[verts.Count];
			for (int i = 0; i < tris.Length; i++) {
				mData.SetTriangles(tris[i].ToArray(), i);
			}
			mData.sharedMaterials = mats;
			return mData;
		}

		/// <summary>
		/// time is the frame delta in seconds; the texture scrolls along the routes while they are
		/// visible.
		/// </summary>
		public static void Update(float time) {
			if (!TradeRoutesVisible) return;
			scroll = (scroll + scrollRate * time) % 1f;
			Shader.SetGlobalFloat("_TradeRouteScroll", scroll);
		}

		/// <summary>
		/// One copy of the route material per colour set, tinted with the set's primary colour.
		/// </summary>
		private static Material GetMaterial(int colorSetIndex) {
			Material mat;
			if (!colorSetMaterials.TryGetValue(colorSetIndex, out mat)) {
				mat = new Material(baseMaterial);
				mat.color = SymbolSet.GetPrimaryColor(colorSetIndex);
				colorSetMaterials.Add(colorSetIndex, mat);
			}
			return mat;
		}

		/// <summary>
		/// The horizontal perpendicular of a direction, as in RoadPatch.
		/// </summary>
		private static Vector3 Cross(Vector3 dirVec) {
			return new Vector3(dirVec.z, 0f, -dirVec.x);
		}
	}
}
