/*
 * Builds and shows the outlines of territory that players own on a hex map. The map is handled in
 * 4×4 patches. CreateGameObject makes a pair of renderers for each patch. ChangeLOD rebuilds the
 * patch mesh from the ownership data: CreateMeshForPatch finds the players that need borders, then
 * traces each border tile's sides into curved and straight strip segments. Update is called every
 * frame with the elapsed time. It cross-fades between depth-tested materials and zoomed-out
 * materials as the main camera rises or falls. All patches share static materials, a
 * per-colour-set material cache, the fade state and a registry of live patch objects.
 */
using UnityEngine;
using System.Collections.Generic;

using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using static Irrelevant.Assets.Scripts.Terrain.MapPatchLevel;

namespace Irrelevant.Assets.Scripts.UI.Markers {
    internal class TerritoryBorderPatch {

		/// <summary>
		/// Height value passed to every LineHelper segment call made for both external and internal
		/// borders.
		/// </summary>
		const float heightOffsets = 0.5f;

		/// <summary>
		/// Camera Y above which the borders fade to the zoomed-out materials. Fading back in needs
		/// the camera below this value minus 40.
		/// </summary>
		const float fadeHeight = 800;
		/// <summary>
		/// Fade progress per second: at 2, a full fade from 1 to 0 takes half a second of
		/// accumulated time.
		/// </summary>
		const float fadeRate = 2;
		
		/// <summary>
		/// Base materials cloned by AddMaterialsForPlayer. The NonDepth variants are copies of the
		/// base materials with the zoomed-out shader swapped in.
		/// </summary>
		static Material externalBorderMaterial;
		static Material externalBorderMaterialNonDepth;
		static Material internalBorderMaterial;
		static Material internalBorderMaterialNonDepth;
		/// <summary>
		/// Parallel lists: entry i of playerMaterialIndices is a colour-set index, and entry i of
		/// playerMaterials holds the four materials built for that colour set.
		/// </summary>
		static List<int> playerMaterialIndices = new List<int>();
		static List<Material[]> playerMaterials = new List<Material[]>();

		/// <summary>
		/// -1 while fading out, +1 while fading in, 0 when idle. fadeAmount is 1 when the
		/// depth-tested borders are fully shown and 0 when the zoomed-out ones are.
		/// </summary>
		static int fadeDirection = 0;
		static float fadeAmount = 1;
		
		/// <summary>
		/// Every patch object made by CreateGameObject and not yet passed to DestroyGameObject, so
		/// the fade can switch all of their renderers at once.
		/// </summary>
		static List<GameObject> borderObjects = new List<GameObject>();

		/// <summary>
		/// Runs once, before first use of the class, so the base materials exist before any player
		/// materials are cloned from them.
		/// </summary>
		static TerritoryBorderPatch() {
			externalBorderMaterial = (Material) Resources.Load("Materials/TerritoryBorder",
				typeof(Material));
			internalBorderMaterial = (Material) Resources.Load("Materials/InternalTerritoryBorder",
				typeof(Material));
			
			externalBorderMaterialNonDepth = new Material(externalBorderMaterial);
			externalBorderMaterialNonDepth.shader =  Shader.Find("Custom/TerritoryBorederZoomedOut");

			internalBorderMaterialNonDepth = new Material(internalBorderMaterial);
			internalBorderMaterialNonDepth.shader =  Shader.Find("Custom/TerritoryBorederZoomedOut");

			// The depth-tested materials get a lower render queue than the zoomed-out copies (1983
			// against 3010), so Unity draws them earlier in the frame.
			externalBorderMaterial.renderQueue = 1983;
			internalBorderMaterial.renderQueue = 1983;

			internalBorderMaterialNonDepth.renderQueue = 3010;
			externalBorderMaterialNonDepth.renderQueue = 3010;

            // Publishes the starting fade of 1, so shaders reading the global begin fully faded
            // in.
            Shader.SetGlobalFloat("_TerritoryBorderFade", fadeAmount);
        }
		
