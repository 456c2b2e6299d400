/*
 * Builds terrain-hugging geometry for map markers and manages the pooled marker objects drawn on
 * the map. LineHelper samples the terrain height field to place a polyline between two points, and
 * to fill caller-owned vertex, UV and index lists with straight, arc-shaped or Hermite-spline
 * ribbon strips whose edges are lifted wherever they cross a terrain grid line. MarkerManager is
 * the static entry point for showing and hiding hex, path, selection and success/failure markers.
 * It recycles hex and arrow markers through free lists and, once per frame, passes the main camera
 * height to active markers and to the patch systems. OrderFeedbackMarker chains its texture
 * animation, a delay timer and a colour fade so that one InitForSquare call plays a pulse and then
 * hides the marker.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Neutronium;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
    /// <summary>
    /// Static geometry helpers. Each mesh method appends to the verts, uvs and tris lists it is
    /// given and takes its first new index from verts.Count, so several segments can share one set
    /// of lists.
    /// </summary>
    static class LineHelper
    {
        /// <summary>
        /// Cell sizes of the terrain grid on X and Z. They are used only to turn a coordinate into
        /// a band index with Mathf.Floor.
        /// </summary>
        const float SQUARE_SIZE_X = 4;
        const float SQUARE_SIZE_Z = 3.4641016f;

        /// <summary>
        /// Returns only the intermediate bend points of a line from start to end, never start or
        /// end themselves. A range [stepMin, stepMax] of slopes from the last emitted point is
        /// narrowed at each terrain sample, and a new point is emitted when a sample's range
        /// reaches outside it.
        /// </summary>
        public static List<Vector3> GetTerrainFollowingLine( Vector3 start, Vector3 end, float minAboveTerrain, float maxAboveTerrain, float stepLength, int terrainPPS )
        {
            List<Vector3> result = new List<Vector3>();
            Vector2 vec = new Vector2( end.x - start.x, end.z - start.z );
            float length = vec.magnitude;
            // Horizontal distance only; the heights of start and end do not affect the step count.
            int steps = Utils.DivideRoundingUp( length, stepLength );
            // With one step or fewer, there are no intermediate samples, so the result is empty.
            if( steps <= 1 )
                return result;

            Vector2 step = vec;
            step.Normalize();
            step = step * stepLength;
            // pos always holds the sample one step ahead of the last one handled, and the first
            // sample is one step past start.
            Vector2 pos = new Vector2( start.x, start.z ) + step;

            // handle first previous
            float stepMin = 0;
            float stepMax = 0;
            // Height of the last emitted point, beginning at start.y. Slopes are measured from it.
            float previous = start.y;
            // Horizontal distance from the last emitted point to the current sample. It grows by
            // stepLength each iteration and is reset to stepLength after a point is emitted.
            float prevSegment = stepLength;
            for( int i = 1; i < steps; i++ )
            {
                bool lastPoint = (i == (steps - 1));
                float height;
                // For the last sample, the height is set so that height + minAboveTerrain equals
                // end.y, which makes the lowest allowed slope aim exactly at the endpoint.
                if( !lastPoint )
                    height = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( pos.x, pos.y, terrainPPS );
                else
                    height = end.y - minAboveTerrain;

                float stepMinNew, stepMaxNew;
                if( i == 0 )
                {
                    stepMin = (height + minAboveTerrain - previous) / prevSegment;
                    stepMax = (height + maxAboveTerrain - previous) / prevSegment;
                }
                else
                {
                    // to ensure the last step does not go beyond terrain
                    float currentSegment = prevSegment;
                    if( lastPoint )
                    {
                        Vector3 prev;
                        if( result.Count == 0 ) // prevSegment = stepLength
                            prev = start;
                        else
                            prev = result[result.Count - 1];

                        // end need not lie on the step grid, so the final slope uses the real
                        // horizontal distance from the last emitted point, or from start, to end.
                        Vector2 lastSeg = new Vector2( end.x - prev.x, end.z - prev.z );
                        currentSegment = lastSeg.magnitude;
                    }

                    stepMinNew = (height + minAboveTerrain - previous) / currentSegment;
                    stepMaxNew = (height + maxAboveTerrain - previous) / currentSegment;
                    // The current slope range cannot take in this sample's range, so the line
                    // bends at the previous sample.
                    if( stepMaxNew > stepMax || stepMinNew < stepMin )
                    {
                        Vector2 lastVert = pos - step;
                        // prevSegment - stepLength is the distance to the previous sample, and the
                        // bend is placed at the lowest allowed slope. For example, previous = 10,
                        // stepMin = 0.5 and prevSegment = 12 with stepLength 4 give a bend height
                        // of 10 + 0.5 * 8 = 14.
                        float lastheight = previous + stepMin * (prevSegment - stepLength);
                        result.Add( new Vector3( lastVert.x, lastheight, lastVert.y ) );
                        previous = lastheight;
                        prevSegment = stepLength;

                        // The range restarts from the new bend, which lies one step behind the
                        // current sample.
                        stepMin = (height + minAboveTerrain - previous) / prevSegment;
                        stepMax = (height + maxAboveTerrain - previous) / prevSegment;
                    }
                    else
                    {
                        // intersect valid ranges
                        if( stepMinNew > stepMin )
                            stepMin = stepMinNew;
                        if( stepMaxNew < stepMax )
                            stepMax = stepMaxNew;
                    }
                }

                // Advance to the next sample. The distance from the last bend grows by one step
                // whether or not a bend was just added.
                pos = pos + step;
                prevSegment += stepLength;
            }

            return result;
        }

        /// <summary>
        /// Adds a strip that bends around curveCenter between edge v1→v2 and edge v3→v4. For
        /// terrain LOD 3 and above, it falls back to one straight quad.
        /// </summary>
        public static void AddCurvedSegment( Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, Vector3 curveCenter, float u1, float u2, int terrainLOD, float heightOffset, List<Vector3> verts, List<Vector2> uvs, List<int> tris )
        {
            if( terrainLOD >= 3 )
            {
                AddStraightSegement( v1, v2, v3, v4, u1, u2, terrainLOD, heightOffset, verts, uvs, tris );
                return;
            }
            
            // LOD 0 uses 8 subdivisions, LOD 1 uses 4, and any other value below 3 uses 2.
            int subdivCount = terrainLOD == 0 ? 8 : terrainLOD == 1 ? 4 : 2;

            Vector3 snip1 = v2 - v1;
            Vector3 snip2 = v4 - v3;
            float length1 = (v1 - curveCenter).magnitude;
            float length2 = (v3 - curveCenter).magnitude;

            // The first pair, v1 and v3, is added before the loop. Each loop pass adds one more
            // pair and the two triangles joining it to the pair before.
            int baseIndex = verts.Count;
            Vector3 vert1 = v1;
            Vector3 vert2 = v3;
            vert1.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( vert1.x, vert1.z ) + heightOffset;
            vert2.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( vert2.x, vert2.z ) + heightOffset;
            verts.Add( vert1 );
            verts.Add( vert2 );
            // V is 1 along the v1→v2 edge and 0.01 along the v3→v4 edge. U runs from u1 to u2
            // along the strip.
            uvs.Add( new Vector2( u1, 1 ) );
            uvs.Add( new Vector2( u1, 0.01f ) );
            

            for( int i=1; i<=subdivCount; i++ )
            {
                // snip * i / subdivCount gives the straight-line point a fraction i/subdivCount
                // along each edge.
                Vector3 pos1 = v1 + snip1 * i / subdivCount; // lerp (but NOT the right start/end values)
                Vector3 pos2 = v3 + snip2 * i / subdivCount;

                // Take the tangent vector (curveCenter - pos) and scale it to the original size!
                if( i != subdivCount )
                {
                    // Interior points keep the distance that v1 (or v3) has from the centre. The
                    // last pair is left at exactly v2 and v4, so the strip ends on the given
                    // corners.
                    Vector3 tang1 = pos1 - curveCenter;
                    Vector3 tang2 = pos2 - curveCenter;
                    tang1.Normalize();
                    tang2.Normalize();

                    pos1 = curveCenter + tang1 * length1;
                    pos2 = curveCenter + tang2 * length2;
                }

                pos1.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( pos1.x, pos1.z ) + heightOffset;
                pos2.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( pos2.x, pos2.z ) + heightOffset;
                verts.Add( pos1 );
                verts.Add( pos2 );

                float u = u1 + (u2-u1)*i/subdivCount;
                uvs.Add( new Vector2( u, 1 ) );
                uvs.Add( new Vector2( u, 0.01f ) );

                // Two triangles per subdivision: (prev1, prev2, new2) and (prev1, new2, new1),
                // where the 1 vertices are on the v1 edge and the 2 vertices are on the v3 edge.
                tris.Add( baseIndex );
                tris.Add( baseIndex + 1 );
                tris.Add( baseIndex + 3 );
                tris.Add( baseIndex );
                tris.Add( baseIndex + 3 );
                tris.Add( baseIndex + 2 );

                // Move up one pair, so the next quad starts from the pair just added.
                baseIndex += 2;
            }
        }

        // v1-v4 should be in a format akin to a quad
        public static void AddStraightSegement( Vector3 v1, Vector3 v2, Vector3 v3, Vector3 v4, float u1, float u2, int terrainLOD, float heightOffset, List<Vector3> verts, List<Vector2> uvs, List<int> tris )
        {
            // Adds one quad. v1 and v2 lie on the V = 1 edge and v3 and v4 on the V = 0.01 edge,
            // and u1 and u2 are the U values at either end.
            int baseIndex = verts.Count;
            // Each corner is placed at the limited terrain height plus heightOffset. The incoming
            // y values are ignored.
            v1.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( v1.x, v1.z ) + heightOffset;
            v2.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( v2.x, v2.z ) + heightOffset;
            v3.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( v3.x, v3.z ) + heightOffset;
            v4.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( v4.x, v4.z ) + heightOffset;
            verts.Add( v1 );
            verts.Add( v2 );
            verts.Add( v3 );
            verts.Add( v4 );

            uvs.Add( new Vector2( u1, 1 ) );
            uvs.Add( new Vector2( u2, 1 ) );
            uvs.Add( new Vector2( u1, 0.01f ) );
            uvs.Add( new Vector2( u2, 0.01f ) );

            // Triangles (v1, v4, v2) and (v1, v3, v4) cover the quad.
            tris.Add( baseIndex + 0 );
            tris.Add( baseIndex + 3 );
            tris.Add( baseIndex + 1 );
            tris.Add( baseIndex + 0 );
            tris.Add( baseIndex + 2 );
            tris.Add( baseIndex + 3 );
        }
        
        /// <summary>
        /// Adds a ribbon along a cubic Hermite curve from p0 to p1. Each cross-section has three
        /// vertices, right, mid and left, with V values 1, 0.5 and 0.01.
        /// </summary>
        public static void AddSplineSegement( Vector3 p0, Vector3 p1, Vector3 tangent0, Vector3 tangent1,
                                              float halfWidth, float u1, float u2,
                                              int terrainLOD, float heightOffset, List<Vector3> verts, List<Vector2> uvs, List<int> tris )
        {
            // The tangents are normalized only to find the sideways direction. The curve formula
            // below uses them unscaled.
            int baseIndex = verts.Count;
            Vector3 t0n = tangent0;
            t0n.Normalize();
            Vector3 t1n = tangent1;
            t1n.Normalize();

            // (x, z) → (z, -x) is perpendicular to the tangent in the XZ plane, and y is dropped.
            Vector3 back0 = new Vector3( t0n.z, 0, -t0n.x ); // rotate (x, z) 90° to the right.
            Vector3 back1 = new Vector3( t1n.z, 0, -t1n.x );

            float lineLength = (p1 - p0).magnitude;
            // The chord is lengthened to allow for the curve bulging away from the straight line.
            // It sets how many sample points are taken.
            lineLength *= 1.5f; // should work for up to 90° angle
            
            // Calculate the number of subdivisions in the middle
            int subs = terrainLOD <= 0 ? Mathf.CeilToInt( lineLength / 2 ) : Mathf.CeilToInt( lineLength / 4 );
            // pos holds p0, the subs interior curve points and p1. For example, a 10-unit chord
            // becomes 15, which gives subs = 8 at LOD 0 or subs = 4 otherwise, so 10 or 6 points
            // in total.
            Vector3[] pos = new Vector3[ subs+2 ];

            pos[ 0 ] = p0;
            pos[ subs+1 ] = p1;
            for( int i = 1; i <= subs; i++ )
            {
                float t = (float)i / (subs+1); // subs+1 means it never reaches the last control point!

                float tt = t * t;
                float ttt = tt * t;

                // Hermite basis functions: at t = 0 the result is p0 and at t = 1 it is p1, with
                // tangent0 and tangent1 as the end derivatives.
                Vector3 p = (2 * ttt - 3 * tt + 1) * p0 + (ttt - 2 * tt + t) * tangent0 + (-2 * ttt + 3 * tt) * p1 + (ttt - tt) * tangent1;
                pos[ i ] = p;
            }
            // The starting cross-section uses p0's tangent for its sideways direction. Each vertex
            // is dropped onto the limited terrain height plus heightOffset.
            Vector3 right0 = p0 + back0 * halfWidth; // right side of P0
            Vector3 mid0 = p0;
            Vector3 left0 = p0 - back0 * halfWidth;
            right0.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( right0.x, right0.z ) + heightOffset;
            mid0.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( mid0.x, mid0.z ) + heightOffset;
            left0.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( left0.x, left0.z ) + heightOffset;
            verts.Add( right0 );
            verts.Add( mid0 );
            verts.Add( left0 );

            uvs.Add( new Vector2( u1, 1 ) );
            uvs.Add( new Vector2( u1, 0.5f ) );
            uvs.Add( new Vector2( u1, 0.01f ) );
            
            // calculate the end length
            float endLength = 0;
            // Total length of the sampled polyline, so that U can follow arc length instead of the
            // parameter t.
            for( int i = 1; i <= subs+1; i++ )
                endLength += (pos[ i ] - pos[ i-1 ]).magnitude;
            
            // U gained per unit of length. With u1 = 0, u2 = 1 and a length of 20, each unit adds
            // 0.05.
            float uFac = (u2 - u1) / endLength;
            
            float curLength = 0;
            for( int i = 1; i <= subs+1; i++ )
            {
                curLength += (pos[ i ] - pos[ i-1 ]).magnitude;
                float u = u1 + curLength * uFac;
                uvs.Add( new Vector2( u, 1 ) );
                uvs.Add( new Vector2( u, 0.5f ) );
                uvs.Add( new Vector2( u, 0.01f ) );

                Vector3 back;
                // The end cross-section uses tangent1. Interior ones use the chord between their
                // neighbours as the local tangent.
                if( i == subs+1 )
                    back = back1;
                else
                {
                    Vector3 tang = pos[ i+1 ] - pos[ i-1 ];
                    back = new Vector3( tang.z, 0, -tang.x );
                    back.Normalize();
                }
                
                Vector3 mid = pos[ i ];
                Vector3 right = mid + back * halfWidth;
                Vector3 left = mid - back * halfWidth;
                mid.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( mid.x, mid.z ) + heightOffset;
                right.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( right.x, right.z ) + heightOffset;
                left.y = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetLimitedHeightAtPoint( left.x, left.z ) + heightOffset;
                verts.Add( right );
                verts.Add( mid );

                // Right half of the ribbon: the previous right and mid vertices joined to the new
                // right and mid.
                tris.Add( baseIndex ); // st
                tris.Add( baseIndex + 1 ); // sm
                tris.Add( baseIndex + 4 ); // br
                tris.Add( baseIndex ); // st
                tris.Add( baseIndex + 4 ); // br
                tris.Add( baseIndex + 3 ); // bt
                
                // AdjustLastRectToClearTerrain works on the four most recently added vertices, so
                // where it is called in relation to verts.Add matters.
                AdjustLastRectToClearTerrain( heightOffset, verts, tris );

                verts.Add( left );

                tris.Add( baseIndex + 1 ); 
                tris.Add( baseIndex + 2 );
                tris.Add( baseIndex + 5 );
                tris.Add( baseIndex + 1 );
                tris.Add( baseIndex + 5 );
                tris.Add( baseIndex + 4 );

                AdjustLastRectToClearTerrain( heightOffset, verts, tris );

                // Each cross-section adds three vertices, so the next one starts three indices
                // later.
                baseIndex += 3;
            }
        }

        // the quad is already on the tris list
        public static void AdjustLastRectToClearTerrain( float clearance, List<Vector3> verts, List<int> tris )
        {
            // Reads the last four entries of verts and writes them back, possibly with raised
            // heights. It expects at least four vertices.
            int baseIndex = verts.Count;
            Vector3 top = verts[ baseIndex - 4 ];
            Vector3 mid = verts[ baseIndex - 3 ];
            Vector3 bot = verts[ baseIndex - 2 ];
            Vector3 bot2 = verts[ baseIndex - 1 ];

            float topBandZ = Mathf.Floor( top.z / SQUARE_SIZE_Z ); // Bands are those separate for each Z value (or X). In this implementation we do the Z axis, it should be the same for the X axis
            float midBandZ = Mathf.Floor( mid.z / SQUARE_SIZE_Z );
            float botBandZ = Mathf.Floor( bot.z / SQUARE_SIZE_Z );
            float bot2BandZ = Mathf.Floor( bot2.z / SQUARE_SIZE_Z );

            // A band index is floor(coordinate / cell size). For example, z = 3.0 and z = 4.0 fall
            // in bands 0 and 1, which is a crossing.
            bool zCrossing = (topBandZ != midBandZ) || (topBandZ != botBandZ) || (topBandZ != bot2BandZ);
            
            float topBandX = Mathf.Floor( top.x / SQUARE_SIZE_X );
            float midBandX = Mathf.Floor( mid.x / SQUARE_SIZE_X );
            float botBandX = Mathf.Floor( bot.x / SQUARE_SIZE_X );
            float bot2BandX = Mathf.Floor( bot2.x / SQUARE_SIZE_X );
            
            // On X, x = 3.9 falls in band 0 and x = 4.1 in band 1, with the grid line at x = 4.
            bool xCrossing = (topBandX != midBandX) || (topBandX != botBandX) || (topBandX != bot2BandX);

            // if this square doesn't cross any grid lines, no need to adjust at all
            if( !xCrossing && !zCrossing )
                return;

                // adjust Z
            if( zCrossing )
            {
                // Every pair of the four vertices that lies in different bands is checked. The
                // calls pass by ref, so later pairs see heights already raised by earlier ones,
                // and all Z checks run before the X checks.
                if( topBandZ != midBandZ )
                    AdjustForCrossingZ( ref top, ref mid, topBandZ, midBandZ, clearance );
                if( topBandZ != botBandZ )
                    AdjustForCrossingZ( ref top, ref bot, topBandZ, botBandZ, clearance );
                if( topBandZ != bot2BandZ )
                    AdjustForCrossingZ( ref top, ref bot2, topBandZ, bot2BandZ, clearance );

                if( midBandZ != botBandZ )
                    AdjustForCrossingZ( ref mid, ref bot, midBandZ, botBandZ, clearance );
                if( midBandZ != bot2BandZ )
                    AdjustForCrossingZ( ref mid, ref bot2, midBandZ, bot2BandZ, clearance );

                if( botBandZ != bot2BandZ )
                    AdjustForCrossingZ( ref bot, ref bot2, botBandZ, bot2BandZ, clearance );
            }
            
            // Adjust X
            if( xCrossing )
            {
                if( topBandX != midBandX )
                    AdjustForCrossingX( ref top, ref mid, topBandX, midBandX, clearance );
                if( topBandX != botBandX )
                    AdjustForCrossingX( ref top, ref bot, topBandX, botBandX, clearance );
                if( topBandX != bot2BandX )
                    AdjustForCrossingX( ref top, ref bot2, topBandX, bot2BandX, clearance );

                if( midBandX != botBandX )
                    AdjustForCrossingX( ref mid, ref bot, midBandX, botBandX, clearance );
                if( midBandX != bot2BandX )
                    AdjustForCrossingX( ref mid, ref bot2, midBandX, bot2BandX, clearance );

                if( botBandX != bot2BandX )
                    AdjustForCrossingX( ref bot, ref bot2, botBandX, bot2BandX, clearance );
            }

            // Write the possibly raised vertices back into the shared list.
            verts[ baseIndex - 4 ] = top;
            verts[ baseIndex - 3 ] = mid;
            verts[ baseIndex - 2 ] = bot;
            verts[ baseIndex - 1 ] = bot2;
        }

        // finds the height at which leve v1-v2 crosses the xBand, and adjust v1 or  v2 to make it fit over it
        static void AdjustForCrossingX( ref Vector3 v1, ref Vector3 v2, float xBand1, float xBand2, float clearance )
        {
            // Only the grid line at the higher band index is checked. Because the bands differ,
            // v1.x never equals v2.x, so the division below cannot be by zero.
            float xBand = Mathf.Max( xBand1, xBand2 );

            float crossingX = xBand * SQUARE_SIZE_X; // the second X plane!
            // Fraction along v1→v2 where the segment meets the line x = crossingX.
            float zLerpFactor = (crossingX - v1.x) / (v2.x - v1.x); // where along the segment this band crosses it
            float crossingZ = zLerpFactor * (v2.z - v1.z) + v1.z;

            // The unlimited terrain height at the crossing point, plus the clearance, is the
            // height the edge must reach there.
            float heightAtCross = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetHeightAtPoint( crossingX, crossingZ );
            heightAtCross += clearance;

            // Height of the straight edge at the crossing.
            float heightRequired = zLerpFactor * (v2.y - v1.y) + v1.y;

            // adjust heights if necessary
            if( heightRequired < heightAtCross )
            {
                // Only the lower end is raised, so that the line from the higher end passes
                // through the required height at the crossing.
                if( v1.y >= v2.y ) // v1 is a peak
                {
                    // The crossing is at v1 itself, so changing v2 cannot lift the edge there.
                    if( zLerpFactor < 0.001f ) // v1 is IN the crossing. Adjusting v2 won't fix the problem.
                    {
                        return; 
                    }
                    else
                    {
                        // v2 is lower. raise v2
                        float v2Target = (heightAtCross - v1.y) / zLerpFactor;
                        // Solves v1.y + f * (v2.y - v1.y) = heightAtCross for v2.y. For example,
                        // v1.y = 10, v2.y = 4, f = 0.5 and heightAtCross = 9 give v2.y = 8.
                        v2.y = v1.y + v2Target;
                    }
                }
                else // v2 is the peak
                {
                    if( zLerpFactor > 0.999f )
                    {
                        return;
                    }
                    else
                    {
                        // The mirrored case: solves for v1.y so the edge passes through the
                        // required height at a fraction (1 - f) from v2.
                        float v1Target = (heightAtCross - v2.y) / (1 - zLerpFactor);
                        v1.y = v2.y + v1Target;
                    }
                }
            }
        }

        /// <summary>
        /// The same as AdjustForCrossingX with the X and Z roles swapped. It checks the grid line z
        /// = band * SQUARE_SIZE_Z at the higher of the two band indices.
        /// </summary>
        static void AdjustForCrossingZ( ref Vector3 v1, ref Vector3 v2, float zBand1, float zBand2, float clearance )
        {
            float zBand = Mathf.Max( zBand1, zBand2 );

            float crossingZ = zBand * SQUARE_SIZE_Z; // the second Z plane!
            float xLerpFactor = (crossingZ - v1.z) / (v2.z - v1.z); // where along the segment this band crosses it
            float crossingX = xLerpFactor * (v2.x - v1.x) + v1.x;

            float heightAtCross = Irrelevant.Assets.Scripts.Terrain.HeightMapManager.GetHeightAtPoint( crossingX, crossingZ );
            heightAtCross += clearance;

            float heightRequired = xLerpFactor * (v2.y - v1.y) + v1.y;

            // adjust heights if necessary
            if( heightRequired < heightAtCross )
            {
                if( v1.y >= v2.y ) // v1 is a peak
                {
                    if( xLerpFactor < 0.001f ) // v1 is IN the crossing. Adjusting v2 won't fix the problem.
                    {
                        return; 
                    }
                    else
                    {
                        // v2 is lower. raise v2
                        float v2Target = (heightAtCross - v1.y) / xLerpFactor;
                        v2.y = v1.y + v2Target;
                    }
                }
                else // v2 is the peak
                {
                    if( xLerpFactor > 0.999f )
                    {
                        return;
                    }
                    else
                    {
                        float v1Target = (heightAtCross - v2.y) / (1 - xLerpFactor);
                        v1.y = v2.y + v1Target;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Static façade for all map markers. Its state lives in static lists, and it must be pumped
    /// through Update each frame.
    /// </summary>
    public static class MarkerManager
    {
        /// <summary>
        /// Hex markers are moved between these two lists instead of being destroyed. A marker is in
        /// at most one of them at a time.
        /// </summary>
        static List<HexMarker> freeHexMarkers = new List<HexMarker>();
        static List<HexMarker> activeHexMarkers = new List<HexMarker>();
        /// <summary>
        /// At most one MarkedPath per tag is kept here. ShowPath reuses the entry that matches the
        /// tag.
        /// </summary>
        static List<MarkedPath> activePaths = new List<MarkedPath>();

        // one selection marker per settlement size
        static CommandMarker[] selectionMarkers = null;
        /// <summary>
        /// Created by the SuccessMarker and FailedMarker properties the first time they are read,
        /// from prefab paths in UISettings.
        /// </summary>
        static CommandMarker successMarker = null; // these ones are created on first use
        static CommandMarker failedMarker = null;

        /// <summary>
        /// Runs before MarkerManager is first used. It loads and instantiates one selection marker
        /// for each of the four sizes.
        /// </summary>
        static MarkerManager()
        {
            selectionMarkers = new CommandMarker[ 4 ];
            selectionMarkers[ 0 ] = CreateMarker( "UI/Prefabs/Misc/SelectionCircle" ) as CommandMarker;
            selectionMarkers[ 1 ] = CreateMarker( "UI/Prefabs/Misc/SelectionCircleTown" ) as CommandMarker;
            selectionMarkers[ 2 ] = CreateMarker( "UI/Prefabs/Misc/SelectionCircleCity" ) as CommandMarker;
            selectionMarkers[ 3 ] = CreateMarker( "UI/Prefabs/Misc/SelectionCircleLargeCity" ) as CommandMarker;
        }

        /// <summary>
        /// Num comes after the last style, so its value equals the number of styles before it.
        /// </summary>
        public enum MarkerStyle
        {
            Selection,
            MoveTarget,

            ActivePath,
            ActivePath2,

            InactivePath,
            InactivePath2,
            
            Num,
        }

        /// <summary>
        /// Reads Camera.main on every call, so a camera tagged as the main camera must exist.
        /// PathMarker.cameraHeight is set only after the markers and patches have been updated.
        /// </summary>
        public static void Update( float deltaTime )
        {
            var cam = Camera.main;
            float camHeight = cam.transform.position.y;

            foreach( var hexMarker in activeHexMarkers )
                hexMarker.Update( deltaTime, camHeight );

            foreach( var path in activePaths )
                path.Update( deltaTime, camHeight );

            // Update the Hex Grid
            HexGrid.Update( deltaTime );

            TerritoryBorderPatch.Update( deltaTime );
            TradeRoutePatch.Update( deltaTime );
            RoadPatch.Update( deltaTime );

            PathMarker.cameraHeight = camHeight;
        }

        /// <summary>
        /// Takes the last free marker if there is one, or creates a new one. There is no check for
        /// an existing marker at pos, so two calls for the same position give two active markers.
        /// </summary>
        public static void ShowHexMarker( Irrelevant.Assets.Scripts.Terrain.SPos pos, MarkerStyle style )
        {
            HexMarker marker;
            if( freeHexMarkers.Count == 0 )
                marker = new HexMarker();
            else
            {
                int i = freeHexMarkers.Count - 1;
                marker = freeHexMarkers[ i ];
                freeHexMarkers.RemoveAt( i );
            }
            activeHexMarkers.Add( marker );

            marker.InitForSquare( pos, style );
        }

        /// <summary>
        /// Hides one marker at pos, the first found in activeHexMarkers, and returns it to the free
        /// list. It does nothing if no marker is there.
        /// </summary>
        public static void HideHexMarker( Irrelevant.Assets.Scripts.Terrain.SPos pos )
        {
            var markerList = activeHexMarkers.FindAll( x => x.MapPos == pos );
            if( markerList.Count == 0 )
                return;

            HexMarker marker = markerList[ 0 ];
            marker.Deactivate();
            activeHexMarkers.Remove( marker );
            freeHexMarkers.Add( marker );
        }

        /// <summary>
        /// Deactivates every active marker and moves all of them to the free list in one step.
        /// </summary>
        public static void HideAllHexMarkers()
        {
            foreach( var marker in activeHexMarkers )
                marker.Deactivate();

            freeHexMarkers.AddRange( activeHexMarkers );
            activeHexMarkers.Clear();
        }

        /// <summary>
        /// Finds the path marker by tag or creates one, updates its active or inactive style, then
        /// rebuilds its arrows from fromStep onward.
        /// </summary>
        internal static void ShowPath( Irrelevant.Assets.Scripts.CoreGame.HexMovement.HexMovePath path, int fromStep, int tag, bool active, float finalFacing )
        {
            var activeMarkerList = activePaths.FindAll( x => x.tag == tag );
            MarkedPath markedPath;
            if( activeMarkerList.Count == 0 )
            {
                markedPath = new MarkedPath( tag, active );
                activePaths.Add( markedPath );
            }
            else
            {
                markedPath = activeMarkerList[ 0 ];
                markedPath.SetStyle( active );
            }

            markedPath.SetPath( path, fromStep, finalFacing );
        }

        /// <summary>
        /// Returns the tag's arrow markers to the shared free list and forgets the path. An unknown
        /// tag does nothing.
        /// </summary>
        internal static void ClearPath( int tag )
        {
            var markerList = activePaths.FindAll( x => x.tag == tag );
            if( markerList.Count > 0 )
            {
                MarkedPath marker = markerList[ 0 ];
                marker.SetPath( null, 0, 0 );
                activePaths.Remove( marker );
            }
        }

        /// <summary>
        /// Calling SetPath with null releases each path's arrows before the list is cleared.
        /// </summary>
        internal static void ClearAllPaths()
        {
            foreach( var path in activePaths )
                path.SetPath( null, 0, 0 );
            
            activePaths.Clear();
        }

        /// <summary>
        /// size indexes the four selection markers created in the static constructor, so it must be
        /// from 0 to 3. Showing a size again moves the same object.
        /// </summary>
        public static void ShowSelectionMarker( Irrelevant.Assets.Scripts.Terrain.SPos pos, int size, MarkerStyle style )
        {
            CommandMarker marker = selectionMarkers[ size ];
            marker.InitForSquare( pos, style );
        }

        /// <summary>
        /// Hides all four sizes, because the caller does not say which one is shown.
        /// </summary>
        public static void HideSelectionMarker()
        {
            foreach( var marker in selectionMarkers )
                marker.gameObject.SetActive( false );
        }

        /// <summary>
        /// The first call creates the marker through the SuccessMarker property.
        /// </summary>
        public static void ShowSuccessMarker( Irrelevant.Assets.Scripts.Terrain.SPos pos, MarkerStyle style )
        {
            CommandMarker marker = SuccessMarker;
            marker.InitForSquare( pos, style );
        }

        public static void HideSuccessMarker()
        {
            SuccessMarker.gameObject.SetActive( false );
        }

        public static void ShowFailedMarker( Irrelevant.Assets.Scripts.Terrain.SPos pos, MarkerStyle style )
        {
            CommandMarker marker = FailedMarker;
            marker.InitForSquare( pos, style );
        }

        public static void HideFailedMarker()
        {
            FailedMarker.gameObject.SetActive( false );
        }

        /// <summary>
        /// Loads the prefab from Resources and instantiates it. Callers cast the PathMarker
        /// component with as, which gives null if the component is not of the requested type.
        /// </summary>
        static PathMarker CreateMarker( string prefabPath )
        {
            GameObject pathPrefab = Resources.Load( prefabPath ) as GameObject;
            GameObject markerObj = UnityEngine.Object.Instantiate( pathPrefab ) as GameObject;
            return markerObj.GetComponent<PathMarker>();
        }

        /// <summary>
        /// Lazily created from UISettings, so UISettings.Instance must exist the first time this is
        /// read.
        /// </summary>
        static CommandMarker SuccessMarker
        {
            get
            {
                if( null == successMarker )
                    successMarker = CreateMarker( UISettings.Instance.successMarkerPrefab ) as CommandMarker;
                return successMarker;
            }
        }

        static CommandMarker FailedMarker
        {
            get
            {
                if( null == failedMarker )
                    failedMarker = CreateMarker( UISettings.Instance.failedMarkerPrefab ) as CommandMarker;
                return failedMarker;
            }
        }

        /// <summary>
        /// The arrow markers that draw one tagged movement path. One path is split into several
        /// arrow markers, one per chunk returned by HexMovePath.GetPath.
        /// </summary>
        class MarkedPath
        {
            public int tag;
            bool active;

            MarkerStyle style;
            List<ArrowMarker> pathMarkers = new List<ArrowMarker>();

            public MarkedPath( int tag, bool active )
            {
                this.tag = tag;
                this.active = active;
                this.style = active ? MarkerStyle.ActivePath : MarkerStyle.InactivePath;
            }

            /// <summary>
            /// Shared by all MarkedPath instances, so arrows released by one path can be reused by
            /// another.
            /// </summary>
            static List<ArrowMarker> freePathMarkers = new List<ArrowMarker>();

            /// <summary>
            /// Always releases the current arrows first. A null path leaves the path with no
            /// arrows, and otherwise the path is rebuilt chunk by chunk from startStep.
            /// </summary>
            public void SetPath( Irrelevant.Assets.Scripts.CoreGame.HexMovement.HexMovePath path, int startStep, float finalFacing )
            {
                if( pathMarkers.Count > 0 || path == null )
                {
                    foreach( var marker in pathMarkers )
                        marker.gameObject.SetActive( false );

                    freePathMarkers.AddRange( pathMarkers );
                    pathMarkers.Clear();
                }

                // After releasing, a null path means there is nothing to draw.
                if( path == null )
                    return;

                int step = startStep;
                // True only for the first chunk. Later chunks are marked through the third SetPath
                // argument.
                bool activeRow = true;
                Irrelevant.Assets.Scripts.Terrain.SPos from = path.GetPositionAtStep( startStep );

                MarkerStyle colorStyle = style;

                // Colours are handed out in turn from these arrays, wrapping around. Each array
                // needs at least one entry, or indexing throws.
                var active = UISettings.Instance.pathColors;
                var inactive = UISettings.Instance.inactivePathColors;
                int activeIndex = 0;
                int inactiveIndex = 0;
                // If startStep is already at or past the number of steps, no arrows are created.
                while( step < path.Steps.Count )
                {
                    var segFrom = from;
                    // GetPath advances step and from through ref, which moves the loop forward.
                    var pathList = path.GetPath( 5040, ref step, ref from );

                    pathList.Insert( 0, segFrom ); // overlap with the previous marker just a tiny bit, keeps the path continuous (no visual bumps)

                    // set path
                    ArrowMarker marker = GetFreePathMarker();
                    marker.unitFacing = finalFacing;
                    marker.activeColor = active[ activeIndex++ ];
                    activeIndex %= active.Length;
                    marker.inactiveColor = inactive[ inactiveIndex++ ];
                    inactiveIndex %= inactive.Length;
                    // The last argument is true for the chunk that reaches the final step.
                    marker.SetPath( pathList, colorStyle, !activeRow, step == path.Steps.Count );
                    pathMarkers.Add( marker );
                    activeRow = false;
                }
            }

            /// <summary>
            /// Pops the most recently freed arrow, or instantiates a new one from the UISettings
            /// prefab when the pool is empty.
            /// </summary>
            static ArrowMarker GetFreePathMarker()
            {
                if( freePathMarkers.Count == 0 )
                    return CreateMarker( UISettings.Instance.pathMarkerPrefab ) as ArrowMarker;

                int last = freePathMarkers.Count - 1;
                ArrowMarker marker = freePathMarkers[ last ];
                freePathMarkers.RemoveAt( last );
                return marker;
            }

            /// <summary>
            /// Called every frame by MarkerManager.Update. It currently does no work.
            /// </summary>
            internal void Update( float deltaTime, float camHeight )
            {

            }

            /// <summary>
            /// Only a change of state restyles the existing arrows. A repeated value does nothing.
            /// </summary>
            internal void SetStyle( bool newState )
            {
                if( active != newState )
                {
                    active = newState;
                    style = active ? MarkerStyle.ActivePath : MarkerStyle.InactivePath;

                    foreach( var marker in pathMarkers )
                        marker.style = style;
                }
            }
        }
    }

    /// <summary>
    /// A command marker that plays its texture animation once, waits m_delayDeactivating, fades its
    /// material alpha to zero over m_fadeOutTime and then deactivates itself. InitForSquare starts
    /// this sequence, and each step starts the next through the callbacks registered in Awake,
    /// which is why the three components are required.
    /// </summary>
    [RequireComponent( typeof( AnimateTexture ) )]
    [RequireComponent( typeof( ColorInterpolator ) )] // fade-out
    [RequireComponent( typeof( Timer ) )] // The above never deactivates the marker on their own, so a timer should
    public class OrderFeedbackMarker : CommandMarker
    {
        /// <summary>
        /// Counts every OrderFeedbackMarker whose Awake has run, shared across instances, and is
        /// reported through objectCount.
        /// </summary>
        static int ms_count = 0;
        protected override int objectCount
        {
            get { return ms_count; }
        }

        AnimateTexture m_animateTextureScript;
        Timer m_delayTimer;           // to delay fade out start
        ColorInterpolator m_fader;    // for a nice fade-out after animation

        [SerializeField]
        float m_delayDeactivating; // delay before fade-out

        [SerializeField]
        float m_fadeOutTime = 0.5f;

        Color m_defaultColor = Color.white;

        protected override void Awake()
        {
            base.Awake();

            m_animateTextureScript = gameObject.GetComponent<AnimateTexture>();
            // Registered once in Awake, so re-enabling the object does not add duplicate handlers.
            m_animateTextureScript.onAnimEndCallback += OnTextureAnimEnd;

            m_delayTimer = gameObject.GetComponent<Timer>();
            m_delayTimer.onCounterFinishCallback += BeginFade;

            m_fader = gameObject.GetComponent<ColorInterpolator>();
            m_fader.onTweenEnd += OnFadeOutEnd;

            ++ms_count;
        }

        /// <summary>
        /// After a LOD change the current animation frame is applied again.
        /// </summary>
        protected override void ChangeLOD( int lod )
        {
            base.ChangeLOD( lod );

            m_animateTextureScript.Animate( m_animateTextureScript.frame ); // update frame value
        }

        /// <summary>
        /// Showing the marker again restarts the pulse from frame 0 and so the whole animate, wait
        /// and fade sequence.
        /// </summary>
        public override void InitForSquare( Irrelevant.Assets.Scripts.Terrain.SPos pos, MarkerManager.MarkerStyle _style )
        {
            base.InitForSquare( pos, _style );
            m_animateTextureScript.Animate( 0 ); // start new pulse
        }

        // callback from m_animateTextureScript
        protected void OnTextureAnimEnd()
        {
            // Waits before fading. The delay is set on the prefab through the serialized field.
            m_delayTimer.CountDown( m_delayDeactivating );
        }

        protected void BeginFade() // callback from m_delayTimer
        {
            // The colour at the start of the fade is captured so OnFadeOutEnd can restore it.
            m_defaultColor = renderer.material.color;
            Color alphaZero = m_defaultColor;
            alphaZero.a = 0;
            m_fader.BeginInterpolate( m_defaultColor, alphaZero, m_fadeOutTime );
        }

        protected void OnFadeOutEnd() // callback from m_fader
        {
            // The full-alpha colour is put back before hiding, so the next time the marker is
            // shown it is not invisible.
            renderer.material.color = m_defaultColor;
            gameObject.SetActive( false );
        }
    }
}
