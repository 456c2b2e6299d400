using System;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// Heights for river squares. The river runs as a channel from the middle of the square to the
    /// middle of each edge that borders other water (a pool when there is none); the bed lies at
    /// wading depth and the banks rise to the default land level. Init builds one map of
    /// (PointsPerSquare + 1)² points for each of the 64 sets of water neighbours.
    /// </summary>
    static class RiverHeightmaps
    {
        const int Size = HeightMapManager.PointsPerSquare;
        const float BedHalfWidth = 8f;
        const float BankWidth = 16f;
        const float W = MapPatch.SquareWidth;
        const float H = MapPatch.SquareHeight;

        /// <summary>
        /// Edge midpoints in world units from the square's lower left corner, in Dir6 order from
        /// NorthWest (north is +Y).
        /// </summary>
        static readonly float[] edgeX = { W / 4, W * 3 / 4, W, W * 3 / 4, W / 4, 0 };
        static readonly float[] edgeY = { H, H, H / 2, 0, 0, H / 2 };

        static float[][,] maps;

        public static void Init()
        {
            maps = new float[64][,];
            for (int mask = 0; mask < 64; mask++)
            {
                maps[mask] = new float[Size + 1, Size + 1];
                for (int y = 0; y <= Size; y++)
                {
                    for (int x = 0; x <= Size; x++)
                    {
                        float px = x * W / Size, py = y * H / Size;
                        float dist = Distance(px, py, W / 2, H / 2, W / 2, H / 2);
                        for (int d = 0; d < 6; d++)
                        {
                            if ((mask & (1 << d)) != 0)
                                dist = Math.Min(dist, Distance(px, py, W / 2, H / 2, edgeX[d], edgeY[d]));
                        }
                        float t = Math.Max(0f, Math.Min(1f, (dist - BedHalfWidth) / BankWidth));
                        maps[mask][y, x] = HeightMapManager.WadingLevel + (HeightMapManager.DefaultLandLevel - HeightMapManager.WadingLevel) * t * t * (3f - 2f * t);
                    }
                }
            }
        }

        /// <summary>
        /// Same layout as HeightMapManager.GetSquareHeights, but the source points are local to the
        /// square: sampling starts at (xStart, yStart) and moves step points at a time.
        /// </summary>
        public static void GetRiverSquareHeights(float[,] heights, TerrainType tt, SPos pos, int xOff, int yOff,
                                                 int numPointsX, int numPointsY, int step, int xStart, int yStart)
        {
            int mask = 0;
            for (Dir6 d = Dir6.FirstDir; d <= Dir6.West; d++)
            {
                SPos n = pos.GetAdjacent(d);
                if (SMap.Current.OnMap(n) && SMap.Current.GetTerrain(n).IsWater)
                    mask |= 1 << (d - Dir6.FirstDir);
            }
            float[,] map = maps[mask];
            for (int j = 0; j < numPointsY; j++)
            {
                for (int i = 0; i < numPointsX; i++)
                {
                    heights[yOff + j, xOff + i] = map[yStart + j * step, xStart + i * step];
                }
            }
        }

        /// <summary>
        /// Distance from (px, py) to the segment from (ax, ay) to (bx, by).
        /// </summary>
        static float Distance(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float len2 = dx * dx + dy * dy;
            float t = len2 == 0 ? 0 : Math.Max(0f, Math.Min(1f, ((px - ax) * dx + (py - ay) * dy) / len2));
            float ex = px - ax - t * dx, ey = py - ay - t * dy;
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