		/// <summary>
		/// The parent renderer later carries the depth-tested materials and its single child
		/// carries the zoomed-out ones. Both filters get the same mesh in ChangeLOD. Other methods
		/// reach the child with GetChild(0), so it must stay the first child.
		/// </summary>
		public static GameObject CreateGameObject(SPos hex) {
			GameObject obj = new GameObject("Territory Borders " + hex);

			// Kept at the origin because the border vertices are built from world positions taken
			// from SMap.SquareCenterToWorld.
			obj.transform.position = Vector3.zero;

			MeshRenderer rend = obj.AddComponent<MeshRenderer>();
			// Both new renderers start enabled, whatever the current fade state is. The next
			// ToggleAllRenderers call sets them.
			rend.castShadows = false;
			rend.receiveShadows = false;
			MeshFilter filter = obj.AddComponent<MeshFilter>();

			GameObject childObj = new GameObject("Territory Borders NZ " + hex);
			childObj.transform.parent = obj.transform;
			MeshRenderer childRend = childObj.AddComponent<MeshRenderer>();
			childRend.castShadows = false;
			childRend.receiveShadows = false;
			MeshFilter childFilter = childObj.AddComponent<MeshFilter>();

			borderObjects.Add(obj);
			return obj;
		}

		/// <summary>
		/// The parent and child share one mesh. Both filters are cleared and the mesh is destroyed
		/// once, before either GameObject is destroyed.
		/// </summary>
		internal static void DestroyGameObject(GameObject borderObj) {
			Transform child = borderObj.transform.GetChild(0);

			//Destroy the mesh
			MeshFilter filter = borderObj.GetComponent<MeshFilter>();
			MeshFilter childFilter = child.GetComponent<MeshFilter>();
			Mesh mesh = filter.sharedMesh;
			filter.sharedMesh = null;
			childFilter.sharedMesh = null;
			if (mesh != null) {
				UnityEngine.Object.Destroy(mesh);
			}
			
			// Removing the object here keeps ToggleAllRenderers from touching a destroyed object
			// later.
			borderObjects.Remove(borderObj);
			//Destroy gameobject
			UnityEngine.Object.Destroy(child.gameObject);
			UnityEngine.Object.Destroy(borderObj);
		}

		/// <summary>
		/// Rebuilds the patch at the given LOD. When no player has a border in the patch, both
		/// filters are emptied and the renderers keep their old materials.
		/// </summary>
		internal static void ChangeLOD(GameObject borderObject, SPos Pos, int lodLevel) {
			Material[] nonDepthMats;
			// nonDepthMats is filled only when newMeshData is not null. It lines up index for
			// index with newMeshData.sharedMaterials.
			MeshData newMeshData = CreateMeshForPatch(Pos, lodLevel, out nonDepthMats);
			
			if (newMeshData != null) {
				//Build the mesh
				Mesh mesh = newMeshData.CreateMesh(false);

				MeshFilter filter = borderObject.GetComponent<MeshFilter>();

				//Destroy old mesh
				Mesh oldMesh = filter.sharedMesh;
				// The new mesh is assigned before the old one is destroyed, so neither filter is
				// left pointing at a destroyed mesh.
				filter.sharedMesh = mesh;

				Transform child = borderObject.transform.GetChild(0);
                MeshFilter childfilter = child.GetComponent<MeshFilter>();
                childfilter.sharedMesh = mesh;

                if (oldMesh != null) {
					UnityEngine.Object.Destroy(oldMesh);
				}

				MeshRenderer rend = borderObject.GetComponent<MeshRenderer>();
				// Submesh i is drawn with material i, so the renderer material arrays must keep
				// the order used by CreateMeshForPatch.
				rend.sharedMaterials = newMeshData.sharedMaterials;


				MeshRenderer childRend = child.GetComponent<MeshRenderer>();
				childRend.sharedMaterials = nonDepthMats;

            } else {
				//Destroy old mesh
				MeshFilter filter = borderObject.GetComponent<MeshFilter>();
				Mesh oldMesh = filter.sharedMesh;
				filter.sharedMesh = null;

				Transform child = borderObject.transform.GetChild(0);
				MeshFilter childfilter = child.GetComponent<MeshFilter>();
				childfilter.sharedMesh = null;

                if (oldMesh != null) {
					UnityEngine.Object.Destroy(oldMesh);
				}
			}
		}

