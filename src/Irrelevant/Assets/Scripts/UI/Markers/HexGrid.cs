/*
 * Builds the hex grid overlay for map patches in one of two forms, chosen once when the class is
 * first used. Both forms start from 40 hubs, which are small equilateral triangles placed on the
 * points in HexHelper.PatchGridPoints, and join facing hub edges with quad strips. The variable
 * form lifts each hub above sampled terrain heights, runs each strip along a terrain-following
 * line and returns mesh data per patch. The fixed form builds one flat mesh that every patch
 * object shares, placed at a constant height. The static constructor fills hubVerts before either
 * builder runs, and Update fades the fixed grid through a global shader value as the camera rises
 * or sinks.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Settings;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
    /// <summary>
    /// Generates the hex grid overlay that covers the playing field.
    /// </summary>
    /// <remarks>There are two versions of the hex grid. One is a variable grid that fits the terrain and that is
    /// generated for each map patch. The other is a fixed flat grid at a constant height that does not fit the terrain
    /// and that fades in and out with the camera height. The latter is used on the fastest quality setting or when
    /// chosen in the player settings.</remarks>
    class HexGrid
    {
        /// <summary>
        /// Clearance in world units between grid geometry and terrain: hubs sit this far above
        /// their highest sampled point, and strips pass it to the line helper.
        /// </summary>
        private const float minHeightAboveTerrain = 0.4f;

        /// <summary>
        /// Each hub owns 6 mesh vertices, so numHubVerts is 40 × 6 = 240. Only the 4 × 8 hubs
        /// outside the last column and the extra row get their own 3 triangles, so numHubTris is 32
        /// × 3 = 96.
        /// </summary>
        private const int vertsPerHub = 6;
        private const int numHubs = 40;
        private const int numDrawnHubs = 32;
        private const int numHubVerts = 240;
        private const int numHubTris = 96;

        /// <summary>
        /// The speed of fading in and out the fixed grid.
        /// </summary>
        private const float fadeRate = 1.2f;
        /// <summary>
        /// The height on and below which to fade on or off the fixed grid.
        /// </summary>
        private const float FIXED_GRID_ON_HEIGHT = 155, FIXED_GRID_OFF_HEIGHT = 150;
        /// <summary>
        /// The height above the terrain at which to show the fixed grid.
        /// </summary>
        private const float FIXED_GRID_HEIGHT = 20;

        /// <summary>
        /// True if we are using the fixed grid instead of the variable grid.
        /// </summary>
        public static readonly bool UseFixedGrid;

        /// <summary>
        /// The constant vertices that form the basis of the hex grid.
        /// </summary>
        /// <remarks>The Y component holds the world Z coordinate. There are a total of 40 hubs, but note that only 32 are displayed.</remarks>
        private static Vector2[] hubVerts;

        /// <summary>
        /// The current alpha of the fixed grid. It ranges from 0 (off) to 1 (completely on).
        /// </summary>
        private static float fixedGridAlpha = 1;
        /// <summary>
        /// The current direction of fading in or out of the fixed grid (1 = fading in, -1 = fading out, 0 = not fading).
        /// </summary>
        private static int fadeDir;
        /// <summary>
        /// The camera, needed for the fixed grid fade effect.
        /// </summary>
        private static Transform cameraTransform;

        /// <summary>
        /// The mesh for the fixed hex grid that is shared by all map patches.
        /// </summary>
        private static Mesh fixedGridMesh;

        /// <summary>
        /// The hex grid's normal material.
        /// </summary>
        private static Material gridMaterial = (Material) Resources.Load("Materials/HexGrid", typeof(Material));
        /// <summary>
        /// Material for the fixed grid.
        /// </summary>
        private static Material fixedGridMaterial = (Material) Resources.Load("Materials/FixedHexGrid", typeof (Material));

        /// <summary>
        /// Order matters here: hubVerts must be filled before CreateFixedGridMesh reads it through
        /// GetPointsForHubGrid. UseFixedGrid is set only here, so later changes to the player
        /// setting or the quality level do not switch grid forms while the program runs.
        /// </summary>
        static HexGrid()
        {
            CreateHubs(out hubVerts);
            UseFixedGrid = PlayerSettings.Instance.useFixedGrid ||
                           QualityManager.CurrentLevel == QualityManager.QualityLevel.Fastest;
            if (UseFixedGrid)
            {
                CreateFixedGridMesh();
                // Reads Camera.main, so a camera tagged MainCamera must exist by the time HexGrid
                // is first used with the fixed form.
                ResetFixedGridFade();
            }
        }

        /// <summary>
        /// Makes one renderer object for a patch and sets render queue 1982 on both materials on
        /// every call. In the variable form no mesh is assigned here, and the object stays at the
        /// origin, which matches the world-space vertices that CreateMesh produces. In the fixed
        /// form the shared mesh, whose vertices are offsets from the patch position, is moved to
        /// that position at height 20.
        /// </summary>
        public static GameObject CreateGameObject(SPos hex)
        {
            gridMaterial.renderQueue = 1982;
            fixedGridMaterial.renderQueue = 1982;

            GameObject go = new GameObject("Hex Grid " + hex);
            go.transform.position = Vector3.zero;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.castShadows = false;
            mr.receiveShadows = false;
            mr.sharedMaterial = gridMaterial;
            MeshFilter mf = go.AddComponent<MeshFilter>();
            if (UseFixedGrid)
            {
                mf.sharedMesh = fixedGridMesh;
                mr.sharedMaterial = fixedGridMaterial;
                Vector3 pos = SMap.SquareToWorld(hex);
                pos.y = FIXED_GRID_HEIGHT;
                go.transform.position = pos;
            }
            return go;
        }

        /// <summary>
        /// Converts the patch to a world position with SMap.SquareToWorld and builds the variable
        /// mesh there.
        /// </summary>
        public static MapPatchLevel.MeshData CreateMeshForPatch(SPos hex, int terrainLOD)
        {
            Vector3 pos = SMap.SquareToWorld(hex);
            return CreateMesh(pos, terrainLOD);
        }

        /// <summary>
        /// Builds the terrain-fitting grid mesh for one patch. It first gets the 40 hubs from
        /// GetPointsForHubGrid, then appends one strip for each pair of facing hub edges to the
        /// same lists, so strip vertices follow the 240 hub vertices. All positions are in world
        /// space.
        /// </summary>
        public static MapPatchLevel.MeshData CreateMesh(Vector3 worldPos, int terrainLOD)
        {
            // 64 / 4 >> terrainLOD is 16 >> LOD. LOD 0 gives 16, 1 gives 8, 2 gives 4 and 3 gives
            // 2; coarser levels would drop to 1 or 0, which Max raises to 2. The value goes to
            // every height sample and line request.
            int pps = Math.Max(64 / 4 >> terrainLOD, 2);

            float hexGridCenterWidth;
            float terrainTriProb;
            // Per-LOD arguments for the terrain-following line; LOD 4 and above share the default
            // values.
            switch (terrainLOD)
            {
                case 0:
                    hexGridCenterWidth = 1;
                    terrainTriProb = 1;
                    break;
                case 1:
                    hexGridCenterWidth = 2;
                    terrainTriProb = 2;
                    break;
                case 2:
                    hexGridCenterWidth = 3;
                    terrainTriProb = 2;
                    break;
                case 3:
                    hexGridCenterWidth = 6;
                    terrainTriProb = 2;
                    break;
                default:
                    hexGridCenterWidth = 10;
                    terrainTriProb = 2;
                    break;
            }
            List<Vector3> v;
            List<Vector2> uv;
            List<int> t;

            // Create the triangle hub grid
            GetPointsForHubGrid(worldPos, pps, out v, out uv, out t);

            // The triangle strip grid
            for (int y = 0; y < 4; y++)
            {
                // Walks the 4 × 8 hubs that have a neighbour in the next column. Treating +z as
                // up, hubs with (x + y) even point one corner down and get two strips: one to the
                // next hub in the row and one to the hub in the next row. The other hubs get only
                // the strip along the row, so each hub edge that faces another hub is joined once.
                for (int x = 0; x < 8; x++)
                {
                    // Calculate the hub indexes
                    int totalStrips = ((x + y) & 1) == 0 ? 2 : 1;
                    // Hubs take 6 vertices each. above is the first corner (offset 1) of hub (y,
                    // x), and below is the same corner of hub (y, x + 1). For y = 1 and x = 2 this
                    // gives 67 and 73.
                    int above = (y * 9 + x) * 6 + 1;
                    int below = above + 6;
                    for (int stripNum = 0; stripNum < totalStrips; stripNum++)
                    {
                        int p1, p2, p3, p4;
                        // For an upward-pointing hub, its edge from the top corner (offset 1) to
                        // the lower-right corner (offset 2) faces the neighbour's edge from its
                        // upper-left corner (offset 1) to its bottom corner, taken here from the
                        // copy at offset 4.
                        if (totalStrips == 1)
                        {
                            p1 = above;
                            p2 = above + 1;
                            p3 = below;
                            p4 = below + 3;
                        }
                        else
                        {
                            // The first strip of a downward-pointing hub joins its upper-right
                            // corner (offset 2) and bottom corner (offset 3) to the neighbour's
                            // top corner, taken from the copy at offset 5, and to the neighbour's
                            // lower-left corner at offset 3.
                            if (stripNum == 0)
                            {
                                p1 = above + 1;
                                p2 = above + 2;
                                p3 = below + 4;
                                p4 = below + 2;
                            }
                            else
                            {
                                // The second strip goes up a row: above + 54 is the same corner
                                // nine hubs later, which is hub (y + 1, x). Row 3 has no full row
                                // above it, so it uses the extra hubs 36 to 39. There (x + y) is
                                // even only for odd x, so x / 2 maps x = 1, 3, 5, 7 to those four
                                // hubs; x = 1 gives 6 × 36 + 1 = 217.
                                int baseAbove =
                                    y == 3
                                        ? (((vertsPerHub * (numHubs - 4 + x/2)) + 1))
                                        : above + 54;
                                // Joins the lower hub's top edge (offsets 1 and 2) to the upper
                                // hub's bottom edge, pairing left with its offset 3 and right with
                                // its offset 2.
                                p1 = above;
                                p2 = above + 1;
                                p3 = baseAbove + 2;
                                p4 = baseAbove + 1;
                            }
                        }
                        Vector3 p1v = v[p1];
                        Vector3 p2v = v[p2];
                        Vector3 p3v = v[p3];
                        Vector3 p4v = v[p4];

                        // The strip's centre line runs from the midpoint of the near edge to the
                        // midpoint of the far edge. If the helper returns no points, the loop
                        // below still adds one quad straight from edge to edge.
                        Vector3 c1 = (p1v + p2v) / 2;
                        Vector3 c2 = (p3v + p4v) / 2;

                        List<Vector3> line = LineHelper.GetTerrainFollowingLine(c1, c2, minHeightAboveTerrain,
                                                                                hexGridCenterWidth, terrainTriProb, pps);

                        // Half the near edge, flattened to the XZ plane, gives each line point a
                        // left and a right vertex, so the strip keeps the edge's width at the
                        // point's height. Each pair copies the UVs of p1 and p2, so the texture
                        // across the strip matches the hub edge.
                        Vector3 channel = (p2v - p1v) / 2;
                        channel.y = 0;
                        Vector2 uv1 = uv[p1];
                        Vector2 uv2 = uv[p2];

                        // The strip starts on the existing hub vertices p1 and p2 and ends on p3
                        // and p4, so its ends are shared with the hubs. A line of n points yields
                        // n + 1 quads and 2n new vertices.
                        int prevAbove = p1;
                        int prevBelow = p2;
                        int nextIndex = v.Count;
                        for (int k = 0; k <= line.Count; k++)
                        {
                            int above2, below2;
                            if (k == line.Count)
                            {
                                above2 = p3;
                                below2 = p4;
                            }
                            else
                            {
                                above2 = nextIndex++;
                                below2 = nextIndex++;
                                v.Add(line[k] - channel);
                                v.Add(line[k] + channel);
                                uv.Add(uv1);
                                uv.Add(uv2);
                            }
                            // Two triangles per quad, from the previous pair to the current pair.
                            // The vertex on the p1 side of each pair is listed first.
                            t.Add(prevAbove);
                            t.Add(above2);
                            t.Add(below2);
                            t.Add(prevAbove);
                            t.Add(below2);
                            t.Add(prevBelow);
                            prevAbove = above2;
                            prevBelow = below2;
                        }
                    }
                }
            }

            MapPatchLevel.MeshData output = new MapPatchLevel.MeshData();
            output.vertices = v.ToArray();
            output.uv = uv.ToArray();
            // Normals are left as zero vectors.
            output.normals = new Vector3[v.Count];
            output.SetTriangles(t.ToArray(), 0);
            return output;
        }

        /// <summary>
        /// Updates the fixed grid settings.
        /// </summary>
        /// <param name="time">Elapsed time since last call.</param>
        public static void Update(float time)
        {
            // Does nothing unless the grid is shown and the fixed form is in use. Each call either
            // advances a running fade or, when no fade is running, checks the camera height to
            // start one, never both. A fade in progress therefore finishes even if the camera
            // moves back.
            if (PlayerSettings.Instance.showHexGrid && UseFixedGrid)
            {
                if (fadeDir != 0)
                {
                    // At fadeRate 1.2 a full fade takes about 0.83 seconds; for example, 0.5 s
                    // into a fade-in alpha is 0.6. Reaching either end clamps alpha and stops the
                    // fade.
                    fixedGridAlpha += time*fadeRate*fadeDir;
                    if (fixedGridAlpha <= 0)
                    {
                        fixedGridAlpha = 0;
                        fadeDir = 0;
                    }
                    else if (fixedGridAlpha >= 1)
                    {
                        fixedGridAlpha = 1;
                        fadeDir = 0;
                    }
                    Shader.SetGlobalFloat("_FixedGridAlpha", fixedGridAlpha);
                }
                else
                {
                    // This is the camera's absolute world y, not its height above the terrain.
                    float height = cameraTransform.position.y;
                    // FIXED_GRID_ON_HEIGHT (155) and FIXED_GRID_OFF_HEIGHT (150) are camera heights
                    // above which or below which to fade the grid in or out, respectively.
                    if (fixedGridAlpha == 0 && height > FIXED_GRID_ON_HEIGHT)
                    {
                        // A fade-in starts only from alpha exactly 0, and heights between 150 and
                        // 155 start nothing, so small camera moves around one threshold do not
                        // toggle the grid. For example, rising from 140 to 160 starts a fade-in at
                        // 160.
                        fadeDir = 1;
                    }
                    else if (height < FIXED_GRID_OFF_HEIGHT)
                    {
                        fadeDir = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the fixed grid to be faded in or out depending on the position of the camera.
        /// </summary>
        public static void ResetFixedGridFade()
        {
            // Caches the main camera for Update and snaps alpha straight to 1 above 155, or to 0
            // otherwise, with no transition, then cancels any running fade. A camera between 150
            // and 155 gets 0, and Update leaves it there until the camera rises above 155.
            cameraTransform = Camera.main.transform;
            if (cameraTransform.position.y > FIXED_GRID_ON_HEIGHT)
            {
                fixedGridAlpha = 1;
            }
            else
            {
                fixedGridAlpha = 0;
            }
            Shader.SetGlobalFloat("_FixedGridAlpha", fixedGridAlpha);
            fadeDir = 0;
        }

        /// <summary>
        /// Produces the 40 hubs of one patch at worldPos with 6 vertices each; hub h owns indices
        /// 6h to 6h + 5. In order these are the centre, the three corners, a second copy of the
        /// third corner and a second copy of the first corner. The copies let the same position
        /// carry a different UV. Hubs in the last column and the extra row get no triangles and
        /// only serve as strip ends.
        /// </summary>
        private static void GetPointsForHubGrid(Vector3 worldPos, int pps, out List<Vector3> mVerts, out List<Vector2> mUVs,
                                        out List<int> mTris)
        {
            mVerts = new List<Vector3>(numHubVerts);
            mUVs = new List<Vector2>(numHubVerts);
            mTris = new List<int>(numHubTris*3);
            // The hub grid
            int nextIndex = 0;
            for (int y = 0; y < 5; y++)
            {
                // Rows 0 to 3 have 9 hubs and row 4 only the 4 extra hubs, 40 in all. hubVerts
                // stores 4 points per hub, hence the index × 4.
                int total = y == 4 ? 4 : 9;
                for (int x = 0; x < total; x++)
                {
                    int index = (y*9 + x)*4;
                    Vector2 dXZ = hubVerts[index];
                    Vector3 p1 = new Vector3(worldPos.x + dXZ.x, 0, worldPos.z + dXZ.y);
                    dXZ = hubVerts[index + 1];
                    Vector3 p2 = new Vector3(worldPos.x + dXZ.x, 0, worldPos.z + dXZ.y);
                    dXZ = hubVerts[index + 2];
                    Vector3 p3 = new Vector3(worldPos.x + dXZ.x, 0, worldPos.z + dXZ.y);
                    dXZ = hubVerts[index + 3];
                    Vector3 p4 = new Vector3(worldPos.x + dXZ.x, 0, worldPos.z + dXZ.y);

                    float h1 = HeightMapManager.GetHeightAtPoint(p1.x, p1.z, pps);
                    float h2 = HeightMapManager.GetHeightAtPoint(p2.x, p2.z, pps);
                    float h3 = HeightMapManager.GetLimitedHeightAtPoint(p3.x, p3.z, pps);
                    float h4 = HeightMapManager.GetLimitedHeightAtPoint(p4.x, p4.z, pps);
                    // The hub is kept flat at one height: the highest of the four samples plus
                    // minHeightAboveTerrain, because the later Max calls only raise h to
                    // max(h1..h4) + 0.4. For samples 3, 5, 4 and 2 the hub sits at 5.4.
                    float h = Math.Max(h4, Math.Max(h3, Math.Max(h2, h1)));
                    h = Math.Max(h, h1 + minHeightAboveTerrain);
                    h = Math.Max(h, h2 + minHeightAboveTerrain);
                    h = Math.Max(h, h3 + minHeightAboveTerrain);
                    h = Math.Max(h, h4 + minHeightAboveTerrain);
                    p1.y = p2.y = p3.y = p4.y = h;
                    mVerts.Add(p1);
                    mVerts.Add(p2);
                    mVerts.Add(p3);
                    mVerts.Add(p4);
                    mVerts.Add(p4);
                    mVerts.Add(p2);
                    mUVs.Add(new Vector2(0.5f, 0));
                    mUVs.Add(Vector2.zero);
                    mUVs.Add(new Vector2(1, 0));
                    mUVs.Add(Vector2.zero);
                    mUVs.Add(new Vector2(1, 0));
                    mUVs.Add(new Vector2(1, 0));
                    // Three triangles fan from the centre: centre, first corner, second corner;
                    // centre, second corner, third corner; and centre, third-corner copy, first
                    // corner.
                    if (x != 8 && y != 4)
                    {
                        mTris.Add(nextIndex);
                        mTris.Add(nextIndex + 1);
                        mTris.Add(nextIndex + 2);
                        mTris.Add(nextIndex);
                        mTris.Add(nextIndex + 2);
                        mTris.Add(nextIndex + 3);
                        mTris.Add(nextIndex);
                        mTris.Add(nextIndex + 4);
                        mTris.Add(nextIndex + 1);
                    }
                    nextIndex += 6;
                }
            }
        }

        /// <summary>
        /// Creates the vertexes and triangles for the fixed hex grid mesh.
        /// </summary>
        /// <param name="mVerts">The vertexes of the mesh, set here.</param>
        /// <param name="mUVs">The texture coordinates of the mesh, set here.</param>
        /// <param name="mTris">The triangle vertex indexes, set here.</param>
        /// <remarks>Does the same thing as GetPointsForHubGrid without heights.</remarks>
        private static void GetPointsForHubGrid(out List<Vector3> mVerts, out List<Vector2> mUVs, out List<int> mTris)
        {
            mVerts = new List<Vector3>(numHubVerts);
            mUVs = new List<Vector2>(numHubVerts);
            mTris = new List<int>(numHubTris * 3);
            // The hub grid
            int nextIndex = 0;
            for (int y = 0; y < 5; y++)
            {
                int total = y == 4 ? 4 : 9;
                for (int x = 0; x < total; x++)
                {
                    int index = (y * 9 + x) * 4;
                    Vector2 dXZ = hubVerts[index];
                    // Positions are offsets from the patch position at height 0, so one mesh can
                    // be placed at each patch through its transform.
                    Vector3 p1 = new Vector3(dXZ.x, 0, dXZ.y);
                    dXZ = hubVerts[index + 1];
                    Vector3 p2 = new Vector3(dXZ.x, 0, dXZ.y);
                    dXZ = hubVerts[index + 2];
                    Vector3 p3 = new Vector3(dXZ.x, 0, dXZ.y);
                    dXZ = hubVerts[index + 3];
                    Vector3 p4 = new Vector3(dXZ.x, 0, dXZ.y);
                    mVerts.Add(p1);
                    mVerts.Add(p2);
                    mVerts.Add(p3);
                    mVerts.Add(p4);
                    mVerts.Add(p4);
                    mVerts.Add(p2);
                    mUVs.Add(new Vector2(0.5f, 0));
                    mUVs.Add(Vector2.zero);
                    mUVs.Add(new Vector2(1, 0));
                    mUVs.Add(Vector2.zero);
                    mUVs.Add(new Vector2(1, 0));
                    mUVs.Add(new Vector2(1, 0));
                    if (x != 8 && y != 4)
                    {
                        mTris.Add(nextIndex);
                        mTris.Add(nextIndex + 1);
                        mTris.Add(nextIndex + 2);
                        mTris.Add(nextIndex);
                        mTris.Add(nextIndex + 2);
                        mTris.Add(nextIndex + 3);
                        mTris.Add(nextIndex);
                        mTris.Add(nextIndex + 4);
                        mTris.Add(nextIndex + 1);
                    }
                    nextIndex += 6;
                }
            }
        }

        /// <summary>
        /// Creates the fixed hub vertexes for the hex grid, hubVerts.
        /// </summary>
        private static void CreateHubs(out Vector2[] verts)
        {
            // HexCenterWidth W is half the configured grid line width.
            float HexCenterWidth = UISettings.Instance.HexGridWidth/2;
            // 0.866 = sqrt(3)/2
            float a = Mathf.Sin(Mathf.PI/3);
            float b = Mathf.Sin(Mathf.PI/6);
            // longEdge = W·tan 30° and shortEdge = W·√3 − longEdge = 2·longEdge. This puts all
            // three corners 2W/√3 from the hub point and 2W apart: an equilateral triangle whose
            // side equals the grid width. For a width of 2, W = 1, longEdge ≈ 0.577 and shortEdge
            // ≈ 1.155.
            float longEdge = b*HexCenterWidth/a;
            float shortEdge = a*HexCenterWidth/b - longEdge;

            verts = new Vector2[numHubs*4];
            int nextIndex = 0;
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 9; x++)
                {
                    int index = y*9 + x;
                    float xc = HexHelper.PatchGridPoints[index].x, yc = HexHelper.PatchGridPoints[index].z;
                    // Hubs with (x + y) even point one corner toward −z and two toward +z, and the
                    // others are flipped, so neighbouring hubs alternate. The strip code's offsets
                    // depend on the corner order written here.
                    bool down = ((x + y) & 1) == 0;

                    verts[nextIndex++] = new Vector2(xc, yc);
                    if (down)
                    {
                        verts[nextIndex++] = new Vector2(xc - HexCenterWidth, yc + longEdge);
                        verts[nextIndex++] = new Vector2(xc + HexCenterWidth, yc + longEdge);
                        verts[nextIndex++] = new Vector2(xc, yc - shortEdge);
                    }
                    else
                    {
                        verts[nextIndex++] = new Vector2(xc, yc + shortEdge);
                        verts[nextIndex++] = new Vector2(xc + HexCenterWidth, yc - longEdge);
                        verts[nextIndex++] = new Vector2(xc - HexCenterWidth, yc - longEdge);
                    }

                }
            }
            // The four extra hubs all point one corner toward +z and take their positions from
            // PatchGridPoints 36 to 39.
            for (int x = numHubs - 4; x < numHubs; x++)
            {
                float xc = HexHelper.PatchGridPoints[x].x, yc = HexHelper.PatchGridPoints[x].z;
                verts[nextIndex++] = new Vector2(xc, yc);
                verts[nextIndex++] = new Vector2(xc, yc + shortEdge);
                verts[nextIndex++] = new Vector2(xc + HexCenterWidth, yc - longEdge);
                verts[nextIndex++] = new Vector2(xc - HexCenterWidth, yc - longEdge);
            }
        }

        /// <summary>
        /// Creates the fixed hex grid mesh that is shared by all map patches.
        /// </summary>
        private static void CreateFixedGridMesh()
        {
            List<Vector3> mVerts;
            List<Vector2> mUVs;
            List<int> mTris;
            // Uses the same hub pairing as CreateMesh but joins each pair of facing edges with a
            // single quad built only from hub vertices, so no vertices are added.
            GetPointsForHubGrid(out mVerts, out mUVs, out mTris);
            // The triangle strip grid
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    // Calculate the hub indexes
                    int totalStrips = ((x + y) & 1) == 0 ? 2 : 1;
                    int above = (y * 9 + x) * 6 + 1;
                    int below = above + 6;
                    for (int stripNum = 0; stripNum < totalStrips; stripNum++)
                    {
                        int p1, p2, p3, p4;
                        if (totalStrips == 1)
                        {
                            p1 = above;
                            p2 = above + 1;
                            p3 = below;
                            p4 = below + 3;
                        }
                        else
                        {
                            if (stripNum == 0)
                            {
                                p1 = above + 1;
                                p2 = above + 2;
                                p3 = below + 4;
                                p4 = below + 2;
                            }
                            else
                            {
                                int baseAbove =
                                    y == 3
                                        ? (((vertsPerHub*(numHubs - 4 + x/2)) + 1))
                                        : above + 54;
                                p1 = above;
                                p2 = above + 1;
                                p3 = baseAbove + 2;
                                p4 = baseAbove + 1;
                            }
                        }
                        // Triangles (p1, p3, p4) and (p1, p4, p2), the same order CreateMesh uses
                        // for a strip with no intermediate points.
                        mTris.Add(p1);
                        mTris.Add(p3);
                        mTris.Add(p4);
                        mTris.Add(p1);
                        mTris.Add(p4);
                        mTris.Add(p2);
                    }
                }
            }
            Mesh m = new Mesh();
            m.vertices = mVerts.ToArray();
            m.uv = mUVs.ToArray();
            m.triangles = mTris.ToArray();
            m.RecalculateBounds();
            fixedGridMesh = m;
        }
    }
}
