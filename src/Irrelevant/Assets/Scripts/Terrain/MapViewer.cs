/*
 * Runs the per-frame terrain visibility pass for the main camera. UpdateView refreshes the frustum
 * planes, then sets fog and the far clip distance from the season and the camera height. It
 * intersects the four viewport corner rays with the y=0 plane to get a padded ground rectangle and
 * lists the patches in it that pass a viewport, outcode and frustum test. Each listed patch gets
 * an LOD from its squared distance to the camera, inside MapPatch's pre and post visibility calls.
 * Finally it sets the near clip plane from the camera's height above the terrain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain {
    class MapViewer {

        /// <summary>
        /// Extra squares added on each side of a patch footprint before testing it.
        /// </summary>
        const int borderWidthSquares = 1;

        public static MapViewer current;

        Camera Camera = null;

        /// <summary>
        /// Binds to Camera.main once; a later change of main camera is not picked up.
        /// </summary>
        public MapViewer() {
            this.Camera = Camera.main;
        }

        public SMap SMap { set; get; }

        Plane[] frustumPlanes = null;
        Vector2[] visibleArea = new Vector2[4];
        Rect visibleAreaBounds;

        public void UpdateView() {

            // Refreshed every frame from the current map, since GetVisiblePatches and
            // AdjustPatches query it.
            SMap = SMap.Current;

            // TestPatchVisible's final box test reads these planes.
            frustumPlanes = GeometryUtility.CalculateFrustumPlanes(this.Camera);

            // Runs before FindVisibleArea and the patch tests, which read the farClipPlane it
            // sets.
            UpdateFog();

            FindVisibleArea();

            List<SPos> pList = GetVisiblePatches(this.visibleAreaBounds);

            AdjustPatches(pList);

            // The near clip is a tenth of the camera's height above the terrain beneath it,
            // clamped to 0.5 to 100. For example, 200 units up gives 20, and 3 units up gives 0.3,
            // which is raised to 0.5.
            float height = HeightMapManager.GetHeightAtPoint(Camera.transform.position.x, Camera.transform.position.z);
            float dist = Camera.transform.position.y - height;
            float units = dist / 10;
            units = Neutronium.Utils.Clamp(units, 0.5f, 100.0f);
            Camera.nearClipPlane = units;

            Render();
        }

        private void Render() {
        }

        /// <summary>
        /// Casts rays through the bottom-left, top-left, top-right and bottom-right viewport
        /// corners and finds where each meets the y=0 plane. distFromGround is the t that solves
        /// origin.y + t*direction.y = 0. Where there is no usable hit, the corner becomes a point
        /// farClipPlane away along the ray's horizontal direction.
        /// </summary>
        private void FindVisibleArea() {
            Ray[] ray = new Ray[4];
            ray[0] = this.Camera.ViewportPointToRay(new Vector3(0f, 0f, 0f));
            ray[1] = this.Camera.ViewportPointToRay(new Vector3(0f, 1f, 0f));
            ray[2] = this.Camera.ViewportPointToRay(new Vector3(1f, 1f, 0f));
            ray[3] = this.Camera.ViewportPointToRay(new Vector3(1f, 0f, 0f));

            for (int i = 0; i < 4; ++i) {
                // With a zero vertical direction or an origin on the plane, no t is computed and
                // the horizontal projection is used.
                if (-ray[i].origin.y == 0 || ray[i].direction.y == 0) {
                    Vector2 dir = new Vector2(ray[i].direction.x, ray[i].direction.z);
                    dir.Normalize();
                    visibleArea[i] = new Vector2(ray[i].origin.x, ray[i].origin.z) + dir * Camera.farClipPlane;
                } else {
                    float distFromGround = -ray[i].origin.y / ray[i].direction.y;
                    Vector3 pos;
                    // A long hit is capped when it lies beyond the far clip distance. For example,
                    // origin height 100 and direction.y -0.05 give t = 2000; since the ray
                    // direction is unit length, that is 2000 units away, and with a far clip of
                    // 1500 the point moves back to 1500 horizontally.
                    if (distFromGround > 1000) {
                        pos = ray[i].origin + distFromGround * ray[i].direction;
                        if ((pos - ray[i].origin).magnitude > this.Camera.farClipPlane) {
                            Vector2 xd = new Vector2(ray[i].direction.x, ray[i].direction.z);
                            xd.Normalize();
                            Vector2 ve = new Vector2(ray[i].origin.x, ray[i].origin.z) + xd * Camera.farClipPlane;
                            pos = new Vector3(ve.x, 0, ve.y);
                        }
                    } else if (distFromGround < 0) {
                        /// ray is pointing away from the ground. Project a point far out.
                        Vector2 dir = new Vector2(ray[i].direction.x, ray[i].direction.z);
                        dir.Normalize();
                        Vector2 pos2D = new Vector2(ray[i].origin.x, ray[i].origin.z) + dir * Camera.farClipPlane;
                        pos = new Vector3(pos2D.x, 0, pos2D.y);
                    } else {
                        // A t from 0 to 1000 uses the plain intersection, with no far clip cap.
                        pos = ray[i].origin + distFromGround * ray[i].direction;
                    }

                    visibleArea[i] = new Vector2(pos.x, pos.z);
                }
            }

            // Axis-aligned box around the four ground points; the Rect's y axis holds world z.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            for (int i = 0; i < 4; ++i) {
                if (visibleArea[i].x < minX) minX = visibleArea[i].x;
                if (visibleArea[i].y < minY) minY = visibleArea[i].y;
                if (visibleArea[i].x > maxX) maxX = visibleArea[i].x;
                if (visibleArea[i].y > maxY) maxY = visibleArea[i].y;
            }
            visibleAreaBounds = new Rect(minX, minY, maxX - minX, maxY - minY);
            // Rect's xMin and yMin setters keep the max edges fixed. The low edges therefore move
            // out by one square, and the width and height additions that follow push the high
            // edges out by two.
            visibleAreaBounds.xMin -= MapPatch.SquareWidth;
            visibleAreaBounds.yMin -= MapPatch.SquareHeight;
            visibleAreaBounds.width += 2 * MapPatch.SquareWidth;
            visibleAreaBounds.height += 2 * MapPatch.SquareHeight;

        }

        /// <summary>
        /// Converts the rectangle to patch indices by dividing by the patch size in world units,
        /// flooring the low edge and ceiling the high one, then walks the inclusive range. With
        /// patch width P, xMin -0.5P and xMax 2.2P give indices -1 through 3. Each index is scaled
        /// by four to a square position, skipped when off the map, and tested with its footprint
        /// grown by borderWidthSquares.
        /// </summary>
        private List<SPos> GetVisiblePatches(Rect bounds) {
            int x = (int)(Mathf.Floor(bounds.xMin / (MapPatch.WidthInSquares * MapPatch.SquareWidth)));
            int y = (int)(Mathf.Floor(bounds.yMin / (MapPatch.DepthInSquares * MapPatch.SquareHeight)));
            int x2 = (int)(Mathf.Ceil(bounds.xMax / (MapPatch.WidthInSquares * MapPatch.SquareWidth)));
            int y2 = (int)(Mathf.Ceil(bounds.yMax / (MapPatch.DepthInSquares * MapPatch.SquareHeight)));

            List<SPos> pList = new List<SPos>();

            for (int i = x; i <= x2; ++i) {
                for (int j = y; j <= y2; ++j) {
                    int x1 = i * 4;
                    int y1 = j * 4;
                    if (!SMap.OnMap(x1, y1)) continue;

                    if (TestPatchVisible(x1 - 1, y1 - 1, MapPatch.WidthInSquares + borderWidthSquares * 2, MapPatch.DepthInSquares + borderWidthSquares * 2))
                        pList.Add(new SPos(x1, y1));
                }
            }

            return pList;

        }

        /// <summary>
        /// Squares the LOD thresholds once per call, so the comparisons need no square roots. A
        /// patch's LOD is the index of the first threshold that its centre distance is under, or
        /// the array length past all of them. For example, thresholds {100, 300} give LOD 0 at 50,
        /// 1 at 200 and 2 at 400.
        /// </summary>
        private void AdjustPatches(List<SPos> pList) {
            float[] idstances = TerrainGlobalSettings.Instance._MapPatchLODDistances;
            float[] sqrDistances = new float[idstances.Length];
            for (int i = 0; i < sqrDistances.Length; ++i) {
                sqrDistances[i] = idstances[i] * idstances[i];
            }
            Vector3 camPos = this.Camera.transform.position;

            // Every SetVisibleThisFrame call of the frame falls between these two calls.
            MapPatch.OnPreVisibilityTest();
            foreach (SPos sp in pList) {
                // Shifted by half a patch in x and z before the distance is measured.
                Vector3 pos = SMap.SquareToWorld(sp);
                pos.x += MapPatch.WidthInSquares * MapPatch.SquareWidth / 2;
                pos.z += MapPatch.DepthInSquares * MapPatch.SquareHeight / 2;
                float sqrDist = (camPos - pos).sqrMagnitude;
                int lod = 0;
                for (; lod < sqrDistances.Length; ++lod) {
                    if (sqrDist < sqrDistances[lod]) break;
                }
                MapPatch patch = MapPatch.GetPatch(sp);
                patch.SetVisibleThisFrame(lod);
            }
            MapPatch.OnPostVisibilityTest();

        }

        /// <summary>
        /// Tests a rectangle, given in squares and lying at y=0, in stages from cheap to costly. A
        /// corner inside the viewport and nearer than the far clip accepts at once. Rejection
        /// follows when all four corners are beyond the far clip or all four are behind the camera.
        /// </summary>
        private bool TestPatchVisible(int x, int y, int w, int h) {

            float X = x * MapPatch.SquareWidth;
            float W = w * MapPatch.SquareWidth;
            float Z = y * MapPatch.SquareHeight;
            float H = h * MapPatch.SquareHeight;

            Vector3 a = new Vector3(X, 0, Z);
            Vector3 b = new Vector3(X + W, 0, Z);
            Vector3 c = new Vector3(X + W, 0, Z + H);
            Vector3 d = new Vector3(X, 0, Z + H);

            float far = Camera.farClipPlane;

            Vector3 p = this.Camera.WorldToViewportPoint(a);
            if (p.x >= 0 && p.y >= 0 && p.x <= 1 && p.y <= 1 && p.z < far) return true;
            Vector3 p1 = this.Camera.WorldToViewportPoint(b);
            if (p1.x >= 0 && p1.y >= 0 && p1.x <= 1 && p1.y <= 1 && p1.z < far) return true;
            Vector3 p2 = this.Camera.WorldToViewportPoint(c);
            if (p2.x >= 0 && p2.y >= 0 && p2.x <= 1 && p2.y <= 1 && p2.z < far) return true;
            Vector3 p3 = this.Camera.WorldToViewportPoint(d);
            if (p3.x >= 0 && p3.y >= 0 && p3.x <= 1 && p3.y <= 1 && p3.z < far) return true;

            if (p.z > far && p1.z > far && p2.z > far && p3.z > far) return false;
            if (p.z < 0 && p1.z < 0 && p2.z < 0 && p3.z < 0) return false;

            // The whole viewport point of a corner behind the camera is negated before its outcode
            // is taken.
            if (p.z < 0) p = -p;
            if (p1.z < 0) p1 = -p1;
            if (p2.z < 0) p2 = -p2;
            if (p3.z < 0) p3 = -p3;

            // The outcode per corner has bit 1 for left of the viewport, 2 for right, 4 for below
            // and 8 for above.
            int clipMask =
                ((p.x < 0) ? 0x01 : 0x00) |
                ((p.x > 1) ? 0x02 : 0x00) |
                ((p.y < 0) ? 0x04 : 0x00) |
                ((p.y > 1) ? 0x08 : 0x00);

            int clipMask1 =
                ((p1.x < 0) ? 0x01 : 0x00) |
                ((p1.x > 1) ? 0x02 : 0x00) |
                ((p1.y < 0) ? 0x04 : 0x00) |
                ((p1.y > 1) ? 0x08 : 0x00);

            int clipMask2 =
                ((p2.x < 0) ? 0x01 : 0x00) |
                ((p2.x > 1) ? 0x02 : 0x00) |
                ((p2.y < 0) ? 0x04 : 0x00) |
                ((p2.y > 1) ? 0x08 : 0x00);

            int clipMask3 =
                ((p3.x < 0) ? 0x01 : 0x00) |
                ((p3.x > 1) ? 0x02 : 0x00) |
                ((p3.y < 0) ? 0x04 : 0x00) |
                ((p3.y > 1) ? 0x08 : 0x00);

            int commonClipMask = clipMask & clipMask1 & clipMask2 & clipMask3;

            // A bit shared by all four corners puts the whole rectangle beyond that one viewport
            // edge.
            if (commonClipMask != 0) return false; // Nope!

            /// At this point we need to do some more complex checking...

            if ((0x0f & clipMask & clipMask1) == 0) return true; // Inside! Yay!

            // Like the 0 and 1 check above, each pair of adjacent corners that shares no outside
            // bit is accepted as visible.
            if ((0x0f & clipMask1 & clipMask2) == 0) return true; // Inside! Yay!

            if ((0x0f & clipMask2 & clipMask3) == 0) return true; // Inside! Yay!

            if ((0x0f & clipMask3 & clipMask) == 0) return true; // Inside! Yay!

            /// Right, time to get heavy. We're going to do a collision test with the frustum of the camera...

            float height = HeightMapManager.DefaultLandLevel * 2;
            // The last stage uses a box over the rectangle from y=0 up to twice DefaultLandLevel,
            // tested against the planes from UpdateView.
            Vector3 center = new Vector3(X + W / 2, height / 2, Z + H / 2);
            Vector3 size = new Vector3(W, height, H);
            Bounds box = new Bounds(center, size);
            if (GeometryUtility.TestPlanesAABB(frustumPlanes, box)) return true;


            return false;
        }

        /// <summary>
        /// Above the season's fog height, fog is turned off and the far clip is set to 6400. Below
        /// it, the distance is DownViewDist plus the Flat minus Down difference times dirMagnitude,
        /// which gives FlatViewDist when dirMagnitude is 1. That distance is divided by (1 -
        /// h/FogHeight)² + 0.001, where h is the height over DefaultLandLevel. At half the fog
        /// height the divisor is 0.251, so the distance nearly quadruples. Fog density derives from
        /// the result, and the far clip sits 100 beyond it.
        /// </summary>
        private void UpdateFog() {

            // The current season enum, cast to int, indexes SeasonData.Items.
            SeasonData curSeason = SeasonData.Items[(int)CoreGame.GameWorldController.CurrentSeason];

            float camHeight = Camera.transform.position.y;
            camHeight -= HeightMapManager.DefaultLandLevel;
            if (camHeight > curSeason.FogHeight) {
                RenderSettings.fog = false;
                Camera.farClipPlane = 6400f;
            } else {
                Vector3 dir = Camera.transform.forward;

                dir.Normalize();

                float dirMagnitude = 1f; // Because it's normalised... isn't it?
                float newDist = curSeason.DownViewDist + (curSeason.FlatViewDist - curSeason.DownViewDist) * dirMagnitude;
                float heightLoss = camHeight / curSeason.FogHeight;
                heightLoss = 1.0f - heightLoss;
                heightLoss = heightLoss * heightLoss;
                heightLoss += 0.001f;
                newDist = newDist / heightLoss;

                float flogIntensity = SeasonData.FogDistToInstensity(newDist);

                RenderSettings.fogDensity = flogIntensity;

                Camera.farClipPlane = newDist + 100f;
                RenderSettings.fog = true;
            }
        }
    }
}