		public static void Update(float time) {
			//Now, update the territory border LOD
			if (fadeDirection == 0) {
				Camera cam = Camera.main;
				float height = cam.transform.position.y;
				if (height > fadeHeight && fadeAmount == 1) {
					fadeDirection = -1;
					fadeAmount = 1;
					// Both renderers stay on during a cross-fade, so the two material sets can
					// blend through the global fade value.
					ToggleAllRenderers(true, true);
				} else if (height < fadeHeight - 40 && fadeAmount == 0) {
					fadeDirection = 1;
					fadeAmount = 0;
					ToggleAllRenderers(true, true);
				}
			} else {
				// Example: with fadeDirection -1 and time 0.1, fadeAmount drops by 0.2 each call.
				fadeAmount += fadeRate * time * fadeDirection;

                if (fadeAmount <= 0) {
                    fadeDirection = 0;
                    fadeAmount = 0;
                    // Fully zoomed out: only the child renderer (zoomed-out materials) stays on.
                    ToggleAllRenderers(false, true);
                } else if (fadeAmount >= 1) {
                    fadeAmount = 1;
                    fadeDirection = 0;
                    // Fully zoomed in: only the parent renderer (depth-tested materials) stays on.
                    ToggleAllRenderers(true, false);
                }
                
                Shader.SetGlobalFloat("_TerritoryBorderFade", fadeAmount);
            }
		}

		public static void Reset() {
		}

		

		/// <summary>
		/// Covers the 4×4 tiles from hex to hex + (3, 3). Each player gets one submesh per border
		/// kind, with external submeshes first and internal ones after. Example: two external
		/// players and one internal player give three submeshes, and the internal one is at index
		/// 2. Returns null, with nonDepthMaterials also null, when no border is found.
		/// </summary>
		public static MeshData CreateMeshForPatch(SPos hex, int terrainLOD, out Material[] nonDepthMaterials) {
			nonDepthMaterials = null;
			List<Player> externalPlayers = FindPlayersWithExternalBorders(hex);
			List<Player> internalPlayers = FindPlayersWithInternalBorders(hex);
			int submeshCount = 0;
			if (externalPlayers != null)
				submeshCount += externalPlayers.Count;
			if (internalPlayers != null)
				submeshCount += internalPlayers.Count;

			if (submeshCount == 0)
				return null;

			List<Vector3> verts = new List<Vector3>();
			List<Vector2> uvs = new List<Vector2>();
			// tris, mat and nonDepthMaterials are indexed alike, so submesh i, material i and
			// zoomed-out material i always belong to the same player and border kind.
			int[][] tris = new int[submeshCount][];
			Material[] mat = new Material[submeshCount];

			nonDepthMaterials = new Material[submeshCount];

			if (externalPlayers != null) {
				for (int i = 0; i < externalPlayers.Count; i++) {
					// All players append to the same verts and uvs lists, and each call returns
					// only that player's own triangle list.
					CreateVertsForPlayer(hex, terrainLOD, externalPlayers[i], true, verts, uvs, out List<int> playerTris);
                    tris[i] = playerTris.ToArray();
                    mat[i] = GetOrCreateMaterialForPlayer(externalPlayers[i], true, false);
                    nonDepthMaterials[i] = GetOrCreateMaterialForPlayer(externalPlayers[i], true, true);
                }
			}

			// Offset that places the internal-border submeshes after all the external ones.
			int externalCount = 0;
			if (externalPlayers != null)
				externalCount = externalPlayers.Count;

			if (internalPlayers != null) {
				for (int i = 0; i < internalPlayers.Count; i++) {
					int inx = i + externalCount;
					CreateVertsForPlayer(hex, terrainLOD, internalPlayers[i], false, verts, uvs, out List<int> playerTris);
                    tris[inx] = playerTris.ToArray();
                    mat[inx] = GetOrCreateMaterialForPlayer(internalPlayers[i], false, false);
                    nonDepthMaterials[inx] = GetOrCreateMaterialForPlayer(internalPlayers[i], false, true);
                }
			}

			//Put it in the mesh data
			MeshData mesh = new MeshData();
			mesh.vertices = verts.ToArray();
			mesh.uv = uvs.ToArray();
			// Every normal is left at the zero vector, one per vertex.
			mesh.normals = new Vector3[verts.Count];

			for (int i = 0; i < submeshCount; i++) {
				mesh.SetTriangles(tris[i], i);
			}
			mesh.sharedMaterials = mat;

			return mesh;
		}

