/*
 * Draws one pulsing hexagonal ring over a map square. Each marker is built once with its own mesh
 * and its own copy of a shared template material, and it starts inactive. InitForSquare points it
 * at a square, colours it by style and fits the ring's vertices to the terrain there. Update then
 * pulses its alpha and raises it with the camera's height above that square, and Deactivate hides
 * it.
 */
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
    /// <summary>
    /// Visual marker for UI stuff. Appears as a hexagon with triangular divets at the edge for each corner.
    /// </summary>
    class HexMarker
    {
        private const float fadeSpeed = 3;
        private const float maxAlpha = 0.75f;

        /// <summary>
        /// Shared by all markers only to give each game object a distinct name.
        /// </summary>
        private static int count = 0;

        public SPos MapPos;
        public MarkerManager.MarkerStyle Style;

        private GameObject gameObject;
        private Mesh mesh;
        private Material material;
        /// <summary>
        /// Accumulated time value driving the pulsing alpha.
        /// </summary>
        private float alpha;
        /// <summary>
        /// High detail terrain height right to the center.
        /// </summary>
        private float centerHeight;

        private static Material hexMarkerMat;

        /// <summary>
        /// Each marker copies the template material, so colour and alpha set on one marker leave
        /// the others unchanged; the template is created on first construction. MapPos (−1, −1) and
        /// style Num hold until InitForSquare is called.
        /// </summary>
        public HexMarker()
        {
            gameObject = new GameObject("Hex Marker " + count);
            count++;
            mesh = CreateMesh();
            MeshFilter mf = gameObject.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            if (hexMarkerMat == null)
                InitMaterial();
            material = new Material(hexMarkerMat);
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            gameObject.SetActive(false);
            MapPos = new SPos(-1, -1);
            Style = MarkerManager.MarkerStyle.Num;
        }

        public void Deactivate()
        {
            gameObject.SetActive(false);
        }

        public bool IsActive()
        {
            return gameObject.activeSelf;
        }

        internal void InitForSquare(SPos pos, MarkerManager.MarkerStyle style)
        {
            Style = style;
            MapPos = pos;
            Vector3 posWorld = SMap.SquareCenterToWorld(pos);
            // This height of 15 holds only until the next Update, which sets y from the camera
            // height.
            posWorld.y = 15;
            gameObject.transform.position = posWorld;
            gameObject.SetActive(true);
            switch (style)
            {
                case MarkerManager.MarkerStyle.Selection:
                    material.color = Color.green;
                    break;
                case MarkerManager.MarkerStyle.MoveTarget:
                case MarkerManager.MarkerStyle.ActivePath:
                    material.color = Color.red;
                    break;
                case MarkerManager.MarkerStyle.ActivePath2:
                    material.color = Color.magenta;
                    break;
                case MarkerManager.MarkerStyle.InactivePath:
                    material.color = Color.gray;
                    break;
                case MarkerManager.MarkerStyle.InactivePath2:
                    material.color = Color.Lerp(Color.gray, Color.white, 0.5f);
                    break;
                default:
                    Debugging.MyDebug.Error("UI", "Unsupported style for hex marker " + style.ToString());
                    material.color = Color.magenta;
                    break;
            }
            // Resets the pulse clock. Update recomputes _Alpha from it, so the 0 written here
            // lasts until the first Update.
            alpha = 0;
            material.SetFloat("_Alpha", alpha);
            FitMeshToTerrain();
        }

        /// <summary>
        /// The pulse is 0.5 + 0.4·cos(sin(3a) + 3a), where a grows by 3 per second. _Alpha
        /// therefore stays between 0.1 and 0.9, starting at 0.9 when a is 0. The height is the
        /// camera's height above the terrain at the square centre, clamped to 5..1000 and divided
        /// by 50, so y lies between 0.1 and 20. For example, a camera at 300 over terrain at 50
        /// gives 250 and y = 5.
        /// </summary>
        public void Update(float deltaTime, float cameraHeight)
        {
            alpha += deltaTime*fadeSpeed;
            float a = alpha;

            float alphaCos = Mathf.Cos(Mathf.Sin(a*fadeSpeed)+a*fadeSpeed);
            alphaCos = 0.5f + 0.4f*alphaCos;
            material.SetFloat("_Alpha", alphaCos);

            cameraHeight -= centerHeight;

            const float minHeight = 5;
            const float maxHeight = 1000;
            if (cameraHeight < minHeight)
                cameraHeight = minHeight;
            else if (cameraHeight > maxHeight)
                cameraHeight = maxHeight;
            // Interploate target height
            float t = cameraHeight*(1/50f);

            // The mesh vertices already hold absolute terrain heights, so this y lifts the whole
            // ring above the terrain.
            Vector3 pos = gameObject.transform.position;
            pos.y = t;
            gameObject.transform.position = pos;
        }

        /// <summary>
        /// Shifts the vertices to fit the terrain under it, and stores the new mesh and terrain height in variables.
        /// </summary>
        private void FitMeshToTerrain()
        {
            // Vertex x and z are offsets from the square centre and stay untouched. Only y is
            // replaced, by the terrain height at the vertex's world position, so the same mesh can
            // be refitted when the marker moves to another square.
            Vector3 gameWorldC = SMap.SquareCenterToWorld(MapPos);
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 p = v[i];
                p += gameWorldC;
                float h = HeightMapManager.GetHeightAtPoint(p.x, p.z);
                v[i].y = h;
            }
            mesh.vertices = v;
            mesh.RecalculateBounds();

            Vector3 posWorld = SMap.SquareCenterToWorld(MapPos);
            // Update uses centerHeight to turn the camera height into height above this square.
            centerHeight = HeightMapManager.GetHeightAtPoint(posWorld.x, posWorld.z);
        }

        /// <summary>
        /// Creates a hex mesh centered at the game world origin.
        /// </summary>
        private static Mesh CreateMesh()
        {
            // sideLen = 64 / (2·cos 30°) ≈ 36.95, the corner distance of a hex 64 across its
            // flats. The inner ring is 4 units smaller, so the mesh is a hexagonal band 4 units
            // wide at the corners.
            float sideLen = 64/(2*Mathf.Cos(0.5235988f));
            float largeR = sideLen;
            float smallR = sideLen - 4;

            // Corners are placed every 60°, starting at +z and turning toward +x, with x = r·sin
            // and z = r·cos. Each corner has an outer vertex at largeR and an inner one at smallR
            // on the same ray.
            Vector3 centerBottom = new Vector3(0, 0, largeR);
            Vector3 centerTop = new Vector3(0, 0, smallR);

            var cos = Mathf.Cos(1.0471976f);
            var sin = Mathf.Sin(1.0471976f);
            Vector3 outerBottom = new Vector3(largeR*sin, 0, largeR*cos);
            Vector3 innerBottom = outerBottom*smallR/largeR;

        cos = Mathf.Cos(2.0943952f);
        sin = Mathf.Sin(2.0943952f);
        Vector3 outer2Bottom = new Vector3(largeR*sin, 0, largeR*cos);
            Vector3 inner2Bottom = outer2Bottom*smallR/largeR;

            Vector3 outerTop = new Vector3(0, 0, -largeR);
            Vector3 innerTop = new Vector3(0, 0, -smallR);

        cos = Mathf.Cos(4.1887903f);
        sin = Mathf.Sin(4.1887903f);
        Vector3 outer3Bottom = new Vector3(largeR*sin, 0, largeR*cos);
            Vector3 inner3Bottom = outer3Bottom*smallR/largeR;

        cos = Mathf.Cos(5.2359877f);
        sin = Mathf.Sin(5.2359877f);
        Vector3 outer4Bottom = new Vector3(largeR*sin, 0, largeR*cos);
            Vector3 inner4Bottom = outer4Bottom*smallR/largeR;

            // Vertices come in (outer, inner) pairs at indices 2k and 2k + 1. Each pair is joined
            // to the next with two triangles, and the last pair wraps back to 0 and 1, giving 12
            // triangles around the ring.
            int[] triangles =
            {
                0,
                2,
                3,
                0,
                3,
                1,
                2,
                4,
                5,
                2,
                5,
                3,
                4,
                6,
                7,
                4,
                7,
                5,
                6,
                8,
                9,
                6,
                9,
                7,
                8,
                10,
                11,
                8,
                11,
                9,
                10,
                0,
                1,
                10,
                1,
                11
            };

            Vector3[] vertices =
            {
                centerBottom,
                centerTop,
                outerBottom,
                innerBottom,
                outer2Bottom,
                inner2Bottom,
                outerTop,
                innerTop,
                outer3Bottom,
                inner3Bottom,
                outer4Bottom,
                inner4Bottom
            };

            Mesh mesh = new Mesh();
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            // Marked dynamic because FitMeshToTerrain rewrites the vertices each time the marker
            // is placed.
            mesh.MarkDynamic();

            return mesh;
        }

        private static void InitMaterial()
        {
            // Template material only, copied by each marker's constructor; 0.5 is its starting
            // _Alpha.
            var shader = Shader.Find("Unlit/Colored Fadable");
            hexMarkerMat = new Material(shader);
            hexMarkerMat.SetFloat("_Alpha", 0.5f);
        }
    }
}
