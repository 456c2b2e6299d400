/* =======================================================================================
* Description : A static class that does all the work to generate cloud layer as required.
 * Ideally, this will only update when something changes.
 * This class requires that MapPatch is FULLY initialized when used, unlike mostly other
 * functions in MapPatch.
 * 
 * The clouds scroll on the texture overlay. For clouds to scroll, we need to do some math
 * that allows us to scroll with greater than 1.0*gridwidth speed. This is actually very
 * easy : for an observer watching the clouds, the texture overlay is being changed by
 * dx' = (dx + DX(t))%1.0 -->(i) where (dx) is actual displacement of the texture and (x') is
 * what the observer sees. Since we can only mess around with DX, we need to relate it to
 * x' and x. From (i), x' = (x + DX(t))%1.0 + n where (n) is integer multiple of grid width.
 * Thus x' +/- n = (x + DX(t))%1.0 [Noting that (%1.0) takes away (n)]. Now, if we use
 * ((x' + n' + DX(t))%1.0 + n'), n' being integer multiple of grid width we can move around
 * with absolutely no change in the scrolling the observer sees. This is what we use here to
 * scroll even very slow. :)
*/

using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;


namespace Irrelevant.Assets.Scripts.Terrain {
    /// <summary>
    /// Builds the cloud overlay drawn over unexplored map. Materials are created once in the static
    /// constructor and shared by every cloud object, so one Update call per frame drives all of
    /// them.
    /// </summary>
    class CloudLayerHelper {
        const float cloudTextureWidth = 4096f; // texture width for the map of the world view. Should correspond to size of
        // any texture supplied to _MainTex in the shaders

        static Vector2 texOffset = new Vector2();
        /// <summary>
        /// Six (column, row) offsets used for even columns in CalcOverlayData. The row offset is
        /// added to 2*i, so it counts in half-row cloud cells, which is why values run from -1 to
        /// 2.
        /// </summary>
        static int[] evenOffsets = new int[] {0, 2, 
                                              -1, 2,
                                              -1, 1,
                                              -1, 0,
                                              -1, -1,
                                              0, -1};
        /// <summary>
        /// Mirror of evenOffsets for odd columns. Its index plus an offsetType of 0 gives
        /// directions 0-5, while even columns use 6-11.
        /// </summary>
        static int[] oddOffsets = new int[] {0, -1,
                                             1, -1,
                                             1, 0,
                                             1, 1,
                                             1, 2,
                                             0, 2};
        static Material fullCloudMaterial;
        static Material partialCloudMaterial;


        static CloudLayerHelper() {
            // three steps: load, error check, make into material
            fullCloudMaterial = Resources.Load("Materials/Cloud Layer", typeof(Material)) as Material;
            // The assert only reports the problem. A null material would throw on the Material
            // copy below, so the load paths must match assets under Resources.
            MyDebug.Assert(fullCloudMaterial != null, "Resources", "Unable to load cloud material");
            partialCloudMaterial = Resources.Load("Materials/Cloud Layer Masked", typeof(Material)) as Material;
            MyDebug.Assert(partialCloudMaterial != null, "Resources", "Unable to load partial cloud material");

            // have to create new instance so that there are no SetFloat clashes!
            fullCloudMaterial = new Material(fullCloudMaterial);
            partialCloudMaterial = new Material(partialCloudMaterial);
        }

