using System;
using UnityEngine;
using System.Collections.Generic;
using Neutronium;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;
using Irrelevant.Assets.Scripts.CoreGame.Players;


namespace Irrelevant.Assets.Scripts.UI.Markers {
	
	/// <summary>
	/// Road overlay for one 4x4 block of hexes. Each patch object owns a near mesh and a child
	/// "far" object that shares the same mesh but uses the far materials. All state is static and
	/// shared by every patch.
	/// </summary>
	class RoadPatch {

		private const float StraightDistanceFromGate = 15f;

		/// <summary>
		/// One submesh per material: 0 plain road, 1 T piece, 2 X piece, 3 T piece with _FlipV set.
		/// The near and far arrays must keep this same order because both renderers draw the same
		/// mesh.
		/// </summary>
		private const int NUM_MATERIALS = 4;

		/// <summary>
		/// Camera height above which roads fade to the far look. Fading back starts only below
		/// fadeHeight - 40, so a camera hovering near the threshold doesn't flip back and forth.
		/// </summary>
		private const float fadeHeight = 800f;
		/// <summary>
		/// Fade change per second. At 2, a full fade from 1 to 0 takes half a second.
		/// </summary>
		private const float fadeRate = 2f;

		//half extents of a square used when masking environment items
		private const float SquareHalfWidth = 32f;
		/// <summary>
		/// Half of 64 * sqrt(3) / 2, which makes the masked area 64 wide by about 55.43 tall.
		/// </summary>
		private const float SquareHalfHeight = 27.712812f;

		private static List<GameObject> roadPatchObjects = new List<GameObject>();
		private static Material[] roadCloseMaterials;
		private static Material[] roadFarMaterials;
		/// <summary>
		/// -1 fades toward the far look, 1 fades toward the near look, 0 means idle at 0 or 1.
		/// </summary>
		private static int fadeDirection = 0;
		private static float fadeAmount = 1f;


		/// <summary>
		/// Materials are copied rather than shared, so that setting the render queue and _FlipV
		/// leaves the loaded assets unchanged.
		/// </summary>
		static RoadPatch() {
			roadCloseMaterials = new Material[NUM_MATERIALS];
			Material roadCloseBase = (Material)Resources.Load("Materials/Road_Close_01", typeof(Material));
			Material roadCloseTBase = (Material)Resources.Load("Materials/Road_Close_T_01", typeof(Material));
			Material roadCloseXBase = (Material)Resources.Load("Materials/Road_Close_X_01", typeof(Material));
			roadCloseMaterials[0] = new Material(roadCloseBase);
			// Near roads render at 1980 and far roads at 2009, so each sorts at its own point in
			// the queue.
			roadCloseMaterials[0].renderQueue = 1980;
			roadCloseMaterials[1] = new Material(roadCloseTBase);
			roadCloseMaterials[1].renderQueue = 1980;
			roadCloseMaterials[2] = new Material(roadCloseXBase);
			roadCloseMaterials[2].renderQueue = 1980;
			// Slot 3 copies the near T material after its render queue is set, so it inherits 1980
			// and only _FlipV differs.
			roadCloseMaterials[3] = new Material(roadCloseMaterials[1]);
			roadCloseMaterials[3].SetFloat("_FlipV", 1f);

			roadFarMaterials = new Material[NUM_MATERIALS];
			Material roadFarBase = (Material)Resources.Load("Materials/Road_Far_01", typeof(Material));
			Material roadFarTBase = (Material)Resources.Load("Materials/Road_Far_T_01", typeof(Material));
			Material roadFarXBase = (Material)Resources.Load("Materials/Road_Far_X_01", typeof(Material));
			roadFarMaterials[0] = new Material(roadFarBase);
			roadFarMaterials[0].renderQueue = 2009;
			roadFarMaterials[1] = new Material(roadFarTBase);
			roadFarMaterials[1].renderQueue = 2009;
			roadFarMaterials[2] = new Material(roadFarXBase);
			roadFarMaterials[2].renderQueue = 2009;
			// Copied from slot 1 after its queue is set, so it keeps 2009.
			roadFarMaterials[3] = new Material(roadFarMaterials[1]);
			roadFarMaterials[3].SetFloat("_FlipV", 1f);

			// Both road looks read this global value. It starts at 1, which matches fadeAmount.
			Shader.SetGlobalFloat("_RoadFade", fadeAmount);
		}