		/// <summary>
		/// Returns null rather than an empty list when no tile qualifies. Players are listed once
		/// each, in the order first met in the row-by-row scan. When there is no current player,
		/// every tile counts as explored.
		/// </summary>
		private static List<Player> FindPlayersWithExternalBorders(SPos hex) {
			List<Player> players = null;

			Player viewingPlaye = GameController.CurrentPlayer;

			for (int y = 0; y < 4; y++) {
				for (int x = 0; x < 4; x++) {
					SPos pos = new SPos(hex.X + x, hex.Y + y);

					if (!ControlMap.IsBorder(pos))
						continue;

                    if (viewingPlaye != null &&
                        !viewingPlaye.Knowledge.Explored(pos))
						continue;

					if (ControlMap.HasExternalBorder(pos)) {
						if (players == null)
							players = new List<Player>();
						// The owner index is also used as an index into Player.Players.
						Player player = Player.Players[ControlMap.OwnerIndex(pos)];
						if (!players.Contains(player))
							players.Add(player);
                    }
				}
			}

			return players;
		}

        /// <summary>
        /// Same scan and rules as FindPlayersWithExternalBorders, but it collects the owners of
        /// tiles where ControlMap reports an internal border to draw.
        /// </summary>
        private static List<Player> FindPlayersWithInternalBorders(SPos hex) {
            List<Player> players = null;

            Player viewingPlaye = GameController.CurrentPlayer;

            for (int y = 0; y < 4; y++) {
                for (int x = 0; x < 4; x++) {
                    SPos pos = new SPos(hex.X + x, hex.Y + y);

                    if (!ControlMap.IsBorder(pos))
                        continue;

                    if (viewingPlaye != null &&
                        !viewingPlaye.Knowledge.Explored(pos))
                        continue;

                    if (ControlMap.HasInternalBorderToDraw(pos)) {
                        if (players == null)
                            players = new List<Player>();
                        Player player = Player.Players[ControlMap.OwnerIndex(pos)];
                        if (!players.Contains(player))
                            players.Add(player);
                    }
                }
            }

            return players;
        }

		/// <summary>
		/// The cache key is the player's colour-set index, not the player. Two players with the
		/// same ColorSetIndex therefore share materials.
		/// </summary>
		private static Material GetOrCreateMaterialForPlayer(Player player,
			bool externalBorder, bool zoomedOutMat) {
			int index = playerMaterialIndices.IndexOf(player.SymbolSet.ColorSetIndex);
			if (index == -1)
				index = AddMaterialsForPlayer(player);

			// Layout of each four-material array: 0 external depth-tested, 1 external zoomed-out,
			// 2 internal depth-tested, 3 internal zoomed-out.
			int subindex = externalBorder ? 0 : 2;
			subindex += zoomedOutMat ? 1 : 0;

			return playerMaterials[index][subindex];
		}

		/// <summary>
		/// Adds to both parallel lists, so the returned last index is valid for playerMaterials and
		/// playerMaterialIndices alike. The array is added first and filled afterwards. That works
		/// because the list holds the same array reference.
		/// </summary>
		private static int AddMaterialsForPlayer(Player player) {
			Material[] mats = new Material[4];
			playerMaterials.Add(mats);

			Material mat = new Material(externalBorderMaterial);
			mat.color = player.SymbolSet.PrimaryColor;
			mat.SetColor("_Color2", player.SymbolSet.SecondaryColor);
			mats[0] = mat;

			Material matNonDepth = new Material(externalBorderMaterialNonDepth);
			matNonDepth.color = player.SymbolSet.PrimaryColor;
			matNonDepth.SetColor("_Color2", player.SymbolSet.SecondaryColor);
			mats[1] = matNonDepth;

            Material inMat = new Material(internalBorderMaterial);
            inMat.color = player.SymbolSet.PrimaryColor;
            inMat.SetColor("_Color2", player.SymbolSet.SecondaryColor);
            mats[2] = inMat;

            Material inMatNonDepth = new Material(internalBorderMaterialNonDepth);
            inMatNonDepth.color = player.SymbolSet.PrimaryColor;
            inMatNonDepth.SetColor("_Color2", player.SymbolSet.SecondaryColor);
            mats[3] = inMatNonDepth;

            playerMaterialIndices.Add(player.SymbolSet.ColorSetIndex);

			return playerMaterialIndices.Count - 1;
		}