        /// <summary>
        /// Updates cloud material
        /// Call this every frame, but call ONLY ONCE based on current Cloud Global Settings
        /// </summary>
        /// <param name="cam"></param>
        public static void Update(Camera cam, float time) {
            // calculate alpha value
            float y = cam.transform.position.y;
            float alpha = 0f;

            // Clouds are invisible until the camera is 10 units above the cloud layer, then fade
            // in over the next 25 units. For example, with a layer height of 40 and the camera at
            // 62.5, cloudAlphaY is 12.5 and alpha is 0.5.
            float cloudAlphaY = y - (10f + TerrainGlobalSettings.Instance.CloudLayerHeight); // sorta arbitrary!
            if (cloudAlphaY <= 0) {
                alpha = 0;
            } else if (cloudAlphaY >= 25f) {
                alpha = 1f;
            } else {
                // fade in linearly over the transition band
                alpha = cloudAlphaY / 25f;
            }

            // set alpha
            partialCloudMaterial.SetFloat("_Alpha", alpha);
            fullCloudMaterial.SetFloat("_Alpha", alpha);

            // scroll clouds
            texOffset += TerrainGlobalSettings.Instance.CloudScrollRate * time;
            // The offset is wrapped back into about [-1, 1] so it cannot grow without bound and
            // lose float precision. Shifting by a whole texture width does not change what is
            // shown, as the header explains.
            if (texOffset.x > 1)
                texOffset.x -= 1;
            else if (texOffset.x < -1)
                texOffset.x += 1;
            if (texOffset.y > 1)
                texOffset.y -= 1;
            else if (texOffset.y < -1)
                texOffset.y += 1;

            // set in material
            partialCloudMaterial.SetFloat("_UOffset", texOffset.x);
            partialCloudMaterial.SetFloat("_VOffset", texOffset.y);

            fullCloudMaterial.SetFloat("_UOffset", texOffset.x);
            fullCloudMaterial.SetFloat("_VOffset", texOffset.y);
        }


        /// <summary>
        /// Builds a flat quad at cloud height with its corner at worldPos, using the fully clouded
        /// material. It sets no UVs, so the shader must work out its own coordinates.
        /// </summary>
        public static GameObject CreateRectangleObject(Vector3 worldPos, float patchWidth, float patchHeight) {
            float y = TerrainGlobalSettings.Instance.CloudLayerHeight; // the height at which the cloud layer is to be drawn

            // data for the patch is really just 4 vertices.
            Vector3[] vertices = new Vector3[] {
                                                   new Vector3(0,y,0) + worldPos,
                                                   new Vector3(patchWidth,y,0) + worldPos,
                                                   new Vector3(patchWidth,y,patchHeight) + worldPos,
                                                   new Vector3(0,y,patchHeight) + worldPos
                                               };

            // indices describe the triangles
            int[] indices = new int[] { 
                                          0, 2, 1,
                                          0, 3, 2
                                      };

            Mesh m = new Mesh();
            m.vertices = vertices;
            m.SetTriangles(indices, 0);
            m.RecalculateBounds();


            GameObject go = new GameObject();
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = m;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // no shadows
            mr.castShadows = mr.receiveShadows = false;


            mr.sharedMaterial = fullCloudMaterial;

            return go;
        }

        public static GameObject CreateFullPatchObject(MapPatch mp) {
            Vector3 worldPos = SMap.SquareToWorld(mp.Pos); // World position of the patch    

            // 256 is 8 cells of 32. 221.7025 is close to 8 cells of 27.712812, because hex rows
            // are closer together than their width.
            return CreateRectangleObject(worldPos, 256f,  // take bog uneven rows into consideration!
                                        221.7025f);
        }

        /// <summary>
        /// Makes a cloud patch with the supplied data. Parameters are self-explanatory.
        /// The most complex thing here is the mesh generation:<br />
        /// cells without any cloud are not included in the geometry. <br />
        /// There are 2 triangle arrays: 
        ///     1. indices for full cloud cover
        ///     2. indices for partial cloud cover
        /// If no cell has any cloud, the game object gets no mesh.
        /// </summary>
        /// <param name="mp"></param>
        /// <returns></returns>
        public static GameObject CreatePartPatch(MapPatch mp) {
            int[,] ovData = CalcOverlayData(mp);
            Mesh m = CreateMesh(ovData, mp);

            // Create Game Object as required
            GameObject go = new GameObject();

            // A patch with no clouded cell still gets an empty GameObject, so callers always
            // receive an object back.
            if (m != null) {
                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = m;

                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.castShadows = mr.receiveShadows = false;

                // assign shared material !
                Material[] mats = new Material[2];
                // The material order must match the submesh order in CreateMesh: submesh 0 is full
                // cloud and submesh 1 is partial cloud.
                mats[0] = fullCloudMaterial;
                mats[1] = partialCloudMaterial;
                mr.sharedMaterials = mats;
            }

            return go;
        }