		/// <summary>
		/// The caller owns the returned object and must release it through DestroyGameObject, so
		/// that the static list and the mesh are cleaned up. The mesh stays empty until ChangeLOD
		/// runs.
		/// </summary>
		public static GameObject CreateGameObject(SPos hex) {
			GameObject roadPatchObject = new GameObject("Roads " + hex);
			roadPatchObject.transform.position = Vector3.zero;
			MeshRenderer renderer = roadPatchObject.AddComponent<MeshRenderer>();
			renderer.castShadows = false;
			MeshFilter mesh = roadPatchObject.AddComponent<MeshFilter>();
			// Uses shared arrays, so changing one of these materials changes every patch.
			renderer.sharedMaterials = roadCloseMaterials;

			//Add the "road meld" GameObject
			GameObject farRoadPatchObject = new GameObject("Roads Far " + hex);
			// DestroyGameObject, ChangeLOD and ToggleAllRenderers all reach this object through
			// GetChild(0), so it must stay the first child.
			farRoadPatchObject.transform.parent = roadPatchObject.transform;
			MeshRenderer renderer2 = farRoadPatchObject.AddComponent<MeshRenderer>();
			renderer2.castShadows = false;
			renderer2.receiveShadows = false;
			renderer2.sharedMaterials = roadFarMaterials;
			MeshFilter mesh2 = farRoadPatchObject.AddComponent<MeshFilter>();

			roadPatchObjects.Add(roadPatchObject);

			return roadPatchObject;
		}

		public static void DestroyGameObject(GameObject go) {
			Transform childFarGO = go.transform.GetChild(0);
			MeshFilter meshFilter = go.GetComponent<MeshFilter>();
			MeshFilter meshFilter2 = childFarGO.GetComponent<MeshFilter>();
			// The child shares this mesh, so it is destroyed only once. Both filters are cleared
			// before that.
			Mesh mesh = meshFilter.sharedMesh;
			meshFilter.sharedMesh = null;
			meshFilter2.sharedMesh = null;
			if (mesh != null) {
				UnityEngine.Object.Destroy(mesh);
			}
			// Removed here so that ToggleAllRenderers never touches a destroyed object.
			roadPatchObjects.Remove(go);
			UnityEngine.Object.Destroy(childFarGO.gameObject);
			UnityEngine.Object.Destroy(go);
		}

		//Sets MeshFilter of game object using a new mesh
		public static void ChangeLOD(GameObject roadObject, SPos patchPos, int terrainLOD) {
			// A null result means the patch has no roads.
			MapPatchLevel.MeshData mData = CreateMeshForPatch(patchPos, terrainLOD);
			if (mData != null) {
				Mesh mesh = mData.CreateMesh(false);
				MeshFilter filter = roadObject.GetComponent<MeshFilter>();
				// The old mesh is destroyed only after both filters point away from it.
				Mesh oldMesh = filter.sharedMesh;
				filter.sharedMesh = mesh;
				//Set far GO MeshFilter
				Transform child = roadObject.transform.GetChild(0);
				MeshFilter filter2 = child.GetComponent<MeshFilter>();
				filter2.sharedMesh = mesh;
				if (oldMesh != null) {
					UnityEngine.Object.Destroy(oldMesh);
				}
			} else {	//the patch contains no roads, so there is no need for this road MeshFilter to have a Mesh or point to a Mesh
				MeshFilter filter1 = roadObject.GetComponent<MeshFilter>();
				Mesh oldMesh1 = filter1.sharedMesh;
				filter1.sharedMesh = null;
				Transform child1 = roadObject.transform.GetChild(0);
				MeshFilter filter2 = child1.GetComponent<MeshFilter>();
				filter2.sharedMesh = null;
				if (oldMesh1 != null) {
					UnityEngine.Object.Destroy(oldMesh1);
				}
			}
		}

		/// <summary>
		/// Returns null when the patch has no road hexes. Otherwise it builds vertices for every
		/// road hex in the 4x4 block starting at patchPos, with triangles split across
		/// NUM_MATERIALS submeshes. Every submesh is set, even when it is empty.
		/// </summary>
		public static MapPatchLevel.MeshData CreateMeshForPatch(SPos patchPos, int terrainLOD) {
			if (!RoadNetwork.Map.AnyInPatch(patchPos)) {
				return null;
			}
			
			//Set up data structure to pass to the helper mesh creation functions
			List<Vector3> mVerts = new List<Vector3>();
			List<Vector2> mUVs = new List<Vector2>();
			List<int>[] mTris = new List<int>[NUM_MATERIALS];
			for (int i = 0; i < NUM_MATERIALS; i++) {
				mTris[i] = new List<int>();
			}


			// A patch covers hexes from patchPos to patchPos + 3 on each axis.
			for (int y = 0; y < 4; y++) {
				for (int x = 0; x < 4; x++) {
					SPos pos = new SPos(patchPos.X + x, patchPos.Y + y);
					if (RoadNetwork.Map[pos]) {
						CreateVertsForHex(pos, terrainLOD, mVerts, mUVs, mTris);
					}
				}
			}

			//Generate normals... 
			Vector3[] normals = new Vector3[mVerts.Count];
			// ...using (y-component) method
			for (int i = 0; i < mVerts.Count; i++) {
				// Normals are sampled from the terrain rather than from the road mesh, then scaled
				// to a quarter of their length.
				normals[i] = HeightMapManager.GetNormalAtPoint(mVerts[i].x, mVerts[i].z) * 0.25f;
			}

			//Create mesh
			MapPatchLevel.MeshData mData = new MapPatchLevel.MeshData();
			mData.vertices = mVerts.ToArray();
			mData.uv = mUVs.ToArray();
			mData.normals = normals;
			for (int i = 0; i < NUM_MATERIALS; i++) {
				mData.SetTriangles(mTris[i].ToArray(), i);
			}
			return mData;
		}

