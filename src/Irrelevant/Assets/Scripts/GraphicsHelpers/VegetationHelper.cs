/*
 * Prepares a vegetation mesh for billboarding by collapsing each polygon of one submesh onto its
 * center. GetPolygonCenters groups the submesh's triangles into polygons through shared vertices
 * and returns, for every vertex, the average position of its polygon's vertices.
 * PrepMeshForBillboarding then moves each vertex of that submesh to its center, stores the
 * vertex's former x and z offset from the center in uv2, writes the center into the normal, and
 * writes the arrays back to the mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;

using Neutronium;

namespace Irrelevant.Assets.Scripts.GraphicsHelpers
{
    static public class VegetationHelper
    {
        //  Could replace this with a master field populated async but that way it'll be tied to
        //  the minimap view. Probably no problem
        public static Vector3[] GetPolygonCenters(Mesh m, int subMesh, string meshName)
        {
            // Polygon 0 is reserved as the unassigned marker, with a zero sum and a count of 1, so
            // vertices the submesh never uses get Vector3.zero as their center.
            Vector3[] vertices = m.vertices;
            int[] indices = m.GetTriangles(subMesh);

            int numVertices = vertices.Length;
            int numPolygons = indices.Length / 3;

            //  Try and group the vertices into triangles, use accumulation to find
            //  the center
            int[] ploygonIdx = new int[numVertices];
            //  Just knobbing around
            //
            List<Pair<Vector3, int>> centers = new List<Pair<Vector3, int>>();
            centers.Add(new Pair<Vector3, int>(Vector3.zero, 1));

            for (int i = 0; i < numPolygons * 3; i += 3)
            {
                int a = indices[i];
                int b = indices[i + 1];
                int c = indices[i + 2];

                int polyA = ploygonIdx[a];
                int polyB = ploygonIdx[b];
                int polyC = ploygonIdx[c];

                // A triangle joins the polygon of its first already-assigned vertex, checked in
                // the order a, b, c, and the assertions log when its vertices belong to different
                // polygons. For example, triangles (0,1,2) then (0,2,3) first create polygon 1
                // from three vertices and then add vertex 3, so the center is the average of all
                // four corners.
                int polyUsed = polyA;
                if (polyUsed == 0)
                {
                    polyUsed = polyB;
                    if (polyUsed == 0)
                    {
                        polyUsed = polyC;
                    }
                }
                //  Check for absurd assonance
                //
                MyDebug.Assert(polyUsed == 0 || polyB == 0 || polyUsed == polyB, "Vert in more than one polygon " + meshName);
                MyDebug.Assert(polyUsed == 0 || polyC == 0 || polyUsed == polyC, "Vert in more than one polygon " + meshName);

                if (polyUsed == 0)
                {
                    //  use New polygon
                    //
                    polyUsed = centers.Count;
                    Pair<Vector3, int> cp = new Pair<Vector3, int>(vertices[a] + vertices[b] + vertices[c], 3);
                    centers.Add(cp);
                    //  New entry
                    //
                    ploygonIdx[a] = polyUsed;
                    ploygonIdx[b] = polyUsed;
                    ploygonIdx[c] = polyUsed;

                    //  Update its reference position to be the midpoint
                    //  of these three (not necc CoM but fine)
                }
                else
                {
                    Pair<Vector3, int> cp = centers[polyUsed];

                    if (polyA == 0)
                    {
                        cp.first += vertices[a];
                        cp.second++;
                        ploygonIdx[a] = polyUsed;
                    }

                    if (polyB == 0)
                    {
                        cp.first += vertices[b];
                        cp.second++;
                        ploygonIdx[b] = polyUsed;
                    }

                    if (polyC == 0)
                    {
                        cp.first += vertices[c];
                        cp.second++;
                        ploygonIdx[c] = polyUsed;
                    }
                }
            }

            //  Convert centers to a straight array
            Vector3[] finialCenters = new Vector3[centers.Count];
            for (int i = 0; i < finialCenters.Length; i++)
            {
                // Each shared vertex was added only once, so dividing by the count averages
                // distinct vertices rather than triangle corners.
                finialCenters[i] = centers[i].first / (float)centers[i].second;
            }

            //  Give each vertex a center
            Vector3[] bShip = new Vector3[numVertices];
            for (int i = 0; i < numVertices; i++)
            {
                Vector3 center = finialCenters[ploygonIdx[i]];
                bShip[i] = center;
            }

            return bShip;
        }

        /// <summary>
        /// Only vertices referenced by this submesh are changed; the others keep their positions,
        /// normals and any existing uv2. Missing or mismatched uv2 and normal arrays are replaced
        /// with zeroed ones.
        /// </summary>
        public static void PrepMeshForBillboarding(Mesh m, int subMesh, string meshName)
        {
            Vector3[] vertices = m.vertices;
            bool[] needsCenter = new bool[vertices.Length];

            int[] indices = m.GetTriangles(subMesh);
            for (int i = 0; i < indices.Length; i++)
            {
                needsCenter[indices[i]] = true;
            }

            Vector3[] polyCenters = GetPolygonCenters(m, subMesh, meshName);
            Vector2[] uv2 = m.uv2;
            if (uv2 == null || uv2.Length != vertices.Length)
            {
                uv2 = new Vector2[vertices.Length];
            }
            Vector3[] normals = m.normals;
            if (normals == null || normals.Length != vertices.Length)
            {
                normals = new Vector3[vertices.Length];
            }

            for (int i = 0; i < vertices.Length; i++)
            {
                if (!needsCenter[i]) continue;

                // The y component of the offset is dropped, so uv2 holds only the horizontal
                // offset from the center.
                Vector3 dist = vertices[i] - polyCenters[i];
                Vector2 distAxis = new Vector2(dist.x, dist.z);

                uv2[i] = distAxis;

                vertices[i] = polyCenters[i];
                // The normal receives the center position, not a direction.
                normals[i] = polyCenters[i];
            }

            m.vertices = vertices;
            m.uv2 = uv2;
            m.normals = normals;
            // Bounds are recalculated because every processed vertex has moved to its center.
            m.RecalculateBounds();
        }
    }
}