        static Mesh CreateMesh(int[,] ovData, MapPatch mp) {
            float y = TerrainGlobalSettings.Instance.CloudLayerHeight; // height at which it is to be made

            int fullCnt = 0;
            int halfCnt = 0;

            for (int i = 0; i < 8; ++i) {
                for (int j = 0; j < 8; ++j) {
                    int val = ovData[i, j];
                    // Two passes are made over the cells: this one counts cells so the arrays can
                    // be sized exactly, and the second one fills them.
                    if (val != -1) { // -1: no cloud
                        if (val == 255) // 255: full cloud
                            fullCnt++;
                        else
                            halfCnt++;
                    }
                }
            }

            // Abort if nothing is to be done
            if (fullCnt + halfCnt == 0)
                return null;

            // Fill up Vertex Data
            int vertexCount = ((fullCnt + halfCnt) * 4);

            Vector3[] vertices = new Vector3[vertexCount];
            Vector2[] uvCoords = new Vector2[vertexCount];

            // triangles
            int[][] triangles = new int[2][];
            triangles[0] = new int[fullCnt * 6];
            triangles[1] = new int[halfCnt * 6];

            int index1 = 0;
            int index2 = 0;

            Vector3 pos = SMap.SquareToWorld(mp.Pos);
            const float cloudSquareWidth = 32f;
            // 27.712812 is 32 * sqrt(3) / 2, the row spacing of the hex grid, so 8 cells span
            // 221.70.
            const float cloudSquareHeight = 27.712812f; // take bog uneven rows into consideration!

            int vertStart = 0;
            for (int i = 0; i < 8; ++i) {
                for (int j = 0; j < 8; ++j) {
                    if (ovData[i, j] == -1)
                        continue;

                    // all vertices and uv's are calculated here!
                    // in ccw starting from top-left
                    float xMin = pos.x + cloudSquareWidth * j;
                    float xMax = xMin + cloudSquareWidth;
                    float zMin = pos.z + cloudSquareHeight * i;
                    float zMax = zMin + cloudSquareHeight;

                    vertices[vertStart] = new Vector3(xMin, y, zMin);
                    vertices[vertStart + 1] = new Vector3(xMax, y, zMin);
                    vertices[vertStart + 2] = new Vector3(xMin, y, zMax);
                    vertices[vertStart + 3] = new Vector3(xMax, y, zMax);

                    // uv now
                    int data = ovData[i, j];
                    // Full cells keep their default (0,0) UVs. Only partial cells look up an edge
                    // direction tile in overlayUVs, so data must be a valid row index there.
                    if (data != 255) {
                        float tMin = TMatManager.overlayUVs[data, 0];
                        float tMax = TMatManager.overlayUVs[data, 1];
                        float vMin = TMatManager.overlayUVs[data, 2];
                        float vMax = TMatManager.overlayUVs[data, 3];

                        uvCoords[vertStart] = new Vector2(tMin, vMin);
                        uvCoords[vertStart + 1] = new Vector2(tMax, vMin);
                        uvCoords[vertStart + 2] = new Vector2(tMin, vMax);
                        uvCoords[vertStart + 3] = new Vector2(tMax, vMax);
                    }

                    // triangle next
                    int[] tris = triangles[0]; int index = index1;
                    if (ovData[i, j] != 255) {
                        tris = triangles[1];
                        index = index2;
                    }

                    // Two triangles per quad, (0,2,1) and (1,2,3), listed in the same order used
                    // by CreateRectangleObject.
                    tris[index++] = vertStart;
                    tris[index++] = vertStart + 2;
                    tris[index++] = vertStart + 1;
                    tris[index++] = vertStart + 1;
                    tris[index++] = vertStart + 2;
                    tris[index++] = vertStart + 3;

                    // tris is compared by reference to find out which running index it came from.
                    // This relies on triangles[0] and triangles[1] being different arrays, even
                    // when both have length zero.
                    if (tris == triangles[0])
                        index1 = index;
                    else
                        index2 = index;

                    vertStart += 4;
                }
            }
            Mesh m = new Mesh();
            m.vertices = vertices;
            m.uv = uvCoords;
            m.subMeshCount = 2;
            m.SetTriangles(triangles[0], 0);
            m.SetTriangles(triangles[1], 1);
            m.RecalculateBounds();

            return m;
        }

