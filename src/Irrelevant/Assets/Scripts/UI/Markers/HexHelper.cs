/*
 * Holds hex geometry constants for a hex whose six direction points lie hw = 32 from its centre,
 * direction helpers for the six Dir6 values, and the 40 hub points that HexGrid builds its patch
 * grid from. The static constructor computes the hub points once, and C# runs it before HexGrid
 * first reads PatchGridPoints.
 */
using System;
using Irrelevant.Assets.Scripts.Terrain;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Irrelevant.Assets.Scripts.UI.Markers
{
    /// <summary>
    /// Contains some useful stuff for drawing hex grids.
    /// </summary>
    static class HexHelper
    {
        /// <summary>
        /// hwCos60 = 16, hwSin60 ≈ 27.71 and hwTan30 ≈ 18.48. 2·hwTan30 ≈ 36.95 is the side length
        /// of a hex 64 across its flats.
        /// </summary>
        public const float hw = 32;
        public const float hwCos60 = hw*0.5f;
        public const float hwSin60 = hw*0.8660254f;
        public const float hwTan30 = hw*0.57735f;

        public const float Cos60 = 0.5f, Sin60 = 0.8660254f, Tan30 = 0.57735f;

        /// <summary>
        /// The centers of the 40 hubs in the hex grid for a map patch, relative to the center of the patch.
        /// </summary>
        public static Vector3[] PatchGridPoints;

        static HexHelper()
        {
            CreateGridPoints();
        }

        /// <summary>
        /// Gets the edge midpoint of a hex
        /// </summary>
        public static Vector3 GetEdgeCenter(Vector3 center, Dir6 dir)
        {
            // Returns center moved hw along the direction: ±32 in x for West and East, and (±16,
            // ±27.71) in x and z for the four diagonals, keeping center.y. A Dir6 value not listed
            // leaves center unchanged.
            float x = 0, z = 0;
            switch (dir)
            {
                case Dir6.West:
                    x = -hw;
                    break;
                case Dir6.East:
                    x = hw;
                    break;
                case Dir6.FirstDir:
                    x = -hw*0.5f;
                    z = hwSin60;
                    break;
                case Dir6.NorthEast:
                    x = hwCos60;
                    z = hwSin60;
                    break;
                case Dir6.SouthWest:
                    x = -hw*0.5f;
                    z = -hw*0.8660254f;
                    break;
                case Dir6.SouthEast:
                    x = hw*0.5f;
                    z = -hw*0.8660254f;
                    break;
            }
            return new Vector3(center.x + x, center.y, center.z + z);
        }

        public static Vector3 GetDirection3(Dir6 dir)
        {
            // Unit vectors for the same six directions as GetEdgeCenter; any other value gives the
            // zero vector.
            float x = 0, z = 0;
            switch (dir)
            {
                case Dir6.West:
                    x = -1;
                    break;
                case Dir6.East:
                    x = 1;
                    break;
                case Dir6.FirstDir:
                    x = -Cos60;
                    z = Sin60;
                    break;
                case Dir6.NorthEast:
                    x = Cos60;
                    z = Sin60;
                    break;
                case Dir6.SouthWest:
                    x = -Cos60;
                    z = -Sin60;
                    break;
                case Dir6.SouthEast:
                    x = Cos60;
                    z = -Sin60;
                    break;
            }
            return new Vector3(x, 0, z);
        }

        /// <summary>
        /// Returns the normal belonging to the given direction.
        /// </summary>
        public static Vector3 GetRHNormalToDir(Dir6 dir)
        {
            // Each result is the GetDirection3 vector turned a quarter turn as (x, z) → (−z, x);
            // for example, East (1, 0) gives (0, 1). Normalizing (±hw, ±hwTan30) gives about
            // (±0.866, ±0.5). Any other value returns Vector3.forward.
            switch (dir)
            {
                case Dir6.East:
                    return new Vector3(0, 0, 1);
                case Dir6.West:
                    return new Vector3(0, 0, -1);
                case Dir6.FirstDir:
                    var enw = new Vector3(-hw, 0, -hwTan30);
                    enw.Normalize();
                    return enw;
                case Dir6.NorthEast:
                    enw = new Vector3(-hw, 0, hwTan30);
                    enw.Normalize();
                    return enw;
                case Dir6.SouthEast:
                    enw = new Vector3(hw, 0, hwTan30);
                    enw.Normalize();
                    return enw;
                case Dir6.SouthWest:
                    enw = new Vector3(hw, 0, -hwTan30);
                    enw.Normalize();
                    return enw;
                default:
                    return Vector3.forward;
            }
        }

        /// <summary>
        /// Creates the list of hub points relative to the center of a patch.
        /// </summary>
        private static void CreateGridPoints()
        {
            // lodTriWidth ≈ 55.43 is the z step between rows, and dOffset ≈ 9.24 is chosen so that
            // neighbouring points end up one hex side, about 36.95, apart. For example, (0, 9.24)
            // is that far from both (32, −9.24) and (0, 46.19).
            const float lodTriWidth = 2*hwSin60;
            float hexWidth = 2*hwTan30;
            float dOffset = (lodTriWidth - hexWidth)/2;

            PatchGridPoints = new Vector3[40];
            int nextIndex = 0;
            // Every hub point gets height 10.
            float y = 10;

            // 9x4 matrix of hub points. Hub point axis are staggered,
            // so odd columns have slightly lower hub points.
            for (int j = 0; j < 4; j++) // row counting (y)
            {
                float rowBaseX;
                float oddOffset;
                // Even rows raise even columns by dOffset and lower odd columns by the same
                // amount, and odd rows do the opposite, giving the zigzag of hex edges. rowBaseX
                // holds the z coordinate.
                if (j%2 == 0)
                {
                    rowBaseX = lodTriWidth*j + dOffset;
                    oddOffset = -2*dOffset;
                }
                else
                {
                    rowBaseX = lodTriWidth*j - dOffset;
                    oddOffset = 2*dOffset;
                }

                for (int i = 0; i < 9; i++) //column counting (x)
                {
                    // i * 64 / 2 is integer arithmetic, giving x = 0, 32, …, 256.
                    float tx = i*64/2;
                    float tz = rowBaseX;
                    if ((i&1) != 0) 
                        tz += oddOffset;
                    PatchGridPoints[nextIndex++] = new Vector3(tx, y, tz);
                }
            }

            // The last 4 hub points.
            for (int i = 0; i < 4; i++)
            {
                // These continue the zigzag as row 4 at the odd columns only: x = 32, 96, 160, 224
                // and z ≈ 212.48, one hex side above the odd-column points of row 3 at z ≈ 175.53.
                float x = 32 + i*64;
                float z = lodTriWidth*4 - dOffset;
                PatchGridPoints[nextIndex++] = new Vector3(x, y, z);
            }
        }
    }
}