		/// <summary>
		/// Uses the same 4×4 scan and the same border and exploration filters as the Find methods.
		/// It also skips tiles whose owner is not this player, so each submesh contains only that
		/// player's tiles.
		/// </summary>
		private static void CreateVertsForPlayer(SPos hex, int terrainLOD, Player player,
			bool externalBorders, List<Vector3> playerVerts,
			List<Vector2> playerUVs, out List<int> playerTris) {

			playerTris = new List<int>();

            for (int y = 0; y < 4; y++) {
				for (int x = 0; x < 4; x++) {
					SPos pos = new SPos(hex.X + x, hex.Y + y);

					if (!ControlMap.IsBorder(pos))
						continue;

					// Only tiles owned by this player and explored by the viewing player are drawn.
					// With no current player, every tile counts as explored.
					if (ControlMap.OwnerIndex(pos) != player.Index)
						continue;

                    if (GameController.CurrentPlayer != null &&
                        !GameController.CurrentPlayer.Knowledge.Explored(pos))
						continue;


                    if (externalBorders)
                        CreateExternalBordersForHex(pos, terrainLOD, player, playerVerts, playerUVs, playerTris);
                    else
                        CreateInternalBordersForHex(pos, terrainLOD, player, playerVerts, playerUVs, playerTris);
				}
			}
		}