        /// <summary>
        /// Returns an 8x8 grid of cells. Each map row covers two cell rows, so the patch holds 4
        /// map rows of 8 squares. The loops also scan one ring of squares beyond the patch so that
        /// partial edges from neighbouring unexplored squares spill into it.
        /// </summary>
        static int[,] CalcOverlayData(MapPatch mp) {
            // -1: no cloud, 255: full cloud, otherwise an overlay direction for partial cloud
            int[,] data = new int[8, 8];
            for (int i = 0; i < 8; ++i)
                for (int j = 0; j < 8; ++j)
                    data[i, j] = -1;

            SPos pos = mp.Pos;
            PlayerKnowledge playerKnowledge = GameController.CurrentPlayer.Knowledge;
            SMap map = SMap.Current;

            for (int i = -1; i < 5; ++i) {
                // predeclare outside k-loop
                int kIncrement = 0;
                int x = pos.X;
                // On odd hex rows the square index is shifted by one, so x steps back and
                // kIncrement brings the column count back into line.
                if (Neutronium.Utils.IsOdd(i + pos.Y)) // start with an odd row
                {
                    kIncrement = 1; // Increment of 1 for odd rows
                    x--;
                }

                for (int j = -1; j < 9; ++j) {
                    // the position within the map.
                    SPos checkPos;
                    // Integer division rounds toward zero, so a negative j + kIncrement needs an
                    // extra -1 to reach the square to the left.
                    if (j + kIncrement < 0) {
                        checkPos = new SPos(x - 1 + (j + kIncrement) / 2, pos.Y + i);
                    } else {
                        checkPos = new SPos(x + (j + kIncrement) / 2,
                                            pos.Y + i);
                    }

                    // isInView indicates whether a cloud should be present at this location.
                    bool isInView = true;
                    // Squares off the map always count as clouded, so the map border stays
                    // covered.
                    if (map.OnMap(checkPos))
                        isInView = !playerKnowledge.Explored(checkPos);

                    if (!isInView)
                        continue;

                    // Mark this position in the patch as fully clouded
                    if (i >= 0 && i < 4 && j >= 0 && j < 8) {
                        // One map row fills two cell rows.
                        data[2 * i, j] = 255;
                        data[2 * i + 1, j] = 255;
                    }

                    int[] offsets = evenOffsets;
                    int offsetType = 6;
                    if (Neutronium.Utils.IsOdd(j + kIncrement)) {
                        offsets = oddOffsets;
                        offsetType = 0;
                    }

                    for (int offsetIndex = 0; offsetIndex < 6; ++offsetIndex) {
                        int kk = (2 * i) + offsets[2 * offsetIndex + 1];
                        int kkk = j + offsets[2 * offsetIndex];

                        if (kkk < 0 || kkk >= 8)
                            continue;
                        if (kk < 0 || kk >= 8)
                            continue;

                        int currentDir = data[kk, kkk];

                        // A fully clouded cell ignores partial edges. Cells written later as 255
                        // overwrite any partial direction already set.
                        if (currentDir == 255)
                            continue;

                        int newDirToSet = (offsetIndex + offsetType);

                        if (currentDir == -1) {
                            data[kk, kkk] = newDirToSet;
                        } else if (TMatManager.dirNeighbours[currentDir, 0] == newDirToSet) {
                            data[kk, kkk] = TMatManager.newDirs[currentDir, 0];
                        } else if (TMatManager.dirNeighbours[currentDir, 1] == newDirToSet) {
                            data[kk, kkk] = TMatManager.newDirs[currentDir, 1];
                        } else {
                            MonoBehaviour.print("Unexpected direction combo " + currentDir +
                                                " with " + offsetIndex);
                        }
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// converts world pos to uv
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        private static Vector2 GetUVForXZ(Vector3 pos) {
            // Maps world x and z to texture coordinates, with one texture width covering 4096
            // world units. For example, x = 2048 gives u = 0.5.
            float u = pos.x / cloudTextureWidth;
            float v = pos.z / cloudTextureWidth;

            return new Vector2(u, v);
        }
    }
}