		/// <summary>
		/// time is the frame delta in seconds. While idle, it checks camera height. While fading,
		/// it moves fadeAmount and pushes it to the shader. Both looks stay enabled during a fade,
		/// and only the finished look stays on afterward.
		/// </summary>
		public static void Update(float time) {
			if (fadeDirection == 0) {
				//see if fading is necessary
				Camera mainCam = Camera.main;
				float te = mainCam.transform.position.y;
				// A fade starts only from a settled end value, so a fade already in progress is
				// never restarted.
				if (te > fadeHeight && fadeAmount == 1f) {
					fadeDirection = -1;
					fadeAmount = 1f;
					ToggleAllRenderers(true, true);
				} else if (te < fadeHeight - 40f && fadeAmount == 0f) {
					fadeDirection = 1;
					fadeAmount = 0f;
					ToggleAllRenderers(true, true);
				}
			}
			else {
				// This can overshoot past 0 or 1 for one frame. The clamps below catch it.
				fadeAmount += fadeRate * time * fadeDirection;
				if (fadeAmount <= 0f) {
					fadeDirection = 0;
					fadeAmount = 0f;
					// Fully faded out: only the far roads stay enabled.
					ToggleAllRenderers(false, true);
				} else if (fadeAmount >= 1f) {
					fadeAmount = 1f;
					fadeDirection = 0;
					// Fully faded in: only the near roads stay enabled.
					ToggleAllRenderers(true, false);
				}
				Shader.SetGlobalFloat("_RoadFade", fadeAmount);
			}
		}

		public static void Reset() {
		}

		/// <summary>
		/// Masks environment items around the road in hex, using offsets from the center of square.
		/// Nothing happens if hex has no road.
		/// </summary>
		public static void AddToEnvironmentItemMask(EnvironmentItemMask envMask, SPos hex, SPos square) {
			if (!RoadNetwork.Map[hex]) return;
			
			//Create vertices related to hex
			var mVerts = new List<Vector3>();
			var mUVs = new List<Vector2>();
			var mTris = new List<int>[NUM_MATERIALS];
			for (int i = 0; i < NUM_MATERIALS; i++) {
				mTris[i] = new List<int>();
			}
			// LOD 0 is always used here, so the mask does not depend on the current terrain detail
			// level.
			CreateVertsForHex(hex, 0, mVerts, mUVs, mTris);

			//Mask each road vertex and its four direct neighbours (offsets relative to the center of the square)
			var squareCenter = SMap.SquareCenterToWorld(square);
			foreach (Vector3 vert in mVerts) {
				float x = vert.x - squareCenter.x;	//x-offset into square
				float z = vert.z - squareCenter.z;	//z-offset into square
				SetMaskedIfInSquare(envMask, x, z);
				SetMaskedIfInSquare(envMask, x - 1f, z);
				SetMaskedIfInSquare(envMask, x + 1f, z);
				SetMaskedIfInSquare(envMask, x, z - 1f);
				SetMaskedIfInSquare(envMask, x, z + 1f);
			}
		}



		#region Private

		
		private static void SetMaskedIfInSquare(EnvironmentItemMask envMask, float x, float z) {
			// The lower bounds are inclusive and the upper bounds exclusive, so a point on a
			// shared edge belongs to only one square.
			if (x >= -SquareHalfWidth && x < SquareHalfWidth && z >= -SquareHalfHeight && z < SquareHalfHeight) {
				envMask.SetMasked(x, z);
			}
		}

		/// <summary>
		/// state1 controls the near renderer and state2 the far child renderer.
		/// </summary>
		private static void ToggleAllRenderers(bool state1, bool state2) {
			foreach (var go in roadPatchObjects) {
				MeshRenderer me = go.GetComponent<MeshRenderer>();
				me.enabled = state1;
				Transform child = go.transform.GetChild(0);
				MeshRenderer me2 = child.GetComponent<MeshRenderer>();
				me2.enabled = state2;
			}
		}