		/// <summary>
		/// The six corners are placed around the tile's world centre at a fixed height of y = 0.
		/// Neighbours depend on row parity: on odd rows the upper and lower neighbours sit one
		/// column further right than on even rows.
		/// </summary>
		private static void CreateExternalBordersForHex(SPos pos, int terrainLOD, Player player,
				List<Vector3> playerVerts, List<Vector2> playerUVs, List<int> playerTris) {

			const float a = 64 / 2.0f;
			const float b = 36.9504f;
			const float c = b / 2.0f;

            Vector3 center = SMap.SquareCenterToWorld(pos);
			Vector3 up = new Vector3(center.x - a, 0, center.z + c);
			Vector3 upRight = new Vector3(center.x, 0, center.z + 2 * c);
			Vector3 downRight = new Vector3(center.x + a, 0, center.z + c);
			Vector3 down = new Vector3(center.x + a, 0, center.z - c);
			Vector3 downLeft = new Vector3(center.x, 0, center.z - 2 * c);
			Vector3 left = new Vector3(center.x - a, 0, center.z - c);

            bool oddY = (pos.Y & 1) == 1;

			SPos upSPos = oddY ? new SPos(pos.X, pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
			SPos upRightSPos = oddY ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X, pos.Y + 1);
			SPos downRightSPos = new SPos(pos.X + 1, pos.Y);
			SPos downSPos = oddY ? new SPos(pos.X + 1, pos.Y - 1) : new SPos(pos.X, pos.Y - 1);
			SPos downLeftSPos = oddY ? new SPos(pos.X, pos.Y - 1) : new SPos(pos.X - 1, pos.Y - 1);
			SPos leftSPos = new SPos(pos.X - 1, pos.Y);

			SMap map = SMap.Current;

			int playerIndex = player.Index;
			// A side gets an outline only when the neighbour is on the map and owned by a
			// different index. Tiles on the map edge therefore get no outline toward the outside.
			bool upBorder = map.OnMap(upSPos) && ControlMap.OwnerIndex(upSPos) != playerIndex;
			bool upRightBorder = map.OnMap(upRightSPos) && ControlMap.OwnerIndex(upRightSPos) != playerIndex;
			bool downRightBorder = map.OnMap(downRightSPos) && ControlMap.OwnerIndex(downRightSPos) != playerIndex;
			bool downBorder = map.OnMap(downSPos) && ControlMap.OwnerIndex(downSPos) != playerIndex;
			bool downLeftBorder = map.OnMap(downLeftSPos) && ControlMap.OwnerIndex(downLeftSPos) != playerIndex;
			bool leftBorder = map.OnMap(leftSPos) && ControlMap.OwnerIndex(leftSPos) != playerIndex;

			// Each side passes the flags of its two adjacent sides, so each end's arc knows
			// whether the outline also turns along the next side.
			if (upBorder) {
				CreateSideBorder(center, up, upRight, leftBorder, upRightBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
			if (upRightBorder) {
				CreateSideBorder(center, upRight, downRight, upBorder, downRightBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
			if (downRightBorder) {
				CreateSideBorder(center, downRight, down, upRightBorder, downBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
			if (downBorder) {
				CreateSideBorder(center, down, downLeft, downRightBorder, downLeftBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
			if (downLeftBorder) {
				CreateSideBorder(center, downLeft, left, downBorder, leftBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
			if (leftBorder) {
				CreateSideBorder(center, left, up, downLeftBorder, upBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
		}

		/// <summary>
		/// Builds one side as an arc, then a straight strip, then another arc. The inner edge lies
		/// on the hex side and the outer edge is width units toward the centre. Example with radius
		/// 5: sixtyAngleLen ≈ 2.887 and middleLen ≈ 31.18. The straight part has positive length
		/// only while the radius is under about 32.
		/// </summary>
		private static void CreateSideBorder(Vector3 center, Vector3 v1, Vector3 v2,
				bool innerCorner1, bool innerCorner2, int terrainLOD,
				List<Vector3> playerVerts, List<Vector2> playerUVs, List<int> playerTris) {

			float width = UISettings.Instance.TerritoryBorderWidth;
			float radius = UISettings.Instance.TerritoryBorderCurveRadius;

			float sixtyAngleLen = radius * Mathf.Tan(30 * Mathf.Deg2Rad);
			// Matches the b constant used in the two per-tile builders.
			const float sideLength = 36.9504f;
			float middleLen = sideLength - 2 * sixtyAngleLen;

			//The radial distance from the center of the circle for the outer parts of the borders on the sides.
			float cornerRad = radius / Mathf.Sin(60 * Mathf.Deg2Rad);

			Vector3 smallVec = center - v1;
			smallVec.Normalize();
			Vector3 largeVec = center - v2;
			largeVec.Normalize();

			Vector3 dirVec = v2 - v1;
			dirVec.Normalize();

			Vector3 midPoint = (v1 + v2) * 0.5f;
			Vector3 toCenter = center - midPoint;
			toCenter.Normalize();

			Vector3 side1Inner = v1 + (dirVec * sixtyAngleLen);
			Vector3 side2Inner = v2 - (dirVec * sixtyAngleLen);

			Vector3 side1OuterVec = side1Inner + (toCenter * width);
			Vector3 side2OuterVec = side2Inner + (toCenter * width);

			Vector3 circleRadVec1, circleSmallCenter1, circleOuterCenter1;
			// When the adjacent side is also bordered, the arc pivot moves cornerRad inward toward
			// the centre and the arc curves inside the tile. Otherwise the pivot goes the other
			// way, along the reversed direction from the far corner to the centre.
			if (innerCorner1) {
				circleRadVec1 = v1 + (smallVec * cornerRad);
				circleSmallCenter1 = circleRadVec1 - (smallVec * radius);
				circleOuterCenter1 = circleRadVec1 - (smallVec * (radius - width));
			} else {
				circleRadVec1 = v1 - (largeVec * cornerRad);
				circleSmallCenter1 = circleRadVec1 + (largeVec * radius);
				circleOuterCenter1 = circleRadVec1 + (largeVec * (radius + width));
			}

			Vector3 circleRadVec2, circleSmallCenter2, circleOuterCenter2;
			if (innerCorner2) {
				circleRadVec2 = v2 + (largeVec * cornerRad);
				circleSmallCenter2 = circleRadVec2 - (largeVec * radius);
				circleOuterCenter2 = circleRadVec2 - (largeVec * (radius - width));
			} else {
				circleRadVec2 = v2 - (smallVec * cornerRad);
				circleSmallCenter2 = circleRadVec2 + (smallVec * radius);
				circleOuterCenter2 = circleRadVec2 + (smallVec * (radius + width));
			}

			//arc length of a thirty degree arc
			float thirtyArcLen = 3.1415927f * radius / 6.0f;

			//middle length + the arc lengths of 2 thirty degree arcs
			float totalLength = 2 * thirtyArcLen + middleLen;

			//the percentage of the way to equally divide up the arc lengths
			float per1 = thirtyArcLen / totalLength;
			float per2 = (thirtyArcLen + middleLen) / totalLength;

			LineHelper.AddCurvedSegment(circleSmallCenter1, side1Inner, circleOuterCenter1,
				side1OuterVec, circleRadVec1, 0, per1, terrainLOD, heightOffsets,
				playerVerts, playerUVs, playerTris);
			LineHelper.AddStraightSegement(side1Inner, side2Inner, side1OuterVec,
				side2OuterVec, per1, per2, terrainLOD, heightOffsets,
				playerVerts, playerUVs, playerTris);
			LineHelper.AddCurvedSegment(side2Inner, circleSmallCenter2, side2OuterVec,
				circleOuterCenter2, circleRadVec2, per2, 1.0f, terrainLOD, heightOffsets,
				playerVerts, playerUVs, playerTris);
		}

        /// <summary>
        /// Draws seams between two settlements of the same player. Only the up, upRight and
        /// downRight sides are tested. leftBorder is computed only to serve as the corner flag for
        /// the up side, and the down sides are never computed.
        /// </summary>
        private static void CreateInternalBordersForHex(SPos pos, int terrainLOD, Player player,
                List<Vector3> playerVerts, List<Vector2> playerUVs, List<int> playerTris) {

			const float a = 64 / 2.0f;
			const float b = 36.9504f;
			const float c = b / 2.0f;

			Vector3 center = SMap.SquareCenterToWorld(pos);
			Vector3 up = new Vector3(center.x - a, 0, center.z + c);
			Vector3 upRight = new Vector3(center.x, 0, center.z + 2 * c);
			Vector3 downRight = new Vector3(center.x + a, 0, center.z + c);
			Vector3 down = new Vector3(center.x + a, 0, center.z - c);
			Vector3 downLeft = new Vector3(center.x, 0, center.z - 2 * c);
			Vector3 left = new Vector3(center.x - a, 0, center.z - c);

			bool oddY = (pos.Y & 1) == 1;

			SPos upSPos = oddY ? new SPos(pos.X, pos.Y + 1) : new SPos(pos.X - 1, pos.Y + 1);
			SPos upRightSPos = oddY ? new SPos(pos.X + 1, pos.Y + 1) : new SPos(pos.X, pos.Y + 1);
			SPos downRightSPos = new SPos(pos.X + 1, pos.Y);
			SPos downSPos = oddY ? new SPos(pos.X + 1, pos.Y - 1) : new SPos(pos.X, pos.Y - 1);
			SPos downLeftSPos = oddY ? new SPos(pos.X, pos.Y - 1) : new SPos(pos.X - 1, pos.Y - 1);
			SPos leftSPos = new SPos(pos.X - 1, pos.Y);

			SMap map = SMap.Current;

			int playerIndex = player.Index;
			// Unlike the external case, a side counts only when the neighbour has a different
			// settlement ID and the same owner.
			int settlementID = ControlMap.SettlementID(pos);
			bool upBorder = map.OnMap(upSPos) && ControlMap.SettlementID(upSPos) != settlementID &&
                ControlMap.OwnerIndex(upSPos) == playerIndex;
			bool upRightBorder = map.OnMap(upRightSPos) && ControlMap.SettlementID(upRightSPos) != settlementID
                && ControlMap.OwnerIndex(upRightSPos) == playerIndex;
            bool downRightBorder = map.OnMap(downRightSPos) && ControlMap.SettlementID(downRightSPos) != settlementID
                && ControlMap.OwnerIndex(downRightSPos) == playerIndex;
            bool downBorder = map.OnMap(downSPos) && ControlMap.SettlementID(downSPos) != settlementID
                && ControlMap.OwnerIndex(downSPos) == playerIndex;
            bool leftBorder = map.OnMap(leftSPos) && ControlMap.SettlementID(leftSPos) != settlementID
                && ControlMap.OwnerIndex(leftSPos) == playerIndex;

			if (upBorder) {
				CreateInternalSideBorder(center, up, upRight, leftBorder, upRightBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
			if (upRightBorder) {
				CreateInternalSideBorder(center, upRight, downRight, upBorder, downRightBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
			if (downRightBorder) {
				CreateInternalSideBorder(center, downRight, down, upRightBorder, downBorder,
					terrainLOD, playerVerts, playerUVs, playerTris);
			}
		}

		/// <summary>
		/// Same three-piece layout as CreateSideBorder, but the strip straddles the hex side: half
		/// the width lies outside the side and half inside. The internal width setting is used
		/// together with the shared curve radius.
		/// </summary>
		private static void CreateInternalSideBorder(Vector3 center, Vector3 v1, Vector3 v2,
			bool innerCorner1, bool innerCorner2, int terrainLOD,
			List<Vector3> playerVerts, List<Vector2> playerUVs, List<int> playerTris) {

			float width = UISettings.Instance.InternalTerritoryBorderWidth;
			float halfWidth = width * 0.5f;
			float radius = UISettings.Instance.TerritoryBorderCurveRadius;

			float sixtyAngleLen = radius * Mathf.Tan(30 * Mathf.Deg2Rad);
			const float sideLength = 36.9504f;
			float middleLen = sideLength - 2 * sixtyAngleLen;

			//The radial distance from the center of the circle for the outer parts of the borders on the sides.
			float cornerRad = radius / Mathf.Sin(60 * Mathf.Deg2Rad);

			Vector3 smallVec = center - v1;
			smallVec.Normalize();
			Vector3 largeVec = center - v2;
			largeVec.Normalize();

			Vector3 dirVec = v2 - v1;
			dirVec.Normalize();

			Vector3 midPoint = (v1 + v2) * 0.5f;
			Vector3 toCenter = center - midPoint;
			toCenter.Normalize();
            
			// The inner points are pushed halfWidth away from the centre, and the outer points
			// below add the full width toward it.
			Vector3 side1Inner = v1 + (dirVec * sixtyAngleLen) - (toCenter * halfWidth);
			Vector3 side2Inner = v2 - (dirVec * sixtyAngleLen) - (toCenter * halfWidth);

			Vector3 side1OuterVec = side1Inner + (toCenter * width);
            Vector3 side2OuterVec = side2Inner + (toCenter * width);

			Vector3 circleRadVec1, circleSmallCenter1, circleOuterCenter1;
			// The arc radii are offset by ±halfWidth so the curved band straddles the corner
			// circle, matching the straddled straight strip.
			if (innerCorner1) {
				circleRadVec1 = v1 + (smallVec * cornerRad);
				circleSmallCenter1 = circleRadVec1 - (smallVec * (radius + halfWidth));
				circleOuterCenter1 = circleRadVec1 - (smallVec * (radius - halfWidth));
			} else {
				circleRadVec1 = v1 - (largeVec * cornerRad);
				circleSmallCenter1 = circleRadVec1 + (largeVec * (radius - halfWidth));
                circleOuterCenter1 = circleRadVec1 + (largeVec * (radius + halfWidth));
            }

			Vector3 circleRadVec2, circleSmallCenter2, circleOuterCenter2;
			if (innerCorner2) {
				circleRadVec2 = v2 + (largeVec * cornerRad);
				circleSmallCenter2 = circleRadVec2 - (largeVec * (radius + halfWidth));
				circleOuterCenter2 = circleRadVec2 - (largeVec * (radius - halfWidth));
			} else {
				circleRadVec2 = v2 - (smallVec * cornerRad);
				circleSmallCenter2 = circleRadVec2 + (smallVec * (radius - halfWidth));
				circleOuterCenter2 = circleRadVec2 + (smallVec * (radius + halfWidth));
			}

			//arc length of a thirty degree arc
			float thirtyArcLen = 3.1415927f * radius / 6.0f;

			//middle length + the arc lengths of 2 thirty degree arcs
			float totalLength = 2 * thirtyArcLen + middleLen;

			//the percentage of the way to equally divide up the arc lengths
            float per1 = thirtyArcLen / totalLength;
			float per2 = (thirtyArcLen + middleLen) / totalLength;

			LineHelper.AddCurvedSegment(circleSmallCenter1, side1Inner, circleOuterCenter1,
				side1OuterVec, circleRadVec1, 0, per1, terrainLOD, heightOffsets,
				playerVerts, playerUVs, playerTris);
			LineHelper.AddStraightSegement(side1Inner, side2Inner, side1OuterVec,
				side2OuterVec, per1, per2, terrainLOD, heightOffsets,
				playerVerts, playerUVs, playerTris);
            LineHelper.AddCurvedSegment(side2Inner, circleSmallCenter2, side2OuterVec,
                circleOuterCenter2, circleRadVec2, per2, 1.0f, terrainLOD, heightOffsets,
                playerVerts, playerUVs, playerTris);
        }
		
		/// <summary>
		/// state1 switches each registered parent renderer (depth-tested materials) and state2
		/// switches its first child's renderer (zoomed-out materials).
		/// </summary>
		private static void ToggleAllRenderers(bool state1, bool state2) {
			for (int i = 0; i < borderObjects.Count; i++) {
				GameObject child = borderObjects[i];
				MeshRenderer childRend = child.GetComponent<MeshRenderer>();
				childRend.enabled = state1;
				Transform child2 = child.transform.GetChild(0);
				MeshRenderer rend2 = child2.GetComponent<MeshRenderer>();
				rend2.enabled = state2;
			}
        }

	}

}
