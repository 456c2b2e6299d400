using Irrelevant.Assets.Scripts.CoreGame;
using Neutronium;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain {
	/// <summary>
	/// Generates a border around the map to stop any game objects drifting off in to the cloud and null zone.
	/// </summary>
	static class MapBorder {
		//Tiles are 8x8 hexes
		const int mapSquaresPerTile = 8;
		/// <summary>
		/// 64 = 8 * 8, so one big tile spans 8 small tiles, matching 4096 = 8 * 512.
		/// </summary>
		const int mapSquaresPerBigTile = 64;
		const float tileSizeX = 512;
		const float tileSizeZ = 443.405f;  //X * sqrt3/2
		const float bigTileSizeX = 4096;
		const float bigTileSizeZ = 3547.24f;

		//Cached values to check if the maps itself hasn't changed
		static int mapWidth = -1;
		static int mapHeight = -1;
		static bool wrapH;
		static bool wrapV;

		//Generated objects to destroy
		static List<Mesh> meshes = new List<Mesh>();
		static List<GameObject> objects = new List<GameObject>();
		static List<GameObject> cloudObjects = new List<GameObject>();

		//Shared between border meshes
		public static Material BorderMat;
		public static Material UnexploredOverlayMat;

		public static void InitForMap(SMap newMap) {
			//If the map is the same size, we don't need to update anything
			if (newMap.Width == mapWidth && newMap.Height == mapHeight && newMap.WrapH == wrapH && newMap.WrapV == wrapV) {
				return;
			}

			//Otherwise use it to store the new values
			mapWidth = newMap.Width;
			mapHeight = newMap.Height;
			wrapH = newMap.WrapH;
			wrapV = newMap.WrapV;

			Regenerate();
		}

		public static void Regenerate() {
			ClearObjectsAndMeshes();

			CreateInnerAreas();

			//Outer ring uses large tiles
			CreateOuterAreas();
		}

		private static void ClearObjectsAndMeshes() {
			//Clear existing border
			foreach (GameObject obj in objects) {
				UnityEngine.Object.Destroy(obj);
			}
			foreach (Mesh mesh in meshes) {
				UnityEngine.Object.Destroy(mesh);
			}

			objects.Clear();
			meshes.Clear();

			// Cloud meshes are not in the meshes list, so they are destroyed here, before the
			// objects.
			foreach (GameObject obj in cloudObjects) {
				//Cloud objects own their meshes, so destroy those along with the objects
				var mf = obj.GetComponent<MeshFilter>();
				if (mf != null) {
					UnityEngine.Object.Destroy(mf.sharedMesh);
				}
				UnityEngine.Object.Destroy(obj);
			}
			cloudObjects.Clear();
		}

		internal static Vector2 GetUVForXZ(Vector3 pos) {
			// Needs BorderMat, which is loaded only on the first CreateTileRun.
			var macroTexWidth = 1.0f / BorderMat.GetFloat("_MacroTexWidthMetres");

			//Return a UV coordinate in texture space. 
			return new Vector2(pos.x * macroTexWidth, pos.z * macroTexWidth);
		}

		private static void CreateOuterAreas() {
			//Always use the size of full size tiles for filling in the gaps
			var mesh = MakeMesh(bigTileSizeX, bigTileSizeZ, mapSquaresPerBigTile);
			meshes.Add(mesh);

			int hTiles = 0;
			int vTiles = 0;

			if (!wrapV) {
				//Fill the gap between the top and bottom
				float topLength = mapWidth * 64;

				//Horizontally we need mapWidth big tiles to cover between the ends, plus an additional one at each end
				hTiles = (int)Mathf.Floor(topLength / bigTileSizeX);
				// Without horizontal wrap the top and bottom runs extend past both ends, so they
				// need one extra tile each side.
				if (!wrapH) { hTiles += 2; }
				Utils.ClampMin(ref hTiles, 1);
			}

			if (!wrapH) {
				//Fill the gap between the left and right
				float leftLength = mapHeight * 55.425625f + 886.81f;

				//Vertically we need mapHeight big tiles to cover between the ends, plus an additional two at the ends
				vTiles = (int)Mathf.Floor(leftLength / bigTileSizeZ);
				Utils.ClampMin(ref vTiles, 1);
			}

			//Generally we are placing tiles centrally on the hex at (0, 0)
			var tileSize = new Vector2(bigTileSizeX, bigTileSizeZ);

			//Start at the top and across then down then left and across (so we have two x-aligned runs horizontally, and 2 z-aligned vertically

			//Top
			if (!wrapV) {
				// -3990.645 is -(bigTileSizeZ + tileSizeZ), placing the big run just outside the
				// inner ring.
				var startPos = new Vector2(0, -3990.645f);
				var inc = new Vector2(bigTileSizeX, 0);
				var end = new Vector2(mapWidth * 64, -443.405f);

				if (!wrapH) {
					// 4608 = bigTileSizeX + tileSizeX, clearing the inner ring's corner tile.
					startPos.x -= 4608;
					end.x += 4608;
				}

				CreateTileRun(startPos, inc, end, tileSize, hTiles, mesh, mapSquaresPerBigTile);

				//Bottom
				startPos.y = mapHeight * 55.425625f + tileSizeZ;
				end.y = startPos.y + bigTileSizeZ;
				CreateTileRun(startPos, inc, end, tileSize, hTiles, mesh, mapSquaresPerBigTile);
			}

			if (!wrapH) {
				//Left
				var leftStart = new Vector2(-4608, 0);
				var leftInc = new Vector2(0, bigTileSizeZ);
				var leftEnd = new Vector2(-512, mapHeight * 55.425625f);

				if (!wrapV) {
					//Pull the corners out a bit more
					leftStart.y -= tileSizeZ;
					leftEnd.y += tileSizeZ;
				}

				CreateTileRun(leftStart, leftInc, leftEnd, tileSize, vTiles, mesh, mapSquaresPerBigTile);

				//Right
				leftStart.x = mapWidth * 64 + tileSizeX;
				leftEnd.x = leftStart.x + bigTileSizeX;
				CreateTileRun(leftStart, leftInc, leftEnd, tileSize, vTiles, mesh, mapSquaresPerBigTile);
			}
		}

		private static void CreateInnerAreas() {
			//Always use the size of full size tiles for filling in the gaps
			var mesh = MakeMesh(tileSizeX, tileSizeZ, mapSquaresPerTile);
			meshes.Add(mesh);

			int hTiles = 0;
			int vTiles = 0;

			if (!wrapV) {
				//Fill the gap between the top and bottom
				float topLength = mapWidth * 64;

				//Horizontally we need m tiles to cover between the ends, plus an additional one at each end
				hTiles = (int)Mathf.Floor(topLength / tileSizeX);
				if (!wrapH) { hTiles += 2; }
				Utils.ClampMin(ref hTiles, 1);
			}

			if (!wrapH) {
				//Fill the gap between the left and right
				float leftLength = mapHeight * 55.425625f;

				//Vertically we need mapHeight big tiles to cover between the ends, plus an additional two at the ends
				vTiles = (int)Mathf.Floor(leftLength / tileSizeZ);
				Utils.ClampMin(ref vTiles, 1);
			}

			//Generally we are placing tiles centrally on the hex at (0, 0)
			var tileSize = new Vector2(tileSizeX, tileSizeZ);

			//Start at the top and across then down then left and across (so we have two x-aligned runs horizontally, and 2 z-aligned vertically

			//Top
			if (!wrapV) {
				var startPos = new Vector2(0, -tileSizeZ);
				var inc = new Vector2(tileSizeX, 0);
				var end = new Vector2(mapWidth * 64, 0);

				if (!wrapH) {
					startPos.x -= tileSizeX;
					end.x += tileSizeX;
				}

				CreateTileRun(startPos, inc, end, tileSize, hTiles, mesh, mapSquaresPerTile);

				//Bottom
				startPos.y = mapHeight * 55.425625f;
				end.y = startPos.y + tileSizeZ;
				CreateTileRun(startPos, inc, end, tileSize, hTiles, mesh, mapSquaresPerTile);
			}

			if (!wrapH) {
				//Left
				var leftStart = new Vector2(-tileSizeX, 0);
				var leftInc = new Vector2(0, tileSizeZ);
				var leftEnd = new Vector2(0, mapHeight * 55.425625f);

				CreateTileRun(leftStart, leftInc, leftEnd, tileSize, vTiles, mesh, mapSquaresPerTile);

				//Right
				leftStart.x = mapWidth * 64;
				leftEnd.x = leftStart.x + tileSizeX;
				CreateTileRun(leftStart, leftInc, leftEnd, tileSize, vTiles, mesh, mapSquaresPerTile);
			}
		}

		private static void CreateTileRun(Vector2 startPos, Vector2 inc, Vector2 end, Vector2 size, int numTiles, Mesh standardMesh, int squaresPerSide) {
			//Find material
			if (BorderMat == null) {
				BorderMat = Resources.Load("Materials/MapBorderMaterial") as Material;
				UnexploredOverlayMat = Resources.Load("Materials/UnexploredOverlayMaterial") as Material;
			}

			//Create tiles
			bool shouldShowClouds = GameWorldController.ShouldShowClouds();
			float seaLevel = HeightMapManager.SeaLevel;
			Vector3 pos = new Vector3(startPos.x, seaLevel, startPos.y);
			float x = size.x;
			float z = size.y;
			// Every tile but the last reuses standardMesh; the last is resized to reach end, so
			// numTiles of at least 1 is needed.
			for (int i = 0; i < numTiles; i++) {
				//The last tile may may need to be shorter to fit the gap, so create a separate one if needed

				if (i == numTiles - 1) {
					// Both axes are recomputed, so end must give the run's full extent on the axis
					// it does not advance.
					x = end.x - pos.x;
					z = end.y - pos.z;
				}

				Mesh mesh = null;
				if (i == numTiles - 1) {
					// Added to meshes so ClearObjectsAndMeshes destroys it with the rest.
					mesh = MakeMesh(x, z, squaresPerSide);
					meshes.Add(mesh);
				} else { mesh = standardMesh; }

				var obj = new GameObject("Map Border");
				obj.transform.localPosition = pos;
				var mf = obj.AddComponent<MeshFilter>();
				mf.sharedMesh = mesh;
				var mr = obj.AddComponent<MeshRenderer>();
				mr.receiveShadows = false;
				mr.castShadows = false;
				mr.sharedMaterial = BorderMat;
				objects.Add(obj);

				if (shouldShowClouds) {
					// Clouds sit at height 0 rather than at sea level.
					var cloudObject = CloudLayerHelper.CreateRectangleObject(new Vector3(pos.x, 0, pos.z), x, z);
					cloudObjects.Add(cloudObject);
				}

				pos.x += inc.x;
				pos.z += inc.y;
			}
		}

		/// <summary>
		/// Creates a mesh that forms a grid in the X/Z plane, containing the appropriate number of mesh segments to match the size and squaresPerSide.
		/// </summary>
		/// <returns>The mesh for a tile.</returns>
		/// <param name="width">Size along X.</param>
		/// <param name="height">Size along Z.</param>
		/// <param name="squaresPerSide">How many squares on each side (so this function generates quads for rendering</param>
		private static Mesh MakeMesh(float width, float height, int squaresPerSide) {
			int numVerts = squaresPerSide + 1;
			int numVertsForTile = numVerts * numVerts;

			var verts = new Vector3[numVertsForTile];
			var normals = new Vector3[numVertsForTile];
			for (int zIndex = 0; zIndex < numVerts; zIndex++) {
				// Vertices are spaced evenly, e.g. height 443.405 with 8 squares gives 55.43
				// apart.
				float z = zIndex * height / (squaresPerSide);
				for (int xIndex = 0; xIndex < numVerts; xIndex++) {
					float x = xIndex * width / (squaresPerSide);

					//Create a vertex here
					Vector3 vert = new Vector3(x, 0, z);
					verts[xIndex + zIndex * numVerts] = vert;
					normals[xIndex + zIndex * numVerts] = Vector3.up;
				}
			}

			//We can generate index offsets for quads easily:
			// 0  1  2  3
			// 4  5  6  7
			// 8  9  10 11
			// 12 13 14 15
			//tris[0] = {0, 5, 1,
			//			 0, 4, 5}
			//tris[num squares] = { 1,  6, 2, 
			//						1, 5, 6}
			var tris = new int[squaresPerSide * squaresPerSide * 6];
			int index = 0;

			for (int z = 0; z < squaresPerSide; z++) {
				for (int x = 0; x < squaresPerSide; x++) {
					int topLeft = z * numVerts + x;
					// Winding 0,5,1 then 0,4,5 gives clockwise order seen from +Y, so the faces
					// point up for Unity.
					tris[index++] = topLeft;
					tris[index++] = topLeft + numVerts + 1;
					tris[index++] = topLeft + 1;
					tris[index++] = topLeft;
					tris[index++] = topLeft + numVerts;
					tris[index++] = topLeft + numVerts + 1;
				}
			}

			//Create mesh
			var mesh = new Mesh();
			mesh.vertices = verts;
			mesh.normals = normals;
			mesh.triangles = tris;
			// Bounds are recalculated after the vertices are set so culling uses the real extent.
			mesh.RecalculateBounds();
			return mesh;
		}
	}
}
