using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Terrain {
    /// <summary>
    /// CompundEnvironmentItems contains a list of geometry from the list of items that are 
    /// combined into a single mesh that is used to display all of them in one game object.
    /// It can be used instead of the more normal patch-based items when each item is needed
    /// individually by game queries for object-terrain interaction.
    /// Restrictions: 
    /// * All items must have the same type, eg. forest, ornamental short foliage, etc
    ///   This assures that the items will share one lod level and no more than one material,
    ///   simplifying the compound logic
    /// * All items must use the same compound lod level (so there is no risk of a very large
    ///   item holding up all the smaller items in its compound mesh.
    /// * All items must not have sub-objects, same reasoning as above
    /// * All items must have a valid compound lod level defined (possibly one less than min lod level)
    ///   so the maximum seen distances should be the same too.
    /// </summary>
    class CompoundEnvironmentItem : EnvironmentManager.IItem {
        /// <summary>
        /// Merges many single-mesh scenery items into one mesh with one submesh per distinct
        /// material. Items can come from a list of placements or from a ground cover template that
        /// is filtered by a mask, height and slope.
        /// </summary>
        public readonly Vector3 Pos;
        List<EnvironmentSet.ItemPlacement> data;
        int lod;
        SeasonType season;
        List<Material> materials;
        Mesh mesh;
        float maxDistance;

        EnvironmentSet.GroundCoverTemplate template;
        EnvironmentSet.ItemSet itemSet;
        Vector3[] verts;
        int[][] triangles;


        public CompoundEnvironmentItem(List<EnvironmentSet.ItemPlacement> ipList, int forcedlod, SeasonType season, Vector3 pos) {
            MyDebug.Assert(ipList != null, "Terrain", "Attempt to construct compound item from null list");
            data = ipList;
            lod = forcedlod;
            this.season = season;
            Pos = pos;


            // Shadow settings, type and distance are taken from the first item only.
            // CreateCompoundItems groups items so they agree. An empty list throws here.
            EnvironmentManager.IItem item = ipList[0].Item;
            ReceiveShadows = item.ReceiveShadows;
            CastShadows = item.CastShadows;
            Type = item.Type;
            maxDistance = item.MaxDistance(lod, season);

            MaxSubObjects = 1;
        }
        // A variant of the above, but it also takes an item mask for determining when it should or should not 
        // place an item and takes an item set for determining when and how it should be placed in the world
        // How items should be placed on the ground in height, slope, and above UW surface
        public CompoundEnvironmentItem(EnvironmentSet.GroundCoverTemplate template, EnvironmentSet.ItemSet set, SeasonType season, Vector3 pos, EnvironmentItemMask envItemMask) {
            this.template = template;
            this.lod = 0;
            this.season = season;
            Pos = pos;
            this.itemSet = set;

            EnvironmentManager.IItem item = set.Items[0];
            ReceiveShadows = item.ReceiveShadows;
            CastShadows = item.CastShadows;
            Type = item.Type;
            maxDistance = item.MaxDistance(lod, season);

            MaxSubObjects = 1;

            MakeCustomVertsAndTris(envItemMask);
        }

        public static List<CompoundEnvironmentItem> CreateCompoundItems(List<EnvironmentSet.ItemPlacement> ipList,
            SeasonType season, Vector3 patchCenter) {
            List<CompoundEnvironmentItem> list = new List<CompoundEnvironmentItem>();

            // Items are grouped by type and by lod-0 max distance. Each group becomes one compound
            // item, so items with different draw ranges never share a mesh.
            List<List<EnvironmentSet.ItemPlacement>> sublist = Neutronium.Utils.Group<EnvironmentSet.ItemPlacement>(ipList,
                delegate(EnvironmentSet.ItemPlacement x, EnvironmentSet.ItemPlacement y) {
                return x.Item.Type == y.Item.Type &&
                       x.Item.MaxDistance(0, season) == y.Item.MaxDistance(0, season);
                }
            );

            // sublist contains group of all items of the same type
            foreach (List<EnvironmentSet.ItemPlacement> env in sublist) {
                // determine if this is allowed to create a compound item
                EnvironmentItemType itemType = env[0].Item as EnvironmentItemType;
                int forcedLOD = itemType.CompoundLOD[(int)season];
                // Items with no compound lod give -1, and indexing LODs with it would fail later
                // in InitializeSubObjects.
                MyDebug.Assert(forcedLOD != -1, "Terrain", "Trying to compound item with no compund lod " + itemType.ID);

                CompoundEnvironmentItem cei = new CompoundEnvironmentItem(env, forcedLOD, season, patchCenter);
                list.Add(cei);
            }

            return list;
        }

        #region IItem implimentation
        #region Static properties

        public string ID {
            get { return "Annonymous Compound Object"; }
        }

        public bool UsePoolObjects {
            get { return true; }
        }
        #endregion
        #region Initialized property

        public bool Initialized { get; private set; }
        #endregion
        #region MaxSubObjects property
        public int MaxSubObjects { get; private set; }
        #endregion
        #region ReceiveShadows property
        public bool ReceiveShadows { get; private set; }
        #endregion
        #region CastShadows property
        public bool CastShadows { get; private set; }
        #endregion
        #region Type property
        public EnvironmentItemType.ItemType Type { get; set; }
        #endregion
        #region InitializeSubObjects method
        public void InitializeSubObjects() {
            if (template != null) {
                InitFromTemplate();
                return;//done
            }
            // Vertices are stored relative to Pos, so the GameObject should be placed at Pos.
            Vector3 posBackAdjust = -Pos;

            materials = new List<Material>();
            List<int> numVertsTris = new List<int>();

            // loop and create material and count vertices/triangles
            int totalVertCount = 0;
            foreach (EnvironmentSet.ItemPlacement itmP in data) {
                EnvironmentItemType itm = (EnvironmentItemType)itmP.Item;
                MyDebug.Assert(itm.NumSubObjects(lod, season) == 1, "Attempting to compound item with sub objects " + itm.ID);
                MyDebug.Assert(itm.LODs[(int)season][lod].materialSets[0, (int)season].Length == 1, "Attempting to compound item with more than one material " + itm.ID);

                Mesh m = itm.LODs[(int)season][lod].meshes[0];
                totalVertCount += m.vertexCount;


                Material mtl = itm.LODs[(int)season][lod].materialSets[0, (int)season][0];
                // Materials are matched by reference. The first loop both collects the unique
                // materials and adds up the index count for each one, so the arrays below can be
                // sized exactly.
                int idx = materials.IndexOf(mtl);
                if (idx == -1) { //  doesn't exist yet
                    idx = materials.Count;
                    materials.Add(mtl);
                    numVertsTris.Add(0);
                }
                numVertsTris[idx] += m.triangles.Length; ;
            }
            // done creating material list


            // create vertices and triangles
            Vector3[] vertices = new Vector3[totalVertCount];
            // Normals are copied from each item's mesh.
            Vector3[] normals = new Vector3[totalVertCount];
            Vector2[] uvs = new Vector2[totalVertCount];
            Vector2[] uv2s = new Vector2[totalVertCount];

            int[][] tris = new int[materials.Count][];
            for (int i = 0; i < materials.Count; i++) {
                tris[i] = new int[numVertsTris[i]];
            }

            int currV = 0;
            int[] currTriIndex = new int[materials.Count];

            foreach (EnvironmentSet.ItemPlacement itm in data) {
                EnvironmentItemType envItem = (EnvironmentItemType)itm.Item;
                int baseIndex = currV; // first index of this item, used for calculating triangles

                Mesh m = envItem.LODs[(int)season][lod].meshes[0];

                Vector3[] meshVerts = m.vertices;
                Vector3[] meshNormals = m.normals;
                Vector2[] meshUvs = m.uv;
                Vector2[] meshUv2s = m.uv2;

                for (int j = 0; j < m.vertexCount; j++) {
                    vertices[currV] = meshVerts[j] + posBackAdjust + itm.Pos;
                    normals[currV] = meshNormals[j];
                    uvs[currV] = meshUvs[j];
                    uv2s[currV] = meshUv2s[j];

                    currV++;
                }

                Material mtl = envItem.LODs[(int)season][lod].materialSets[0, (int)season][0]; // it only has one material with no sub objects
                int mtlIndex = materials.IndexOf(mtl);

                int[] itmTris = m.triangles;
                int triInd = currTriIndex[mtlIndex];

                for (int i = 0; i < itmTris.Length; i++) {
                    // Item triangle indices are shifted by the item's first vertex in the merged
                    // array. For example, an item whose vertices start at 120 turns index 5 into
                    // 125.
                    tris[mtlIndex][triInd + i] = itmTris[i] + baseIndex;
                }

                currTriIndex[mtlIndex] += itmTris.Length;
            }


            mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.uv2 = uv2s;
            mesh.subMeshCount = materials.Count;
            for (int i = 0; i < materials.Count; i++) {
                mesh.SetTriangles(tris[i], i);
            }
            mesh.RecalculateBounds();

            // calculate new maximum range by adding extents of the object
            // A point to instantiate it to its bounds is at least:
            // maximumDistance + bounds.magnitude 
            // Force all ground cover items to ideally not pop.  Use custom sizing for those that need to pop
            // thus doing up to twice the draws is ok because we are fill-rate limited.
            float distToAdd = Mathf.Sqrt(data[0].Item.MaxDistance(lod, season)) + mesh.bounds.extents.magnitude / 2;
            maxDistance = distToAdd * distToAdd;

            Initialized = true;
        }
        #endregion
        #region Release method
        public void Release() {
            if (mesh != null) {
                // Only the mesh is destroyed. Materials come from the item types and are shared,
                // so they are left alone.
                Object.Destroy(mesh);
            }
            Initialized = false;
        }
        #endregion
        void InitFromTemplate() {
            // create vertices and triangles
            mesh = new Mesh();
            mesh.vertices = verts;
            mesh.normals = template.normals;
            mesh.uv = template.uvs;
            mesh.uv2 = template.uv2s;
            materials = new List<Material>(template.materials[(int)season]);
            // The submesh count comes from season 0 while the materials come from the current
            // season. The same number of materials is expected for every season.
            mesh.subMeshCount = template.materials[0].Length;
            for (int i = 0; i < materials.Count; i++) {
                mesh.SetTriangles(triangles[i], i);
            }
            mesh.RecalculateBounds();

            // calculate new maximum range by adding extents of the object
            // A point to instantiate it to its bounds is at least:
            // maximumDistance + bounds.magnitude 
            // Force all ground cover items to ideally not pop.  Use custom sizing for those that need to pop
            // thus doing up to twice the draws is ok because we are fill-rate limited.
            // Add extra 10 units
            float distToAdd = Mathf.Sqrt(itemSet.Items[0].MaxDistance(lod, season)) + mesh.bounds.extents.magnitude / 2;
            distToAdd += 10;
            maxDistance = distToAdd * distToAdd;


            Initialized = true;
        }
        /// <summary>
        /// Template vertices come in groups of four that share one position, like a billboard. Each
        /// group is kept or dropped as a whole, based on its first vertex.
        /// </summary>
        void MakeCustomVertsAndTris(EnvironmentItemMask envItemMask) {
            float origX = Pos.x;
            float origZ = Pos.z;
            SPos sPos = SMap.WorldToSquare(Pos.x, Pos.z);
            Vector3 centerPos = SMap.SquareCenterToWorld(sPos);
            // The mask is sampled relative to the square centre, but the height and slope are
            // sampled at absolute world positions.
            Vector3 posBackAdjust = Pos - centerPos;

            verts = new Vector3[template.verts.Length];
            System.Collections.BitArray verticesOff = new System.Collections.BitArray(template.verts.Length);

            float maxY = itemSet.MaxHeight;
            float waterLevel = HeightMapManager.SeaLevel - itemSet.MaxUnderwater;
            float maxSlope = itemSet.MaxSlope;
            float minUWPlacementHeight = HeightMapManager.SeaLevel - itemSet.MinUWPlacementHeight;

            for (int i = 0; i < verts.Length; i += 4) {
                Vector3 v = template.verts[i];
                bool visible = (envItemMask == null) || !envItemMask.MaskedAt(v.x + posBackAdjust.x, v.z + posBackAdjust.z);

                float heightAtVert = 0;
                if (visible) {
                    heightAtVert = HeightMapManager.GetHeightAtPoint(v.x + origX, v.z + origZ);
                    visible = (heightAtVert <= maxY) && (heightAtVert >= waterLevel);
                    if (visible) {
                        float slope = HeightMapManager.GetSlopeAtPoint(v.x + origX, v.z + origZ);
                        if (slope > maxSlope) {
                            visible = false;
                        }
                    }
                }
                if (visible) {
                    // Items that are allowed underwater are raised to at least
                    // minUWPlacementHeight. The absolute value of uv2.y is then added as a height
                    // offset.
                    if (heightAtVert < minUWPlacementHeight)
                        heightAtVert = minUWPlacementHeight;
                    heightAtVert += Mathf.Abs(template.uv2s[i].y);
                    Vector3 n = new Vector3(v.x, heightAtVert, v.z);
                    verts[i] = n;
                    verts[i + 1] = n;
                    verts[i + 2] = n;
                    verts[i + 3] = n;
                } else {
                    verticesOff[i] = true;
                    verticesOff[i + 1] = true;
                    verticesOff[i + 2] = true;
                    verticesOff[i + 3] = true;
                }
            }

            triangles = new int[template.materials[0].Length][];
            for (int i = 0; i < template.materials[0].Length; i++) {
                int[] tris = template.tris[i];
                List<int> triList = new List<int>(tris.Length);
                for (int j = 0; j < tris.Length; j += 3) {
                    int vert = tris[j];
                    // A triangle is dropped when its first vertex is off. This works because every
                    // triangle lies inside one four-vertex group.
                    if (!verticesOff[vert]) {
                        triList.Add(vert);
                        triList.Add(tris[j + 1]);
                        triList.Add(tris[j + 2]);
                    }
                }
                triangles[i] = triList.ToArray();
            }
        }
        #region InitializeObjects method
        public int InitializeObjects(GameObject[] targets, float distanceSquared, SeasonType season) {
            // Only targets[0] is used, because MaxSubObjects is 1. The return value of 0 is the
            // same for every call.
            GameObject go = targets[0];
            MeshFilter meshFilter = go.GetComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            MeshRenderer meshRenderer = go.GetComponent<MeshRenderer>();
            meshRenderer.sharedMaterials = materials.ToArray();

            return 0;
        }
        #endregion
        #region InitializeObjectToLOD  method
        public void InitializeObjectToLOD(GameObject go, int subObject, int currentLOD, SeasonType season) {
            MeshFilter meshFilter = go.GetComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            MeshRenderer meshRenderer = go.GetComponent<MeshRenderer>();
            meshRenderer.sharedMaterials = materials.ToArray();

            return;
        }
        #endregion
        #region NumLODLevels method
        public int NumLODLevels(SeasonType season) {
            return 1;
        }
        #endregion
        #region NumSubObjects method
        public int NumSubObjects(int level, SeasonType season) {
            return 1;
        }
        #endregion
        #region MaxDistance method
        public float MaxDistance(int level, SeasonType season) {
            return maxDistance;
        }

        public float MaxDistance(SeasonType season) {
            return maxDistance;
        }
        #endregion
        #endregion
    }
}
