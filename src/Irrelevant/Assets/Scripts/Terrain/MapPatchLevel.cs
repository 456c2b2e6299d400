/*
 * Holds one level-of-detail version of a terrain patch and everything it owns. Its mesh comes
 * either from a pooled GameObject built from MeshData or from patch buffers filled from mesh
 * creation data, and its environment and ambient placements are registered with their managers
 * under IDs taken per instance. The constructor copies the LOD range and edge resolutions from a
 * PatchLevelCreationData. It takes the GameObject path when meshCreationData is null and the
 * buffer path otherwise, then registers items and starts active. Activate and Deactivate toggle
 * the object, the items and buffer usage while keeping the data. Destroy returns the GameObject to
 * a static pool shared by all levels and releases the buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Irrelevant.Assets.Scripts.Environment.AmbientCreatures;
using Irrelevant.Assets.Scripts.UnityUtils;

namespace Irrelevant.Assets.Scripts.Terrain {
    class MapPatchLevel {

        /// <summary>
        /// Bundles what the MapPatchLevel constructor consumes. The level keeps references to these
        /// edge resolution arrays rather than copies, so later writes through either object are
        /// seen by both.
        /// </summary>
        public class PatchLevelCreationData {
            public MeshData meshData = null;
            public LandPatchHelper.MeshCreationData meshCreationData = null;
            public List<EnvironmentSet.ItemPlacement> envItems = null;
            public List<AmbientManager.AmbientPlacement> ambientItems = null;
            public int minLod, maxLod;
            public byte[][] actualEdgeResolutions = null;
            public byte[][] potentialEdgeResolutions = null;

            /// <summary>
            /// Allocates four edges of eight bytes each for both the actual and the potential
            /// resolutions, indexed by the EDGE_INDEX constants. Readers and SetEdgeResolution can
            /// then index any edge without a null check.
            /// </summary>
            public PatchLevelCreationData() {
                actualEdgeResolutions = new byte[4][];
                actualEdgeResolutions[0] = new byte[8];
                actualEdgeResolutions[2] = new byte[8];
                actualEdgeResolutions[3] = new byte[8];
                actualEdgeResolutions[1] = new byte[8];
                potentialEdgeResolutions = new byte[4][];
                potentialEdgeResolutions[0] = new byte[8];
                potentialEdgeResolutions[2] = new byte[8];
                potentialEdgeResolutions[3] = new byte[8];
                potentialEdgeResolutions[1] = new byte[8];
            }

            /// <summary>
            /// Copies eight bytes from each non-null argument into its edge: above to 0, right to
            /// 1, below to 2 and left to 3. A null argument leaves that edge unchanged, and a
            /// shorter non-null array throws on indexing.
            /// </summary>
            public void SetEdgeResolution(byte[] above, byte[] right, byte[] below, byte[] left) {
                if (above != null) for (int i = 0; i < 8; ++i) this.actualEdgeResolutions[0][i] = above[i];
                if (below != null) for (int i = 0; i < 8; ++i) this.actualEdgeResolutions[2][i] = below[i];
                if (left != null) for (int i = 0; i < 8; ++i) this.actualEdgeResolutions[3][i] = left[i];
                if (right != null) for (int i = 0; i < 8; ++i) this.actualEdgeResolutions[1][i] = right[i];
            }
        }

        /// <summary>
        /// Narrowed from the creation data's ints by a byte cast, so values outside 0 to 255 wrap.
        /// </summary>
        public byte minLod;
        public byte maxLod;

        public MapPatchLevel next;

        public bool markedToDestroy;
        public int generation;
        /// <summary>
        /// Set true by the constructor. Activate returns early when it is set, and Deactivate and
        /// Destroy only touch patch buffers while it is set.
        /// </summary>
        public bool Active;

        /// <summary>
        /// Outer indices of the edge resolution arrays, as in PatchLevelCreationData.
        /// </summary>
        public const int NORTH_EDGE_INDEX = 0, EAST_EDGE_INDEX = 1, SOUTH_EDGE_INDEX = 2, WEST_EDGE_INDEX = 3;
        public byte[][] PotentialEdgeResolutions;
        public byte[][] ActualEdgeResolutions;

        /// <summary>
        /// Set only on the GameObject path; it stays null when the level draws through patch
        /// buffers.
        /// </summary>
        GameObject GameObject = null;
        /// <summary>
        /// The mesh this level built. Destroy destroys it, while the GameObject itself goes back to
        /// the pool.
        /// </summary>
        Mesh levelMesh = null;

        public List<EnvironmentSet.ItemPlacement> envItems = null;
        public List<AmbientManager.AmbientPlacement> ambientItems = null;
        /// <summary>
        /// Manager IDs taken at construction, used to create and remove this level's items as one
        /// group.
        /// </summary>
        int envManagerID = 0;
        int ambManagerID = 0;
        /// <summary>
        /// Tracks whether items are currently registered, so repeated Activate or Deactivate calls
        /// neither create nor remove them twice.
        /// </summary>
        bool envItemsActive = false;
        bool ambientItemsActive = false;

        public List<PatchBufferManager.PatchBuffer> patchBuffers = null;

        #region Create and destroy level versions
        /// <summary>
        /// A pool of disabled GameObjects shared by every level. Destroy pushes onto it and
        /// AllocateGameObject pops from its end before making new objects. The counter only numbers
        /// the names of new objects.
        /// </summary>
        static List<GameObject> freeObjects = new List<GameObject>();
        static int gameObjectsCreated = 0;

        public MapPatchLevel(PatchLevelCreationData plcd, MapPatch patch) {
            this.minLod = (byte)plcd.minLod;
            this.maxLod = (byte)plcd.maxLod;
            this.ActualEdgeResolutions = plcd.actualEdgeResolutions;
            this.PotentialEdgeResolutions = plcd.potentialEdgeResolutions;
            this.generation = patch.Generation;

            // A null meshCreationData selects the standalone GameObject; otherwise the level
            // renders through the buffers carried in that data.
            if (plcd.meshCreationData == null) {
                AllocateGameObject(plcd, patch);
            } else {
                SetTerrainBuffers(plcd, patch);
            }

            // Each helper below takes a fresh manager ID even when it has no items to place.
            CreateEnviromentItems(plcd);
            CreateAmbientItems(plcd);
            this.Active = true;
        }

        #endregion

        #region Public functions

        public int PatchBufferCount { get { return patchBuffers != null ? patchBuffers.Count : 0; } }

        /// <summary>
        /// Refreshes the recent-use state of every buffer; on the GameObject path, patchBuffers is
        /// null and nothing happens.
        /// </summary>
        internal void MarkUsed() {
            if (patchBuffers != null) {
                foreach (PatchBufferManager.PatchBuffer buf in patchBuffers) {
                    PatchBufferManager.SetUsedRecently(buf);
                }
            }
        }

        /// <summary>
        /// Hides the object and unregisters items but keeps the placement lists and IDs, so
        /// Activate can recreate the same items. Buffers are marked unused only while Active is
        /// set, so a second Deactivate does not mark them twice.
        /// </summary>
        internal void Deactivate() {
            if (GameObject != null) ObjectHelper.Deactivate(GameObject);
            if (envItems != null && envItemsActive) {
                EnvironmentManager.OwnerDestroyed(envManagerID);
                envItemsActive = false;
            }
            if (ambientItems != null && ambientItemsActive) {
                AmbientManager.OwnerDestroyed(ambManagerID);
                ambientItemsActive = false;
            }
            if (this.Active && patchBuffers != null) {
                foreach (PatchBufferManager.PatchBuffer buf in patchBuffers) {
                    PatchBufferManager.MarkBufferUnused(buf);
                }
            }
            this.Active = false;
        }

        /// <summary>
        /// The inverse of Deactivate. The early return keeps buffers from being marked used twice
        /// and items from being created twice.
        /// </summary>
        internal void Activate() {
            if (this.Active) return;
            if (GameObject != null) ObjectHelper.Activate(GameObject);
            if (this.envItems != null && !envItemsActive) {
                EnvironmentManager.CreateItems(envItems, envManagerID);
                envItemsActive = true;
            }
            if (this.ambientItems != null && !ambientItemsActive) {
                AmbientManager.CreateItems(ambientItems, ambManagerID);
                ambientItemsActive = true;
            }
            if (this.patchBuffers != null) {
                foreach (PatchBufferManager.PatchBuffer buf in patchBuffers) {
                    PatchBufferManager.MarkBufferUsed(buf);
                    buf.Activate();
                }
            }
            this.Active = true;
        }

        /// <summary>
        /// Clears the filter's mesh before destroying it, so the pooled GameObject carries no
        /// destroyed mesh, then disables the object and pools it. Buffers are released and the list
        /// dropped only while Active is set; after a Deactivate they stay listed.
        /// </summary>
        internal void Destroy() {
            if (GameObject != null) {
                if (levelMesh != null) {
                    MeshFilter mf = GameObject.GetComponent<MeshFilter>();
                    mf.mesh = null;
                    MonoBehaviour.Destroy(this.levelMesh);
                }
                freeObjects.Add(GameObject);
                GameObject.SetActive(false);
            }
            if (envItems != null && envItemsActive) {
                EnvironmentManager.OwnerDestroyed(envManagerID);
            }
            if (ambientItems != null && ambientItemsActive) {
                AmbientManager.OwnerDestroyed(ambManagerID);
            }

            if (this.Active && patchBuffers != null) {
                foreach (PatchBufferManager.PatchBuffer buf in patchBuffers) {
                    PatchBufferManager.ReleaseBuffer(buf);
                }
                patchBuffers = null;
            }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// Stores the list and takes an ID even when the list is null. Activate can then test the
        /// same list and reuse the same ID.
        /// </summary>
        private void CreateEnviromentItems(PatchLevelCreationData plcd) {
            envItems = plcd.envItems;
            envManagerID = EnvironmentManager.GetNextID();
            if (plcd.envItems != null) {
                EnvironmentManager.CreateItems(envItems, envManagerID);
                envItemsActive = true;
            }
        }

        /// <summary>
        /// Follows the same pattern as CreateEnviromentItems, for ambient placements.
        /// </summary>
        private void CreateAmbientItems(PatchLevelCreationData plcd) {
            ambientItems = plcd.ambientItems;
            ambManagerID = AmbientManager.GetNextID();
            if (ambientItems != null) {
                AmbientManager.CreateItems(ambientItems, ambManagerID);
                ambientItemsActive = true;
            }
        }

        /// <summary>
        /// For each buffer i, uploads updateBuffers[i], applies the shared materials and
        /// triangles[i], activates the buffer and records the patch and this level as its owner.
        /// The lists are matched by index, so updateBuffers and triangles need at least as many
        /// entries as meshBuffers. The update sets are released only after every buffer has read
        /// its own.
        /// </summary>
        private void SetTerrainBuffers(PatchLevelCreationData plcd, MapPatch patch) {
            LandPatchHelper.MeshCreationData ccd = plcd.meshCreationData;

            for (int i = 0; i < ccd.meshBuffers.Count; ++i) {
                PatchBufferManager.PatchBuffer bufs = ccd.meshBuffers[i];
                bufs.UpdateMesh(ccd.updateBuffers[i]);
                bufs.SetMaterials(ccd.materials);
                bufs.SetTriangles(ccd.triangles[i]);
                bufs.Activate();
                bufs.SetOwner(patch, this);
            }

            // The level takes over the creation data's list instance, not a copy.
            this.patchBuffers = ccd.meshBuffers;

            foreach (PatchBufferManager.UpdateBufferSet ubs in ccd.updateBuffers) {
                PatchBufferManager.ReleaseUpdateBufferSet(ubs);
            }
        }

        /// <summary>
        /// Reuses the last pooled GameObject when one is free; otherwise it creates one with a
        /// renderer that casts no shadows and a mesh filter. The position is reset to the origin
        /// because a pooled object keeps its last transform. With null meshData the object is shown
        /// without a new mesh, and levelMesh stays null.
        /// </summary>
        private void AllocateGameObject(PatchLevelCreationData plcd, MapPatch patch) {
            MeshRenderer r;
            MeshFilter mf;
            if (freeObjects.Count == 0) {
                GameObject = new GameObject("Pacth Specific Mesh " + ++gameObjectsCreated);
                r = GameObject.AddComponent<MeshRenderer>();
                r.castShadows = false;
                mf = GameObject.AddComponent<MeshFilter>();
            } else {
                GameObject = freeObjects[freeObjects.Count - 1];
                freeObjects.Remove(GameObject);
                r = GameObject.GetComponent<MeshRenderer>();
                mf = GameObject.GetComponent<MeshFilter>();
            }
            GameObject.transform.position = new Vector3(0f, 0f, 0f);
            if (plcd.meshData != null) {
                // Tangents are not requested, so the stored normals are kept.
                Mesh m = plcd.meshData.CreateMesh(false);
                levelMesh = m;
                mf.sharedMesh = m;
                r.sharedMaterial = plcd.meshData.sharedMaterial;

            }
            GameObject.SetActive(true);
        }
        #endregion

        /// <summary>
        /// Raw mesh arrays plus one triangle list per submesh; SetTriangles grows the list and
        /// subMeshCount together.
        /// </summary>
        public class MeshData {
            public Vector3[] vertices = null;
            public Vector3[] normals = null;
            public Vector2[] uv = null;
            List<int[]> triangles = new List<int[]>();
            public int subMeshCount = 0;
            public Material sharedMaterial = null;
            public Material[] sharedMaterials = null;

            /// <summary>
            /// Builds a new Mesh from the arrays. With createTangents, each normal is replaced by
            /// (0,1,0) and each tangent set to (1,0,0,1). With a nonzero subMeshCount, each
            /// non-null triangle list goes to the submesh at its index. Bounds are recalculated
            /// last, after the vertices and indices are in place.
            /// </summary>
            public Mesh CreateMesh(bool createTangents) {
                Mesh and = new Mesh();

                and.vertices = vertices;
                and.uv = uv;
                and.normals = normals;
                if (createTangents) {
                    Vector4[] tan = new Vector4[vertices.Length];
                    Vector3[] normals = new Vector3[vertices.Length];
                    for (int i = 0; i < tan.Length; ++i) {
                        tan[i] = new Vector4(1, 0, 0, 1);
                        normals[i] = new Vector3(0, 1, 0);
                    }
                    and.normals = normals;
                    and.tangents = tan;
                }
                if (subMeshCount != 0) {
                    and.subMeshCount = subMeshCount;
                    for (int i = 0; i < triangles.Count; i++) {
                        if (triangles[i] != null) and.SetTriangles(triangles[i], i);
                    }
                } else {
                    and.triangles = triangles[0];
                }
                and.RecalculateBounds();
                return and;
            }

            /// <summary>
            /// Pads the list with nulls up to subMesh. For example, SetTriangles(t, 2) on an empty
            /// list adds three slots, fills slot 2 and sets subMeshCount to 3; CreateMesh skips the
            /// null slots 0 and 1.
            /// </summary>
            public void SetTriangles(int[] tris, int subMesh) {
                while (triangles.Count <= subMesh) triangles.Add(null);
                triangles[subMesh] = tris;
                if (subMeshCount <= subMesh) subMeshCount = subMesh + 1;
            }
        }
    }
}