		/// <summary>
		/// Adds the road geometry for one hex to the shared lists. Most pieces go to submesh 0, and
		/// each junction connector goes to submesh 1, 2 or 3.
		/// </summary>
		private static void CreateVertsForHex(SPos hex, int terrainLOD, List<Vector3> mVerts,
											  List<Vector2> mUVs, List<int>[] mTris) {
			Vector3 center = SMap.SquareCenterToWorld(hex);

			float perpOffset = UISettings.Instance.RoadWidth * .5f;
			// Coarser terrain LODs lift the road higher: 0.1, then 0.4, then 1.
			float yOffset = terrainLOD==0 ? 0.1f : terrainLOD==1 ? 0.4f : 1f;
			// Indexed by the byte value of Dir6, with six directions starting at FirstDir. Size 7
			// leaves room for index 0 when Dir6.None is 0.
			bool[] adjacentRoads = new bool[7];
			int numAdjacentRoads = GetAdjacentRoads(hex, adjacentRoads);

			Dir6 startDir = Dir6.None;
			Dir6 endDir = Dir6.None;
			
			//determine road entry and exit directions and junction count
			if (numAdjacentRoads == 0) {		//no adjacent roads: add a straight segment from west to east
				startDir = Dir6.West;
				endDir = Dir6.East;
			} else if (numAdjacentRoads == 1) {	//one adjacent road: add a straight segment from the neighbor to its opposite direction
				startDir = FindFirstDirection(adjacentRoads);
				endDir = SPos.GetOppositeDir(startDir);
			} else {	//2+ adjacent roads
				FindMostStraightRoute(adjacentRoads, out startDir, out endDir);
			}
			// Up to 2 neighbours means a plain road. Exactly 3 means one junction. With 4 or more,
			// the count is the largest number of branches on either side, found by
			// CalcNumJunctions.
			int numJunctions = numAdjacentRoads<3 ? 0 : numAdjacentRoads==3 ? 1 : CalcNumJunctions(adjacentRoads, startDir, endDir);

			//calc entry and exit points (edge midpoints or gate entry points)
			Vector3 endPoint, endDirVec, startPoint, startDirVec;
			// The out values are crossed on purpose: the end call fills startDirVec and the start
			// call fills endDirVec. startDirVec is then negated so it points into the hex.
			endPoint = GetEntryPointForDirection(hex, center, endDir, out startDirVec);
			startPoint = GetEntryPointForDirection(hex, center, startDir, out endDirVec);
			//heading / forward directions
			startDirVec = -startDirVec;
			Vector3 startCross = GetCrossVec(endDirVec);
			Vector3 endCross = GetCrossVec(startDirVec);

			//calc road patch corners
			Vector3 outerCompSpline = startPoint + startCross * perpOffset;
			Vector3 innerCompSpline = endPoint - endCross * perpOffset;
			Vector3 outerCompStart = startPoint - startCross * perpOffset;
			Vector3 innerCompEnd = endPoint + endCross * perpOffset;
			Vector3 outerCompEnd = center + startCross * perpOffset;
			Vector3 innerCompEnd2 = center - endCross * perpOffset;

			//cascade through junction types
			uint seed = (uint)((hex.X + 1) * (hex.Y + 1));
			if (numJunctions == 0) {
				//single spline if we weren't at a crosspoint or branch point
				//Find UV extent (how much do we want texture to repeat?)
				float uExtent = GetUExtent(startPoint, endPoint, true);
				// Gate hexes get a plain spline, because their entry point is already fixed
				// relative to the gate.
				if (Settlement.OuterGates[hex]) {
					//Don't add a curve if the entry point is from a gate
					LineHelper.AddSplineSegement(startPoint, endPoint, endDirVec * 64f, startDirVec * 64f,
						perpOffset, 0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0]);
				} else {
					//Outlying road, create a random wiggle if nothing is adjacent
					AddRandomWiggleSpline(seed, startPoint, endPoint, endDirVec, startDirVec, terrainLOD, yOffset,
						mVerts, mUVs, mTris[0]);
				}
			} else {
				// Half of each connector's length along joinFwdVec, so each connector is 2 *
				// perpOffset long.
				float tapOffset = perpOffset;
				Vector3 prevOuterComp = outerCompSpline;
				Vector3 prevInnerComp = outerCompStart;
				for (int i=1; i<=numJunctions; i++) {
					//Calculate starting and ending points for each junction "frame"
					Vector3 branchPoint, joinFwdVec, committedDirVec;
					if (numJunctions == 1) {
						branchPoint = RandomCenteredJunction(seed, center, startPoint, endPoint);
						joinFwdVec = endPoint - startPoint;
						joinFwdVec.Normalize();
						committedDirVec = new Vector3(joinFwdVec.z, 0f, -joinFwdVec.x);
					} else {
						//branch points divide the line from startPoint to endPoint into thirds
						joinFwdVec = center - startPoint;
						joinFwdVec.Normalize();
						committedDirVec = startCross;
						// For i = 1 and 2, this puts the branch points at 1/3 and 2/3 of the way
						// from startPoint to endPoint.
						branchPoint = startPoint + (endPoint - startPoint) * (i / 3f);
					}
					Vector3 outerEnd = branchPoint + committedDirVec * perpOffset - joinFwdVec * tapOffset;
					Vector3 innerEnd = branchPoint - committedDirVec * perpOffset - joinFwdVec * tapOffset;
					Vector3 outerStart = branchPoint + committedDirVec * perpOffset + joinFwdVec * tapOffset;
					Vector3 innerStart = branchPoint - committedDirVec * perpOffset + joinFwdVec * tapOffset;

					//Initial segment (line into center point)
					if (i == 1) {
						Vector3 centerPoint = branchPoint - joinFwdVec * tapOffset;
						float uExtent = GetUExtent(startPoint, centerPoint, true);
						LineHelper.AddSplineSegement(startPoint, centerPoint, endDirVec * 32f, joinFwdVec * 32f,
							perpOffset, 0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0]);
					} else {
						//continued straight segments
						float uExtent = GetUExtent(prevOuterComp, outerEnd, true);
						//2 --> 3 path only
						LineHelper.AddStraightSegement(prevOuterComp, outerEnd, prevInnerComp, innerEnd, 0f, uExtent,
							terrainLOD, yOffset, mVerts, mUVs, mTris[0]);
					}
					// Can run on the same pass as i == 1 when there is only one junction.
					if (i == numJunctions) {
						//last straight segment
						Vector3 startPoint2 = branchPoint + joinFwdVec * tapOffset;
						float uExtent = GetUExtent(startPoint2, endPoint, true);
						LineHelper.AddSplineSegement(startPoint2, endPoint, joinFwdVec * 32f, startDirVec * 32f,
							perpOffset, 0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0]);
					}
					//branch point calcs 
					//clockwise branch?
					Dir6 branchCW = Dir6.None;
					// The single junction, and the second of two, search up to two steps each way.
					// The first of two junctions looks only at the direct neighbour.
					if (numJunctions == 1 || i == 2) {
						//We haven't made the second junction creation infrastructure yet, so we neeed to use special logic to find any remaining road segments,
						//	and we only need substitute one junction if there were double
						branchCW = FindFirstBranchCW(startDir, endDir, adjacentRoads);
					} else {
						Dir6 cwDir = SPos.GetNextCW(startDir);
						if (adjacentRoads[(byte)cwDir]) {
							branchCW = cwDir;
						}
					}
					if (branchCW != Dir6.None) {
						//Mark branchCW as adjacentRoads == false so we don't double-draw the branch
						adjacentRoads[(byte)branchCW] = false;

						Vector3 endPoint2, forwardRef;
						endPoint2 = GetEntryPointForDirection(hex, center, branchCW, out forwardRef);
						//half-way along the inner side of the connector
						branchPoint = (innerEnd + innerStart) / 2f;
						float uExtent = GetUExtent(endPoint2, branchPoint, false);
						LineHelper.AddSplineSegement(endPoint2, branchPoint, forwardRef * 32f, committedDirVec * 32f,
							perpOffset, 0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0]);
					}
					//counterclockwise branch?
					Dir6 branchCCW = Dir6.None;
					if (numJunctions == 1 || i == 2) {
						//We haven't made the second junction creation infrastructure yet, so we neeed to use special logic to find any remaining road segments,
						//	and we only need substitute one junction if there were double
						branchCCW = FindFirstBranchCCW(startDir, endDir, adjacentRoads);
					} else {
						Dir6 ccwDir = SPos.GetNextCCW(startDir);
						if (adjacentRoads[(byte)ccwDir]) {
							branchCCW = ccwDir;
						}
					}
					if (branchCCW != Dir6.None) {
						adjacentRoads[(byte)branchCCW] = false;

						Vector3 endPoint2, forwardRef;
						endPoint2 = GetEntryPointForDirection(hex, center, branchCCW, out forwardRef);
						branchPoint = (outerEnd + outerStart) / 2f;
						float uExtent = GetUExtent(endPoint2, branchPoint, false);
						LineHelper.AddSplineSegement(endPoint2, branchPoint, forwardRef * 32f, -committedDirVec * 32f, 
							perpOffset, 0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0]);
					}
					//straight connector segment
					int connectorSubmesh = 1;
					// Both branches use submesh 2, the X piece. A CCW branch alone uses 3, the
					// flipped T. A CW branch alone, or no branch, uses 1.
					if (branchCCW != Dir6.None && branchCW != Dir6.None)
						connectorSubmesh = 2;
					else if (branchCW == Dir6.None)
						connectorSubmesh = 3;
					LineHelper.AddStraightSegement(outerEnd, outerStart, innerEnd, innerStart, 1f, 0f, terrainLOD, yOffset,
												   mVerts, mUVs, mTris[connectorSubmesh]);
					// Called right after the connector, because it adjusts the last rectangle
					// added.
					LineHelper.AdjustLastRectToClearTerrain(yOffset, mVerts, mTris[connectorSubmesh]);
					prevOuterComp = outerStart;
					prevInnerComp = innerStart;
				}
			}

			//Join at gate if applicable
			if (Settlement.OuterGates[hex]) {
				Settlement set = ControlMap.ControllingSettlement(hex);
				SPos innerHex = set.GetInsideGateHex(hex);
				Dir6 dirToInner = hex.GetDirection(innerHex);
				// GetDirection returns None when innerHex is not adjacent. In that case no link is
				// drawn.
				if (dirToInner != Dir6.None) {
					Vector3 gatePoint = set.GetGateWorldPos(hex);
					Vector3 gateDir = set.GetGateWorldNormal(hex);
					//Walk the same old line directions
					Vector3 enterPos, enterDir;
					enterPos = GetEntryPointForDirection(hex, center, dirToInner, out enterDir);
					//differs from earlier to point further into the settlement instead of starting point
					enterDir = gateDir;
					float uExtent = GetUExtent(gatePoint, enterPos, true);
					LineHelper.AddSplineSegement(gatePoint, enterPos, gateDir * 32f, enterDir * 32f,
						perpOffset, 0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris[0]);

				}
			}
		}

		/// <summary>
		/// Texture repeats along a segment, rounded to whole numbers. With a road width of 8, a
		/// straight 100-unit segment gives 12.5, which rounds to 12. Curved segments get 30% more
		/// length first. Very short segments can round to 0.
		/// </summary>
		private static float GetUExtent(Vector3 start, Vector3 end, bool straight) {
			Vector3 distVec = end - start;
			float distMag = distVec.magnitude;
			if (!straight) {
				distMag += distMag * 0.3f;	// Account for the curvy nature of lines
			}
			float uExtent = distMag / UISettings.Instance.RoadWidth;
			//Whole-number repeats (round off)
			uExtent = Mathf.Round(uExtent);
			return uExtent;
		}

		/// <summary>
		/// Rotates a horizontal direction by 90 degrees in XZ and drops the y part.
		/// </summary>
		private static Vector3 GetCrossVec(Vector3 dirVec) {
			return new Vector3(dirVec.z, 0f, -dirVec.x);
		}

		private static Vector3 GetEntryPointForDirection(SPos hex, Vector3 center, Dir6 dir, out Vector3 dirVec) {
			// A gate hex that faces into a settlement gets an entry point 15 units out along the
			// gate normal, instead of at the edge midpoint.
			if (Settlement.OuterGates[hex] && Settlement.Map[hex.GetAdjacent(dir)]) {
				//Create points standard distance from center of hex
				Settlement set = ControlMap.ControllingSettlement(hex);
				Vector3 gateWorldPos = set.GetGateWorldPos(hex);
				Vector3 gateWorldNormal = set.GetGateWorldNormal(hex);
				Vector3 point = gateWorldPos + gateWorldNormal * RoadPatch.StraightDistanceFromGate;
				dirVec = gateWorldNormal;
				return point;
			}
			else {
				//Create line through center
				dirVec = -HexHelper.GetDirection3(dir);
				return HexHelper.GetEdgeCenter(center, dir);
			}
		}

		/// <summary>
		/// Picks a junction point using two random draws. It sits up to 0.33 of the way from the
		/// center toward the entry or exit point, then shifts sideways by up to ±30% of the
		/// entry-to-exit distance.
		/// </summary>
		private static Vector3 RandomCenteredJunction(uint seed, Vector3 center, Vector3 entryPoint, Vector3 exitPoint) {
			//Semi-random pivot point
			Vector3 pivotPoint;
			float randRange = FastRandom.NextFloat(ref seed);
			//Randomly choose between midpoints
			if (randRange < 0.5) {
				float entryDist = randRange * .66f;
				pivotPoint = center + entryDist * (entryPoint - center);
			} else {
				float exitDist = (randRange - 0.5f) * .66f;
				pivotPoint = center + exitDist * (exitPoint - center);
			}
			//Randomly displace along Perpendicular axis at midpoint
			Vector3 midVec = exitPoint - entryPoint;
			midVec.Normalize();
			Vector3 midVecCross = new Vector3(-midVec.z, 0f, midVec.x);
			float pivotMaxDist = (exitPoint - entryPoint).magnitude * .3f;
			float randRange2 = FastRandom.NextFloat(ref seed);
			float perpDist = 2f*randRange2*pivotMaxDist - pivotMaxDist;
			pivotPoint += perpDist * midVecCross;
			return pivotPoint;
		}

		private static void AddRandomWiggleSpline(uint seed, Vector3 startPoint, Vector3 endPoint, Vector3 startDir, Vector3 endDir, int terrainLOD, float yOffset,
												  List<Vector3> mVerts, List<Vector2> mUVs, List<int> mTris) {

			float outerOffset = UISettings.Instance.RoadWidth * 0.5f;
			//Semi-random pivot point1 (seeded by hex position, so stable from one run to the next)
			float rnd = FastRandom.NextFloat(ref seed);
			// Gives a range from 0.33 up to just under 0.66.
			float pivotRange = rnd / 3f + 0.33f;	//values 0.33 (inclusive) to 0.66 (exclusive) of the way from start (essentially middle)
			Vector3 pivot = startPoint + pivotRange * (endPoint - startPoint);
			//Get points 50% of the midpoint(start, end) bowed out(start, end)
			Vector3 forwardVec = (startDir + endDir) / 2f;
			forwardVec.Normalize();
			Vector3 crossVec = new Vector3(-forwardVec.z, 0f, forwardVec.x);
			// Sideways wiggle of up to ±10% of the segment length.
			float pivotMaxDist = (endPoint - startPoint).magnitude * .1f;
			Vector3 midPoint;
			// When the two tangents are almost equal, a line intersection would be unstable, so a
			// plain sideways offset is used instead.
			if ((startDir - endDir).magnitude < 0.1f) {
				//Parallel dirs: randomly displace along Perpendicular axis at midpoint
				float rnd2 = FastRandom.NextFloat(ref seed);
				float perpDist = 2f * pivotMaxDist * rnd2 - pivotMaxDist;
				midPoint = pivot + perpDist * crossVec;
			} else {
				//Skew start towards end direction and vice versa
				Vector2 intersection;
				UnityUtils.Misc.GetLineIntersection(new Vector2(startPoint.x, startPoint.z), new Vector2(endPoint.x, endPoint.z),
										  new Vector2(startDir.x, startDir.z), new Vector2(endDir.x, endDir.z), out intersection);
				//extra angle point
				Vector3 extraAnglePoint = new Vector3(intersection.x, 0f, intersection.y);
				//shift pivot toward median of line and extra angle point
				pivot = ((endPoint + startPoint) * .5f + extraAnglePoint) * .5f;
				//shift a point a third of the way towards the corresponding point - start if rnd low, end point if rnd high
				if (rnd < 0.5) {
					pivot += rnd*0.33f * (startPoint - pivot);
				} else {
					pivot += (rnd-0.5f)*0.33f * (endPoint - pivot);
				}
				//then displace the midPoint along the perpendicular as in the parallel case
				float rnd2 = FastRandom.NextFloat(ref seed);
				float perpDist = 2f * pivotMaxDist * rnd2 - pivotMaxDist;
				midPoint = pivot + perpDist * crossVec;
			}

			//Create road spline
			float uExtent = GetUExtent(startPoint, midPoint, true);
			LineHelper.AddSplineSegement(startPoint, midPoint, startDir * 32f, forwardVec * 24f,
				outerOffset, 0f, uExtent, terrainLOD, yOffset, mVerts, mUVs, mTris);
			//Part 2
			float uExtent2 = GetUExtent(midPoint, endPoint, true);
			LineHelper.AddSplineSegement(midPoint, endPoint, forwardVec * 24f, endDir * 32f,
				outerOffset, 0f, uExtent2, terrainLOD, yOffset, mVerts, mUVs, mTris);
		}

		
		/// <summary>
		/// Looks up to two steps clockwise from entryDir for a road, stopping when it reaches
		/// exitDir. Returns None if none is found.
		/// </summary>
		private static Dir6 FindFirstBranchCW(Dir6 entryDir, Dir6 exitDir, bool[] adjacentRoads) {
			//Special case where we choose one road adj. to start/end and draw a circle between them, 
			//		marking the adjacent roads "not visited" to be handed back over here for special handling
			Dir6 cwDir = SPos.GetNextCW(entryDir);
			if (cwDir == exitDir)	//the forward hex is straight ahead
				return Dir6.None;
			if (adjacentRoads[(byte)cwDir])
				return cwDir;
			cwDir = SPos.GetNextCW(cwDir);
			if (cwDir == exitDir)	//we've reached the local minimum and could not find a road
				return Dir6.None;
			if (adjacentRoads[(byte)cwDir])
				return cwDir;
			//Didn't find it
			return Dir6.None;
		}
		
		/// <summary>
		/// The counterclockwise mirror of FindFirstBranchCW.
		/// </summary>
		private static Dir6 FindFirstBranchCCW(Dir6 entryDir, Dir6 exitDir, bool[] adjacentRoads) {
			//Special case where we choose one road adj. to start/end and draw a circle between them, 
			//		marking the adjacent roads "not visited" to be handed back over here for special handling
			Dir6 ccwDir = SPos.GetNextCCW(entryDir);
			if (ccwDir == exitDir)
				return Dir6.None;
			if (adjacentRoads[(byte)ccwDir])
				return ccwDir;
			ccwDir = SPos.GetNextCCW(ccwDir);
			if (ccwDir == exitDir)
				return Dir6.None;
			if (adjacentRoads[(byte)ccwDir])
				return ccwDir;
			//Didn't find it
			return Dir6.None;
		}

		/// <summary>
		/// Counts roads in the up to two directions on each side between entry and exit, and
		/// returns the larger count, which is 0 to 2.
		/// </summary>
		private static int CalcNumJunctions(bool[] adjacentRoads, Dir6 firstEntry, Dir6 firstExit) {
			int cwCount = 0;
			int ccwCount = 0;
			Dir6 cwDir = SPos.GetNextCW(firstEntry);
			if (cwDir != firstExit) {
				if (adjacentRoads[(byte)cwDir])
					cwCount++;
				Dir6 cwDir2 = SPos.GetNextCW(cwDir);
				if (cwDir2 != firstExit && adjacentRoads[(byte)cwDir2])
					cwCount++;
			}
			if (cwCount == 2)
				return 2;
			Dir6 ccwDir = SPos.GetNextCCW(firstEntry);
			if (ccwDir != firstExit) {
				if (adjacentRoads[(byte)ccwDir])
					ccwCount++;
				Dir6 ccwDir2 = SPos.GetNextCCW(ccwDir);
				if (ccwDir2 != firstExit && adjacentRoads[(byte)ccwDir2])
					ccwCount++;
			}

			return Math.Max(cwCount, ccwCount);
		}
		
		//Added to prevent bug with dead end roads drawn perpendicular to another road - they just bounced off the previous one and it didn't look right - should be cleaner now - do a T-junction
		private static void FindMostStraightRoute(bool[] adjacentRoads, 
												  out Dir6 entryDir, out Dir6 exitDir) {
			//Get straight route if available for D 1/4, 2/5, and 3/6
			if (adjacentRoads[1] && adjacentRoads[4]) {
				entryDir = Dir6.FirstDir;
				exitDir = Dir6.SouthEast;
				return;
			}
			else if (adjacentRoads[2] && adjacentRoads[5]) {
				entryDir = Dir6.NorthEast;
				exitDir = Dir6.SouthWest;
				return;
			}
			else if (adjacentRoads[3] && adjacentRoads[6]) {
				entryDir = Dir6.East;
				exitDir = Dir6.West;
				return;
			}
			//Get nearly straight route (opposite direction turned by one)
			for (Dir6 dir = Dir6.FirstDir; dir <= Dir6.West; dir++) {
				if (adjacentRoads[(byte)dir]) {
					Dir6 oppDir = SPos.GetOppositeDir(dir);
					Dir6 cwDir = SPos.GetNextCW(oppDir);
					if (adjacentRoads[(byte)cwDir]) {
						entryDir = dir;
						exitDir = cwDir;
						return;
					}
					Dir6 ccwDir = SPos.GetNextCCW(oppDir);
					if (adjacentRoads[(byte)ccwDir]) {
						entryDir = dir;
						exitDir = ccwDir;
						return;
					}
				}
			}
			//Get half-turn route
			for (Dir6 dir = Dir6.FirstDir; dir <= Dir6.West; dir++) {
				if (adjacentRoads[(byte)dir]) {
					Dir6 cwDir = SPos.GetNextCW(dir);
					if (adjacentRoads[(byte)cwDir]) {
						entryDir = dir;
						exitDir = cwDir;
						return;
					}
					Dir6 ccwDir = SPos.GetNextCCW(dir);
					if (adjacentRoads[(byte)ccwDir]) {
						entryDir = dir;
						exitDir = ccwDir;
						return;
					}
				}
			}
			//Fallback to place point in center of hex, closing the dead end
			entryDir = RoadPatch.FindFirstDirection(adjacentRoads);
			// exitDir is None here. Callers pass it on to GetEntryPointForDirection without
			// checking.
			exitDir = Dir6.None;
		}

		private static Dir6 FindFirstDirection(bool[] adjacentRoads) {
			for (Dir6 dir = Dir6.FirstDir; dir <= Dir6.West; dir++) {
				if (adjacentRoads[(byte)dir]) {
					return dir;
				}
			}
			return Dir6.None;
		}

		/// <summary>
		/// Fills adjacentRoads and returns how many entries are true. Off-map neighbours are
		/// skipped. On a gate hex, the inner gate direction also counts, and it can be counted
		/// twice if it already holds a road.
		/// </summary>
		private static int GetAdjacentRoads(SPos hex, bool[] adjacentRoads) {
			int adjCount = 0;
			for (Dir6 dir = Dir6.FirstDir; dir <= Dir6.West; dir++) {
				SPos nextHex = hex.GetAdjacent(dir);
				if (SMap.Current.OnMap(nextHex) && RoadNetwork.Map[nextHex]) {
					adjacentRoads[(byte)dir] = true;
					adjCount++;
				}
			}
			//One exception - count road on accessible side of gate (like an adjacent normal hex)
			if (Settlement.OuterGates[hex]) {
				Settlement set = ControlMap.ControllingSettlement(hex);
				MyDebug.Assert(!(set == null), "No settlement controlling outer gate " + hex);
				SPos innerHex = set.GetInsideGateHex(hex);
				// An X of -1 means no inside hex was found. The count is returned without the gate
				// side.
				if (innerHex.X == -1) {
					MyDebug.Error("Settlements", "No inside gate found for outer gate " + hex);
					return adjCount;
				}
				Dir6 innerInDir = hex.GetDirection(innerHex);	//gate entry point is toward interior of city
 				adjacentRoads[(byte)innerInDir] = true;
				adjCount++;
			}
			return adjCount;
		}
		#endregion
		
	}
}
