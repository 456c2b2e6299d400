/*
 * Builds the vertex, normal, UV and per-sub-mesh triangle index data for one terrain or water
 * patch of up to 4x4 map squares. Each square is split into 2x2 quarters, and each quarter's point
 * density (PPQ) comes from the LOD and the terrain type. CreateLandPatch and CreateWaterPatch run
 * a fixed chain: read materials with a one-square border, derive per-quarter overlays and
 * resolution, lay out vertex indices, split them across pooled buffers, then write positions, edge
 * copies, UVs and triangles. Neighbouring patches exchange edge PPQs through GetEdgeResolution and
 * SetEdgeResolution. CreateMeshData hands the buffers over, and GetEnvironmentalAndAmbientItems
 * gathers scenery placements.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Neutronium;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Models;
using Irrelevant.Assets.Scripts.Environment;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;

namespace Irrelevant.Assets.Scripts.Terrain {
	/// <summary>
	/// One instance holds the state of a single patch build. Each stage fills fields that later
	/// stages read, so the stages only work in the order the Create methods call them.
	/// </summary>
	internal class LandPatchHelper {
		const float CATCHVALUE = 56.32768f;

		/// <summary>
		/// Pooled mesh buffers obtained in AssignQuartersToBuffers. A quarter's Buffer value
		/// indexes this list and updateBuffers in parallel.
		/// </summary>
		List<PatchBufferManager.PatchBuffer> patchBuffers = new List<PatchBufferManager.PatchBuffer>();
		/// <summary>
		/// Vertex, normal and UV arrays that the build stages write into, one set per entry of
		/// patchBuffers. CreateMeshData moves this list to the result and nulls the field, so
		/// Release then has nothing to free.
		/// </summary>
		List<PatchBufferManager.UpdateBufferSet> updateBuffers = new List<PatchBufferManager.UpdateBufferSet>();

		/// <summary>
		/// Result handed to the caller: triangles is indexed [buffer][sub-mesh], and materials is
		/// indexed by the same sub-mesh number.
		/// </summary>
		public class MeshCreationData {
			public List<PatchBufferManager.PatchBuffer> meshBuffers;
			public List<PatchBufferManager.UpdateBufferSet> updateBuffers;
			public Material[] materials;
			public int[][][] triangles;

			public MeshCreationData() {
			}

			/// <summary>
			/// Returns both kinds of buffer to PatchBufferManager and nulls the lists, so a second
			/// call does nothing.
			/// </summary>
			public void ReleaseBuffers() {
				if (meshBuffers != null) {
					foreach (PatchBufferManager.PatchBuffer pb in meshBuffers) {
						PatchBufferManager.ReleaseBuffer(pb);
					}
					meshBuffers = null;
				}
				if (updateBuffers != null) {
					foreach (PatchBufferManager.UpdateBufferSet ub in updateBuffers) {
						PatchBufferManager.ReleaseUpdateBufferSet(ub);
					}
					updateBuffers = null;
				}
			}
		}

		/// <summary>
		/// Set to true only when a Create method finishes, and set false when buffer allocation
		/// fails. CreateMeshData returns null while it is false.
		/// </summary>
		public bool Valid;

		public TerrainError Error;

		/// <summary>
		/// Patch size in map squares. It is normally 4, but the constructor cuts it down where the
		/// patch reaches the map's right or bottom edge. The Quarters fields are double these, as
		/// each square is split 2x2.
		/// </summary>
		int WidthInSquares;
		int DepthInSquares;
		int WidthInQuarters;
		int DepthInQuarters;
		/// <summary>
		/// Map coordinates of the patch's top-left square.
		/// </summary>
		int squareX;
		int squareY;
		SMap sm;
		int lod;
		SeasonType CurrentSeason;
		Vector3 worldPos;
		MapDisplayMode displayMode;
		/// <summary>
		/// Per buffer, the number of vertex slots in use. AllocateExtraVertSpace appends
		/// cross-buffer edge copies at this position and advances it.
		/// </summary>
		List<int> patchBufferLastVerts = new List<int>();
		/// <summary>
		/// Neighbouring patches' edge PPQs as [side, index], with side 0 above, 1 right, 2 below
		/// and 3 left. A zero entry means none was given, and the quarter then assumes its own PPQ.
		/// The second dimension is the larger of the two quarter counts, so one array serves both
		/// rows and columns.
		/// </summary>
		byte[,] adjacentPatchPPQs;
		/// <summary>
		/// Height samples per quarter and per square. heightMapPPS stays twice heightMapPPQ and is
		/// the density requested from HeightMapManager.
		/// </summary>
		int heightMapPPQ;
		int heightMapPPS;
		/// <summary>
		/// Heights indexed [y, x] with a one-sample margin. This is why reads add 1 and why the
		/// normal code can look one sample to either side.
		/// </summary>
		float[,] pointHeights;

		/// <summary>
		/// Per-quarter data indexed [row, column]: materials, overlays, PPQ, vertex counts, start
		/// index and buffer.
		/// </summary>
		TerrainOverlayInfo[,] terrainMap;


		/// <summary>
		/// Four VertPositions per quarter: slot 0 holds the base grid and slots 1 to 3 the overlay
		/// grids. An overlay slot stays null when that overlay is absent.
		/// </summary>
		VertPositions[,][] QuarterVertIndices;
		/// <summary>
		/// Sub-mesh index per quarter slot, matching QuarterVertIndices; -1 means the slot gets no
		/// triangles.
		/// </summary>
		short[,][] QuarterMaterialIndices;

		/// <summary>
		/// Grid of 16 cells per square along each axis, set true where an embedded mesh's bounds
		/// cover the cell. IsDroppedTriangle reads it to filter scenery placements.
		/// </summary>
		bool[,] triangleDropTable;
		List<EmbeddedMesh> embeddedMeshes;

		/// <summary>
		/// Triangle index arrays as [buffer][sub-mesh], sized from CountTrianglesPerMaterial.
		/// matTriIndices holds how many entries of each were written.
		/// </summary>
		int[][][] triangles;
		/// <summary>
		/// Maps each sub-mesh number (its list position) to a material index in
		/// TMatManager.Materials.
		/// </summary>
		List<int> materialList;
		int[][] matTriIndices;
		int totalVertsRequired;
		/// <summary>
		/// Pairs of (column, row) offsets, six pairs per table, leading from a quarter column to
		/// the quarters that receive its overlay in GetTerrainInfo. Which table applies depends on
		/// whether px plus the row offset is odd.
		/// </summary>
		private static int[] evenOffsets = new int[] { 0, 2, -1, 2, -1, 1, -1, 0, -1, -1, 0, -1 };
		private static int[] oddOffsets = new int[] { 0, -1, 1, -1, 1, 0, 1, 1, 1, 2, 0, 2 };

		/// <summary>
		/// Example: on a 64-square-wide map, sx 62 gives WidthInSquares 2. worldPos uses 64 per
		/// column and 110.85125 / 2 per row, so sx 2 and sy 4 give (128, 0, 221.7025).
		/// </summary>
		public LandPatchHelper(SMap map, int sx, int sy, int lod, SeasonType season) {
			sm = map;
			squareX = sx;
			squareY = sy;
			this.lod = lod;
			WidthInSquares = 4;
			DepthInSquares = 4;
			if (sx + WidthInSquares > map.Width) {
				WidthInSquares = map.Width - sx;
			}
			if (sy + DepthInSquares > map.Height) {
				DepthInSquares = map.Height - sy;
			}
			DepthInQuarters = DepthInSquares * 2;
			WidthInQuarters = WidthInSquares * 2;
			CurrentSeason = season;
			float x = sx * 64.0f;
			float y = sy * 110.85125f / 2;
			worldPos = new Vector3(x, 0.0f, y);

			// Sets the starting height density; CreateQuarterSquareData and
			// ForceQuarterResForEmbeds can raise it later.
			SetParamsAccordingToLod();
			// The display mode is captured once, so this patch's materials follow the mode at
			// construction even if it changes before CreateLandPatch.
			displayMode = GameWorldController.CurrentMapDisplayMode;
			int sizex = Math.Max(WidthInQuarters, DepthInQuarters);
			adjacentPatchPPQs = new byte[4, sizex];
		}
		/// <summary>
		/// PPQs must be final, including the forced PPQ 8 around embedded meshes, before
		/// ReserveDataArrays and CreateQuarterVertexMap count vertices. Heights are fetched only
		/// after buffer assignment, so the possibly raised heightMapPPS is used. SetEdgeResolution
		/// must already have been called for neighbour PPQs to reach the border triangles.
		/// </summary>
		public void CreateLandPatch() {
			Error = TerrainError.None;
			// The extra 2 in each dimension holds a one-square ring around the patch, so overlays
			// from neighbouring squares can spill in.
			int[,] materials = new int[DepthInSquares + 2, WidthInSquares + 2];
			int[,] overlayOrders = new int[DepthInSquares + 2, WidthInSquares + 2];
			GetSquareMaterials(false, materials, overlayOrders);
			terrainMap = GetTerrainInfo(materials, overlayOrders);

			CreateQuarterSquareData();
			InitDroppedTriangleTable();
			ForceQuarterResForEmbeds();
			ReserveDataArrays();
			CreateQuarterVertexMap();
			// On failure the buffers already taken are freed inside AssignQuartersToBuffers, Error
			// says which pool ran short, and Valid stays false.
			bool result = AssignQuartersToBuffers();
			if (result == false) {
				Valid = false;
				return;
			}
			// If no heights come back, vertex positions and normals are not written, but the later
			// steps still run over whatever the buffers hold.
			pointHeights = HeightMapManager.GetHeightsForPatch(new SPos(squareX, squareY), heightMapPPS);
			if (pointHeights != null) {
				CreateVertexPositions();
				HeightMapManager.ReleaseCachedHeights(new SPos(squareX, squareY), heightMapPPS);
			}
			SetEmbeddedMeshEdgeVerts();
			SetBaseMaterials();
			// Must follow the vertex positions, because duplicate edge vertices are copies of
			// neighbours' finished positions and normals.
			CreateDuplicateVerts();
			SetUVs();

			TriangleConstructionInfo tri = new TriangleConstructionInfo();
			tri.DepthInSquares = DepthInSquares;
			tri.WidthInSquares = WidthInSquares;
			tri.TriangleDropTable = triangleDropTable;
			tri.QuarterMaterialIndices = QuarterMaterialIndices;
			tri.QuarterVertIndices = QuarterVertIndices;
			// Snapshot of each quarter's buffer as a byte, so the static triangle builders need no
			// access to terrainMap.
			tri.bufferMap = new byte[DepthInQuarters, WidthInQuarters];
			for (int j = 0; j < DepthInQuarters; ++j) {
				for (int i = 0; i < WidthInQuarters; ++i) {
					tri.bufferMap[j, i] = (byte)terrainMap[j, i].Buffer;
				}
			}
			{
				// Each buffer gets one index array per sub-mesh, three ints per counted triangle;
				// SetBaseMaterials has already fixed materialList.Count. CreateMeshData later
				// trims each array to the count that CreateTriangles records in matTriIndices.
				triangles = new int[patchBuffers.Count][][];
				matTriIndices = new int[patchBuffers.Count][];
				for (int i = 0; i < patchBuffers.Count; ++i) {
					matTriIndices[i] = new int[materialList.Count];
					int[] numTriPerMat = CountTrianglesPerMaterial(i);
					int[][] oneBuffSets = new int[materialList.Count][];
					triangles[i] = oneBuffSets;
					for (int j = 0; j < materialList.Count; ++j) {
						oneBuffSets[j] = new int[numTriPerMat[j] * 3];
					}
				}
			}

			CreateTriangles(tri, matTriIndices, triangles);
			Valid = true;

		}
		/// <summary>
		/// Same chain as CreateLandPatch but with water-only materials. Non-water squares get
		/// material -1 and so no triangles, and every quarter keeps the LOD PPQ. There are no
		/// embedded meshes or heights, and every vertex sits at sea level facing straight up.
		/// </summary>
		public void CreateWaterPatch() {
			Error = TerrainError.None;
			int[,] materials = new int[DepthInSquares + 2, WidthInSquares + 2];
			int[,] overlayOrders = new int[DepthInSquares + 2, WidthInSquares + 2];
			GetSquareMaterials(true, materials, overlayOrders);
			terrainMap = GetTerrainInfo(materials, overlayOrders);

			CreateWaterQuarterSquareData();
			InitWaterTriangleDropTable();
			ReserveDataArrays();
			CreateQuarterVertexMap();
			bool result = AssignQuartersToBuffers();
			if (result == false) {
				Valid = false;
				return;
			}
			CreateWaterVertexPositions();
			SetBaseMaterials();
			CreateDuplicateVerts();
			SetUVs();

			TriangleConstructionInfo tri = new TriangleConstructionInfo();
			tri.DepthInSquares = DepthInSquares;
			tri.WidthInSquares = WidthInSquares;
			tri.TriangleDropTable = triangleDropTable;
			tri.QuarterMaterialIndices = QuarterMaterialIndices;
			tri.QuarterVertIndices = QuarterVertIndices;
			tri.bufferMap = new byte[DepthInQuarters, WidthInQuarters];
			for (int j = 0; j < DepthInQuarters; ++j) {
				for (int i = 0; i < WidthInQuarters; ++i) {
					tri.bufferMap[j, i] = (byte)terrainMap[j, i].Buffer;
				}
			}
			{
				triangles = new int[patchBuffers.Count][][];
				matTriIndices = new int[patchBuffers.Count][];
				for (int i = 0; i < patchBuffers.Count; ++i) {
					matTriIndices[i] = new int[materialList.Count];
					int[] numTriPerMat = CountTrianglesPerMaterial(i);
					int[][] oneBuffSets = new int[materialList.Count][];
					triangles[i] = oneBuffSets;
					for (int j = 0; j < materialList.Count; ++j) {
						oneBuffSets[j] = new int[numTriPerMat[j] * 3];
					}
				}
			}

			CreateTriangles(tri, matTriIndices, triangles);
			Valid = true;

		}

		/// <summary>
		/// Only the update buffer sets are returned here; the patchBuffers list is left untouched.
		/// </summary>
		public void Release() {
			if (updateBuffers != null) {
				foreach (PatchBufferManager.UpdateBufferSet ubw in updateBuffers) {
					PatchBufferManager.ReleaseUpdateBufferSet(ubw);
				}
			}
			updateBuffers = null;
		}

		/// <summary>
		/// The result shares the patchBuffers list and takes ownership of the update buffers, which
		/// is why the field is nulled. Each triangle array is shrunk to the number of indices
		/// actually written for its buffer and sub-mesh.
		/// </summary>
		public MeshCreationData CreateMeshData() {
			if (Valid == false) {
				return null;
			}
			MeshCreationData mcd = new MeshCreationData();

			mcd.meshBuffers = patchBuffers;

			mcd.updateBuffers = this.updateBuffers;
			updateBuffers = null;


			Material[] materials = new Material[materialList.Count];
			// Material lookups hold the lock on TMatManager.Materials for the whole copy.
			lock (TMatManager.Materials) {
				for (int i = 0; i < materialList.Count; ++i) {
					materials[i] = TMatManager.Materials[materialList[i]];
				}
			}
			mcd.materials = materials;

			mcd.triangles = new int[patchBuffers.Count][][];
			for (int buff = 0; buff < patchBuffers.Count; ++buff) {
				mcd.triangles[buff] = new int[materialList.Count][];
				for (int matInd = 0; matInd < materialList.Count; ++matInd) {
						int[] t = triangles[buff][matInd];
						System.Array.Resize(ref t, matTriIndices[buff][matInd]);
						
						
						mcd.triangles[buff][matInd] = t;
				}
			}
			return mcd;
		}

		/// <summary>
		/// Call after CreateLandPatch, since embeddedMeshes and triangleDropTable come from it.
		/// Ambient items are gathered only at LOD 0, and the out list is null otherwise. maxDist is
		/// the squared distance limit of the previous LOD level: LOD 0 passes 0, and LOD 2 passes
		/// the square of _MapPatchLODDistances[1].
		/// </summary>
		public void GetEnvironmentalAndAmbientItems(out List<EnvironmentSet.ItemPlacement> envItemsList, out List<AmbientManager.AmbientPlacement> ambItemsList) {
			envItemsList = new List<EnvironmentSet.ItemPlacement>();
			if (lod == 0) {
				ambItemsList = new List<AmbientManager.AmbientPlacement>();
			} else {
				ambItemsList = null;
			}

			List<EnvironmentSet.ItemPlacement> compoundItems = new List<EnvironmentSet.ItemPlacement>();
			float maxDist = 0.0f;
			if (lod > 0) {
				maxDist = TerrainGlobalSettings.Instance._MapPatchLODDistances[lod - 1];
			}

			maxDist = maxDist * maxDist;

			// With fog of war shown and a current player, squares the player has not explored are
			// skipped.
			bool gotFow = GameWorldController.ShouldShowFogOfWar();
			if (GameController.CurrentPlayer == null) {
				gotFow = false;
			}
			PlayerKnowledge pk = null;
			if (gotFow) {
				pk = GameController.CurrentPlayer.Knowledge;
			}

			for (int px = 0; px < WidthInSquares; ++px) {
				for (int py = 0; py < DepthInSquares; ++py) {
					SPos sPos = new SPos(px + squareX, py + squareY);
					if (sm.OnMap(sPos) == false) {
						continue;
					}
					if (gotFow) {
						if (pk.Explored(sPos) == false) {
							continue;
						}
					}

					// The coverage type is computed at most once per square and shared between
					// environment and ambient items; gotHexType records whether it has been
					// computed.
					EnvironmentSet.HexType hexType = EnvironmentSet.HexType.Full;
					bool gotHexType = false;
					TerrainType tt = sm.GetTerrain(sPos);
					if (tt.EnviromentalItemsSet != null) {
						hexType = EnvironmentSet.HexType.Full;
						if (tt.EnviromentalItemsSet.NeedsFullPartialTest) {
							hexType = GetHexCoverageType(sPos, tt);
							gotHexType = true;
						}


						List<EnvironmentSet.ItemPlacement> environmentItems;
						List<EnvironmentSet.ItemPlacement> compoundEnvironmentItems;
						tt.EnviromentalItemsSet.GetSquareItems(sPos, hexType, maxDist, CurrentSeason, out environmentItems, out compoundEnvironmentItems);
						// With no embedded meshes the lists are taken whole. Otherwise null
						// entries are skipped and any placement falling in a dropped cell is left
						// out.
						if (embeddedMeshes == null || embeddedMeshes.Count == 0) {
							envItemsList.AddRange(environmentItems);
							compoundItems.AddRange(compoundEnvironmentItems);
						} else {
							int xLim = triangleDropTable.GetLength(1) - 1;
							int yLim = triangleDropTable.GetLength(0) - 1;
							foreach (EnvironmentSet.ItemPlacement ip in environmentItems) {
								if (ip != null) {
									if (IsDroppedTriangle(xLim, yLim, ip.Pos) == false) {
										envItemsList.Add(ip);
									}
								}
							}
							foreach (EnvironmentSet.ItemPlacement ip in compoundEnvironmentItems) {
								if (ip != null) {
									if (IsDroppedTriangle(xLim, yLim, ip.Pos) == false) {
										compoundItems.Add(ip);
									}
								}
							}
						}

					}
					if (ambItemsList != null) {
						if (gotHexType == false) {
							hexType = GetHexCoverageType(sPos, tt);
							gotHexType = true;
						}
						List<AmbientManager.AmbientPlacement> ambientItems = AmbientManager.GetItemsForSquare(sPos, hexType);
						if (ambientItems != null) {
							if (embeddedMeshes == null || embeddedMeshes.Count == 0) {
								ambItemsList.AddRange(ambientItems);
							} else {
								int xLim = triangleDropTable.GetLength(1) - 1;
								int yLim = triangleDropTable.GetLength(0) - 1;
								foreach (AmbientManager.AmbientPlacement ip in ambientItems) {
									if (ip != null) {
										if (IsDroppedTriangle(xLim, yLim, ip.Pos) == false) {
											ambItemsList.Add(ip);
										}
									}
								}
							}
						}
					}
				}
			}
			// Compound parts are merged into whole items positioned relative to worldPos plus
			// (128, 0, 110.85125). They are then added as ordinary placements with identity
			// rotation.
			if (compoundItems.Count > 0) {
				Vector3 cornerPos = worldPos;
				cornerPos.x += 128;
				cornerPos.z += 110.85125f;
				List<CompoundEnvironmentItem> compoundEnvItems = CompoundEnvironmentItem.CreateCompoundItems(compoundItems, CurrentSeason, cornerPos);

				foreach (CompoundEnvironmentItem item in compoundEnvItems) {
					EnvironmentSet.ItemPlacement ip = new EnvironmentSet.ItemPlacement(item, item.Pos, Quaternion.identity);
					envItemsList.Add(ip);
				}
			}
		}

		/// <summary>
		/// A square under an improvement returns UnderImprovement straight away. Otherwise
		/// Waterside is noted when any neighbour differs in being water, but the loop goes on. A
		/// neighbour of a different, unrelated type with a higher overlay order gives Part and ends
		/// the loop, so Part wins over Waterside. If neither occurs, the result is Full.
		/// </summary>
		private EnvironmentSet.HexType GetHexCoverageType(SPos sPos, TerrainType tt) {
			EnvironmentSet.HexType hexType = EnvironmentSet.HexType.Full;

			if (GameWorldController.IsUnderImprovement(sPos)) {
				return EnvironmentSet.HexType.UnderImprovement;
			}

			foreach (SPos neighb in sPos.Neighbours(sm.Width, sm.Height)) {
				TerrainType neighbType = sm.GetTerrain(neighb);
				if (neighbType != tt) {
					if (neighbType.IsWater != tt.IsWater) {
						hexType = EnvironmentSet.HexType.Waterside;
					} else if (neighbType.OverlayOrder > tt.OverlayOrder && neighbType.BaseType != tt && tt.BaseType != neighbType && neighbType.BaseType != tt.BaseType) {
						hexType = EnvironmentSet.HexType.Part;
						break;
					}
				}
			}
			return hexType;
		}
		/// <summary>
		/// Converts a world position to a drop-table cell 4 units wide in x and 110.85125 / 32 deep
		/// in z. Positions outside the patch are clamped to the border cells. Example: a local
		/// offset of (10, 0, 7) gives cell x 2, y 2.
		/// </summary>
		private bool IsDroppedTriangle(int xLim, int yLim, Vector3 pos) {
			Vector3 localPos = pos - worldPos;
			int x = Mathf.FloorToInt(localPos.x / 4.0f);
			int y = Mathf.FloorToInt(localPos.z / (110.85125f / 32.0f));
			x = Neutronium.Utils.Clamp(x, 0, xLim);
			y = Neutronium.Utils.Clamp(y, 0, yLim);
			return triangleDropTable[y, x];
		}
		/// <summary>
		/// Requires terrainMap, so call it after a Create method. Row 0 gets the top quarter row's
		/// PPQs, row 2 the bottom row, row 3 the left column and row 1 the right column, the same
		/// side numbering SetEdgeResolution uses.
		/// </summary>
		public void GetEdgeResolution(byte[][] resArray) {
			for (int x = 0; x < WidthInQuarters; ++x) {
				resArray[0][x] = terrainMap[0, x].PointsPerQuarter;
				resArray[2][x] = terrainMap[DepthInQuarters - 1, x].PointsPerQuarter;
			}
			for (int y = 0; y < DepthInQuarters; ++y) {
				resArray[3][y] = terrainMap[y, 0].PointsPerQuarter;
				resArray[1][y] = terrainMap[y, WidthInQuarters - 1].PointsPerQuarter;
			}
		}
		/// <summary>
		/// A null array leaves that side as it was. Each non-null array must hold at least
		/// WidthInQuarters entries (above, below) or DepthInQuarters entries (left, right).
		/// </summary>
		public void SetEdgeResolution(byte[] above, byte[] right, byte[] below, byte[] left) {
			if (above != null) {
				for (int i=0; i<WidthInQuarters; ++i) {
					adjacentPatchPPQs[0, i] = above[i];
				}
			}
			if (below != null) {
				for (int i=0; i<WidthInQuarters; ++i) {
					adjacentPatchPPQs[2, i] = below[i];
				}
			}
			if (left != null) {
				for (int i=0; i<DepthInQuarters; ++i) {
					adjacentPatchPPQs[3, i] = left[i];
				}
			}
			if (right != null) {
				for (int i=0; i<DepthInQuarters; ++i) {
					adjacentPatchPPQs[1, i] = right[i];
				}
			}
		}
		/// <summary>
		/// Computes 16 &gt;&gt; lod with a floor of 2. LOD 0 gives 16 samples per square (PPQ 8),
		/// LOD 2 gives 4 (PPQ 2), and LOD 3 and above give 2 (PPQ 1).
		/// </summary>
		void SetParamsAccordingToLod() {
			heightMapPPS = 16 >> lod;
			if (heightMapPPS < 2) {
				heightMapPPS = 2;
			}
			heightMapPPQ = heightMapPPS / 2;
		}


		/// <summary>
		/// Clears materialList so sub-mesh numbers start afresh for this build. Only the slot
		/// arrays are created; the VertPositions in them stay null until CreateQuarterVertexMap
		/// sets them.
		/// </summary>
		void ReserveDataArrays() {
			materialList = new List<int>();
			QuarterVertIndices = new VertPositions[DepthInSquares * 2, WidthInSquares * 2][];
			QuarterMaterialIndices = new short[DepthInSquares * 2, WidthInSquares * 2][];
			for (int py = 0; py < DepthInQuarters; ++py) {
				for (int px = 0; px < WidthInQuarters; ++px) {
					QuarterVertIndices[py, px] = new VertPositions[4];
					QuarterMaterialIndices[py, px] = new short[4];
				}
			}
		}
		/// <summary>
		/// The material list is used to reference unique materials and their sub-mesh indices. 
		/// </summary>
		/// <param name="materialIndex">A valid material index or -1. -1 can return -1.</param>
		/// <returns>-1 if materialIndex == -1, otherwise a sub-mesh index for the material held in materialList</returns>
		int GetSubMeshIndex(int materialIndex) {
			if (materialIndex == -1) {
				return -1;
			}
			// The first sighting of a material appends it, so calls with 7, 3, 7 return 0, 1, 0.
			int subMeshIndex = materialList.IndexOf(materialIndex);
			if (subMeshIndex == -1) {
				subMeshIndex = materialList.Count;
				materialList.Add(materialIndex);
			}
			return subMeshIndex;
		}

		/// <summary>
		/// Chooses each quarter's PPQ from the terrain of the square that owns it. It then raises
		/// heightMapPPQ to the largest PPQ chosen, capped at 8, so heights are sampled finely
		/// enough for every quarter.
		/// </summary>
		void CreateQuarterSquareData() {
			int mostPPQ = heightMapPPQ;
			int maxPPQ = 8;
			SMap gm = SMap.Current;
			SPos sPos = new SPos(0, 0);
			bool fowFullyExplored = false;
			TerrainType tt = null;
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					TerrainOverlayInfo qsds = terrainMap[py, px];

					// Each square has two quarter columns and two quarter rows, and in odd square
					// rows an even quarter column belongs to the square on the left. Example: py 2
					// with px 2 gives square column 0, and px 3 gives column 1.
					int xpos = px / 2;
					int ypos = py / 2;
					if ((ypos & 1) == 1) {
						if ((px & 1) == 0) {
							--xpos;
						}
					}
					sPos = new SPos(xpos + squareX, ypos + squareY);
					if (gm.OnMap(sPos)) {
						fowFullyExplored = false;
						tt = gm.GetTerrain(sPos);
					} else {
						tt = TerrainType.OffMapTT;
						fowFullyExplored = false;
					}
					int currPPQ = heightMapPPQ;
					// At LOD 5 and above every quarter keeps the LOD PPQ. Rivers, lakes and High
					// each double once; VeryHigh and Terrace double up to twice; each step happens
					// only while the value is below 8. Low halves only when the value is above 1
					// and below 8, so a value of 8 stays 8.
					if (lod < 5) {
						if (fowFullyExplored) {
							if (currPPQ < maxPPQ) {
								currPPQ *= 2;
							}
						} else {
							if (tt.IsRiver || tt.IsLake) {
								if (currPPQ < maxPPQ) {
									currPPQ *= 2;
								}
							} else {
								switch (tt.ResolutionHint) {
								case TerrainType.ResHint.Low: {
										if ((currPPQ < maxPPQ) && (currPPQ > 1)) {
											currPPQ /= 2;
										}
									}
									break;
								case TerrainType.ResHint.High: {
										if (currPPQ < maxPPQ) {
											currPPQ *= 2;
										}
									}
									break;
								case TerrainType.ResHint.VeryHigh: {
										if (currPPQ < maxPPQ) {
											currPPQ *= 2;
										}
										if (currPPQ < maxPPQ) {
											currPPQ *= 2;
										}
									}
									break;
								case TerrainType.ResHint.Terrace: {
										if (currPPQ < maxPPQ) {
											currPPQ *= 2;
											if (currPPQ < maxPPQ) {
												currPPQ *= 2;
											}
										}
									}
									break;
								}
							}
						}
					}
					if (currPPQ > mostPPQ) {
						mostPPQ = currPPQ;
					}
					// SetPPQ is told whether the quarter is in the last column or row, where the
					// quarter holds the patch's closing verts (GetDefaultEdgeVertInfo relies on
					// this).
					qsds.SetPPQ(currPPQ, px == WidthInQuarters - 1, py == DepthInQuarters - 1);
				}
			}
			// Example: at LOD 2 (PPQ 2), one High quarter gives 4, so heightMapPPQ becomes 4 and
			// heightMapPPS 8.
			if (mostPPQ > heightMapPPQ) {
				heightMapPPQ = mostPPQ;
				if (heightMapPPQ > maxPPQ) {
					heightMapPPQ = maxPPQ;
				}
				heightMapPPS = heightMapPPQ * 2;
			}
		}
		/// <summary>
		/// Water quarters all take the LOD PPQ, and heightMapPPQ is not changed.
		/// </summary>
		void CreateWaterQuarterSquareData() {
			int mostPPQ = heightMapPPQ;

			for (int py = 0; py < DepthInSquares * 2; ++py) {
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					TerrainOverlayInfo qsds = terrainMap[py, px];
					qsds.SetPPQ(mostPPQ, px == WidthInQuarters - 1, py == DepthInQuarters - 1);
				}
			}
		}

		/// <summary>
		/// Each quarter's origin lies 32 units per quarter column and 110.85125 / 4 per quarter row
		/// from worldPos, with vertices spread evenly over about 32 by 27.71 units. A quarter's
		/// verts go to its own buffer, starting at its buffer-local StartIndex.
		/// </summary>
		void CreateVertexPositions() {
			TerrainOverlayInfo tq;

			Vector3 pos;
			Vector3 xOff = Vector3.zero;
			float zOff = 0.0f;
			int pY;
			int pX;
			float yMul = 0.0f;
			float xMul = 0.0f;

			// These are the distances spanned by the two samples on either side of a point,
			// matching the central differences below.
			float yStride = 110.85125f / (float)heightMapPPS;
			float xStride = 128 / (float)heightMapPPS;
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				zOff = worldPos.z + py*110.85125f / 4.0f;
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					xOff.x = worldPos.x + px*64.0f / 2.0f;
					pos.y = 0f;
					pos.z = zOff;
					pos.x = xOff.x;
					tq = terrainMap[py, px];
					Vector3[] verts = updateBuffers[tq.Buffer].Verts;
					Vector3[] normals = updateBuffers[tq.Buffer].Normals;

					int vertIndex = tq.StartIndex;

					// Number of height samples to step per vertex. Example: heightMapPPQ 8 and a
					// quarter PPQ of 2 give 4, so every fourth sample is used.
					int pointsPerVert = heightMapPPQ / terrainMap[py, px].PointsPerQuarter;
					if (pointsPerVert == 0) {
						pointsPerVert = 1;
					}
					// Get the heights from the array!
					for (int yq = 0; yq < tq.VertsHigh; ++yq) {
						pY = py * heightMapPPQ + yq * pointsPerVert + 1;
						yMul = yq / (float)tq.PointsPerQuarter * (0.5f)*55.425625f;

						for (int xq = 0; xq < tq.VertsWide; ++xq) {
							pX = px * heightMapPPQ + xq * pointsPerVert + 1;
							xMul = xq / (float)tq.PointsPerQuarter * (0.5f)*64.0f;

							float height = pointHeights[pY, pX];
							Vector3 vert = new Vector3(xMul, height, yMul);
							vert += pos;
							verts[vertIndex] = vert;

							float loH = 0.0f;
							float hiH = 0.0f;
							float loD = 0.0f;
							float hiD = 0.0f;

							loH = pointHeights[pY, pX - 1];
							hiH = pointHeights[pY, pX + 1];
							loD = pointHeights[pY - 1, pX];
							hiD = pointHeights[pY + 1, pX];

							Vector3 tangenteU = new Vector3(xStride, hiH - loH, 0.0f);
							Vector3 tangenteV = new Vector3(0.0f, hiD - loD, yStride);

							// The operand order makes the y component positive, so normals face
							// up.
							Vector3 normal = Vector3.Cross(tangenteV, tangenteU);

							normal.Normalize();
							normals[vertIndex] = normal;
							++vertIndex;
						}
					}
				}
			}
		}
		/// <summary>
		/// Same grid layout as CreateVertexPositions, but every vertex sits at
		/// HeightMapManager.SeaLevel with an up normal.
		/// </summary>
		void CreateWaterVertexPositions() {
			TerrainOverlayInfo tq;

			Vector3 pos;
			Vector3 xOff = Vector3.zero;
			float zOff = 0.0f;
			float yMul = 0.0f;
			float xMul = 0.0f;

			float waterHeight = HeightMapManager.SeaLevel;
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				zOff = worldPos.z + py * 110.85125f / 4.0f;
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					xOff.x = worldPos.x + px * 64.0f / 2.0f;
					pos.y = 0f;
					pos.z = zOff;
					pos.x = xOff.x;
					tq = terrainMap[py, px];
					Vector3[] verts = updateBuffers[tq.Buffer].Verts;
					Vector3[] normals = updateBuffers[tq.Buffer].Normals;

					int vertIndex = tq.StartIndex;

					for (int yq = 0; yq < tq.VertsHigh; ++yq) {
						yMul = yq / (float)tq.PointsPerQuarter * (0.5f) * 55.425625f;

						for (int xq = 0; xq < tq.VertsWide; ++xq) {
							xMul = xq / (float)tq.PointsPerQuarter * (0.5f) * 64.0f;


							Vector3 vert = new Vector3(xMul, waterHeight, yMul);
							vert += pos;
							verts[vertIndex] = vert;
							normals[vertIndex] = new Vector3(0.0f, 1.0f, 0.0f);
							++vertIndex;
						}
					}
				}
			}
		}

		/// <summary>
		/// Gives every vertex a slot in one patch-wide index space, quarter by quarter in row
		/// order. A quarter needing its own UVs gets duplicate edge verts where a neighbour needs
		/// incompatible UVs or is already claimed. These are a right column of VertsHigh + 1, a
		/// bottom row of VertsWide (plus the corner if there is no right column), or else one
		/// bottom-right corner. A neighbour needing no UVs is claimed by the first such quarter,
		/// which writes its edge UVs into that neighbour's verts. Each overlay adds a full (PPQ +
		/// 1) squared grid.
		/// </summary>
		void CreateQuarterVertexMap() {
			int vertIndex = 0;
			int[,] reqDupPointsPerQuarter = new int[DepthInQuarters, WidthInQuarters]; // Right Edge
			int[,] reqDupPointsPerQuarterBottom = new int[DepthInQuarters, WidthInQuarters];
			int[,] reqDupPointsPerQuarterBottomRight = new int[DepthInQuarters, WidthInQuarters];
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					TerrainOverlayInfo currVertInfo = terrainMap[py, px];
					currVertInfo.StartIndex = (short)vertIndex;
					vertIndex += currVertInfo.VertsWide * currVertInfo.VertsHigh;
					if (currVertInfo.needsUVs) {
						if (px != WidthInSquares * 2 - 1) {
							TerrainOverlayInfo rg = terrainMap[py, px + 1];
							if (rg.uvsClaimed || (rg.needsUVs && currVertInfo.CompatibleUVs(rg) == false)) {
								currVertInfo.hasOwnRightVerts = true;
								reqDupPointsPerQuarter[py, px] = vertIndex;
								// Example: with VertsWide and VertsHigh of 2 and both edges
								// duplicated, the quarter takes 4 grid verts, a right column of 3
								// and a bottom row of 2, 9 in all.
								int num = currVertInfo.VertsHigh + 1;
								vertIndex += num;
							} else if (rg.needsUVs == false) {
								rg.uvsClaimed = true;
							}
						}
						if (py != DepthInSquares * 2 - 1) {
							TerrainOverlayInfo bg = terrainMap[py + 1, px];

							if (bg.uvsClaimed || (bg.needsUVs && currVertInfo.CompatibleUVs(bg) == false)) {
								currVertInfo.hasOwnBottomVerts = true;
								reqDupPointsPerQuarterBottom[py, px] = vertIndex;
								int num = currVertInfo.hasOwnRightVerts ? currVertInfo.VertsWide : currVertInfo.VertsWide + 1; //So corner can be left out 
								vertIndex += num;
							} else  if (bg.needsUVs == false) {
								bg.uvsClaimed = true;
							}
						}
						if(!currVertInfo.hasOwnRightVerts && !currVertInfo.hasOwnBottomVerts) {
							reqDupPointsPerQuarterBottomRight[py, px] = vertIndex;
							currVertInfo.hasOwnBottomRightVert = true;
							++vertIndex;
						}
					}
					currVertInfo.NumBaseVerts = vertIndex - currVertInfo.StartIndex;
					byte pointsPerQuarter = currVertInfo.PointsPerQuarter;
					int vertexNumber = (pointsPerQuarter + 1)*(pointsPerQuarter + 1);
					if (currVertInfo.NeedsOverlay1()) {
						QuarterVertIndices[py, px][1] = CreateOverlayVertInfo(currVertInfo, vertIndex, px, py);
						vertIndex += vertexNumber;
					}

					if (currVertInfo.ov2Mat != -1) {
						QuarterVertIndices[py, px][2] = CreateOverlayVertInfo(currVertInfo, vertIndex, px, py);
						vertIndex += vertexNumber;
					}
					if (currVertInfo.ov3Mat != -1) {
						QuarterVertIndices[py, px][3] = CreateOverlayVertInfo(currVertInfo, vertIndex, px, py);
						vertIndex += vertexNumber;
					}

					currVertInfo.TotalNumVerts = vertIndex - currVertInfo.StartIndex;
				}
			}
			// Runs as a second pass because the default edge positions refer to the StartIndex of
			// the right and lower neighbours, which are known only once the first pass ends.
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					TerrainOverlayInfo currTerrain = terrainMap[py, px];
					VertPositions edgeVertInfo = GetDefaultEdgeVertInfo(px, py);
					if (currTerrain.hasOwnRightVerts) {
						edgeVertInfo.topRight = (short)reqDupPointsPerQuarter[py, px];
						edgeVertInfo.rightEdgeStride = 1;
						edgeVertInfo.ownRightVerts = true;
						edgeVertInfo.bottomRight = (short)(edgeVertInfo.topRight + currTerrain.VertsHigh);
					}
					if (currTerrain.hasOwnBottomVerts) {
						edgeVertInfo.bottomLeft = (short)reqDupPointsPerQuarterBottom[py, px];
						edgeVertInfo.ownBottomVerts = true;
						if (currTerrain.hasOwnRightVerts == false) {
							edgeVertInfo.bottomRight = (short)reqDupPointsPerQuarterBottom[py, px];
							edgeVertInfo.bottomRight += currTerrain.VertsWide;
						}
					}
					if (currTerrain.hasOwnBottomRightVert) {
						edgeVertInfo.bottomRight = (short)reqDupPointsPerQuarterBottomRight[py, px];
					}
					QuarterVertIndices[py, px][0] = edgeVertInfo;
				}
			}
			totalVertsRequired = vertIndex;
		}
		/// <summary>
		/// Overlay grids are row-major with stride PPQ + 1 and own all their edges. Example: PPQ 2
		/// starting at 100 gives topRight 102, bottomLeft 106 and bottomRight 108, with stride 3.
		/// </summary>
		VertPositions CreateOverlayVertInfo(TerrainOverlayInfo tq, int start, int sx, int sy) {
			byte wh = tq.PointsPerQuarter;
			int tl = start + wh;
			int bl = start + wh * (wh + 1);
			int br = bl + wh;
			int str = wh + 1;
			int rStr = str;
			int ppq = wh;
			VertPositions result = new VertPositions(start, tl, bl, br, str, rStr, ppq);

			SetAdjacentQuarterResolutions(result, sx, sy);

			result.ownBottomVerts = true;
			result.ownRightVerts = true;

			return result;
		}
		/// <summary>
		/// Fills the slots that CreateQuarterVertexMap and AllocateExtraVertSpace reserved with
		/// copies of the neighbours' base verts, so a quarter can close its edges using only
		/// indices in its own buffer. Overlay grids are filled last, since they copy from the
		/// completed base and edge verts.
		/// </summary>
		void CreateDuplicateVerts() {
			// Get a verts positions from the quarter square
			// Use a quarter square vert positions to get its buffer
			// Could set up data to avoid unecessary iteration but
			// would get complex since edges are contigent
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					TerrainOverlayInfo tq = terrainMap[py, px];
					Vector3[] verts = updateBuffers[tq.Buffer].Verts;
					Vector3[] normal = updateBuffers[tq.Buffer].Normals;
					VertPositions edgeVertInfo = QuarterVertIndices[py, px][0];

					if (tq.hasOwnRightVerts) {
						TerrainOverlayInfo rts = terrainMap[py, px + 1];
						Vector3[] rVerts = updateBuffers[rts.Buffer].Verts;
						Vector3[] rNorm = updateBuffers[rts.Buffer].Normals;
						int stride;
						int numiterations;
						int numiterations2;
						// When this quarter is at least as fine as its neighbour, each vertex from
						// the neighbour's left column lands every stride slots. When the neighbour
						// is finer, samples jump the PPQ ratio times its VertsWide to pick the
						// rows that match this quarter. Example: PPQ 2 beside PPQ 4 steps two
						// neighbour rows per copy.
						if (tq.PointsPerQuarter >= rts.PointsPerQuarter) {
							stride = tq.PointsPerQuarter / rts.PointsPerQuarter;
							numiterations = rts.VertsWide;
							numiterations2 = rts.VertsHigh;
						} else {
							stride = 1;
							numiterations = rts.PointsPerQuarter / tq.PointsPerQuarter;
							numiterations *= rts.VertsWide;
							numiterations2 = tq.VertsHigh;
						}


						int sampleIndex = rts.StartIndex;
						int targetIndex = edgeVertInfo.topRight;
						for (int qper = 0; qper < numiterations2; ++qper) {
							verts[targetIndex] = rVerts[sampleIndex];
							normal[targetIndex] = rNorm[sampleIndex];
							sampleIndex += (numiterations);
							targetIndex += stride;

						}
						// The corner comes from the diagonal quarter's first vertex or, in the
						// last row, from the right neighbour's bottom-left.
						if (py != DepthInQuarters - 1) {
							rts = terrainMap[py + 1, px + 1];
							sampleIndex = rts.StartIndex;
							rVerts = updateBuffers[rts.Buffer].Verts;
							rNorm = updateBuffers[rts.Buffer].Normals;
						} else {
							sampleIndex = QuarterVertIndices[py, px + 1][0].bottomLeft;
						}
						targetIndex = edgeVertInfo.bottomRight;
						verts[targetIndex] = rVerts[sampleIndex];
						normal[targetIndex] = rNorm[sampleIndex];

					}

					if (tq.hasOwnBottomVerts) {
						TerrainOverlayInfo bts = terrainMap[py + 1, px];
						Vector3[] bVerts = updateBuffers[bts.Buffer].Verts;
						Vector3[] bNorm = updateBuffers[bts.Buffer].Normals;
						int stride;
						int rowskip;
						int numiterations;
						// Mirrors the right-edge case along the lower neighbour's first row,
						// sampling a finer neighbour every rowskip verts.
						if (tq.PointsPerQuarter >= bts.PointsPerQuarter) {
							stride = tq.PointsPerQuarter / bts.PointsPerQuarter;
							rowskip = 1;
							numiterations = bts.VertsWide;
						} else {
							stride = 1;
							rowskip = bts.PointsPerQuarter / tq.PointsPerQuarter;
							numiterations = tq.VertsWide;
						}


						int sampleIndex = bts.StartIndex;
						int targetIndex = edgeVertInfo.bottomLeft;
						for (int i = 0; i < numiterations; ++i) {
							verts[targetIndex] = bVerts[sampleIndex];
							normal[targetIndex] = bNorm[sampleIndex];
							++sampleIndex;
							sampleIndex += rowskip - 1;
							targetIndex += stride;
						}
						if (tq.hasOwnRightVerts == false) {

							if (px != WidthInQuarters - 1) {
								bts = terrainMap[py + 1, px + 1];
								sampleIndex = bts.StartIndex;
								bVerts = updateBuffers[bts.Buffer].Verts;
								bNorm = updateBuffers[bts.Buffer].Normals;
							} else {
								sampleIndex = bts.StartIndex + bts.VertsWide - 1;
							}
							targetIndex = edgeVertInfo.bottomRight;
							verts[targetIndex] = bVerts[sampleIndex];
							normal[targetIndex] = bNorm[sampleIndex];
						}
					}
					// The lone corner is taken from whichever quarter holds that point. That is
					// the quarter's own last vertex at the patch corner, the right neighbour's
					// last row, the lower neighbour's last column, or otherwise the diagonal's
					// first vertex.
					if (tq.hasOwnBottomRightVert) {
						int bri = edgeVertInfo.bottomRight;
						int si;
						TerrainOverlayInfo bts;
						if (py == DepthInQuarters - 1) {
							if (px == WidthInQuarters - 1) {
								si = tq.StartIndex + tq.VertsHigh * tq.VertsWide - 1;
								bts = tq;
							} else {
								bts = terrainMap[py, px + 1];
								si = bts.StartIndex + bts.VertsWide * (bts.VertsHigh - 1);
							}
						} else {
							if (px == WidthInQuarters - 1) {
								bts = terrainMap[py + 1, px];
								si = bts.StartIndex + bts.VertsWide - 1;
							} else {
								bts = terrainMap[py + 1, px + 1];
								si = bts.StartIndex;
							}
						}
						verts[bri] = updateBuffers[bts.Buffer].Verts[si];
						normal[bri] = updateBuffers[bts.Buffer].Normals[si];
					}
					if (tq.NeedsOverlay1()) {
						CreateOverlaySquareVerts(1, px, py);
					}
					if (tq.ov2Mat != -1) {
						CreateOverlaySquareVerts(2, px, py);
					}
					if (tq.ov3Mat != -1) {
						CreateOverlaySquareVerts(3, px, py);
					}
				}
			}
		}
		/// <summary>
		/// Builds the overlay's own grid. Rows copy the base grid, the last column comes from the
		/// edge column or the right neighbour, the last row comes from the bottom edge or the lower
		/// neighbour, and the corner from the base bottomRight. Overlays using the unexplored
		/// material are raised to at least its height offset. Their UVs span the rectangle for the
		/// overlay's direction.
		/// </summary>
		void CreateOverlaySquareVerts(int overlay, int sx, int sy) {
			TerrainOverlayInfo tq = terrainMap[sy, sx];
			Vector3[] verts = updateBuffers[tq.Buffer].Verts;
			Vector3[] normal = updateBuffers[tq.Buffer].Normals;
			Vector2[] uvs = updateBuffers[tq.Buffer].UVs;
			int lim = tq.PointsPerQuarter;
			VertPositions edgeVertInfo = QuarterVertIndices[sy, sx][0];
			VertPositions ovEdgeVertInfo = QuarterVertIndices[sy, sx][overlay];
			int vertNum = (tq.PointsPerQuarter + 1) * (tq.PointsPerQuarter + 1);
			int topleft = ovEdgeVertInfo.topLeft;
			// True when the quarter has no right duplicate and is not in the last column, so its
			// right edge is the right neighbour's first column. The last slot of each row is then
			// skipped and filled after the loop.
			bool useOwnRvert = ((tq.hasOwnRightVerts == false) && (sx != WidthInQuarters - 1));
			int target = topleft;
			for (int lin = 0; lin < lim; ++lin) {
				for (int i = 0; i < lim; ++i) {
					int sample = tq.StartIndex + lin * tq.VertsWide + i;
					verts[target] = verts[sample];
					normal[target] = normal[sample];
					++target;
				}
				if (useOwnRvert == false) {
					verts[target] = verts[edgeVertInfo.topRight + edgeVertInfo.rightEdgeStride * lin];
					normal[target] = normal[edgeVertInfo.topRight + edgeVertInfo.rightEdgeStride * lin];
				}
				++target;
			}
			if (useOwnRvert) {
				int nowwide = lim;
				int skip;
				int numit;
				TerrainOverlayInfo rt = terrainMap[sy, sx + 1];
				if (tq.PointsPerQuarter >= rt.PointsPerQuarter) {
					skip = tq.PointsPerQuarter / rt.PointsPerQuarter;
					skip *= ovEdgeVertInfo.rightEdgeStride;
					numit = rt.VertsWide;
					nowwide = rt.VertsHigh;
				} else {
					skip = ovEdgeVertInfo.rightEdgeStride;
					numit = rt.PointsPerQuarter / tq.PointsPerQuarter;
					numit *= rt.VertsWide;
					nowwide = tq.VertsHigh;
				}


				int reference = rt.StartIndex;
				int targetIndex = ovEdgeVertInfo.topRight;
				for (int it = 0; it < nowwide; ++it) {
					verts[targetIndex] = verts[reference];
					normal[targetIndex] = normal[reference];
					reference += (numit);
					targetIndex += (skip);
				}
			}
			// In the last row, or with own bottom verts, bottomLeft starts a contiguous row in
			// this buffer. Otherwise the lower neighbour's top row is sampled at the matching
			// spacing.
			if ((sy == DepthInQuarters - 1) || tq.hasOwnBottomVerts) {
				for (int i = 0; i < lim; ++i) {
					int bSample = edgeVertInfo.bottomLeft + i;
					verts[target] = verts[bSample];
					normal[target] = normal[bSample];
					++target;
				}
			} else {
				TerrainOverlayInfo bs = terrainMap[sy + 1, sx];
				int skip;
				int nowwidth;
				int incr;
				if (tq.PointsPerQuarter >= bs.PointsPerQuarter) {
					incr = tq.PointsPerQuarter / bs.PointsPerQuarter;
					skip = 1;
					nowwidth = bs.VertsWide;
				} else {
					skip = bs.PointsPerQuarter / tq.PointsPerQuarter;
					incr = 1;
					nowwidth = tq.VertsWide;


				}
				int reference = bs.StartIndex;
				int targetIndex = ovEdgeVertInfo.bottomLeft;
				for (int i = 0; i < nowwidth; ++i) {
					verts[targetIndex] = verts[reference];
					normal[targetIndex] = normal[reference];
					++reference;
					reference += (skip - 1);
					targetIndex += incr;
				}
			}
			verts[ovEdgeVertInfo.bottomRight] = verts[edgeVertInfo.bottomRight];
			normal[ovEdgeVertInfo.bottomRight] = normal[edgeVertInfo.bottomRight];
			int un = TerrainType.UnexploredTT.MaterialIndices[(int)CurrentSeason];
			int currOvDir;
			bool lowerLimOn = false;
			if (overlay == 1) {
				if (tq.ov1Mat == un) {
					lowerLimOn = true;
				}
				currOvDir = tq.ov1Dir;
			} else if (overlay == 2) {
				if (tq.ov2Mat == un) {
					lowerLimOn = true;
				}
				currOvDir = tq.ov2Dir;
			} else {
				if (tq.ov3Mat == un) {
					lowerLimOn = true;
				}
				currOvDir = tq.ov3Dir;
			}
			// Raises any vertex below UnexploredTT.HeightmapOffset up to it, across the whole
			// overlay grid.
			if (lowerLimOn) {
				float limit = TerrainType.UnexploredTT.HeightmapOffset;
				for (int i = topleft; i < topleft + vertNum; ++i) {
					Vector3 local = verts[i];
					if(verts[i].y < limit) {
						verts[i] = new Vector3(local.x, limit, local.z);
					}
				}
			}
			float u1 = TMatManager.overlayUVs[currOvDir, 0];
			float u2 = TMatManager.overlayUVs[currOvDir, 1];
			float v1 = TMatManager.overlayUVs[currOvDir, 2];
			float v2 = TMatManager.overlayUVs[currOvDir, 3];
			// Example: with u1 0, u2 1 and PPQ 4, uIncr is 0.25, so each row gets u values 0,
			// 0.25, 0.5, 0.75 and 1.
			float vIncr = (v2 - v1) / lim;
			float uIncr = (u2 - u1) / lim;
			float v = v1;
			int targ = topleft;
			for (int ver = 0; ver < lim + 1; ++ver) {
				float u = u1;
				for (int hor = 0; hor < lim + 1; ++hor) {

					uvs[targ++] = new Vector2(u, v);
					u += uIncr;
				}
				v += vIncr;
			}
		}
		/// <summary>
		/// Slot 0 uses the composite material for base plus overlay 1 when TMatManager has one.
		/// Otherwise it uses the base material, and g0Comp makes overlay 1 a separate sub-mesh.
		/// Slots 2 and 3 map their overlay through the display mode. Sub-mesh numbers are handed
		/// out in the order the quarters are visited.
		/// </summary>
		void SetBaseMaterials() {
			TerrainOverlayInfo tq;
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					tq = terrainMap[py, px];
					int material = 0;

					int ultMaterialIndex;
					int baseMat = tq.baseMat;
					// Material per quarter means each overlay mat has 
					// equal number of verts.
					bool g0Comp = false;
					if (tq.ov1Mat != -1) {
						short overlayMat1 = tq.ov1Mat;
						ultMaterialIndex = TMatManager.GetCompositeMaterialIndex(baseMat, overlayMat1);
						if (ultMaterialIndex < 0) {
							ultMaterialIndex = baseMat;
							g0Comp = true;
						}
					} else {
						ultMaterialIndex = baseMat;
					}
					material = GetSubMeshIndex(ultMaterialIndex);
					QuarterMaterialIndices[py, px][0] = (short)material;
					if (g0Comp) {
						int ov1mat = TMatManager.GetOverlayMaterial(tq.ov1Mat, displayMode);
						int subMesh1 = GetSubMeshIndex(ov1mat);
						QuarterMaterialIndices[py, px][1] = (short)(subMesh1);
					} else {
						QuarterMaterialIndices[py, px][1] = -1;
					}
					if (tq.ov2Mat != -1) {
						int ov2mat = TMatManager.GetOverlayMaterial(tq.ov2Mat, displayMode);
						int subMesh2 = GetSubMeshIndex(ov2mat);
						QuarterMaterialIndices[py, px][2] = (short)(subMesh2);
					} else {
						QuarterMaterialIndices[py, px][2] = -1;
					}
					if (tq.ov3Mat != -1) {
						int ov3mat = TMatManager.GetOverlayMaterial(tq.ov3Mat, displayMode);
						int subMesh3 = GetSubMeshIndex(ov3mat);
						QuarterMaterialIndices[py, px][3] = (short)(subMesh3);
					} else {
						QuarterMaterialIndices[py, px][3] = -1;
					}
				}
			}
		}
		/// <summary>
		/// Writes base-grid UVs for quarters that need them: a full tile from (1, 1) to (0, 0), or
		/// the overlay direction's rectangle when overlay 1 is baked into a composite material.
		/// There are PPQ rows and columns, plus one in the last row or column, matching the vertex
		/// layout.
		/// </summary>
		void SetUVs() {
			for (int py = 0; py < DepthInSquares * 2; ++py) {
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					float u1 = 1.0f;
					float v1 = 1.0f;
					float v2 = 0.0f;
					float u2 = 0.0f;
					TerrainOverlayInfo tq = terrainMap[py, px];
					Vector2[] uvs = updateBuffers[tq.Buffer].UVs;
					int vertIndex = tq.StartIndex;
					if (tq.ov1Mat != -1 && tq.NeedsOverlay1() == false) {
						u1 = TMatManager.overlayUVs[tq.ov1Dir, 0];
						u2 = TMatManager.overlayUVs[tq.ov1Dir, 1];
						v1 = TMatManager.overlayUVs[tq.ov1Dir, 2];
						v2 = TMatManager.overlayUVs[tq.ov1Dir, 3];
					}
					VertPositions edgeVertInfo = QuarterVertIndices[py, px][0];
					if (tq.needsUVs) {
						SetEdgeUVs(px, py, tq, edgeVertInfo, u1, v1, u2, v2);
					}

					int height;
					if (py == DepthInSquares * 2 - 1) {
						height = tq.PointsPerQuarter + 1;
					} else {
						height = tq.PointsPerQuarter;
					}

					for (int per1 = 0; per1 < height; ++per1) {
						int width;
						if (px == WidthInSquares * 2 - 1) {
							width = tq.PointsPerQuarter + 1;
						} else {
							width = tq.PointsPerQuarter;
						}
						float v = v1 + per1 * (v2 - v1) / (float)tq.PointsPerQuarter;
						float u = u1;
						float incr = (u2 - u1) / (float)tq.PointsPerQuarter;
						if (tq.needsUVs == false) {
							vertIndex += width;
						} else {
							for (int per2 = 0; per2 < width; ++per2) {
								uvs[vertIndex] = new Vector2(u, v);
								u += incr;
								++vertIndex;
							}
						}


					}
				}
			}

		}

		/// <summary>
		/// First tries to fit the whole patch into one buffer. Otherwise quarters are packed in row
		/// order, and a new buffer opens when the running count, plus a reserve for later edge
		/// copies, plus the quarter would overflow the current one. Any failure frees everything
		/// taken and sets Error.
		/// </summary>
		bool AssignQuartersToBuffers() {
			PatchBufferManager.PatchBuffer tpb = PatchBufferManager.GetBuffer(totalVertsRequired);
			if (tpb == null) {
				Error = TerrainError.NotEnoughMeshBuffers;
				return false;
			}
			patchBuffers.Add(tpb);
			PatchBufferManager.UpdateBufferSet ubw = PatchBufferManager.GetUpdateBufferSet(tpb);
			if(ubw == null) {
				Error = TerrainError.NotEnoughUpdateBuffers;
				FreePatchBuffers();
				return false;
			}
			updateBuffers.Add(ubw);
			int numVertsInBuff = ubw.NumVerts;
			// The whole patch fits, so no quarter's Buffer is assigned and AllocateExtraVertSpace
			// is skipped; indices are already local to the single buffer.
			if (numVertsInBuff >= totalVertsRequired) {
				patchBufferLastVerts.Add(totalVertsRequired);
				return true;
			}

			int currentWaterline = totalVertsRequired;
			int currentBuffer = 0;
			int currentSequenceVerts = 0;
			// Example: heightMapPPQ 8 across 8 quarters gives 9 * 8 + 1 = 73.
			int hEdgeVerts = (heightMapPPQ+1) * WidthInQuarters + 1; // Should be fine to assume higher res will always overlap with low
																	 // res

			for (int py = 0; py < DepthInQuarters; ++py) {
				for (int px = 0; px < WidthInQuarters; ++px) {
					TerrainOverlayInfo tq = terrainMap[py, px];

					// Should work both for edges and  middles
					int rVrts;
					// Extra column this quarter may need if its right neighbour falls into another
					// buffer; none is needed when it already has one or sits in the last column.
					if (tq.hasOwnRightVerts) {
						rVrts = 0;
					} else {
						if (px == WidthInQuarters - 1) {
							rVrts = 0;
						} else {
							rVrts = tq.VertsHigh;
						}
					}
					int needVerts = currentSequenceVerts + hEdgeVerts + tq.TotalNumVerts + rVrts;
					if (needVerts <= numVertsInBuff) {
						currentSequenceVerts += tq.TotalNumVerts;
					} else {
						patchBufferLastVerts.Add(currentSequenceVerts);
						// currentWaterline tracks the vertices not yet placed, so the next buffer
						// request can aim to hold all of them.
						currentWaterline -= currentSequenceVerts;
						int minNeed = tq.TotalNumVerts + hEdgeVerts + rVrts;
						tpb = PatchBufferManager.GetBuffer(Math.Max(currentWaterline, minNeed));
						if (tpb == null || tpb.NumVerts < minNeed) {
							// A buffer that is too small is still added, so FreePatchBuffers
							// returns it.
							if(tpb != null) {
								patchBuffers.Add(tpb);
							}
							Error = TerrainError.NotEnoughMeshBuffers;
							FreePatchBuffers();
							return false;
						}

						patchBuffers.Add(tpb);
						ubw = PatchBufferManager.GetUpdateBufferSet(tpb);
						if(ubw == null) {
							Error = TerrainError.NotEnoughUpdateBuffers;
							FreePatchBuffers();
							return false;
						}
						updateBuffers.Add(ubw);
						numVertsInBuff = tpb.NumVerts;
						++currentBuffer;
						currentSequenceVerts = tq.TotalNumVerts;
					}
					tq.Buffer = (short)currentBuffer;
				}
			}
			patchBufferLastVerts.Add(currentSequenceVerts);
			AllocateExtraVertSpace();
			return true;
		}
		/// <summary>
		/// Converts patch-wide indices to buffer-local ones by subtracting the first StartIndex of
		/// each buffer's run. This works because quarters fill buffers in the same row order the
		/// indices were assigned. Then, wherever a right, lower or diagonal neighbour sits in
		/// another buffer, it appends edge-copy slots at that buffer's end for CreateDuplicateVerts
		/// to fill.
		/// </summary>
		void AllocateExtraVertSpace() {
			int currentBuff = -1;
			int currStartVert = 0;
			for (int py = 0; py < DepthInQuarters; ++py) {
				for (int px = 0; px < WidthInQuarters; ++px) {
					TerrainOverlayInfo tq = terrainMap[py, px];
					short buff = tq.Buffer;
					if (currentBuff != buff) {
						currStartVert = tq.StartIndex;
						currentBuff = buff;
					}
					tq.StartIndex -= (short)currStartVert;

					for (int i = 0; i < 4; ++i) {
						VertPositions positions = QuarterVertIndices[py, px][i];
						if (positions == null) {
							continue;
						}
						positions.topLeft = (short)(positions.topLeft - currStartVert);
						positions.topRight = (short)(positions.topRight - currStartVert);
						positions.bottomLeft = (short)(positions.bottomLeft - currStartVert);
						positions.bottomRight = (short)(positions.bottomRight - currStartVert);
					}
					if (px != WidthInQuarters - 1) {
						TerrainOverlayInfo ot = terrainMap[py, px + 1];
						if (ot.Buffer != buff) {
							if (tq.hasOwnRightVerts == false) {
								tq.hasOwnRightVerts = true;
								// A right column of PPQ + 1 verts that includes the corner, so a
								// separate corner vert is no longer needed.
								int wide = tq.PointsPerQuarter + 1;
								VertPositions currVertPositions = QuarterVertIndices[py, px][0];
								currVertPositions.topRight = (short)(patchBufferLastVerts[buff]); // 0 indexed so reference is what we want!, alloc terrainquarter height extra verts needed
								currVertPositions.rightEdgeStride = 1;
								patchBufferLastVerts[buff] += wide; 
								currVertPositions.bottomRight = (short)(currVertPositions.topRight + wide - 1);
								currVertPositions.ownRightVerts = true;
								tq.hasOwnBottomRightVert = false;
							}
						}
					}
					if (py != DepthInQuarters - 1) {
						TerrainOverlayInfo os = terrainMap[py + 1, px];
						if (os.Buffer != buff) {
							if (tq.hasOwnBottomVerts == false) {
								tq.hasOwnBottomVerts = true;
								// PPQ verts, plus the corner when there is no right column to hold
								// it.
								int high = tq.PointsPerQuarter;
								if (tq.hasOwnRightVerts == false) {
									high += 1;
								}
								VertPositions currVertPositions = QuarterVertIndices[py, px][0];
								currVertPositions.bottomLeft = (short)patchBufferLastVerts[buff];
								currVertPositions.ownBottomVerts = true;
								patchBufferLastVerts[buff] += (high);
								if (tq.hasOwnRightVerts == false) {
									currVertPositions.bottomRight = (short)(currVertPositions.bottomLeft + high - 1);
								}
								tq.hasOwnBottomRightVert = false;
							}
						}
					}

					// Only a diagonal neighbour in another buffer still calls for a separate
					// corner slot.
					if ((tq.hasOwnBottomRightVert == false) && (tq.hasOwnBottomVerts == false)
						&& (tq.hasOwnRightVerts == false)) {
						bool got = false;
						if (py != DepthInQuarters - 1 && px != WidthInQuarters - 1) {
							TerrainOverlayInfo ot = terrainMap[py + 1, px + 1];
							if (ot.Buffer != buff) {
								got = true;
							}
						}
						if (got) {

							tq.hasOwnBottomRightVert = true;
							VertPositions currVertPositions = QuarterVertIndices[py, px][0];
							currVertPositions.bottomRight = (short)patchBufferLastVerts[buff];
							patchBufferLastVerts[buff] += 1;
						}
					}

				}
			}
		}
		/// <summary>
		/// Returns every buffer taken so far and empties both lists.
		/// </summary>
		void FreePatchBuffers() {
			foreach (PatchBufferManager.PatchBuffer pb in patchBuffers) {
				PatchBufferManager.ReleaseBuffer(pb);
			}
			foreach (PatchBufferManager.UpdateBufferSet ubw in updateBuffers) {
				PatchBufferManager.ReleaseUpdateBufferSet(ubw);
			}
			patchBuffers.Clear();
			updateBuffers.Clear();
		}

		/// <summary>
		/// Bundles the arrays that the static triangle builders read.
		/// </summary>
		private class TriangleConstructionInfo {
			public int DepthInSquares;
			public int WidthInSquares;
			public bool[,] TriangleDropTable;
			public VertPositions[,][] QuarterVertIndices;
			public short[,][] QuarterMaterialIndices;
			public byte[,] bufferMap;
		}

		/// <summary>
		/// Each quarter writes into its own buffer's arrays, slot 0 first and then overlays 1 to 3,
		/// each with its own grid. A quarter whose base sub-mesh is -1, such as a land square in a
		/// water patch, gets no triangles.
		/// </summary>
		static void CreateTriangles(TriangleConstructionInfo tri, int[][] matTriIndicesPerBuffer, int[][][] trianglesPerBuffer) {
			for (int py = 0; py < tri.DepthInSquares * 2; ++py) {
				for (int px = 0; px < tri.WidthInSquares * 2; ++px) {
					int currBuffer = tri.bufferMap[py, px];
					int[][] matTris = trianglesPerBuffer[currBuffer];
					int[] materialTriIndices = matTriIndicesPerBuffer[currBuffer];

					VertPositions edgeVertInfo = tri.QuarterVertIndices[py, px][0];

					int baseMaterial = tri.QuarterMaterialIndices[py, px][0];
					if (baseMaterial == -1) {
						continue;
					}
					CreateQuarterTriangles(px, py, edgeVertInfo, baseMaterial, tri, materialTriIndices, matTris);

					int material1 = tri.QuarterMaterialIndices[py, px][1];
					if (material1 != -1) {
						CreateQuarterTriangles(px, py, tri.QuarterVertIndices[py, px][1], material1, tri, materialTriIndices, matTris);
					}

					int material2 = tri.QuarterMaterialIndices[py, px][2];
					if (material2 != -1) {
						CreateQuarterTriangles(px, py, tri.QuarterVertIndices[py, px][2], material2, tri, materialTriIndices, matTris);
					}

					int material3 = tri.QuarterMaterialIndices[py, px][3];
					if (material3 != -1) {
						CreateQuarterTriangles(px, py, tri.QuarterVertIndices[py, px][3], material3, tri, materialTriIndices, matTris);
					}
				}
			}
		}
		/// <summary>
		/// PPQ 2 and PPQ 1 have dedicated builders. Larger PPQs go to CreateQTrisWithEdge when any
		/// neighbour is coarser. Otherwise a plain grid is emitted, two triangles per cell with the
		/// same winding.
		/// </summary>
		static void CreateQuarterTriangles(int sx, int sy, VertPositions edgeVertInfo, int matIdx, TriangleConstructionInfo tri, int[] matTriIndices, int[][] triangles) {
			int ppq = edgeVertInfo.PointsPerQuarter;
			if (ppq == 2) {
				CreateQTris2PPQ(edgeVertInfo, matIdx, matTriIndices, triangles);
				return;
			} else if (ppq == 1) {
				CreateQTris1PPQ(edgeVertInfo, matIdx, matTriIndices, triangles);
				return;
			}

			if ((edgeVertInfo.adjacentBottomPPQ < ppq) || (edgeVertInfo.adjacentRightPPQ < ppq) || (edgeVertInfo.adjacentLeftPPQ < ppq) || (edgeVertInfo.adjacentTopPPQ < ppq)) {
				CreateQTrisWithEdge(sx, sy, edgeVertInfo, matIdx, tri, matTriIndices, triangles);
				return;
			}
			// BR and TR are the step along a shared neighbour edge. Example: PPQ 4 sharing the
			// bottom row of a PPQ 8 neighbour gives BR 2, taking every second vertex of that row.
			// Own or patch-edge verts step by 1.
			byte BR;
			byte TR;
			if (edgeVertInfo.ownBottomVerts || edgeVertInfo.patchEdgeBottom) {
				BR = 1;
			} else {
				BR = (byte)(edgeVertInfo.adjacentBottomPPQ / ppq);
			}
			if (edgeVertInfo.ownRightVerts || edgeVertInfo.patchEdgeRight) {
				TR = 1;
			} else {
				TR = (byte)(edgeVertInfo.adjacentRightPPQ / ppq);
			}
			int triangleIndex = matTriIndices[matIdx];
			int[] triIndices = triangles[matIdx];
			int topleft = edgeVertInfo.topLeft;
			int tlIncr = edgeVertInfo.stride;
			int y = sy * 8;
			for (int yq = 0; yq < ppq; ++yq) {
				int currTL = topleft;
				topleft += tlIncr;
				int currBL = currTL + tlIncr;
				int blIncr = 1;
				if (yq == ppq - 1) {
					currBL = edgeVertInfo.bottomLeft;
					blIncr = BR;
				}
				int x = sx * 8;
				for (int xq = 0; xq < ppq - 1; ++xq) {
					int currTR = currTL + 1;
					int currBR = currBL + blIncr;
					triIndices[triangleIndex++] = currTL;
					triIndices[triangleIndex++] = currBR;
					triIndices[triangleIndex++] = currTR;

					triIndices[triangleIndex++] = currTL;
					triIndices[triangleIndex++] = currBL;
					triIndices[triangleIndex++] = currBR;

					++currTL;
					currBL += blIncr;
					++x;
				}
				// The right-column vertices for this row; the last row ends on bottomRight.
				int sampleTRind = edgeVertInfo.topRight + edgeVertInfo.rightEdgeStride * yq * TR;
				int sampleBRind = yq == ppq - 1 ? edgeVertInfo.bottomRight : sampleTRind + edgeVertInfo.rightEdgeStride * TR;
				triIndices[triangleIndex++] = currTL;
				triIndices[triangleIndex++] = sampleBRind;
				triIndices[triangleIndex++] = sampleTRind;

				triIndices[triangleIndex++] = currTL;
				triIndices[triangleIndex++] = currBL;
				triIndices[triangleIndex++] = sampleBRind;
				++y;
			}
			matTriIndices[matIdx] = triangleIndex;
		}
		/// <summary>
		/// Emits the inner cells as a plain grid, then closes each side with a strip between the
		/// outer edge and the first inner ring. On the outer edge it steps diff verts, the ratio to
		/// a coarser neighbour, and adj counts the outer verts left. Once adj reaches 2, the side's
		/// far corner is used. A neighbour at the same or finer PPQ gives a ratio of 0, reset to a
		/// step of 1 with adj PPQ + 1.
		/// </summary>
		static void CreateQTrisWithEdge(int sx, int sy, VertPositions edgeVertInfo, int matIdx, TriangleConstructionInfo tri, int[] matTriIndices, int[][] triangles) {
			int x, y, currBL, currBR;
			int triangleIndex = matTriIndices[matIdx];
			int[] triIndices = triangles[matIdx];
			int ppq = edgeVertInfo.PointsPerQuarter;
			int section1TL = edgeVertInfo.topLeft + edgeVertInfo.stride + 1;
			int TLlim = ppq - 1;
			y = sy * ppq + 1;
			for (int py = 1; py < TLlim; ++py) {
				int currTL = section1TL;
				section1TL += edgeVertInfo.stride;
				currBL = currTL + edgeVertInfo.stride;
				x = sx * ppq + 1;
				for (int px = 1; px < ppq - 1; ++px) {
					int currTR = currTL + 1;
					currBR = currBL + 1;
					triIndices[triangleIndex++] = currTL;
					triIndices[triangleIndex++] = currBR;
					triIndices[triangleIndex++] = currTR;

					triIndices[triangleIndex++] = currTL;
					triIndices[triangleIndex++] = currBL;
					triIndices[triangleIndex++] = currBR;
					++currTL;
					++currBL;
					++x;
				}
				++y;
			}
			int topleft = edgeVertInfo.topLeft;
			int currBasetopleft = topleft + edgeVertInfo.stride + 1;

			int toplim = ppq - 1;
			// Example: PPQ 8 beside a top neighbour of PPQ 2 gives diff 4 and adj 3, so the outer
			// row is visited at topLeft, topLeft + 4 and then topRight.
			int adj = edgeVertInfo.adjacentTopPPQ + 1;
			int diff = ppq / edgeVertInfo.adjacentTopPPQ;
			if (diff == 0) {
				diff = 1;
				adj = ppq + 1;
			}
			y = sy * 8;
			x = sx * 8;
			int previousBL;
			if (adj <= 2) {
				previousBL = edgeVertInfo.topRight;
			} else {
				previousBL = topleft + diff;
			}
			triIndices[triangleIndex++] = topleft;
			triIndices[triangleIndex++] = currBasetopleft;
			triIndices[triangleIndex++] = previousBL;
			++x;
			topleft += diff;
			--adj;
			for (int px = 0; px < toplim; ++px) {
				if (adj <= 2) {
					currBR = edgeVertInfo.topRight;
				} else {
					currBR = topleft + diff;
				}

				if (adj >= 2) {
					triIndices[triangleIndex++] = topleft;
					triIndices[triangleIndex++] = currBasetopleft;
					triIndices[triangleIndex++] = currBR;
				}
				if (px < toplim - 1) {
					triIndices[triangleIndex++] = currBasetopleft;
					triIndices[triangleIndex++] = currBasetopleft + 1;
					triIndices[triangleIndex++] = currBR;
				}

				++currBasetopleft;
				++x;
				topleft += diff;
				--adj;
			}

			topleft = edgeVertInfo.topLeft;
			currBasetopleft = topleft + edgeVertInfo.stride + 1;

			toplim = ppq - 1;
			adj = edgeVertInfo.adjacentLeftPPQ + 1;
			diff = edgeVertInfo.stride * (ppq / edgeVertInfo.adjacentLeftPPQ);
			if (diff == 0) {
				diff = edgeVertInfo.stride;
				adj = ppq + 1;
			}
			y = sy * 8;
			x = sx * 8;
			if (adj <= 2) {
				currBL = edgeVertInfo.bottomLeft;
			} else {
				currBL = topleft + diff;

			}
			triIndices[triangleIndex++] = topleft;
			triIndices[triangleIndex++] = currBL;
			triIndices[triangleIndex++] = currBasetopleft;
			++y;
			topleft += diff;
			--adj;
			for (int px = 0; px < toplim; ++px) {
				if (adj <= 2) {
					currBL = edgeVertInfo.bottomLeft;
				} else {
					currBL = topleft + diff;
				}

				if (adj >= 2) {
					triIndices[triangleIndex++] = topleft;
					triIndices[triangleIndex++] = currBL;
					triIndices[triangleIndex++] = currBasetopleft;
				}
				if (px < toplim - 1) {
					triIndices[triangleIndex++] = currBasetopleft;
					triIndices[triangleIndex++] = currBL;
					triIndices[triangleIndex++] = currBasetopleft + edgeVertInfo.stride;
				}

				currBasetopleft += edgeVertInfo.stride;
				++y;
				topleft += diff;
				--adj;
			}


			topleft = edgeVertInfo.topRight;
			// The inner column starts at row 1, last column. A quarter in the last column has one
			// more vertex per row than PPQ, so the start moves one back.
			currBasetopleft = edgeVertInfo.topLeft + edgeVertInfo.stride * 2 - 1;
			if(edgeVertInfo.stride > ppq) {
				--currBasetopleft;

			} 

			toplim = ppq - 1;
			adj = edgeVertInfo.adjacentRightPPQ + 1;
			diff = edgeVertInfo.rightEdgeStride;
			// When the right column is shared, its stride already reaches one neighbour vertex per
			// step; only own or patch-edge columns need the ratio.
			if(edgeVertInfo.ownRightVerts || edgeVertInfo.patchEdgeRight) {
				diff *= ppq / edgeVertInfo.adjacentRightPPQ;
			}
			if (diff == 0) {
				diff = edgeVertInfo.rightEdgeStride;
				adj = ppq + 1;
			}
			y = sy * 8;
			x = sx * 8 + 8 - 1;
			if (adj <= 2) {
				currBR= edgeVertInfo.bottomRight;
			} else {
				currBR = topleft + diff;

			}
			triIndices[triangleIndex++] = topleft;
			triIndices[triangleIndex++] = currBasetopleft;
			triIndices[triangleIndex++] = currBR;
			++y;
			topleft += diff;
			--adj;
			for (int px = 0; px < toplim; ++px) {
				if (adj <= 2) {
					currBR = edgeVertInfo.bottomRight;
				} else {
					currBR = topleft + diff;
				}

				if (adj >= 2) {
					triIndices[triangleIndex++] = topleft;
					triIndices[triangleIndex++] = currBasetopleft;
					triIndices[triangleIndex++] = currBR;
				}
				if (px < toplim - 1) {
					triIndices[triangleIndex++] = currBasetopleft;
					triIndices[triangleIndex++] = currBasetopleft + edgeVertInfo.stride;
					triIndices[triangleIndex++] = currBR;
				}
				currBasetopleft += edgeVertInfo.stride;
				++y;
				topleft += diff;
				--adj;
			}
			topleft = edgeVertInfo.bottomLeft;
			currBasetopleft = edgeVertInfo.topLeft + edgeVertInfo.stride * (ppq - 1) + 1;

			toplim = ppq - 1;
			adj = edgeVertInfo.adjacentBottomPPQ + 1;
			diff = 1;
			if(edgeVertInfo.ownBottomVerts || edgeVertInfo.patchEdgeBottom) {
				diff = ppq / edgeVertInfo.adjacentBottomPPQ;
			}
			if (diff == 0) {
				diff = 1;
				adj = ppq + 1;
			}
			y = sy * 8 + 8 - 1;
			x = sx * 8;
			if (adj <= 2) {
				currBR = edgeVertInfo.bottomRight;
			} else {
				currBR = topleft + diff;

			}
			triIndices[triangleIndex++] = topleft;
			triIndices[triangleIndex++] = currBR;
			triIndices[triangleIndex++] = currBasetopleft;
			++x;
			topleft += diff;
			--adj;
			for (int px = 0; px < toplim; ++px) {
				if (adj <= 2) {
					currBR = edgeVertInfo.bottomRight;
				} else {
					currBR = topleft + diff;
				}

				if (adj >= 2) {
					triIndices[triangleIndex++] = topleft;
					triIndices[triangleIndex++] = currBR;
					triIndices[triangleIndex++] = currBasetopleft;
				}
				if (px < toplim - 1) {
					triIndices[triangleIndex++] = currBasetopleft;
					triIndices[triangleIndex++] = currBR;
					triIndices[triangleIndex++] = currBasetopleft + 1;
				}
				++currBasetopleft;
				++x;
				topleft += diff;
				--adj;
			}
			matTriIndices[matIdx] = triangleIndex;
		}
		/// <summary>
		/// Fans around the centre vertex at row 1, column 1. Each side is one triangle against a
		/// PPQ 1 neighbour, and otherwise two triangles meeting at the side's midpoint. For a
		/// shared right column or bottom row, the step to the midpoint is scaled by the finer
		/// neighbour's ratio. Example: a shared right column next to PPQ 4 makes skip twice
		/// rightEdgeStride.
		/// </summary>
		static void CreateQTris2PPQ(VertPositions edgeVertInfo, int matIdx, int[] matTriIndices, int[][] triangles) {
			int triangleIndex = matTriIndices[matIdx];
			int[] triIndices = triangles[matIdx];
			int topLeft = edgeVertInfo.topLeft;
			int topRight = edgeVertInfo.topRight;
			int bottomLeft = edgeVertInfo.bottomLeft;
			int bottomRight = edgeVertInfo.bottomRight;
			int centre = topLeft + edgeVertInfo.stride + 1;
			if (edgeVertInfo.adjacentTopPPQ == 1) {
				triIndices[triangleIndex++] = topLeft;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = topRight;
			} else {
				triIndices[triangleIndex++] = topLeft;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = topLeft + 1;

				triIndices[triangleIndex++] = topLeft + 1;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = topRight;
			}
			if (edgeVertInfo.adjacentLeftPPQ == 1) {
				triIndices[triangleIndex++] = bottomLeft;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = topLeft;
			} else {
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = topLeft;
				triIndices[triangleIndex++] = topLeft + edgeVertInfo.stride;

				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = topLeft + edgeVertInfo.stride;
				triIndices[triangleIndex++] = bottomLeft;
			}
			if (edgeVertInfo.adjacentRightPPQ == 1) {
				triIndices[triangleIndex++] = topRight;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = bottomRight;
			} else {
				int skip = edgeVertInfo.rightEdgeStride;
				if((edgeVertInfo.ownRightVerts == false) && (edgeVertInfo.patchEdgeRight == false)) {
					if(edgeVertInfo.adjacentRightPPQ > edgeVertInfo.PointsPerQuarter) {
						skip *= (edgeVertInfo.adjacentRightPPQ) / edgeVertInfo.PointsPerQuarter;
					}
				}
				triIndices[triangleIndex++] = topRight;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = topRight + skip;

				triIndices[triangleIndex++] = topRight + skip;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = bottomRight;
			}
			if (edgeVertInfo.adjacentBottomPPQ == 1) {
				triIndices[triangleIndex++] = bottomRight;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = bottomLeft;
			} else {
				int skip = 1;
				if((edgeVertInfo.ownBottomVerts == false) && (edgeVertInfo.patchEdgeBottom == false)) {
					if(edgeVertInfo.adjacentBottomPPQ > edgeVertInfo.PointsPerQuarter) {
						skip = (edgeVertInfo.adjacentBottomPPQ) / edgeVertInfo.PointsPerQuarter;
					}
				}
				triIndices[triangleIndex++] = bottomRight;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = bottomLeft + skip;

				triIndices[triangleIndex++] = bottomLeft + skip;
				triIndices[triangleIndex++] = centre;
				triIndices[triangleIndex++] = bottomLeft;
			}

			matTriIndices[matIdx] = triangleIndex;
		}

		/// <summary>
		/// One cell built from the four corners as two triangles.
		/// </summary>
		static void CreateQTris1PPQ(VertPositions edgeVertInfo, int matIdx, int[] matTriIndices, int[][] triangles) {
			int triangleIndex = matTriIndices[matIdx];
			int[] triIndices = triangles[matIdx];
			triIndices[triangleIndex++] = edgeVertInfo.topLeft;
			triIndices[triangleIndex++] = edgeVertInfo.bottomRight;
			triIndices[triangleIndex++] = edgeVertInfo.topRight;

			triIndices[triangleIndex++] = edgeVertInfo.topLeft;
			triIndices[triangleIndex++] = edgeVertInfo.bottomLeft;
			triIndices[triangleIndex++] = edgeVertInfo.bottomRight;
			matTriIndices[matIdx] = triangleIndex;
		}

		/// <summary>
		/// Counts, for one buffer, PPQ squared times two triangles per used slot. Example: a PPQ 4
		/// quarter with one extra overlay adds 32 to its base sub-mesh and 32 to the overlay's.
		/// </summary>
		int[] CountTrianglesPerMaterial(int buffer) {
			int[] trianglesPerMaterial = new int[materialList.Count];
			for (int py = 0; py < DepthInQuarters; ++py) {
				for (int px = 0; px < WidthInQuarters; ++px) {
					TerrainOverlayInfo tmi = terrainMap[py, px];
					if (tmi.Buffer != buffer) {
						continue;
					}
					if (tmi.baseMat == -1) {
						continue;
					}
					int numQuarters = tmi.PointsPerQuarter * tmi.PointsPerQuarter * 2;
					short subMesh = QuarterMaterialIndices[py, px][0];

					trianglesPerMaterial[subMesh] += numQuarters;
					if (tmi.NeedsOverlay1()) {
						short subMesh1 = QuarterMaterialIndices[py, px][1];
						trianglesPerMaterial[subMesh1] += numQuarters;
					}
					if (tmi.ov2Mat != -1) {
						short subMesh2 = QuarterMaterialIndices[py, px][2];
						trianglesPerMaterial[subMesh2] += numQuarters;
					}
					if (tmi.ov3Mat != -1) {
						short subMesh3 = QuarterMaterialIndices[py, px][3];
						trianglesPerMaterial[subMesh3] += numQuarters;
					}
				}
			}
			return trianglesPerMaterial;
		}
		/// <summary>
		/// Writes UVs on the quarter's right column, bottom row and corner so its texture ends at
		/// texU2 and texV2, whether those verts are its own copies or a claimed neighbour's. A
		/// shared edge uses the neighbour's PPQ as its vertex count.
		/// </summary>
		void SetEdgeUVs(int sx, int sy, TerrainOverlayInfo tq, VertPositions edgeVertInfo, float texU1, float texV1, float texU2, float texV2) {
			Vector2[] uvs = updateBuffers[tq.Buffer].UVs;
			int width;
			int height;
			if ((tq.hasOwnBottomVerts) || (sy == DepthInQuarters - 1)) {
				height = tq.PointsPerQuarter;
			} else {
				height = QuarterVertIndices[sy + 1, sx][0].PointsPerQuarter;
			}
			if (tq.hasOwnRightVerts || (sx == WidthInQuarters - 1)) {
				width = tq.PointsPerQuarter;
			} else {
				width = QuarterVertIndices[sy, sx + 1][0].PointsPerQuarter;
			}

			float vIncr = (texV2 - texV1) / (float)width;
			float uIncr = (texU2 - texU1) / (float)height;
			for (int t = 0; t < width; ++t) {
				int ind = edgeVertInfo.topRight + edgeVertInfo.rightEdgeStride * t;
				uvs[ind] = new Vector2(texU2, texV1 + t * vIncr);
			}
			for (int hor = 0; hor < height; ++hor) {
				int target = edgeVertInfo.bottomLeft + hor;
				// Logs the layout before the write when the index runs past the end of the UV
				// array.
				if (target >= uvs.Length) {
					DebugInfo("Bottom Index " + target + " i " + hor, tq, edgeVertInfo);
				}
				uvs[target] = new Vector2(texU1 + uIncr * hor, texV2);
			}
			uvs[edgeVertInfo.bottomRight] = new Vector2(texU2, texV2);
		}
		/// <summary>
		/// Sends the layout details to both the Unity console and MyDebug.
		/// </summary>
		void DebugInfo(string str, TerrainOverlayInfo tq, VertPositions edgeVertInfo) {
			Vector2[] uvs = updateBuffers[tq.Buffer].UVs;
			string debugOutput = "SetEdgeUVs Error " + str + "\nWidth Height " + tq.VertsWide + " " + tq.VertsHigh + " PPQ " + tq.PointsPerQuarter + "\nVerts tl tr bl br stride rStride " + edgeVertInfo.topLeft + " " + edgeVertInfo.topRight + " " + edgeVertInfo.bottomLeft + " " + edgeVertInfo.bottomRight + " " + edgeVertInfo.stride + " " + edgeVertInfo.rightEdgeStride + "Own right, bottom, br" + tq.hasOwnRightVerts + " " + tq.hasOwnBottomVerts + " " + tq.hasOwnBottomRightVert + "\nSquare " + squareX + " " + squareY + " LOD / PPS " + heightMapPPS + " " + lod + " \nverts " + totalVertsRequired + " uv Length " + uvs.Length + "Drop table " + (embeddedMeshes == null ? "0" : embeddedMeshes.Count.ToString());
			Debug.LogError(debugOutput);
			MyDebug.Error("Terrain", debugOutput);
		}
		/// <summary>
		/// By default a quarter shares its right column with the right neighbour's first column,
		/// using that neighbour's VertsWide as stride. It shares its bottom row with the lower
		/// neighbour's first row, and its corner with the diagonal quarter's first vertex. Quarters
		/// in the last column or row use their own trailing column or row instead.
		/// </summary>
		VertPositions GetDefaultEdgeVertInfo(int sx, int sy) {
			TerrainOverlayInfo this_quarter = terrainMap[sy, sx], next_quarter_x, next_quarter_y, next_quarter_xy, rq;
			int topRight, rightEdgeStride;
			if (sx == WidthInSquares * 2 - 1) { // Rightmost, only has the trailing left hand edge
				topRight = this_quarter.StartIndex + this_quarter.VertsWide - 1;
				rightEdgeStride = this_quarter.VertsWide;
			} else {
				next_quarter_x = terrainMap[sy, sx + 1];
				topRight = next_quarter_x.StartIndex;
				rightEdgeStride = next_quarter_x.VertsWide;

			}
			int bottomLeft, bottomRight;
			if (sy == DepthInSquares * 2 - 1) {
				bottomLeft = this_quarter.StartIndex + this_quarter.VertsWide * (this_quarter.VertsHigh - 1);
				if (sx == WidthInSquares * 2 - 1) {
					bottomRight = this_quarter.StartIndex + this_quarter.VertsWide * this_quarter.VertsHigh - 1;
				} else {
					rq = terrainMap[sy, sx + 1];
					bottomRight = rq.StartIndex + rq.VertsWide * (rq.VertsHigh - 1);
				}
			} else {
				next_quarter_y = terrainMap[sy + 1, sx];
				bottomLeft = next_quarter_y.StartIndex;
				if (sx == WidthInSquares * 2 - 1) {
					TerrainOverlayInfo bl = terrainMap[sy + 1, sx];
					bottomRight = bl.StartIndex + bl.VertsWide - 1;
				} else {
					next_quarter_xy = terrainMap[sy + 1, sx + 1];
					bottomRight = next_quarter_xy.StartIndex;
				}
			}
			int topLeft = this_quarter.StartIndex;
			int stride = this_quarter.VertsWide;

			VertPositions req = new VertPositions(topLeft, topRight, bottomLeft, bottomRight, stride, rightEdgeStride, this_quarter.PointsPerQuarter);

			SetAdjacentQuarterResolutions(req, sx, sy);

			return req;
		}
		/// <summary>
		/// Fills in neighbour PPQs from terrainMap inside the patch and from adjacentPatchPPQs
		/// across the patch border, where 0 keeps the default of the quarter's own PPQ. Only
		/// quarters in the last row and last column are flagged as patch edges.
		/// </summary>
		void SetAdjacentQuarterResolutions(VertPositions vp, int sx, int sy) {
			if (sy == 0) {
				vp.adjacentBottomPPQ = terrainMap[sy + 1, sx].PointsPerQuarter;
				byte rth = adjacentPatchPPQs[0, sx];
				if (rth != 0) {
					vp.adjacentTopPPQ = rth;
				}
			} else if (sy == DepthInQuarters - 1) {
				byte rth = adjacentPatchPPQs[2, sx];
				if(rth != 0) {
					vp.adjacentBottomPPQ = rth;
				}
				vp.adjacentTopPPQ = terrainMap[sy - 1, sx].PointsPerQuarter;
				vp.patchEdgeBottom = true;
			} else {
				vp.adjacentBottomPPQ = terrainMap[sy + 1, sx].PointsPerQuarter;
				vp.adjacentTopPPQ = terrainMap[sy - 1, sx].PointsPerQuarter;
			}
			if (sx == 0) {
				vp.adjacentRightPPQ = terrainMap[sy, sx + 1].PointsPerQuarter;
				byte rth = adjacentPatchPPQs[3, sy];
				if (rth != 0) {
					vp.adjacentLeftPPQ = rth;
				}
			} else if (sx == WidthInQuarters - 1) {
				vp.adjacentLeftPPQ = terrainMap[sy, sx - 1].PointsPerQuarter;
				byte rth = adjacentPatchPPQs[1, sy];
				if (rth != 0) {
					vp.adjacentRightPPQ = rth;
				}
				vp.patchEdgeRight = true;
			} else {
				vp.adjacentRightPPQ = terrainMap[sy, sx + 1].PointsPerQuarter;
				vp.adjacentLeftPPQ = terrainMap[sy, sx - 1].PointsPerQuarter;
			}
		}

		/// <summary>
		/// Fills the (Depth + 2) by (Width + 2) arrays offset by one, so index [py + 1, px + 1] is
		/// map square (squareX + px, squareY + py). Unexplored squares use UnexploredTT, off-map
		/// squares use OffMapTT, and in a water patch non-water squares get -1. Display modes other
		/// than Normal ask TMatManager for each square's material.
		/// </summary>
		void GetSquareMaterials(bool water, int[,] materials, int[,] overlayOrders) {
			SPos sPos = new SPos(squareX, squareY);
			bool gotFow = false;
			Irrelevant.Assets.Scripts.CoreGame.Players.PlayerKnowledge pk = null;
			if (GameWorldController.ShouldShowFogOfWar() && GameController.CurrentPlayer != null) {
				gotFow = true;
				pk = GameController.CurrentPlayer.Knowledge;
			}
			for (int py = -1; py < DepthInSquares + 1; ++py) {
				for (int px = -1; px < WidthInSquares + 1; ++px) {
					SPos qPos = new SPos(sPos.X + px, sPos.Y + py);
					TerrainType tt;
					if (sm.OnMap(qPos)) {
						if (gotFow) {
							if (pk.Explored(qPos)) {
								tt = sm.GetTerrain(qPos);
							} else {
								tt = TerrainType.UnexploredTT;
							}
						} else {
							tt = sm.GetTerrain(qPos);
						}
					} else {
						tt = TerrainType.OffMapTT;
					}
					overlayOrders[py + 1, px + 1] = tt.OverlayOrder;
					if (water) {
						if (tt.IsWater) {
							if(displayMode == MapDisplayMode.Normal) {
								materials[py + 1, px + 1] = tt.WaterMaterialIndices[(int)CurrentSeason];
							} else {
								int mat = TMatManager.GetMateiralForSquare(qPos, CurrentSeason, displayMode, true);
								materials[py + 1, px + 1] = mat;
							}
						} else {
							materials[py + 1, px + 1] = -1;
						}
					} else {
						if (displayMode == MapDisplayMode.Normal) {
							materials[py + 1, px + 1] = tt.MaterialIndices[(int)CurrentSeason];
						} else {
							int mat = TMatManager.GetMateiralForSquare(qPos, CurrentSeason, displayMode, false);
							materials[py + 1, px + 1] = mat;
						}
					}
				}
			}
		}
		/// <summary>
		/// The first pass gives each quarter its owning square's base material and overlay order.
		/// The second pass lets every square in the patch and its border ring push its material as
		/// an overlay onto up to six nearby quarters, tagged with a direction number from 0 to 11.
		/// </summary>
		TerrainOverlayInfo[,] GetTerrainInfo(int[,] materials, int[,] overlayOrders) {
			TerrainOverlayInfo[,] overlayInfoArray = new TerrainOverlayInfo[DepthInSquares * 2, WidthInSquares * 2];

			// Add all the base quarters

			for (int py = 0; py < DepthInSquares; ++py) {
				int startOffset = 0;
				int xpos = squareX;
				// Odd map rows shift quarter columns by one: with squareX 4, quarters 0 to 3 map
				// to squares 3, 4, 4 and 5. Off-map squares just past either side are moved onto
				// the edge square.
				if (Neutronium.Utils.IsOdd(py + squareY)) {
					startOffset = 1;
					--xpos;
				}
				for (int px = 0; px < WidthInSquares * 2; ++px) {
					SPos qPos = new SPos(xpos + ((px + startOffset) / 2), squareY + py);
					if (sm.OnMap(qPos) == false) {
						if (qPos.X == -1) {
							++qPos.X;
						} else if (qPos.X == sm.Width) {
							--qPos.X;
						}
					}
					int bm = py + 1;
					int bn = qPos.X - squareX + 1;
					int baseMaterial = materials[bm, bn];
					int orderMaterial = overlayOrders[bm, bn];
					overlayInfoArray[py * 2, px] = new TerrainOverlayInfo(baseMaterial, orderMaterial);
					overlayInfoArray[py * 2 + 1, px] = new TerrainOverlayInfo(baseMaterial, orderMaterial);
				}
			}
			for (int py = -1; py < DepthInSquares + 1; ++py) {
				int startOffset = 0;
				int xpos = squareX;
				if (Neutronium.Utils.IsOdd(py + squareY)) {
					startOffset = 1;
					--xpos;
				}

				for (int px = -1; px < WidthInSquares * 2 + 1; ++px) {
					SPos qPos;
					// C# integer division truncates toward zero, so (-1) / 2 is 0; the extra -1
					// sends quarter column -1 to the square left of the patch.
					if (px + startOffset < 0) {
						qPos = new SPos(xpos - 1 + ((px + startOffset) / 2), squareY + py);

					} else {
						qPos = new SPos(xpos + ((px + startOffset) / 2), squareY + py);
					}
					int bm = py + 1;
					int bn = qPos.X - squareX + 1;
					int baseMaterial = materials[bm, bn];
					int orderMaterial = overlayOrders[bm, bn];
					int[] offsets = evenOffsets;
					int delin = 6;
					if (Neutronium.Utils.IsOdd(px + startOffset)) {
						offsets = oddOffsets;
						delin = 0;
					}
					for (int n = 0; n < 6; ++n) {
						int y = py * 2 + offsets[n * 2 + 1];
						int x = px + offsets[n * 2];
						if (x < 0 || x >= WidthInSquares * 2) {
							continue;
						}
						if (y < 0 || y >= DepthInSquares * 2) {
							continue;
						}
						// A -1 material, as on non-water squares in a water patch, spreads no
						// overlay.
						if (baseMaterial == -1) {
							continue;
						}
						overlayInfoArray[y, x].TestAndAddOverlay(baseMaterial, orderMaterial, delin + n);
					}
				}
			}
			return overlayInfoArray;
		}
		/// <summary>
		/// Water patches drop nothing, so the table stays all false; it is still sized so
		/// IsDroppedTriangle can index it.
		/// </summary>
		void InitWaterTriangleDropTable() {
			int yWid = 16 * DepthInSquares;
			int xWid = 16 * WidthInSquares;
			triangleDropTable = new bool[yWid, xWid];

		}
		/// <summary>
		/// Embedded meshes are looked up only below LOD 4. Each mesh's bounds are shifted by 1 and
		/// turned into cell ranges with an exclusive upper end. Example: a mesh from x 7 to 23
		/// relative to the patch marks cells 2 to 5.
		/// </summary>
		void InitDroppedTriangleTable() {
			int yWid = 16 * DepthInSquares;
			int xWid = 16 * WidthInSquares;
			triangleDropTable = new bool[yWid, xWid];
			if(lod >= 4) {
				return;
			}
			embeddedMeshes = EmbeddedMesh.GetEmbedsForPatch(new SPos(squareX, squareY), 4.0f);
			if (embeddedMeshes == null) {
				return;
			}

			foreach (EmbeddedMesh e in embeddedMeshes) {
				Rect r = e.Bounds;
				float xUnit = 64.0f / 16.0f;
				float yUnit = 110.85125f / 32.0f;
				int lowX;
				int hiX;
				int lowY;
				int hiY;
				lowX = Mathf.FloorToInt((r.xMin+1 - this.worldPos.x) / xUnit);
				hiX = Mathf.FloorToInt((r.xMax + 1 - this.worldPos.x) / xUnit) - 1;
				lowY = Mathf.FloorToInt((r.yMin+1 - this.worldPos.z) / yUnit);
				hiY = Mathf.FloorToInt((r.yMax + 1 - this.worldPos.z) / yUnit) - 1;

				Neutronium.Utils.ClampMin(ref lowX, 0);
				Neutronium.Utils.ClampMax(ref hiX, WidthInSquares * 16 - 1);
				Neutronium.Utils.ClampMin(ref lowY, 0);
				Neutronium.Utils.ClampMax(ref hiY, DepthInSquares * 16 - 1);
				for (int y = lowY; y <= hiY; ++y) {
					for (int x = lowX; x <= hiX; ++x) {
						triangleDropTable[y, x] = true;
					}
				}
			}
		}

		void SetEmbeddedMeshEdgeVerts() {
			if(embeddedMeshes == null) {
				return;
			}
		}
		/// <summary>
		/// Acts only when heightMapPPS is 16, where quarters are 8 verts wide and 9 in the last
		/// column. It finds the quarter column, and the column inside it, under world x. It then
		/// writes embedded-mesh verts plus the mesh's WorldPos down that column across quarter
		/// rows, 8 per quarter and 9 in the last row.
		/// </summary>
		void SetVerticalMeshVerts(float x, EmbeddedMesh em, Vector3[] emVerts) { 
			// First Work out which square we are dealing with
			if(heightMapPPS != 16) {
				return;
			}
			Rect r = em.Bounds;
			Vector3 rotationOffset = em.WorldPos;
			// World pos is our world pos here
			float xcoord = x - worldPos.x;

			// We have forced this pos to be 16 pos quarter so no need to worry xcoord values
			xcoord += 1;
			float xstep = 64.0f / 16.0f;
			int quarterSquareX = Mathf.FloorToInt(xcoord / xstep);


			if ((quarterSquareX < 0) || (quarterSquareX > 16 * WidthInSquares)) {
				return;
			}
			// Example: an xcoord of 37 after the +1 gives quarterSquareX 9, squareXInd 1 and
			// squareYOffset 1.
			int squareXInd = Mathf.FloorToInt(xcoord / 32.0f);
			int squareYOffset = quarterSquareX - (squareXInd * (heightMapPPS / 2));
			if(squareXInd == WidthInSquares * 2) {
				squareXInd--;
				squareYOffset = (heightMapPPS / 2) - 1;
			}
			int wide = 8;
			
			bool overhang = squareXInd == WidthInSquares * 2 - 1;
			if (overhang) {
				wide = 9;
			}
				
			int emvindex = 0;
			int lim = emVerts.Length;

			float ycoord = r.yMin + 1 - worldPos.z;
			float ylimcoord = r.yMax + 1 - worldPos.z;
			float ystep = 110.85125f / 32.0f;
			int low = Mathf.FloorToInt(ycoord / ystep);
			int hi = Mathf.FloorToInt(ylimcoord / ystep);
			// If the mesh starts above the patch, its first -low verts are skipped. If it runs
			// past the bottom, lim is reduced so writing stops at the patch edge.
			if(low < 0) {
				emvindex = -low;
				low = 0;
			}
			if(hi > DepthInSquares * 16 - 1) {
				int dif = hi - (DepthInSquares * 16);
				lim -= dif;
				hi = DepthInSquares * 16 - 1;
			}

			int lowestSquareIndY = low / 8;
			int highestSquareIndY = hi / 8;

			int startY = low - lowestSquareIndY * 8;
			for (int ind = lowestSquareIndY; ind <= highestSquareIndY; ++ind) {
				int num = 8 - startY;
				TerrainOverlayInfo rf = terrainMap[ind, squareXInd];
				Vector3[] vts = updateBuffers[rf.Buffer].Verts;
				int idx = rf.StartIndex + rf.VertsWide * startY + squareYOffset;
				if(ind == DepthInQuarters - 1) {
					++num;
				}
				for (int i = 0; i < num && emvindex < lim; ++i) {
					vts[idx] = emVerts[emvindex++] + rotationOffset;
					idx += wide;			
				}
				startY = 0;
			}
		}
		/// <summary>
		/// Mirror of SetVerticalMeshVerts. It finds the quarter row, and the row inside it, under
		/// world z, then writes embedded-mesh verts along it across quarter columns, using a row
		/// width of 9 in the last column.
		/// </summary>
		void SetHorizontalMeshVerts(float y, EmbeddedMesh em, Vector3[] emVerts) {
			if (heightMapPPS != 16) {
				return;
			}
			Rect r = em.Bounds;
			Vector3 rotationOffset = em.WorldPos;
			// World pos is our world pos here
			float ycoord = y - worldPos.z;

			ycoord += 1;
			float ystep = 110.85125f / 32.0f;
			int quarterSquareY = Mathf.FloorToInt(ycoord / ystep);


			if ((quarterSquareY < 0) || (quarterSquareY > 16 * DepthInSquares)) {
				return;
			}

			int squareYInd = Mathf.FloorToInt(ycoord / (110.85125f / 4.0f));
			int squareXOffset = quarterSquareY - (squareYInd * (heightMapPPS / 2));
			if (squareYInd == DepthInSquares*2) {
				squareYInd--;
				squareXOffset = (heightMapPPS / 2) - 1;
			}

			int emvindex = 0;
			int lim = emVerts.Length;

			float xcoord = r.xMin + 1 - worldPos.x;
			float xlimcoord = r.xMax + 1 - worldPos.x;
			float xstep = 64.0f / 16.0f;
			int low = Mathf.FloorToInt(xcoord / xstep);
			int hi = Mathf.FloorToInt(xlimcoord / xstep);
			if (low < 0) {
				emvindex = -low;
				low = 0;
			}
			if (hi > WidthInSquares * 16 - 1) {
				int dif = hi - (WidthInSquares * 16);
				lim -= dif;
				hi = WidthInSquares * 16 - 1;
			}

			int lowestSquareIndX = low / 8;
			int highestSquareIndX = hi / 8;

			int startX = low - lowestSquareIndX * 8;
			for (int ind = lowestSquareIndX; ind <= highestSquareIndX; ++ind) {
				// Non overhung offset
				TerrainOverlayInfo rf = terrainMap[squareYInd, ind];
				Vector3[] vts = updateBuffers[rf.Buffer].Verts;
				int num = 8 - startX;
				int idx = rf.StartIndex + 8 * squareXOffset + startX;
				if (ind == WidthInSquares * 2 - 1) {
					num += 1;

					idx = rf.StartIndex + 9 * squareXOffset + startX;

				}
				for (int i = 0; i < num && emvindex < lim; ++i) {
					vts[idx] = emVerts[emvindex++] + rotationOffset;
					++idx;
				}
				startX = 0;
			}
		}

		/// <summary>
		/// Forces PPQ 8 on every quarter within an embedded mesh's bounds, widened by 5 units in x
		/// and 4.464102 in z, then sets the height density to match. Example: a mesh from local x
		/// 40 to 60 widens to 35 to 65, covering quarter columns 1 and 2.
		/// </summary>
		void ForceQuarterResForEmbeds(){
			if ((embeddedMeshes == null) || (embeddedMeshes.Count == 0)) {
				return;
			}
			foreach(var e in embeddedMeshes) {
				float localX = e.Bounds.xMin - worldPos.x;
				float localZ = e.Bounds.yMin - worldPos.z;
				float maxX = localX + e.Bounds.width;
				float maxZ = localZ + e.Bounds.height;
				localX -= 5.0f;
				maxX += 5.0f;
				localZ -= 4.464102f;
				maxZ += 4.464102f;

				int lowX;
				int hiX;
				int lowZ;
				int hiZ;
				lowX = Mathf.FloorToInt((localX * 2.0f) / 64.0f);
				hiX = Mathf.FloorToInt((maxX * 2.0f) / 64.0f);

				lowZ = Mathf.FloorToInt((localZ * 2.0f) / 55.425625f);
				hiZ = Mathf.FloorToInt((maxZ * 2.0f) / 55.425625f);
				lowX = Neutronium.Utils.Clamp(lowX, 0, WidthInQuarters - 1);
				lowZ = Neutronium.Utils.Clamp(lowZ, 0, DepthInQuarters - 1);
				hiX = Neutronium.Utils.Clamp(hiX, 0, WidthInQuarters - 1);
				hiZ = Neutronium.Utils.Clamp(hiZ, 0, DepthInQuarters - 1);
				for (int py = lowZ; py <= hiZ; ++py) {
					for (int px = lowX; px <= hiX; ++px) {
						terrainMap[py, px].SetPPQ(8, px == WidthInQuarters - 1, py == DepthInQuarters - 1);
					}
				}
			}
			if (heightMapPPQ != 8) {
				heightMapPPQ = 8;
				heightMapPPS = 2 * heightMapPPQ;
			}
		}
		/// <summary>
		/// Indices, within one buffer, of a grid's corners and strides, plus the PPQ of the grid
		/// and of its four neighbours. ownBottomVerts and ownRightVerts mark edges held by this
		/// grid, and the patchEdge flags mark the patch's last row and column.
		/// </summary>
		private class VertPositions {
			// Points in the buffer
			public short topLeft;
			public short stride;
			public short topRight; // for the right squares, specified to allow overlap of buffers
			public short rightEdgeStride;
			public short bottomLeft;
			public short bottomRight;

			public short PointsPerQuarter;
			public byte adjacentBottomPPQ;
			public byte adjacentTopPPQ;
			public byte adjacentLeftPPQ;
			public byte adjacentRightPPQ;

			public bool ownBottomVerts;
			public bool ownRightVerts;
			public bool patchEdgeRight;
			public bool patchEdgeBottom;
			/// <summary>
			/// All four neighbour PPQs start equal to the grid's own, so an unknown neighbour is
			/// treated as matching.
			/// </summary>
			public VertPositions(int tl, int tr, int bl, int br, int str, int rStr, int ppq) {
				topLeft = (short)tl;
				topRight = (short)tr;
				bottomLeft = (short)bl;
				bottomRight = (short)br;
				stride = (short)str;
				rightEdgeStride = (short)rStr;
				PointsPerQuarter = (short)ppq;
				adjacentBottomPPQ = adjacentTopPPQ = adjacentLeftPPQ = adjacentRightPPQ = (byte)ppq;
				ownBottomVerts = ownRightVerts = false;
			}

		}
	}
}
