/*
 * Builds and serves terrain heights for a square-tiled map whose odd rows sit half a square to the
 * right of even rows. Init turns heightmap textures into byte arrays (alpha channel only) and
 * preallocates pooled patch arrays at four resolutions, and SetMap binds the map and empties the
 * patch index. Height, slope and normal queries find the 4x4-square patch under a world point and
 * fetch it through GetHeightsForPatch, which on a miss takes the least recently used slot and
 * fills it with FillHeightsForPatch under the write lock; the query then interpolates and releases
 * the patch. FillHeightsForPatch stamps each terrain type's heightmap into its squares in overlay
 * order and blends higher types into lower neighbours with the hex blend map. It then flattens and
 * blends around embedded meshes and ramps heights down to sea level along the map edges.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreGame;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Irrelevant.Assets.Scripts.Models;
using Neutronium;


namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// Holds all its state in static fields, so every caller shares one map, one set of loaded
    /// heightmaps and one patch cache; Init must run before SetMap, and both before any query.
    /// </summary>
    static class HeightMapManager
    {
        /// <summary>
        /// Water surface height in metres; Init overwrites it, and the clamps in GetSquareHeights
        /// and the edge ramps in FillHeightsForPatch use it.
        /// </summary>
        public static float SeaLevel = 4.0f;
        public static float DefaultLandLevel = 6.0f;
        /// <summary>
        /// Lower clamp used by GetWadingHeightAtPoint; Init sets it to 1.2 m below SeaLevel.
        /// </summary>
        public static float WadingLevel = 3.0f;
        /// <summary>
        /// Full-resolution sample count along one square edge in the source heightmaps; lower cache
        /// levels step through the sources by PointsPerSquare / pps.
        /// </summary>
        public const int PointsPerSquare = 16;
        /// <summary>
        /// Reach in metres of the blend ring around an embedded mesh's bounds along world x;
        /// heights at this distance or further keep their terrain value.
        /// </summary>
        public const float embeddedXBlendDist = 24.0f;
        /// <summary>
        /// Reach in metres of the blend ring along world z, paired with embeddedXBlendDist in
        /// BlendHeightsToEmbeds.
        /// </summary>
        public const float embeddedYBlendDist = 20.784609f;
        /// <summary>
        /// Indexed by TerrainType.HeightmapIndex; an entry stays null when its name is empty or the
        /// texture is missing, and the fill routines then use the type's flat HeightmapOffset.
        /// </summary>
        private static byte[][] heightMaps; // an array of heightmaps. This is because we need to load multiple heightmaps and these are not given a type index
        private static byte[][] coastMaps;
        private static int[,] heightMapData; // width, height, width mask, height mask
        /// <summary>
        /// Blend weights read from the alpha of the hex blend texture, stored [row, column];
        /// BlendHeights and BlendUnexplored read windows of it chosen by blendMapOffsets.
        /// </summary>
        private static float[,] hexBlendMap;
        /// <summary>
        /// Pairs of (dx, dy) square offsets to the six neighbours of a square on an even row, in
        /// direction order 0..5 (upper pair, west, east, lower pair); for odd rows the loop in
        /// FillHeightsForPatch adds 1 to dx of the four diagonal entries.
        /// </summary>
        private static int[] surroundingOffsets = {
			-1, -1,
			0, -1,
			-1,	0,
			1,	0,
			-1,	1,
			0,	1
		};

        /// <summary>
        /// Indexed directly by direction (not by pair): the full-resolution row offset into the
        /// neighbour square where the blend region starts, so directions 0 and 1 blend into the
        /// lower half of the square above.
        /// </summary>
        private static int[] yOffsets = {
            HeightMapManager.PointsPerSquare / 2, HeightMapManager.PointsPerSquare / 2,
            0, 0,
            0, 0
        };

        /// <summary>
        /// Column offset by direction; only direction 2 (west neighbour) starts half a square in,
        /// so the blend covers that neighbour's right half.
        /// </summary>
        private static int[] xOffsets = {
            0, 0,
            HeightMapManager.PointsPerSquare / 2, 0,
            0, 0
        };

        /// <summary>
        /// Blend region width in full-resolution points for each direction, divided by pf at use:
        /// the side neighbours get half a square, the others a whole one.
        /// </summary>
        private static int[] xPoints = {
            HeightMapManager.PointsPerSquare, HeightMapManager.PointsPerSquare,
            HeightMapManager.PointsPerSquare / 2,HeightMapManager.PointsPerSquare / 2,
            HeightMapManager.PointsPerSquare, HeightMapManager.PointsPerSquare
        };

        /// <summary>
        /// Blend region height per direction: the neighbours above and below get half a square, the
        /// side neighbours a whole one.
        /// </summary>
        private static int[] yPoints = {
            HeightMapManager.PointsPerSquare / 2, HeightMapManager.PointsPerSquare / 2,
            HeightMapManager.PointsPerSquare, HeightMapManager.PointsPerSquare,
            HeightMapManager.PointsPerSquare / 2, HeightMapManager.PointsPerSquare / 2
        };

        /// <summary>
        /// Pairs of (x, y) corners in the hex blend map, in full-resolution points, of the window
        /// read for each direction, so each side of a square picks up its own part of one shared
        /// weight image.
        /// </summary>
        private static int[] blendMapOffsets = {
            0, 0,
            HeightMapManager.PointsPerSquare, 0,
            0, HeightMapManager.PointsPerSquare / 2,
            HeightMapManager.PointsPerSquare+HeightMapManager.PointsPerSquare / 2, HeightMapManager.PointsPerSquare / 2,
            0, HeightMapManager.PointsPerSquare+HeightMapManager.PointsPerSquare / 2,
            HeightMapManager.PointsPerSquare, HeightMapManager.PointsPerSquare+HeightMapManager.PointsPerSquare / 2
        };

       /// <summary>
       /// Metres per heightmap byte step; a byte value of 40 with scale 0.1 gives 4 m before the
       /// terrain type's offset is added.
       /// </summary>
       public static float heightScale = 0.1f;
       /// <summary>
       /// Init sets this to the highest byte height plus 10 m, e.g. 0.1 * 255 + 10 = 35.5.
       /// </summary>
       public static float HighestTerrain = 70.0f;



        // We have 4 square maps, at 16, 8, 4 and 2 pps
        private static short[][,] cacheMaps = new short[4][,];
        /// <summary>
        /// Reverse of cacheMaps: for each level and cache slot, the patch coordinate held in that
        /// slot, or (-1, -1) when the slot holds nothing; GetHeightsForPatch uses it to unmap a
        /// patch whose slot is taken.
        /// </summary>
        private static SPos[][] indexToPosition = new SPos[4][];
        /// <summary>
        /// Guards cacheMaps, indexToPosition and slot filling; reads hold the read lock and only
        /// misses and invalidation take the write lock.
        /// </summary>
        private static ReaderWriterLockFast syncCache = new ReaderWriterLockFast();
        /// <summary>
        /// One pool per resolution level (16, 8, 4, 2 points per square), each slot a preallocated
        /// patch array reused across patches.
        /// </summary>
        private static RefCountedFixedSizeLRUArray<float[,]>[] hmCaches;
        private static SMap sMap;

        /// <summary>
        /// Sets the scale and water levels, loads textures only on the first call, and rebuilds the
        /// patch pools on every call; since cacheMaps are kept, SetMap has to follow a repeated
        /// Init so no stale slot index points into the new pools.
        /// </summary>
        public static void Init(float scale, float waterLevel, float baseLandLevel)
        {
            HeightMapManager.heightScale = scale;
            // Example: scale 0.1 gives 0.1 * 255 + 10 = 35.5 m.
            HeightMapManager.HighestTerrain = scale * 255.0f + 10.0f;
            HeightMapManager.DefaultLandLevel = baseLandLevel;
            HeightMapManager.SeaLevel = waterLevel;
            HeightMapManager.WadingLevel = HeightMapManager.SeaLevel - 1.2f;
            if (HeightMapManager.heightMaps == null)
            {
                HeightMapManager.LoadHeightmaps();
            }
            // Pools are built here rather than in SetMap, so a new map reuses the preallocated
            // arrays.
            CreateHeightMapCaches();
            Irrelevant.Assets.Scripts.Terrain.RiverHeightmaps.Init();
        }

        /// <summary>
        /// Binds a map and resets the patch index: existing slots are unmapped first, then
        /// cacheMaps are rebuilt at the new map's size.
        /// </summary>
        public static void SetMap(SMap sm)
        {
            HeightMapManager.sMap = sm;
            InvalidateCache();
            CreateCacheMaps();
        }

        /// <summary>
        /// Heights below sea level come back as SeaLevel, so callers standing on water get the
        /// water surface; an off-map point yields 0 and is raised to SeaLevel too.
        /// </summary>
        public static float GetLimitedHeightAtPoint(float x, float y)
        {
            var h = GetHeightAtPoint(x, y, PointsPerSquare);
            if (h < SeaLevel)
            {
                h = SeaLevel;
            }
            return h;
        }

        /// <summary>
        /// Same clamp as above but sampled from the cache level chosen by pps.
        /// </summary>
        public static float GetLimitedHeightAtPoint(float x, float y, int pps)
        {
            var h = GetHeightAtPoint(x, y, pps);
            if (h < SeaLevel)
            {
                h = SeaLevel;
            }
            return h;
        }

        /// <summary>
        /// Like GetLimitedHeightAtPoint but clamps at WadingLevel, letting points in shallow water
        /// sit below the surface by up to 1.2 m.
        /// </summary>
        public static float GetWadingHeightAtPoint(float x, float y)
        {
            var h = GetHeightAtPoint(x, y, PointsPerSquare);
            if (h < HeightMapManager.WadingLevel)
            {
                h = HeightMapManager.WadingLevel;
            }
            return h;
        }
        
        public static float GetHeightAtPoint(float x, float y)
        {
            return GetHeightAtPoint(x, y, HeightMapManager.PointsPerSquare);
        }

        public static float GetHeightAtPoint(Vector3 worldPos)
        {
            return GetHeightAtPoint(worldPos.x, worldPos.z, HeightMapManager.PointsPerSquare);
        }

        /// <summary>
        /// Bilinear interpolation within the cached patch. Example at pps 16: x = 300, y = 250
        /// gives hOffset 1 and vOffset 1 (patch at square 4, 4), offX = 44 * 0.25 = 11 and offY =
        /// 28.2975 * 16 / 55.425625 ≈ 8.17, so rows 9-10 and columns 12-13 are mixed with weights
        /// 0.17 and 0.
        /// </summary>
        public static float GetHeightAtPoint(float x, float y, int pps)
        {
            // 221.7025 is four rows of 55.425625 m and 256 is four squares of 64 m, so these give
            // the patch grid cell that holds the point.
            var vOffset = (int) Mathf.Floor(y / 221.7025f);
            var hOffset = (int) Mathf.Floor(x / 256.0f);
            var cp = new SPos(hOffset * 4, vOffset * 4);
            // Only the patch's top-left square is tested; a point whose patch starts off the map
            // returns 0 without touching the cache.
            if (!sMap.OnMap(cp))
            {
                return 0.0f;
            }
            var heightMap = GetHeightsForPatch(cp, pps);
            // Converts the metre offset inside the patch into point units: pps points per 64 m
            // along x and per 55.425625 m along z.
            var offX = (x - (hOffset * 256.0f)) * (pps/(256.0f/4.0f));
            var offY = (y - (vOffset * 221.7025f)) * (pps/55.425625f);
            var iOffX = (int) Mathf.Floor(offX);
            var iOffY = (int) Mathf.Floor(offY);
            float retVal = 0.0f;
            try
            {
                // The +1 skips the one-point margin at the patch's top and left, so point (0, 0)
                // of the first square sits at array index [1, 1].
                var h1 = heightMap[iOffY + 1, iOffX + 1];
                var h2 = heightMap[iOffY + 1, iOffX + 2];
                var h3 = heightMap[iOffY + 2, iOffX + 1];
                var h4 = heightMap[iOffY + 2, iOffX + 2];
                var offXF = offX - iOffX;
                var offYF = offY - iOffY;
                var a = (h1 * (1.0f - offXF)) + (h2 * offXF);
                var b = (h3 * (1.0f - offXF)) + (h4 * offXF);
                retVal = (a * (1.0f - offYF)) + (b * offYF);
            }
            catch
            {
                // An index outside the patch lands here; the error is logged and 0 is returned.
                UnityEngine.Debug.Log("Error Getting Height x = " + x + " y =  px " + hOffset + " py " + vOffset +
 " ox " + offX + " oy " + offY + " iOffX " + iOffX + " iOffY " + iOffY);

                var message = "Error Getting Height x = " + x + " y =  px " + hOffset + " py " + vOffset +
 " ox " + offX + " oy " + offY + " iOffX " + iOffX + " iOffY " + iOffY;
                MyDebug.Error("Terrain", message);

            }
            // Called on every path after the fetch, including the error path, to balance the use
            // taken by GetHeightsForPatch.
            ReleaseCachedHeights(cp, pps);
            return retVal;
        }


        /// <summary>
        /// Uses the full-resolution patch and the same cell lookup as GetHeightAtPoint, then
        /// returns the largest absolute value among three scaled differences from the cell's
        /// top-left sample: to its right-hand, lower and diagonal neighbours.
        /// </summary>
        public static float GetSlopeAtPoint(float x, float y)
        {
            var vOffset = (int) Mathf.Floor(y / 221.7025f);
            var hOffset = (int) Mathf.Floor(x / 256.0f);
            var cp = new SPos(hOffset * 4, vOffset * 4);
            if (!sMap.OnMap(cp))
            {
                return 0.0f;
            }
            var heightMap = GetHeightsForPatch(cp, HeightMapManager.PointsPerSquare);
            var offX = (x - (hOffset * 256.0f)) * (16.0f/(256.0f/4.0f));
            var offY = (y - (vOffset * 221.7025f)) * (16.0f/55.425625f);
            var iOffX = (int) Mathf.Floor(offX);
            var iOffY = (int) Mathf.Floor(offY);
            float retVal = 0.0f;
            try
            {
                var h1 = heightMap[iOffY + 1, iOffX + 1];
                var h2 = heightMap[iOffY + 1, iOffX + 2];
                var h3 = heightMap[iOffY + 2, iOffX + 1];
                var h4 = heightMap[iOffY + 2, iOffX + 2];
                // gY takes the column neighbour and gX the row neighbour; both differences are
                // scaled by 16 / 55.425625, the diagonal by its own divisor.
                var gY = (((h2 - h1) * 16.0f) / 55.425625f);
                var gX = (((h3 - h1) * 16.0f) / 55.425625f);
                var gD = (((h4 - h1) * 16.0f) / 5068.5435f);

                gY = Mathf.Abs(gY);
                gX = Mathf.Abs(gX);
                gD = Mathf.Abs(gD);
                retVal = Mathf.Max(gY, Mathf.Max(gX, gD));
            }
            catch
            {
                UnityEngine.Debug.Log("Error Getting Slope x = " + x + " y = " + y + " px " + hOffset + " py " + vOffset +
 " ox " + offX + " oy " + offY + " iOffX " + iOffX + " iOffY " + iOffY);

                var message = "Error Getting Slope x = " + x + " y = " + y + " px " + hOffset + " py " + vOffset +
 " ox " + offX + " oy " + offY + " iOffX " + iOffX + " iOffY " + iOffY;
                MyDebug.Error("Terrain", message);
            }
            // Released for the same position and level it was fetched with, as in
            // GetHeightAtPoint.
            ReleaseCachedHeights(cp, HeightMapManager.PointsPerSquare);
            return retVal;
        }
        /// <summary>
        /// Central differences 4 m either side along x and 3.4641016 m either side along z; the
        /// cross product is taken as (z-span × x-span) so flat ground gives (0, 16 * 3.4641016, 0),
        /// which normalises to straight up.
        /// </summary>
        public static Vector3 GetNormalAtPoint(float x, float y)
        {
            var yStep = 3.4641016f;
            var x1 = GetHeightAtPoint(x - 4.0f, y);
            var x2 = GetHeightAtPoint(x + 4.0f, y);
            var y1 = GetHeightAtPoint(x, y - yStep);
            var y2 = GetHeightAtPoint(x, y + yStep);

            var v1 = new Vector3(8.0f, x2 - x1, 0.0f);
            var v2 = new Vector3(0.0f, y2 - y1, yStep * 2.0f);
            var v3 = Vector3.Cross(v2, v1);
            v3.Normalize();
            return v3;
        }


        /// <summary>
        /// Returns the pooled array for the 4x4-square patch holding pos at the given resolution,
        /// filling it on a miss. Callers pair each call with ReleaseCachedHeights for the same pos
        /// and pps, as the height and slope queries do. The returned array belongs to the pool and
        /// is overwritten when its slot is reused.
        /// </summary>
        public static float[,] GetHeightsForPatch(SPos pos, int pps)
        {
            float[,] hm = null;
            int hmcmLev = PpsToLev(pps);
            // Patch coordinates: squares 0-3 map to patch 0, 4-7 to patch 1, and so on; cacheMaps
            // is indexed [x, y] while the patch arrays are [row, column].
            int hmX = pos.X / 4;
            int hmY = pos.Y / 4;
            var rc = hmCaches[hmcmLev];
            var rwl = syncCache;
            rwl.ReadLock();
            // -1 marks a patch with no slot at this level.
            var hIndex = cacheMaps[hmcmLev][hmX, hmY];
            if (hIndex != -1)
            {
                MyDebug.Assert(indexToPosition[hmcmLev][hIndex] == new SPos(hmX, hmY), "Terrain", "Positions don't match");
                MyDebug.Assert(indexToPosition[hmcmLev][hIndex] == new SPos(hmX, hmY), "Positions don't match");
                // The slot is marked used before the lock is dropped, so a concurrent miss cannot
                // pick it as least recently used in between.
                rc.SetUsed(hIndex);
                rwl.ReadUnlock();
                return rc[hIndex];
            }
            // Another thread may also have missed on the same block and filled it during the
            // upgrade, so cacheMaps is checked again before a fresh LRU slot is taken.
            rwl.ChangeReadToWriteLock();
            hIndex = cacheMaps[hmcmLev][hmX, hmY];
            if (hIndex != -1)
            {
                rc.SetUsed(hIndex);
                rwl.WriteUnlock();
                return rc[hIndex];
            }
            // The evicted slot's previous owner, if any, is unmapped in cacheMaps below, so that
            // patch will be rebuilt on its next request.
            hIndex = hmCaches[hmcmLev].GetLeastRecentlyUsed();
            SPos spos = indexToPosition[hmcmLev][hIndex];
            if (spos.X != -1)
            {
                cacheMaps[hmcmLev][spos.X, spos.Y] = -1;
                spos.X = -1;
            }
            else
            {
                spos.X = -1;
            }
            // The mapping is published before filling, which is safe only because readers cannot
            // run until WriteUnlock in the finally block.
            cacheMaps[hmcmLev][hmX, hmY] = hIndex;
            indexToPosition[hmcmLev][hIndex] = new SPos(hmX, hmY);
            hm = rc[hIndex];
            try
            {
                // A fill that throws still releases the write lock, but the slot stays mapped with
                // whatever was written.
                FillHeightsForPatch(hm, pos, pps);
            }
            finally
            {
                rwl.WriteUnlock();
            }
            return hm;
        }

        /// <summary>
        /// Width of one tiling of the heightmap in metres: texture pixels / 16 squares times 64 m,
        /// e.g. a 256-pixel texture covers 16 squares or 1024 m; integer division drops a partial
        /// square.
        /// </summary>
        public static float GetHeightMapWidthMetres(int hmIndex)
        {
            var length = HeightMapManager.heightMapData[hmIndex, 0];
            var twidth = length / PointsPerSquare;
            return twidth * 256.0f / 4.0f;
        }

        /// <summary>
        /// Depth of one tiling: 256 rows give 16 squares, 16 * 55.425625 ≈ 886.8 m.
        /// </summary>
        public static float GetHeightMapDepthMetres(int hmIndex)
        {
            var length = HeightMapManager.heightMapData[hmIndex, 1];
            var tDepth = length / PointsPerSquare;
            return tDepth * 55.425625f;
        }

        /// <summary>
        /// Divides world x and z by the heightmap's tiling size, so the UV grows past 1 for
        /// positions beyond the first tile; GetWorldPosForTerrainUV is its inverse with y set to 0.
        /// </summary>
        public static Vector2 GetTerrainUVForWorldPos(int heightMapIndex, float x, float z)
        {
            var hmX = HeightMapManager.heightMapData[heightMapIndex, 0];
            var hmY = HeightMapManager.heightMapData[heightMapIndex, 1];
            var tX = hmX / PointsPerSquare;
            var tY = hmY / PointsPerSquare;
            var wX = tX * 256.0f / 4.0f;
            var wY = tY * 55.425625f;
            return new Vector2(x / wX, z / wY);
        }

        public static Vector3 GetWorldPosForTerrainUV(int heightMapIndex, float u, float v)
        {
            var hmX = HeightMapManager.heightMapData[heightMapIndex, 0];
            var hmY = HeightMapManager.heightMapData[heightMapIndex, 1];
            var tX = hmX / PointsPerSquare;
            var tY = hmY / PointsPerSquare;
            var wX = tX * 256.0f / 4.0f;
            var wY = tY * 55.425625f;
            return new Vector3(u * wX, 0.0f, v * wY);
        }

        /// <summary>
        /// Zeroes every height under a set mask bit across a 16x16 block; the mask is indexed [x,
        /// y] and the heights [row, column], hence the swapped j and i.
        /// </summary>
        public static void SetWaterLevels(float[,] heights, BitMask wm)
        {
            for (var i = 0; i < HeightMapManager.PointsPerSquare; i++)
            {
                for (var j = 0; j < HeightMapManager.PointsPerSquare; j++)
                {
                    if (wm[j, i])
                    {
                        heights[i, j] = 0.0f;
                    }
                }
            }
        }

        // This version makes sure that water will never be lower than the sea level
        public static void SetCoastLevels(float[,] heights, BitMask wm)
        {
            for (var i = 0; i < HeightMapManager.PointsPerSquare; i++)
            {
                for (var j = 0; j < HeightMapManager.PointsPerSquare; j++)
                {
                    if (wm[j, i])
                    {
                        heights[i, j] = HeightMapManager.SeaLevel;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the direction from source to an adjacent target into the index order of
        /// surroundingOffsets, e.g. West to 2 (-1, 0) and East to 3 (1, 0); an unmatched direction
        /// asserts and falls back to 0.
        /// </summary>
        private static int GetOffsetTableDir(SPos source, SPos target)
        {
            var dir = SMap.GetDirectionBetweenAdjacent(source, target);
            switch (dir)
            {
                case Direction.East:
                    return 3;
                case Direction.West:
                    return 2;
                case Direction.NorthEast:
                    return 5;
                case Direction.First:
                    return 4;
                case Direction.SouthEast:
                    return 1;
                case Direction.SouthWest:
                    return 0;
            }
            MyDebug.Assert(false, "Terrain", "Unknown direction");
            MyDebug.Assert(false, "Unknown direction");
            return 0;
        }

        /// <summary>
        /// Packs a 16x16 height block into row-major bytes by dividing by heightScale and
        /// truncating, e.g. 6.37 m at scale 0.1 becomes 63; only heights from 0 up to 255 *
        /// heightScale fit a byte.
        /// </summary>
        public static byte[] ConvertFloatHeightsToBytes(float[,] heights)
        {
            
            MyDebug.Assert(heights.GetLength(0) == HeightMapManager.PointsPerSquare, "Terrain", "Unexpected float array size");
            MyDebug.Assert(heights.GetLength(1) == HeightMapManager.PointsPerSquare, "Terrain", "Unexpected float array size");
            MyDebug.Assert(heights.GetLength(0) == HeightMapManager.PointsPerSquare, "Unexpected float array size");
            MyDebug.Assert(heights.GetLength(1) == HeightMapManager.PointsPerSquare, "Unexpected float array size");
            var retVal = new byte[16 * 16];
            for (var y = 0; y < PointsPerSquare; y++)
            {
                for (var x = 0; x < PointsPerSquare; x++)
                {
                    var b = (byte) (heights[y, x] / heightScale);
                    retVal[y * PointsPerSquare + x] = b;
                }
            }
            return retVal;
        }


        /// <summary>
        /// Unmaps every patch at every level under the write lock so the next request refills it;
        /// levels still null (before the first SetMap) are skipped.
        /// </summary>
        public static void InvalidateCache()
        {
            syncCache.WriteLock();
            for (int i = 0; i < HeightMapManager.cacheMaps.Length; i++)
            {
                var cm = HeightMapManager.cacheMaps[i];
                if (cm == null)
                {
                    continue;
                }
                for (int y = 0; y < cm.GetLength(1); y++)
                {
                    for (int x = 0; x < cm.GetLength(0); x++)
                    {
                        var id = cm[x, y];
                        cm[x, y] = -1;
                        if (id != -1)
                        {
                            // The ref count is reset because the slot is being unmapped, and the
                            // reverse entry is cleared so GetHeightsForPatch does not later clear
                            // a cacheMaps cell that now belongs to another patch.
                            hmCaches[i].ResetRefCount(id);
                            indexToPosition[i][id] = new SPos(-1, -1);
                        }
                    }
                }
            }
            syncCache.WriteUnlock();
        }

        /// <summary>
        /// Unmaps only the patch holding pos, at all four levels; cacheMaps must already exist, so
        /// this needs SetMap to have run.
        /// </summary>
        public static void InvalidateCache(SPos pos)
        {
            var hmX = pos.X / 4;
            var hmY = pos.Y / 4;
            syncCache.WriteLock();
            for (int i = 0; i < HeightMapManager.cacheMaps.Length; i++)
            {
                var id = HeightMapManager.cacheMaps[i][hmX, hmY];
                HeightMapManager.cacheMaps[i][hmX, hmY] = -1;
                if (id != -1)
                {
                    hmCaches[i].ResetRefCount(id);
                    indexToPosition[i][id] = new SPos(-1, -1);
                }
            }
            syncCache.WriteUnlock();
        }

        /// <summary>
        /// Drops the use taken by GetHeightsForPatch; if the patch has been unmapped meanwhile
        /// (-1), nothing is released.
        /// </summary>
        public static void ReleaseCachedHeights(SPos pos, int pps)
        {
            var hmcmLev = PpsToLev(pps);
            var hmX = pos.X / 4;
            var hmY = pos.Y / 4;
            var id = HeightMapManager.cacheMaps[hmcmLev][hmX, hmY];
            if (id != -1)
            {
                hmCaches[hmcmLev].Release(id);
            }
        }
        
        /// <summary>
        /// Loads every named heightmap and coast map once, recording width, height and width-1 /
        /// height-1 masks per heightmap, then the hex blend weights.
        /// </summary>
        private static void LoadHeightmaps()
        {
            var hmNames = TerrainType.HeightmapNames;
            var cmNames = TerrainType.CoastmapNames;
            HeightMapManager.heightMaps = new byte[hmNames.Count][];
            HeightMapManager.coastMaps = new byte[cmNames.Count][];
            HeightMapManager.heightMapData = new int[hmNames.Count, 4]; // width, height, width mask, height mask
            var hmData = new int[4];
            for (var i = 0; i < hmNames.Count; i++)
            {
                if (!string.IsNullOrEmpty(hmNames[i]))
                {
                    // hmData is one shared buffer, copied into heightMapData right after each
                    // load.
                    HeightMapManager.heightMaps[i] = LoadHeightMap(hmNames[i], hmData);
                    HeightMapManager.heightMapData[i, 0] = hmData[0];
                    HeightMapManager.heightMapData[i, 1] = hmData[1];
                    HeightMapManager.heightMapData[i, 2] = hmData[2];
                    HeightMapManager.heightMapData[i, 3] = hmData[3];
                }
            }
            for (var i = 0; i < cmNames.Count; i++)
            {
                if (!string.IsNullOrEmpty(cmNames[i]))
                {
                    // The same buffer is reused here, but coast map sizes are not stored anywhere.
                    HeightMapManager.coastMaps[i] = LoadHeightMap(cmNames[i], hmData);
                }
            }
            HeightMapManager.hexBlendMap = LoadBlendMap("Terrain/HeightMaps/Hex Blend");
            // The textures are no longer needed once their alpha has been copied, so unreferenced
            // assets are freed.
            Resources.UnloadUnusedAssets();
        }



        /// <summary>
        /// Returns one byte per pixel in Unity's GetPixels order (rows from the bottom, left to
        /// right), so pixel (x, y) is at x + width * y, the indexing the fill routines use; returns
        /// null when the texture is missing.
        /// </summary>
        private static byte[] LoadHeightMap(string name, int[] hmData)
        {
            var t = Resources.Load(name, typeof(Texture2D)) as Texture2D;
            if (t == null)
            {
                MonoBehaviour.print("Heightmap not found " + name);
                return null;
            }
            var pixels = t.GetPixels();
            var retVal = new byte[pixels.Length];
            for (var i = 0; i < retVal.Length; i++)
            {
                // Alpha is scaled by 256 and capped at 255, so a full alpha of 1.0 fits the byte.
                retVal[i] = (byte) Mathf.Min(pixels[i].a * 256, 255.0f); // copy the alpha
            }
            // these are needed for bitmask manipulation
            hmData[0] = t.width;
            // The masks (size - 1) wrap coordinates with &, which wraps correctly only when the
            // texture's width and height are powers of two.
            hmData[1] = t.height;
            hmData[2] = hmData[0] - 1;
            hmData[3] = hmData[1] - 1;
            return retVal;
        }

        /// <summary>
        /// Copies the alpha of every pixel into a [row, column] float array in GetPixels order;
        /// returns null when the texture is missing.
        /// </summary>
        private static float[,] LoadBlendMap(string name)
        {
            var t = Resources.Load(name, typeof(Texture2D)) as Texture2D;
            if (t == null)
            {
                MonoBehaviour.print("Blendmap not found " + name);
                return null;
            }
            var pixels = t.GetPixels();
            var map = new float[t.height, t.width];
            var i = 0;
            for (var y = 0; y < t.height; y++)
            {
                for (var x = 0; x < t.width; x++)
                {
                    var p = pixels[i++];
                    var f = p.a;
                    map[y, x] = f;
                }
            }
            return map;
        }

        // This function creates the actual heightmap for a group of squares
        // these are tiled to make the whole map
        private static void FillHeightsForPatch(float[,] retHeights, SPos pos, int pps)
        {
            // A patch covers 4x4 squares; with pps points per square plus one margin point on the
            // left and top and two on the right and bottom, each side holds 4 * pps + 3 points (67
            // at pps 16).
            const int tdx = 4;
            const int tdy = 4;
            // Working out all the height tiles is easier with some terrain around the edge
            int wDx = (pps * tdx) + 3;
            int hDy = (pps * tdy) + 3;
            // we are gradually creating the whole map as the camera moves, some squares we work out aren't visible so we
            // initialise them to unexplored terrain
            bool fog = false;
            // With fog of war on, unexplored squares are stamped as UnexploredTT so their terrain
            // is not revealed by the heights.
            PlayerKnowledge knowledge = null;
            if (GameWorldController.ShouldShowFogOfWar() && GameController.CurrentPlayer != null)
            {
                fog = true;
                knowledge = GameController.CurrentPlayer.Knowledge;
            }
            // The terrain types around the 4x4 square grid we are calculating
            var tTypes = new TerrainType[ tdy + 2, tdx + 2];
            // All of the ttypes
            var idList = new List<TerrainType>();
            // Go from -1 to 4 both ways, this works out all of the squares that could be
            // overlayed
            var zBase1 = pos.Y - 1;
            // Fills a 6x6 table of terrain types for squares pos-1 to pos+4; a column just off the
            // left or right edge copies its neighbouring on-map column, while anything further
            // off, or above or below the map, becomes OffMapTT.
            for (var j = 0; j < (tdy + 2); j++)
            {
                var xBase1 = pos.X - 1;
                for (var i = 0; i < tdx + 2; i++)
                {
                    TerrainType tt;
                    // off the left or right edge, use the neighbouring column
                    int xBase0 = xBase1;
                    if (!sMap.OnMap(xBase0, zBase1))
                    {
                        if (xBase1 == -1)
                            xBase0++;
                        else if (xBase1 == sMap.Width)
                            xBase0--;
                    }
                    if (sMap.OnMap(xBase0, zBase1))
                    {
                        if (fog)
                        {
                            if (knowledge.Explored(xBase0, zBase1))
                            {
                                tt = sMap.GetTerrain(xBase0, zBase1);
                            }
                            else
                            {
                                tt = TerrainType.UnexploredTT;
                            }
                        }
                        else
                        {
                            tt = sMap.GetTerrain(xBase0, zBase1);
                        }
                    }
                    else
                    {
                        tt = TerrainType.OffMapTT;
                    }
                    tTypes[j, i] = tt;
                    // Each distinct type is listed once so its squares are stamped in one pass.
                    if (!idList.Contains(tt))
                    {
                        idList.Add(tt);
                    }
                    xBase1++;
                }
                zBase1++;
            }
            // sort the tt list so the squares are processed int the correct order
            idList.Sort(delegate(TerrainType lhs, TerrainType rhs)
            {
                if (lhs.OverlayOrder < rhs.OverlayOrder) return -1;
                if (lhs.OverlayOrder == rhs.OverlayOrder) return 0;
                return 1;
            });

            // pf is the source step per cached point: 1 at pps 16, 2 at 8, 4 at 4, 8 at 2.
            var pf = HeightMapManager.PointsPerSquare / pps;
            foreach (var id in idList)
            {
                var isUnexplored = false;
                if (id == TerrainType.UnexploredTT)
                {
                    isUnexplored = true;
                }
                // write them down them across to make a whole square offset to the left by 1
                // Give it a Y margin because the offset is most at the first square of the second row
                for (var sy = (-1); sy < tdy + 1; sy++)
                {
                    var pointYAdvance = 0;
                    var yOffset = sy * pps + 1;
                    var numPointsY = pps;
                    if (sy == tdy)
                    {
                        numPointsY = 2;
                    }
                    else if (sy < 0)
                    {
                        numPointsY = 1;
                        yOffset = 0;
                        pointYAdvance = HeightMapManager.PointsPerSquare - pf;
                    }
                    // Odd rows are offset half a square right, which shifts their write position
                    // by pps / 2 and their neighbour offsets.
                    var isOdd = ((sy & 1) == 1);
                    for (var sx = -1; sx < tdx + 1; sx++)
                    {
                        if (tTypes[sy + 1, sx + 1] != id)
                        {
                            continue;
                        }
                        var onList = true;
                        if (isOdd)
                        {
                            // On odd rows the shifted square in column 4 lies wholly beyond the
                            // patch, so it is neither stamped nor treated as a blend source.
                            if (sx >= tdx)
                            {
                                onList = false;
                            }
                        }
                        if (onList) // which array to add it to
                        {
                            // Even-row example at pps 16: square (0, 0) writes columns 1-16 from
                            // source column 0; square (-1, y) writes only column 0, read from
                            // source column 15.
                            int xOffset = sx * pps + 1;
                            int numPointsX = pps;


                            //while bitmasks need a extra edge to do edge detection we can just
                            //discard and shift this stuff
                            int xPointAdvance = 0;
                            int xOffset2 = 0;

                            if (isOdd)
                            {
                                // Odd rows at pps 16: square 1 starts at column 16 + 1 + 8 = 25
                                // and reads from the middle of its source square; square -1 covers
                                // columns 0-8 and square 3 covers columns 57-66 (pps / 2 + 2
                                // points) so the row reaches the right margin.
                                xOffset2 = HeightMapManager.PointsPerSquare / 2;
                                xOffset += pps / 2;
                                if (sx == -1)
                                {
                                    xOffset = 0;
                                    numPointsX = pps / 2 + 1;
                                    xOffset2 = HeightMapManager.PointsPerSquare - pf;
                                    xPointAdvance = HeightMapManager.PointsPerSquare / 2 - pf;
                                }
                                if (sx == tdx - 1)
                                {
                                    numPointsX = pps / 2 + 2;
                                }
                            }
                            else if (sx < 0)
                            {
                                xOffset = 0;
                                xOffset2 = HeightMapManager.PointsPerSquare - pf;
                                xPointAdvance = HeightMapManager.PointsPerSquare - pf;
                                numPointsX = 1;
                            }
                            if (sx == tdx)
                                numPointsX = 2; // temp solution to rounding errors causing gaps

                            // tpos is the map square; it picks the source tile position through
                            // the heightmap masks.
                            SPos tpos = new SPos(sx + pos.X, sy + pos.Y);
                            if (id.IsRiver)
                            {
                                // River squares get xPointAdvance, while ordinary squares get
                                // xOffset2 as their source column start.
                                Irrelevant.Assets.Scripts.Terrain.RiverHeightmaps.GetRiverSquareHeights(retHeights, id, tpos,
                                                                              xOffset, yOffset, numPointsX, numPointsY, pf, xPointAdvance, pointYAdvance);
                            }
                            else
                            {
                                GetSquareHeights(retHeights, id, tpos, xOffset, yOffset, numPointsX, numPointsY,
                                                        pf, xOffset2, pointYAdvance);
                            }
                        }
                        // Blending into neighbours needs at least two points per square.
                        if (pps <2)
                        {
                            continue;
                        }    
                        for (var off = 0; off < 6; off++) // which side we re checking
                        {
                            var xOff = surroundingOffsets[off*2 + 0];
                            var yOff = surroundingOffsets[off*2 + 1];
                            // Odd rows reach their diagonal neighbours one column further right,
                            // e.g. the upper-left neighbour of (1, 1) is (1, 0), not (0, 0).
                            if (isOdd && yOff != 0) {
                                xOff += 1;
                            }
                            var tempPosX1 = sx + xOff;
                            var tempPosX2 = sy + yOff;
                            // Neighbours outside the 6x6 table, and odd-row neighbours in column
                            // 4, have no entry to blend into.
                            if (tempPosX2 < -1 || tempPosX2 > tdy)
                            {
                                continue;
                            }
                            bool odd = ((tempPosX2 & 1) == 1);
                            if (tempPosX1 < -1 || tempPosX1 > tdx)
                            {
                                continue;
                            }
                            if (odd && tempPosX1 > tdx - 1)
                            {
                                continue;
                            }
                            var oid = tTypes[tempPosX2 + 1, tempPosX1 + 1];
                            // A neighbour using the same heightmap and offset would blend to the
                            // same heights, so it is skipped.
                            if (oid.HeightmapOffset == id.HeightmapOffset && oid.HeightmapIndex == id.HeightmapIndex)
                            {
                                continue;
                            }
                            // Only a type with a strictly higher overlay order spills into a
                            // neighbour; equal orders leave the seam as stamped.
                            if (id.OverlayOrder <= oid.OverlayOrder)
                            {
                                continue;
                            }
                            var isRiver = oid.IsRiver;
                            var opos = new SPos(tempPosX1 + pos.X, tempPosX2 + pos.Y);
                            // Region inside the neighbour in patch points: the neighbour's cell
                            // origin plus the direction's start offset, with size from
                            // xPoints/yPoints scaled by pf; at pps 16 direction 0 covers the lower
                            // 16x8 half of the square up and to the left.
                            var offsetY = tempPosX2 * pps + 1 + (HeightMapManager.yOffsets[off] / pf);
                            var offsetX = tempPosX1 * pps + 1 + (HeightMapManager.xOffsets[off] / pf);
                            var width = HeightMapManager.xPoints[off] / pf;
                            var height = HeightMapManager.yPoints[off] / pf;
                            // just fiddle the Xoffset and decrease the width
                            int bxOff = 0;
                            int bx = HeightMapManager.blendMapOffsets[off*2 + 0];
                            int by = HeightMapManager.blendMapOffsets[off*2 + 1];
                            // A neighbour on an odd row sits half a square right, so both the
                            // write column and the source column move by half a square.
                            if (odd)
                            {
                                bxOff += HeightMapManager.PointsPerSquare / 2;
                                offsetX += pps / 2;
                                // Columns left of the array are cut off: width shrinks and the
                                // blend window and source start advance by the same number of
                                // points (times pf in source units).
                                if (offsetX < 0)
                                {
                                    var tempPosX3 = -offsetX;
                                    bxOff += tempPosX3 * pf;
                                    width -= tempPosX3;
                                    bx += tempPosX3 * pf;
                                    offsetX = 0;
                                }
                            }
                            else if (offsetX < 0)
                            {
                                var tempPosX4 = -offsetX;
                                bxOff += tempPosX4 * pf;
                                bx += tempPosX4 * pf;
                                offsetX = 0;
                                width -= tempPosX4;
                            }
                            // wDx and hDy are equal here, since tdx and tdy are both 4, so either
                            // bounds either axis.
                            if (offsetX + width > hDy)
                            {
                                width = hDy - offsetX;
                            }
                            if (offsetY + height > wDx)
                            {
                                height = wDx - offsetY;
                            }
                            var byOff = 0;
                            if (offsetY < 0)
                            {
                                var tempPosY = -offsetY;
                                offsetY = 0;
                                byOff = tempPosY * pf;
                                by += tempPosY * pf;
                                height -= tempPosY;
                            }
                            // The source is the overlaying type's own heightmap at the neighbour's
                            // map position, wrapped by its masks, so the overlaying terrain
                            // continues across into the neighbour.
                            int startY = opos.Y * HeightMapManager.PointsPerSquare + HeightMapManager.yOffsets[off] + byOff;
                            startY &= heightMapData[id.HeightmapIndex, 3];
                            int startX = opos.X * HeightMapManager.PointsPerSquare + bxOff + HeightMapManager.xOffsets[off];
                            startX &= heightMapData[id.HeightmapIndex, 2];
                            // Unexplored squares blend toward a flat height rather than a
                            // heightmap.
                            if (isUnexplored)
                            {
                                BlendUnexplored(retHeights, off, offsetX, offsetY, width, height, pf, bx, by, isRiver);
                            }
                            else
                            {
                                BlendHeights(retHeights, id, startX, startY, offsetX, offsetY, width, height, pf, bx,
                                                    by, isRiver);
                            }
                        }
                    }
                }
            }
            // do embedded meshes last, embedded meshes ignore fog of war right now
            // Still the logic is the same take the position of the centre in world coordinates
            var cPos = SMap.SquareToWorld(pos);
            // Moves back by one point spacing (4 m by 3.4641016 m at pps 16).
            cPos.x = cPos.x - 64.0f / pps; // put it back on the left tile edge
            cPos.z = cPos.z - 55.425625f / pps;
            // The query rectangle is widened by the blend reach on each side so meshes just
            // outside the patch still blend into it; at pps 16 it spans 48 + 67 * 4 = 316 m by
            // about 41.57 + 67 * 3.4641 ≈ 273.7 m.
            var x = cPos.x - embeddedXBlendDist;
            var y = cPos.z - embeddedYBlendDist;
            var wid = 48.0f + wDx * 64.0f / pps;
            var dep = 41.569218f + hDy * 55.425625f / pps;

            var cRect = new Rect(x, y, wid, dep);
            var embList = EmbeddedMesh.GetEmbedsForArea(cRect);
            if (embList != null && embList.Count != 0)
            {
                // Blending runs first so that SetEmbeddedHeights has the last word inside every
                // footprint, including where one mesh's blend ring overlaps another's footprint.
                BlendHeightsToEmbeds(embList, retHeights, cPos, pps);
                SetEmbeddedHeights(embList, retHeights, cPos, pps);
            }
            // we don't do water but we do need to clamp the heights near the maps edge
            var sl = HeightMapManager.SeaLevel;
            // On the left map edge, column 0 is pulled down to sea level and columns 1 to pps / 2
            // ramp up with weight 2j / pps (0, 0.125 ... 0.875 at pps 16); heights already at or
            // below sea level are left as they are.
            if (pos.X == 0)
            {
                for (var i = 0; i < retHeights.GetLength(1); i++)
                {
                    if (retHeights[i, 0] > sl)
                    {
                        retHeights[i, 0] = sl;
                    }
                    for (var j = 0; j < pps / 2; j++)
                    {
                        var f = ((float) j * 2) / pps;
                        if (retHeights[i, j + 1] > sl)
                        {
                            retHeights[i, j + 1] = (retHeights[i, j + 1] * f) + (sl * (1.0f - f));
                        }
                    }
                }
            }
            // xWidth counts patch squares past the right edge. Example: map width 30, pos.X 28,
            // pps 16 gives xWidth 2, startX = 67 - 32 - 8 - 1 = 26 and endX 34, so column 34 is
            // clamped and columns 26-33 fade from weight 0.875 down to 0.
            if (pos.X + tdx >= sMap.Width)
            {
                var xWidth = pos.X + tdx - sMap.Width;
                var oRes = pps / 2;
                var startX = retHeights.GetLength(1) - (xWidth * (pps)) - oRes - 1;
                var endX = startX+ oRes;
                for (var i = 0; i < retHeights.GetLength(1); i++)
                {
                    if (retHeights[i, endX] > sl)
                    {
                        retHeights[i, endX] = sl;
                    }

                    for (var j = 0; j < oRes; j++)
                    {
                        var f = 2 * (oRes-1 - (float)(j)) / (float)(pps);
                        if (retHeights[i, j + startX] > sl)
                        {
                            retHeights[i, j + startX]= (retHeights[i, j + startX] * f) + (sl * (1.0f - f));
                        }
                    }
                }
            }
            // Same ramp as the left edge, applied to the top rows.
            if (pos.Y == 0)
            {
                for (var i = 0; i < retHeights.GetLength(0); i++)
                {
                    if (retHeights[0, i] > sl)
                    {
                        retHeights[0, i] = sl;
                    }
                    for (var j = 0; j < pps / 2; j++)
                    {
                        var f = ((float) j * 2) / pps;
                        if (retHeights[j + 1, i] > sl)
                        {
                            retHeights[j + 1, i] = (retHeights[j + 1, i] * f) + (sl * (1.0f - f));
                        }
                    }
                }
            }
            // Same as the right edge but for rows: startY sits pps / 2 + 1 rows inside the last
            // on-map row plus its margin.
            if (pos.Y + tdy >= sMap.Height)
            {
                var yHeight = pos.Y + tdy - sMap.Height;
                var offset = pps / 2;
                var startY = retHeights.GetLength(0) - (yHeight * pps) - offset - 1;
                var endY = startY + offset;
                for (var i = 0; i < retHeights.GetLength(0); i++)
                {
                    if (retHeights[endY, i] > sl)
                    {
                        retHeights[endY, i] = sl;
                    }
                    for (var j = 0; j < offset; j++)
                    {
                        var f = 2 * (offset-1 - (float)(j)) / (float)(pps);
                        if (retHeights[j + startY, i] > sl)
                        {
                            retHeights[j + startY, i] = (retHeights[j + startY, i] * f) + (sl * (1.0f - f));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies one square's source heights into the patch, starting at row yOffset and column
        /// offset of the square's tile position and stepping by step, wrapping with the masks.
        /// Without a heightmap the region is filled with HeightmapOffset, or 0 for water types.
        /// </summary>
        private static void GetSquareHeights(float[,] heights, TerrainType tt, SPos pos,
                                                    int xOff, int yOff, int numPointsX, int numPointsY,
                                                    int step, int offset, int yOffset)
        {
            // straight forward loading of a heightmap is a special case for walls and such
            try
            {
                int typeIndex = tt.HeightmapIndex;
                byte[] bMap = heightMaps[typeIndex];
                var hmOffset = (int) tt.HeightmapOffset;
                var width = heightMapData[typeIndex, 0];
                var xMask = heightMapData[typeIndex, 2];
                var yMask = heightMapData[typeIndex, 3];
                if (bMap == null)
                {
                    var offsetHeight = tt.HeightmapOffset;
                    if (tt.IsWater)
                    {
                        offsetHeight = 0.0f;
                    }
                    for (var j = 0; j < numPointsY; j++)
                    {
                        for (var i = 0; i < numPointsX; i++)
                        {
                            heights[yOff + j, xOff + i] = offsetHeight;
                        }
                    }
                    return;
                }
                int yPos = (pos.Y * HeightMapManager.PointsPerSquare) + yOffset; // nasty but without it there are tears
                yPos &= yMask;
                for (var j = 0; j < numPointsY; j++)
                {
                    var xPos = (pos.X * HeightMapManager.PointsPerSquare) + offset;
                    xPos &= xMask;
                    for (var i = 0; i < numPointsX; i++)
                    {
                        // Example: byte 20 at scale 0.1 with offset 0 gives 2.0 m; with sea level
                        // 4 a land type is raised to 4.1, while a water type keeps 2.0 and is only
                        // floored at 0.
                        var f = bMap[xPos + (width * yPos)] * heightScale;
                        f += hmOffset;
                        // clamp to sea level to prevent waves lapping in places they shouldn't
                        // Terrain should be equal to or lower than sea level only in the river or coastal edge maps
                        if (f < HeightMapManager.SeaLevel + 0.1f)
                        {
                            if (tt.IsWater)
                            {
                                if (f < 0.0f)
                                {
                                    f = 0.0f;
                                }
                            }
                            else
                            {
                                f = HeightMapManager.SeaLevel + 0.1f;
                            }
                        }
                        heights[yOff + j, xOff + i] = f;
                        xPos += step;
                        xPos &= xMask;
                    }
                    yPos += step;
                    yPos &= yMask;
                }
            }
            catch
            {
                // On an index error the region is left partly written and the message is printed.
                string strMess = "GetSquareHeights crash " + " Offsets " + xOff + " " + yOff + " Num Points " + numPointsX
                    + " " + numPointsY + " Step " + step;
                MonoBehaviour.print(strMess);
            }
        }



        /// <summary>
        /// Mixes a source height into each point of a region with h = src * w + h * (1 - w), w from
        /// the blend window; e.g. w 0.5, current 5, source 9 gives 7.
        /// </summary>
        private static void BlendHeights(float[,] heights, TerrainType tt, int startX, int startY, int xOff,
                                                int yOff,
                                                int numPointsX, int numPointsY, int step, int blendMapX,
                                                int blendMapY, bool waterBlend)
        {
            // Beside a river neighbour only points at least 0.51 m above sea level are blended and
            // the weight is cubed (0.5 becomes 0.125), keeping the riverbed; otherwise the cutoff
            // is 0, which skips only negative heights.
            float wCutOff = waterBlend ? (HeightMapManager.SeaLevel + 0.51f) : 0.0f;
            try
            {
                int typeIndex = tt.HeightmapIndex;
                var bMap = heightMaps[typeIndex];
                var width = heightMapData[typeIndex, 0];
                var xMask = heightMapData[typeIndex, 2];
                var yMask = heightMapData[typeIndex, 3];
                var hmOffset = tt.HeightmapOffset;
                if (bMap == null)
                {
                    var offsetHeight = tt.HeightmapOffset;
                    if (tt.IsWater)
                    {
                        offsetHeight = 0.0f;
                    }
                    for (var j = 0; j < numPointsY; j++)
                    {
                        var bX = blendMapX;
                        for (var i = 0; i < numPointsX; i++)
                        {
                            var h1 = heights[yOff + j, xOff + i];
                            if (h1 >= wCutOff)
                            {
                                var f1 = HeightMapManager.hexBlendMap[blendMapY, bX];
                                if (waterBlend)
                                {
                                    f1 = f1 * f1 * f1;
                                }
                                var h2 = (offsetHeight * f1) + (h1 * (1.0f - f1));
                                heights[yOff + j, xOff + i] = h2;
                            }
                            bX += step;
                        }
                        blendMapY += step;
                    }
                }
                else
                {
                    // Source coordinates wrap with the masks, but the blend map coordinates (bX,
                    // blendMapY) do not.
                    var yPos = startY;
                    for (var j = 0; j < numPointsY; j++)
                    {
                        var xPos = startX;
                        var bX = blendMapX;
                        for (var i = 0; i < numPointsX; i++)
                        {
                            var h1 = heights[yOff + j, xOff + i];
                            if (h1 >= wCutOff)
                            {
                                var f1 = HeightMapManager.hexBlendMap[blendMapY, bX];
                                if (waterBlend)
                                {
                                    f1 = f1 * f1 * f1;
                                }
                                float f2 = bMap[xPos + (width * yPos)] * heightScale;
                                f2 += hmOffset;
                                var h2 = (f2 * f1) + (h1 * (1.0f - f1));
                                heights[yOff + j, xOff + i] = h2;
                            }
                            xPos += step;
                            xPos &= xMask;
                            bX += step;
                        }
                        yPos += step;
                        yPos &= yMask;
                        blendMapY += step;
                    }
                }
            }
            catch
            {
                string strMess = "Blend heights crash "
                    + " Start " + startX + " " + startY
                    + " Offsets " + xOff + " " + yOff + " Num Points " + numPointsX
                    + " " + numPointsY + " Step " + step;
                MonoBehaviour.print(strMess);
            }
        }

        /// <summary>
        /// Blends a neighbour region toward the unexplored height; dir is the side the neighbour
        /// lies on, and the stop values mark the row or column that touches the unexplored square.
        /// </summary>
        private static void BlendUnexplored(float[,] heights, int dir, int xOff, int yOff, int numPointsX,
                                                   int numPointsY, int step, int blendMapX, int blendMapY, bool waterBlend)
        {
            var xStop = -1;
            var yStop = -1;
            var xStart = int.MinValue;
            var xEnd = int.MaxValue;
            switch (dir)
            {
                // Neighbours above (directions 0 and 1) touch along their last row, only its right
                // half for 0 and left half for 1; the west neighbour (2) touches along its last
                // column and the east one (3) along its first; neighbours below (4 and 5) touch
                // along their first row.
                case 0:
                    yStop = numPointsY - 1;
                    xStart = numPointsX / 2;
                    break;
                case 1:
                    yStop = numPointsY - 1;
                    xEnd = numPointsX / 2;
                    break;
                case 2:
                    xStop = numPointsX - 1;
                    break;
                case 3:
                    xStop = 0;
                    break;
                case 4:
                    yStop = 0;
                    xStart = numPointsX / 2;
                    break;
                case 5:
                    yStop = 0;
                    xEnd = numPointsX / 2;
                    break;
            }
            var h2 = TerrainType.UnexploredTT.HeightmapOffset;
            for (var j = 0; j < numPointsY; j++)
            {
                var bX = blendMapX;
                for (var i = 0; i < numPointsX; i++)
                {
                    var h1 = heights[yOff + j, xOff + i];
                    var hmOffset = h2;
                    var f1 = HeightMapManager.hexBlendMap[blendMapY, bX];
                    if (waterBlend)
                    {
                        f1 = f1 * f1 * f1;
                    }
                    var f2 = (hmOffset * f1) + (h1 * (1.0f - f1));
                    // On the touching edge the result is raised to at least the unexplored height,
                    // so the seam meets the flat unexplored level; -1 stops and the int limits
                    // make unused cases match nothing.
                    if (i == xStop || ((j == yStop) && (i >= xStart) && (i <= xEnd)))
                    {
                        if (f2 < hmOffset)
                        {
                            f2 = hmOffset;
                        }
                    }
                    heights[yOff + j, xOff + i] = f2;
                    bX += step;
                }
                blendMapY += step;
            }
        }

        /// <summary>
        /// Copies a 16x16 byte map, row-major, into the patch with a step and start offsets and no
        /// wrapping; an index outside the 256 bytes is caught and printed.
        /// </summary>
        private static void SetHeightsFromBytes(float[,] heights, byte[] bhm,
                                                       int xOff, int yOff, int numPointsX, int numPointsY,
                                                       int step, int offset, int yOffset)
        {
            MyDebug.Assert(bhm.Length == 16 * 16, "Terrain", "Height byte map size != 256");
            MyDebug.Assert(bhm.Length == 16 * 16, "Height byte map size != 256");
            var yPos = yOffset;
            var xPos = 0;
            try
            {
                for (var f = 0; f < numPointsY; f++)
                {
                    xPos = offset;
                    for (var i = 0; i < numPointsX; i++)
                    {
                        heights[yOff + f, xOff + i] = (bhm[yPos*HeightMapManager.PointsPerSquare + xPos]*
                                                       heightScale);
                        xPos += step;
                    }
                    yPos = yPos + step;
                }
            }
            catch
            {
                MonoBehaviour.print("Crash in SetHeightsFromBytes " + " Offsets " +
                                    xOff + " " + yOff + " WM Offsets " + xPos + " " + yPos + " Step " + step);
            }
        }


        /// <summary>
        /// Preallocates 120, 120, 240 and 480 patch arrays for 16, 8, 4 and 2 points per square,
        /// sized 4 * pps + 3 on each side (67x67 down to 11x11); level 0 alone holds 120 * 67 * 67
        /// floats, about 2.15 MB.
        /// </summary>
        private static void CreateHeightMapCaches()
        {
            var lens = new short[4] {120, 120, 240, 480};
            hmCaches = new RefCountedFixedSizeLRUArray<float[,]>[4];
            for (var lev = 0; lev < 4; lev++)
            {
                var pps = (lev == 0 ? HeightMapManager.PointsPerSquare : (lev == 1 ? 8 : (lev == 2 ? 4 : 2)));
                var width = ((pps * 4) + 3);
                var depth = (pps * 4) + 3;
                hmCaches[lev] = new RefCountedFixedSizeLRUArray<float[,]>(lens[lev]);
                for (var id = 0; id < hmCaches[lev].Length; id++)
                {
                    hmCaches[lev].Set(new float[depth, width], (short) id);
                }
                indexToPosition[lev] = new SPos[(hmCaches[lev].Length)];
                for (var i = 0; i < indexToPosition[lev].Length; i++)
                {
                    indexToPosition[lev][i] = new SPos(-1, -1);
                }
            }
        }

        /// <summary>
        /// One index grid per level, one cell per 4x4-square patch rounded up (width 30 gives 8
        /// columns), with -1 meaning not cached.
        /// </summary>
        private static void CreateCacheMaps()
        {
            var wHMMap = (sMap.Width + (4) - 1)/(4);
            var hHMMap = (sMap.Height + (4) - 1)/(4);
            for (var i = 0; i < 4; i++)
            {
                var cm = new short[wHMMap, hHMMap];
                for (var x = 0; x < wHMMap; x++)
                {
                    for (var y = 0; y < hHMMap; y++)
                    {
                        cm[x, y] = -1;
                    }
                }
                HeightMapManager.cacheMaps[i] = cm ;
            }
        }

        /// <summary>
        /// 16 maps to 0, 8 to 1, 4 to 2, and any other value to level 3.
        /// </summary>
        private static int PpsToLev(int pps)
        {
            var lev = pps == HeightMapManager.PointsPerSquare ? 0 : (pps==8 ? 1 : (pps==4 ? 2 : 3)) ;
            return lev;
        }

        /// <summary>
        /// Sets every patch point inside each mesh's bounds to its base height; bounds x/y are
        /// world x/z, turned into point indices relative to worldPos. Example at pps 16: xMin 39 m
        /// right of worldPos gives (39 + 1) / 4 = column 10.
        /// </summary>
        private static void SetEmbeddedHeights(List<EmbeddedMesh> embeds, float[,] heights, Vector3 worldPos, int pps)
        {
            var xDim = heights.GetLength(1);
            var metersPerPoint = (64.0f / pps);
            var metersPerPointy = 55.425625f / pps;

            // go through every mesh that might be in the area
            foreach (var em in embeds)
            {
                var mb = em.Bounds;
                // take the starting point in world space so heightmap square 0, 0
                var startX = Mathf.FloorToInt((((mb.xMin + 1.0f) - worldPos.x) / metersPerPoint));
                Utils.ClampMin(ref startX, 0);
                var startY = Mathf.FloorToInt((((mb.yMin + 1.0f) - worldPos.z) / metersPerPointy));
                Utils.ClampMin(ref startY, 0);
                var endX = Mathf.FloorToInt((((mb.xMax + 1.0f) - worldPos.x) / metersPerPoint));
                Utils.ClampMax(ref endX, xDim - 1);
                var endY = Mathf.FloorToInt((((mb.yMax + 1.0f) - worldPos.z) / metersPerPointy));
                // The patch is square, so the column count also bounds the rows.
                Utils.ClampMax(ref endY, xDim - 1);
                var h = em.BaseHeight;
                for (var i = startY; i <= endY; i++)
                {
                    for (var j = startX; j <= endX; j++)
                    {
                        heights[i, j] = h;
                    }
                }
            }
        }

        /// <summary>
        /// Blends points in a ring around each mesh toward its base height, using each axis'
        /// distance from the bounds with weight (1 - dx / 24) * (1 - dz / 20.784609). Example: 12 m
        /// off the side and level in z gives 0.5 * 1, so the point moves halfway to the base
        /// height.
        /// </summary>
        private static void BlendHeightsToEmbeds(List<EmbeddedMesh> embeds, float[,] heights, Vector3 worldPos, int pps)
        {
            var xDim = heights.GetLength(1);
            var yDim = heights.GetLength(0);
            var metersPerPointx = 64.0f / pps;
            var metersPerPointy = 55.425625f / pps;
            var advX = 64.0f / pps;
            var advY = 55.425625f / pps;
            // go through every mesh that might be in the area
            foreach (var em in embeds)
            {
                var mb = em.Bounds;
                var startX = Mathf.FloorToInt((((mb.xMin + 1.0f - HeightMapManager.embeddedXBlendDist) - worldPos.x) / metersPerPointx));
                Utils.ClampMin(ref startX, 0);
                var startY = Mathf.FloorToInt((((mb.yMin + 1.0f - HeightMapManager.embeddedYBlendDist) - worldPos.z) / metersPerPointy));
                Utils.ClampMin(ref startY, 0);
                var endX = Mathf.FloorToInt((((mb.xMax + 1.0f + HeightMapManager.embeddedXBlendDist) - worldPos.x) / metersPerPointx));
                Utils.ClampMax(ref endX, xDim - 1);
                var endY = Mathf.FloorToInt((((mb.yMax + 1.0f + HeightMapManager.embeddedYBlendDist) - worldPos.z) / metersPerPointy));
                Utils.ClampMax(ref endY, yDim - 1);
                var h = em.BaseHeight;
                // reverse the calculation to get some world coords
                var ywp = worldPos.z + startY * advY;
                for (var i = startY; i <= endY; i++)
                {
                    var xwp = worldPos.x + startX * advX;
                    for (var j = startX; j <= endX; j++, xwp += advX)
                    {
                        // the distance between the point and the object
                        Single dx = 0.0f;
                        Single dy = 0.0f;
                        if (xwp < mb.xMin)
                        {
                            dx = mb.xMin - xwp;
                        }
                            
                        else if (xwp > mb.xMax)
                        {
                            dx = xwp - mb.xMax;
                        }
                            

                        if (ywp < mb.yMin)
                        {
                            dy = mb.yMin - ywp;
                        }
                            
                        else if (ywp > mb.yMax)
                        {
                            dy = ywp - mb.yMax;
                        }
                            

                        // Points inside the bounds are skipped here and flattened by
                        // SetEmbeddedHeights afterwards.
                        if (dx == 0.0f && dy == 0.0f)
                        {
                            continue; // its inside
                        }
                        // Each factor is floored at 0 past its blend distance, so the product
                        // stays 0 there.
                        var bx = Mathf.Max(0.0f, 1.0f - Mathf.Abs(((dx) / HeightMapManager.embeddedXBlendDist)));
                        var by = Mathf.Max(0.0f, 1.0f - Mathf.Abs(((dy) / HeightMapManager.embeddedYBlendDist)));
                        var b = Utils.Clamp((bx * by), 0.0f, 1.0f);
                        var nH = (h * b) + (heights[i, j] * (1.0f - b));
                        heights[i, j] = nH;
                    }
                    ywp += advY;
                }
            }
        }
    }
}
