/*
 * Keeps a spatial index of collidable items on a grid of 2-unit square cells, grouped into 32 by
 * 32-cell blocks that are only created for areas registered through AddHex. Each cell gets a
 * ProxyHolder on first use. An item is stored as one or more circles, and each circle goes into
 * the holders of the up to four cells at the corners of its bounding box, so add, update and
 * remove calls must pass the same position and radius. Each block has an extra last row and column
 * whose holders are linked to the first row or column of the next block, so a circle crossing a
 * block edge can be served from the block of its top-left cell. Queries read back from the
 * holders: overlap tests on the corner cells, radius searches over every cell of a box, and line
 * casts that walk the cells a segment crosses.
 */
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using System;
using System.Collections.Generic;
using UnityEngine;
using PositionType = System.Single;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    public class SoldierGridManager
    {
        /// <summary>
        /// Maps GetGridHash of a block's coordinates to its (GRIDSIZE + 1)-square array of holders.
        /// Slots stay null until an add or query first touches that cell.
        /// </summary>
        private Dictionary<int, ProxyHolder[,]> hexProxies = new Dictionary<int, ProxyHolder[,]>();

        /// <summary>
        /// Cells per block side. It must equal 1 &lt;&lt; GRIDSHIFT so that masking and shifting a
        /// cell index gives its block index.
        /// </summary>
        private const int GRIDSIZE = 32;

        /// <summary>
        /// World units per cell side, so one block spans 32 * 2 = 64 units.
        /// </summary>
        private const float GRIDSQUARESIZE = 2f;

        /// <summary>
        /// Clears the low five bits and the sign bit of a cell index. For a non-negative index,
        /// masking and then shifting by GRIDSHIFT gives index / 32: cell 70 masks to 64 and shifts
        /// to block 2.
        /// </summary>
        private const int GRIDMASK = ~(GRIDSIZE - 1) & int.MaxValue;

        private const int GRIDSHIFT = 5;

        public SoldierGridManager()
        {
        }

        /// <summary>
        /// Makes sure every block touched by the square's extent exists. World z is used as grid y.
        /// The span along each axis is under one block width, so it meets at most two blocks per
        /// axis, and the four corner blocks cover it. AddGridIfNone ignores blocks that already
        /// exist, so repeated corners are harmless.
        /// </summary>
        public void AddHex(SPos p)
        {
            Vector3 pos = SMap.SquareToWorld(p);
            int minGridX = GetGridCoord(pos.x);
            int maxGridX = GetGridCoord(pos.x + 64f - GRIDSQUARESIZE);
            int minGridY = GetGridCoord(pos.z);
            int maxGridY = GetGridCoord(pos.z + 55.425625f - GRIDSQUARESIZE);
            AddGridIfNone(minGridX, minGridY);
            AddGridIfNone(maxGridX, minGridY);
            AddGridIfNone(minGridX, maxGridY);
            AddGridIfNone(maxGridX, maxGridY);
        }

        public void FreeAll()
        {
            // Calls Free on every holder but leaves the holders in the arrays and the blocks in
            // the dictionary.
            foreach (int hash in hexProxies.Keys)
            {
                int gridX;
                int gridY;
                GetXYFromHash(hash, out gridX, out gridY);
                ProxyHolder[,] pos = hexProxies[hash];
                // The loops stop before index GRIDSIZE. Holders in that extra row and column are
                // the same objects as row or column 0 of the neighbouring block, so each linked
                // holder is reached only once, through the block that owns it.
                for (int y = 0; y < GRIDSIZE; y++)
                {
                    for (int x = 0; x < GRIDSIZE; x++)
                    {
                        ProxyHolder proxy = pos[x, y];
                        if (proxy != null)
                        {
                            proxy.Free();
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Stores the circle in each corner holder that GetOrCreate4CornerHolders returns. If the
        /// block of the circle's top-left cell does not exist, every holder is null and nothing is
        /// stored.
        /// </summary>
        public void AddProxy(CollidableItem el, Vector2 pos, float radius, UInt32 proxyInfo)
        {
            ProxyHolder h1 = null, h2 = null, h3 = null, h4 = null;
            GetOrCreate4CornerHolders(pos, radius, out h1, out h2, out h3, out h4);
            // The nesting relies on the holders being filled in order: h2 is set only if h1 is,
            // and h3 and h4 only if h2 is.
            if (h1 != null)
            {
                h1.AddElement(el, pos, proxyInfo);
                if (h2 != null)
                {
                    h2.AddElement(el, pos, proxyInfo);
                    if (h3 != null)
                    {
                        h3.AddElement(el, pos, proxyInfo);
                        if (h4 != null)
                        {
                            h4.AddElement(el, pos, proxyInfo);
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Finds holders from pos and radius rather than from where the element was actually
        /// stored. The values must match the ones used when it was added, or different cells are
        /// searched. Holders missing from touched slots are created empty.
        /// </summary>
        public void RemoveProxy(CollidableItem el, Vector2 pos, float radius)
        {
            ProxyHolder h1 = null, h2 = null, h3 = null, h4 = null;
            GetOrCreate4CornerHolders(pos, radius, out h1, out h2, out h3, out h4);
            if (h1 != null)
            {
                h1.Remove(el);
                if (h2 != null)
                {
                    h2.Remove(el);
                    if (h3 != null)
                    {
                        h3.Remove(el);
                        if (h4 != null)
                        {
                            h4.Remove(el);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works out both corner sets, removes the element from old holders that are not in the new
        /// set, and then adds or updates it in the new ones. For example, with radius 0.5, moving
        /// from (1, 1) to (2.5, 1) gives old cell (0, 0) and new cell (1, 0), so the element is
        /// removed from the first and added to the second.
        /// </summary>
        public void UpdateProxy(CollidableItem el, Vector2 oldPos, Vector2 newPos, float radius, UInt32 proxyInfo)
        {
            ProxyHolder h1 = null, h2 = null, h3 = null, h4 = null;
            ProxyHolder o1 = null, o2 = null, o3 = null, o4 = null;
            GetOrCreate4CornerHolders(oldPos, radius, out o1, out o2, out o3, out o4);
            GetOrCreate4CornerHolders(newPos, radius, out h1, out h2, out h3, out h4);

            if (o1 != null) // first remove from old proxies
            {
                // A holder in both sets is not removed here; the AddOrUpdateElement call below
                // refreshes it instead, so the element is never missing from a cell it still
                // overlaps.
                if (o1 != h1 && o1 != h2 && o1 != h3 && o1 != h4)
                {
                    o1.Remove(el);
                }

                if (o2 != null)
                {
                    if (o2 != h1 && o2 != h2 && o2 != h3 && o2 != h4)
                    {
                        o2.Remove(el);
                    }

                    if (o3 != null)
                    {
                        if (o3 != h1 && o3 != h2 && o3 != h3 && o3 != h4)
                        {
                            o3.Remove(el);
                        }

                        if (o4 != null)
                        {
                            if (o4 != h1 && o4 != h2 && o4 != h3 && o4 != h4)
                            {
                                o4.Remove(el);
                            }
                        }
                    }
                }
            }

            // Now add to new proxies
            if (h1 != null)
            {
                // Holders that kept the element get its new position, and newly entered holders
                // receive it.
                h1.AddOrUpdateElement(el, newPos, proxyInfo);
                if (h2 != null)
                {
                    h2.AddOrUpdateElement(el, newPos, proxyInfo);
                    if (h3 != null)
                    {
                        h3.AddOrUpdateElement(el, newPos, proxyInfo);
                        if (h4 != null)
                        {
                            h4.AddOrUpdateElement(el, newPos, proxyInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Covers a rotated rectangle with overlapping circles of one radius. Length runs along
        /// `left`, the facing vector rotated by a quarter turn, and width runs along the facing
        /// vector. pSize is length / ceil(length / 2), which is never more than 2, so each radius
        /// is at most 1 and each circle's box spans at most two cells per axis. That keeps the four
        /// corner holders enough to cover it.
        /// </summary>
        public void AddLargeRectangularItem(Vector2 pos, CollidableItem item, float length, float width, float facing)
        {

            // Example: length 5 gives 3 slices, pSize 5 / 3 ≈ 1.667 and radius ≈ 0.833.
            int numProxies1 = Utils.DivideRoundingUp((double)length, (double)GRIDSQUARESIZE);
            float pSize = (length / numProxies1);
            float radius = pSize / 2;
            // Circles are stepped one radius apart, so they overlap by half. Then 2n - 1 rows
            // travel (n - 1) * pSize = length - pSize, which puts the last centre exactly one
            // radius inside the far end. With length 5 there are 5 rows.
            numProxies1 = numProxies1 + numProxies1 - 1;

            int numProxies2 = Utils.DivideRoundingUp((double)width, (double)pSize);
            float pDist = radius;
            if (numProxies2 > 1)
            {
                // Spreads the columns so the last centre ends one radius inside the far side. For
                // width 3 and pSize ≈ 1.667, 2 slices give pDist ≈ 0.667 and 3 columns at about
                // -0.667, 0 and 0.667 from the middle. With a single slice only one column is
                // placed, so pDist is never used.
                pDist = (width - pSize) / (numProxies2 - 1) * 0.5f;
            }
            numProxies2 = numProxies2 + numProxies2 - 1;

            // Every circle of the item shares this one proxyInfo, built from the common radius.
            UInt32 proxyInfo = ProxyHolder.CreateConstantBuildingProxyInfo(radius);

            Vector2 dir2 = GameUtils.FacingToVec2(facing);
            Vector2 left = new Vector2(dir2.y, -dir2.x);

            // Starts at the corner at minus half the length and minus half the width, then moves
            // one radius in along both axes to the first circle's centre.
            Vector2 iPos = pos - length * 0.5f * left - width * 0.5f * dir2;
            iPos += radius * left + radius * dir2;

            for (int y = 0; y < numProxies1; y++)
            {
                Vector2 iPos2 = iPos;
                // Each row starts from the same corner and is offset along `left`; each column
                // step then moves along the facing vector.
                iPos2 += y * radius * left;

                for (int x = 0; x < numProxies2; x++)
                {
                    AddProxy(item, iPos2, radius, proxyInfo);
                    iPos2 += pDist * dir2;
                }

            }
        }


        public void RemoveLargeRectangularItemPart(Vector2 pos, CollidableItem item, float length, float width, float facing)
        {
            // Values here are also used in AddLargeRectangularItem - at the moment, we can update a wall as it is being built.
            // This is implemented by removing and re-adding the whole wall. Having the same values calculated in both methods
            // reduces the chance for inconsistency.

            int numProxies1 = Utils.DivideRoundingUp((double)length, (double)GRIDSQUARESIZE);
            float pSize = (length / numProxies1);
            float radius = pSize / 2;
            numProxies1 = numProxies1 + numProxies1 - 1;

            int numProxies2 = Utils.DivideRoundingUp((double)width, (double)pSize);
            float pDist = radius;
            if (numProxies2 > 1)
            {
                pDist = (width - pSize) / (numProxies2 - 1) * 0.5f;
            }
            numProxies2 = numProxies2 + numProxies2 - 1;            

            Vector2 dir2 = GameUtils.FacingToVec2(facing);
            Vector2 left = new Vector2(dir2.y, -dir2.x);

            Vector2 iPos = pos - length * 0.5f * left - width * 0.5f * dir2;
            iPos += radius * left + radius * dir2;

            for (int y = 0; y < numProxies1; y++)
            {
                Vector2 iPos2 = iPos;
                iPos2 += y * radius * left;

                for (int x = 0; x < numProxies2; x++)
                {
                    // Get all proxies intersected by the circular part
                    ProxyHolder h1 = null, h2 = null, h3 = null, h4 = null;
                    // Repeats the corner lookup for each circle in the layout that
                    // AddLargeRectangularItem produced.
                    GetOrCreate4CornerHolders(iPos2, radius, out h1, out h2, out h3, out h4);

                    // RemoveAnyOverlappedElement is given the circle itself rather than the
                    // element alone. Each holder is checked on its own, without the nesting used
                    // by RemoveProxy.
                    if (h1 != null)
                        h1.RemoveAnyOverlappedElement(item, iPos2, radius);
                    if (h2 != null)
                        h2.RemoveAnyOverlappedElement(item, iPos2, radius);
                    if (h3 != null)
                        h3.RemoveAnyOverlappedElement(item, iPos2, radius);
                    if (h4 != null)
                        h4.RemoveAnyOverlappedElement(item, iPos2, radius);

                    iPos2 += pDist * dir2;
                }

            }
        }


        /// <summary>
        /// Finds the cells holding the corners of the circle's bounding box and creates any holder
        /// that is missing. Only corner cells are returned, so the result covers the whole box only
        /// when it spans at most two cells per axis, which is true for a diameter of up to
        /// GRIDSQUARESIZE. Fill order: h1 is the top-left cell; if the box spans two columns, h2 is
        /// top-right and, when it also spans two rows, h3 is bottom-left and h4 bottom-right; if it
        /// spans two rows only, h2 is bottom-left.
        /// </summary>
        private void GetOrCreate4CornerHolders(Vector2 pos, float radius, out ProxyHolder h1, out ProxyHolder h2, out ProxyHolder h3, out ProxyHolder h4)
        {
            h4 = null;
            h1 = h2 = h3 = null;
            float left = pos.x - radius;
            float right = pos.x + radius;
            float top = pos.y - radius;
            float bottom = pos.y + radius;

            int topGridY = (int)Mathf.Floor(top / GRIDSQUARESIZE);
            int bottomGridY = (int)Mathf.Floor(bottom / GRIDSQUARESIZE);
            int leftGridX = (int)Mathf.Floor(left / GRIDSQUARESIZE);
            int rightGridX = (int)Mathf.Floor(right / GRIDSQUARESIZE);

            // The block comes from the top-left cell alone. If that block does not exist, all four
            // outputs stay null even where other corners lie in existing blocks.
            int gridX = (leftGridX & GRIDMASK) >> GRIDSHIFT;
            int gridY = (topGridY & GRIDMASK) >> GRIDSHIFT;
            int hash = GetGridHash(gridX, gridY);
            ProxyHolder[,] grid;

            if (hexProxies.TryGetValue(hash, out grid))
            {
                // Local indices are relative to that block. Left and top fall in 0..31, while
                // right and bottom can reach GRIDSIZE when the box crosses into the next block,
                // which is why the arrays have one extra row and column.
                leftGridX = leftGridX - (gridX * GRIDSIZE);
                rightGridX = rightGridX - (gridX * GRIDSIZE);
                topGridY = topGridY - (gridY * GRIDSIZE);
                bottomGridY = bottomGridY - (gridY * GRIDSIZE);

                h1 = grid[leftGridX, topGridY];
                if (h1 == null)
                {
                    h1 = CreateHolder(grid, gridX, gridY, leftGridX, topGridY);
                }

                if (leftGridX != rightGridX)
                {
                    h2 = grid[rightGridX, topGridY];
                    if (h2 == null)
                    {
                        h2 = CreateHolder(grid, gridX, gridY, rightGridX, topGridY);
                    }
                    if (topGridY != bottomGridY)
                    {
                        h3 = grid[leftGridX, bottomGridY];
                        h4 = grid[rightGridX, bottomGridY];
                        if (h3 == null)
                        {
                            h3 = CreateHolder(grid, gridX, gridY, leftGridX, bottomGridY);
                        }
                        if (h4 == null)
                        {
                            h4 = CreateHolder(grid, gridX, gridY, rightGridX, bottomGridY);
                        }
                    }
                }
                else
                {
                    if (topGridY != bottomGridY)
                    {
                        h2 = grid[leftGridX, bottomGridY];
                        if (h2 == null)
                        {
                            h2 = CreateHolder(grid, gridX, gridY, leftGridX, bottomGridY);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same lookup as GetOrCreate4CornerHolders, but empty slots are returned as null instead
        /// of being filled. Because of that, a later output can be set while an earlier one is
        /// null, and each one needs its own check.
        /// </summary>
        private void Get4CornerHolders(Vector2 pos, float radius, out ProxyHolder h1, out ProxyHolder h2, out ProxyHolder h3, out ProxyHolder h4)
        {
            h4 = null;
            h1 = h2 = h3 = null;
            float left = pos.x - radius;
            float right = pos.x + radius;
            float top = pos.y - radius;
            float bottom = pos.y + radius;

            int topGridY = (int)Mathf.Floor(top / GRIDSQUARESIZE);
            int bottomGridY = (int)Mathf.Floor(bottom / GRIDSQUARESIZE);
            int leftGridX = (int)Mathf.Floor(left / GRIDSQUARESIZE);
            int rightGridX = (int)Mathf.Floor(right / GRIDSQUARESIZE);

            int gridX = (leftGridX & GRIDMASK) >> GRIDSHIFT;
            int gridY = (topGridY & GRIDMASK) >> GRIDSHIFT;
            int hash = GetGridHash(gridX, gridY);
            ProxyHolder[,] grid;

            if (hexProxies.TryGetValue(hash, out grid))
            {
                leftGridX = leftGridX - (gridX * GRIDSIZE);
                rightGridX = rightGridX - (gridX * GRIDSIZE);
                topGridY = topGridY - (gridY * GRIDSIZE);
                bottomGridY = bottomGridY - (gridY * GRIDSIZE);

                h1 = grid[leftGridX, topGridY];

                if (leftGridX != rightGridX)
                {
                    h2 = grid[rightGridX, topGridY];
                    if (topGridY != bottomGridY)
                    {
                        h3 = grid[leftGridX, bottomGridY];
                        h4 = grid[rightGridX, bottomGridY];
                    }
                }
                else if (topGridY != bottomGridY)
                {
                    h2 = grid[leftGridX, bottomGridY];
                }
            }
        }        

        /// <summary>
        /// Creates the holder for local cell (gX, gY) of block (gridX, gridY) at the world position
        /// of that cell's corner, and stores it in the block. Edge cells are also written into the
        /// matching slots of neighbouring blocks.
        /// </summary>
        private ProxyHolder CreateHolder(ProxyHolder[,] grid, int gridX, int gridY, int gX, int gY)
        {
            // Example: block 1, local cell 3 gives (32 + 3) * 2 = 70 world units.
            float x = ((gridX * GRIDSIZE) + gX) * GRIDSQUARESIZE;
            float y = ((gridY * GRIDSIZE) + gY) * GRIDSQUARESIZE;
            ProxyHolder ph = ProxyHolder.Allocate(x, y);
            grid[gX, gY] = ph;

            // A cell at local index 0 is the same cell as index GRIDSIZE in the lower-index
            // neighbour, and the reverse also holds. Corner cells touch three neighbours. For
            // instance, (0, 5) in block (2, 3) is also slot (32, 5) of block (1, 3).
            if (gX == 0)
            {
                if (gY == 0)
                {
                    AddSharedHolder(ph, gridX - 1, gridY - 1, GRIDSIZE, GRIDSIZE);
                    AddSharedHolder(ph, gridX - 1, gridY, GRIDSIZE, 0);
                    AddSharedHolder(ph, gridX, gridY - 1, 0, GRIDSIZE);
                }
                else if (gY == GRIDSIZE)
                {
                    AddSharedHolder(ph, gridX - 1, gridY + 1, GRIDSIZE, 0);
                    AddSharedHolder(ph, gridX - 1, gridY, GRIDSIZE, GRIDSIZE);
                    AddSharedHolder(ph, gridX, gridY + 1, 0, 0);
                }
                else
                {
                    AddSharedHolder(ph, gridX - 1, gridY, GRIDSIZE, gY);
                }
            }
            else if (gX == GRIDSIZE)
            {
                if (gY == 0)
                {
                    AddSharedHolder(ph, gridX + 1, gridY - 1, 0, GRIDSIZE);
                    AddSharedHolder(ph, gridX + 1, gridY, 0, 0);
                    AddSharedHolder(ph, gridX, gridY - 1, GRIDSIZE, GRIDSIZE);
                }
                else if (gY == GRIDSIZE)
                {
                    AddSharedHolder(ph, gridX + 1, gridY + 1, 0, 0);
                    AddSharedHolder(ph, gridX + 1, gridY, 0, GRIDSIZE);
                    AddSharedHolder(ph, gridX, gridY + 1, GRIDSIZE, 0);
                }
                else
                {
                    AddSharedHolder(ph, gridX + 1, gridY, 0, gY);
                }
            }
            else if (gY == 0)
            {
                AddSharedHolder(ph, gridX, gridY - 1, gX, GRIDSIZE);
            }
            else if (gY == GRIDSIZE)
            {
                AddSharedHolder(ph, gridX, gridY + 1, gX, 0);
            }

            return ph;
        }

        /// <summary>
        /// Links the holder into another block only if that block already exists. The assert
        /// expects the slot to still be empty, so the same cell must not already have a holder of
        /// its own there.
        /// </summary>
        private void AddSharedHolder(ProxyHolder newHolder, int gridX, int gridY, int gX, int gY)
        {
            int hash = GetGridHash(gridX, gridY);
            ProxyHolder[,] grid;
            if (hexProxies.TryGetValue(hash, out grid))
            {
                MyDebug.Assert(grid[gX, gY] == null, "Overlapping edge proxy holder not null ");
                grid[gX, gY] = newHolder;
            }
        }




        /// <summary>
        /// Packs x into the low 16 bits and y into the high 16 bits: block (3, 2) gives 3 + 131072
        /// = 131075.
        /// </summary>
        private int GetGridHash(int gridX, int gridY)
        {
            return gridX + (gridY << 16);
        }

        /// <summary>
        /// Reverses GetGridHash for coordinates from 0 to 0xffff.
        /// </summary>
        private void GetXYFromHash(int hash, out int x, out int y)
        {
            x = hash & 0xffff;
            y = (hash >> 16) & 0xffff;
        }

        /// <summary>
        /// Converts a world coordinate to a block index. For example, 70 gives cell 35, which masks
        /// to 32 and shifts to block 1.
        /// </summary>
        private int GetGridCoord(float p)
        {
            int proxyCoord = (int)Mathf.Floor(p / GRIDSQUARESIZE);
            int gridCoord = (proxyCoord & GRIDMASK) >> GRIDSHIFT;
            return gridCoord;
        }

        private void AddGridIfNone(int x, int y)
        {
            int hash = GetGridHash(x, y);
            if (!hexProxies.ContainsKey(hash))
            {
                // GRIDSIZE + 1 per side leaves room for the shared last row and column.
                ProxyHolder[,] grid = new ProxyHolder[GRIDSIZE + 1, GRIDSIZE + 1];
                hexProxies.Add(hash, grid);
            }
        }

        /// <summary>
        /// Checks the corner holders in fill order and returns the first enemy or blocker any of
        /// them reports, or null. The alliance of the querying element's unit is passed down so
        /// each holder can pick out enemies. Like the add path, this query can create empty
        /// holders.
        /// </summary>
        public CollidableItem GetCollidingEnemyOrBlocker(CollidableItem el, Vector2 pos, float radius, bool testBlockers = true)
        {
            ProxyHolder h1 = null, h2 = null, h3 = null, h4 = null;
            GetOrCreate4CornerHolders(pos, radius, out h1, out h2, out h3, out h4);
            int alliance = el.GetElement().Unit.BattleAlliance;
            if (h1 != null)
            {
                CollidableItem s1 = h1.GetCollidingEnemyOrBlocker(el, pos, radius, alliance, testBlockers);
                if (s1 != null) 
                    return s1;

                if (h2 != null)
                {
                    s1 = h2.GetCollidingEnemyOrBlocker(el, pos, radius, alliance, testBlockers);
                    if (s1 != null)
                        return s1;

                    if (h3 != null)
                    {
                        s1 = h3.GetCollidingEnemyOrBlocker(el, pos, radius, alliance, testBlockers);
                        if (s1 != null)
                            return s1;

                        if (h4 != null)
                        {
                            s1 = h4.GetCollidingEnemyOrBlocker(el, pos, radius, alliance, testBlockers);
                            if (s1 != null)
                                return s1;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the corner lookups, this visits every cell in the circle's bounding box, looking
        /// up the block for each cell, so it works for any radius. It always returns a list, which
        /// is empty when nothing is found.
        /// </summary>
        public List<CollidableItem> GetAllInRadius(Vector2 pos, float radius)
        {
            List<CollidableItem> ret = new List<CollidableItem>();

            PositionType left = pos.x - radius;
            PositionType right = pos.x + radius;
            PositionType top = pos.y - radius;
            PositionType bottom = pos.y + radius;

            int topGridY = (int)Mathf.Floor(top / GRIDSQUARESIZE);
            int bottomGridY = (int)Mathf.Floor(bottom / GRIDSQUARESIZE);
            int leftGridX = (int)Mathf.Floor(left / GRIDSQUARESIZE);
            int rightGridX = (int)Mathf.Floor(right / GRIDSQUARESIZE);

            for (int y = topGridY; y <= bottomGridY; y++)
            {
                int gridY = (y & GRIDMASK) >> GRIDSHIFT;
                // Local indices computed this way stay within 0..31, so the shared extra row and
                // column are never read here.
                int yy = y - (gridY * GRIDSIZE);

                for (int x = leftGridX; x <= rightGridX; x++)
                {
                    int gridX = (x & GRIDMASK) >> GRIDSHIFT;

                    int hash = GetGridHash(gridX, gridY);
                    ProxyHolder[,] grid;

                    if (hexProxies.TryGetValue(hash, out grid))
                    {
                        int xx = x - (gridX * GRIDSIZE);
                        ProxyHolder h = grid[xx, yy];
                        if (h != null)
                        {
                            h.AddElementsInRadius(pos, radius, ret);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// This walks the cells the line passes through, from the start cell to the end cell, in
        /// order. The first item any visited cell reports is returned.
        /// </summary>
        public CollidableItem GetFirstIntersectionOnLine(Vector3 startPos3, Vector3 endPos3, GameUnit unitToIgnore)
        {
            Vector2 startPos = GameUtils.ToPos2(startPos3);
            Vector2 endPos = GameUtils.ToPos2(endPos3);
            int startGridX = (int)Mathf.Floor(startPos.x / GRIDSQUARESIZE);
            int startGridY = (int)Mathf.Floor(startPos.y / GRIDSQUARESIZE);
            int endGridX = (int)Mathf.Floor(endPos.x / GRIDSQUARESIZE);
            int endGridY = (int)Mathf.Floor(endPos.y / GRIDSQUARESIZE);
            // Walks the cells by repeatedly moving to whichever cell boundary the segment reaches
            // next. The step direction is kept in sx and sy, and the absolute components in
            // unitVec. If start and end are in the same cell, the loop checks that one cell and
            // stops.
            Vector2 unitVec = endPos - startPos;

            unitVec.Normalize();

            int sx = unitVec.x < 0 ? -1 : 1;
            int sy = unitVec.y < 0 ? -1 : 1;
            unitVec.x = Mathf.Abs(unitVec.x);
            unitVec.y = Math.Abs(unitVec.y);

            Vector2 lastPos = startPos;
            int ix = startGridX;
            int iy = startGridY;

            ProxyHolder[,] grid = null;
            // Block indices are never int.MaxValue after the mask and shift, so the first pass
            // always looks up its block. After that, the lookup is repeated only when the walk
            // crosses into another block.
            int lastGridX = int.MaxValue;
            int lastGridY = int.MaxValue;

            while (true)
            {
                int gridX = (ix & GRIDMASK) >> GRIDSHIFT;
                int gridY = (iy & GRIDMASK) >> GRIDSHIFT;
                if (gridX != lastGridX || gridY != lastGridY)
                {
                    lastGridX = gridX;
                    lastGridY = gridY;

                    int hash = GetGridHash(lastGridX, lastGridY);
                    if (!hexProxies.TryGetValue(hash, out grid))
                        grid = null;
                }

                if (grid != null)
                {
                    int yy = iy - (lastGridY * GRIDSIZE);
                    int xx = ix - (lastGridX * GRIDSIZE);

                    ProxyHolder h = grid[xx, yy];
                    if (h != null)
                    {
                        CollidableItem intersected = h.GetFirstIntersectingElementOnLine(startPos3, endPos3, unitToIgnore);
                        if (intersected != null)
                        {
                            return intersected;
                        }
                    }
                }

                // The end check comes after the current cell has been tested, so the end cell is
                // tested too.
                if (ix == endGridX && iy == endGridY)
                {
                    break;
                }

                // Distance along each axis from the current point to the next cell boundary in the
                // step direction.
                float xOffset = (sx == -1) ? lastPos.x - (ix * GRIDSQUARESIZE) : ((ix + 1) * GRIDSQUARESIZE) - lastPos.x;
                float yOffset = (sy == -1) ? lastPos.y - (iy * GRIDSQUARESIZE) : ((iy + 1) * GRIDSQUARESIZE) - lastPos.y;

                // Compares xOffset / ux with yOffset / uy without dividing. For a vertical line ux
                // is 0, which makes both sides 0, so the y step is taken and only uy is divided
                // by. For a horizontal line uy is 0, so the x step is taken and only ux is divided
                // by. For example, going from (1, 1) to (5, 2) visits cells (0, 0), (1, 0), (2, 0)
                // and (2, 1).
                if (xOffset * unitVec.y < yOffset * unitVec.x)
                {
                    lastPos.x += xOffset * sx;
                    float yDistance = (xOffset * unitVec.y / unitVec.x);
                    lastPos.y += yDistance * sy;
                    ix += sx;
                }
                else
                {
                    lastPos.y += yOffset * sy;
                    float xDistance = (yOffset * unitVec.x / unitVec.y);
                    lastPos.x += xDistance * sx;
                    iy += sy;
                }
            }

            return null;
        }

        /* Gets all collidable items intersected by the line. 
         */
        public List<CollidableItem> GetAllIntersectedByLine(Vector3 startPos3, Vector3 endPos3, GameUnit unitToIgnore)
        {
            // Uses the same cell walk as GetFirstIntersectionOnLine but keeps going to the end
            // cell, collecting from every holder. It returns null rather than an empty list when
            // nothing is hit.
            List<CollidableItem> ret = null;
            Vector2 startPos = GameUtils.ToPos2(startPos3);
            Vector2 endPos = GameUtils.ToPos2(endPos3);
            int startGridX = (int)Mathf.Floor(startPos.x / GRIDSQUARESIZE);
            int startGridY = (int)Mathf.Floor(startPos.y / GRIDSQUARESIZE);
            int endGridX = (int)Mathf.Floor(endPos.x / GRIDSQUARESIZE);
            int endGridY = (int)Mathf.Floor(endPos.y / GRIDSQUARESIZE);
            Vector2 unitVec = endPos - startPos;

            unitVec.Normalize();

            int sx = unitVec.x < 0 ? -1 : 1;
            int sy = unitVec.y < 0 ? -1 : 1;
            unitVec.x = Mathf.Abs(unitVec.x);
            unitVec.y = Math.Abs(unitVec.y);

            Vector2 lastPos = startPos;
            int ix = startGridX;
            int iy = startGridY;

            ProxyHolder[,] grid = null;
            int lastGridX = int.MaxValue;
            int lastGridY = int.MaxValue;

            while (true)
            {
                int gridX = (ix & GRIDMASK) >> GRIDSHIFT;
                int gridY = (iy & GRIDMASK) >> GRIDSHIFT;
                if (gridX != lastGridX || gridY != lastGridY)
                {
                    lastGridX = gridX;
                    lastGridY = gridY;

                    int hash = GetGridHash(lastGridX, lastGridY);
                    if (!hexProxies.TryGetValue(hash, out grid))
                        grid = null;
                }

                if (grid != null)
                {
                    int yy = iy - (lastGridY * GRIDSIZE);
                    int xx = ix - (lastGridX * GRIDSIZE);

                    ProxyHolder h = grid[xx, yy];
                    if (h != null)
                    {
                        BetterList<CollidableItem> intersected = h.GetAllIntersectingElementOnLine(startPos3, endPos3, unitToIgnore);
                        if (intersected.size > 0)
                        {
                            if (ret == null)
                                ret = new List<CollidableItem>();
                            for (int i = 0; i < intersected.size; i++)
                            {
                                CollidableItem item = intersected[i];
                                // An item can be stored in several cells along the line, so
                                // duplicates are skipped to keep each item in the result once.
                                if (!ret.Contains(item))
                                {
                                    ret.Add(item);
                                }
                            }
                        }
                    }
                }

                if (ix == endGridX && iy == endGridY)
                {
                    break;
                }

                float xOffset = (sx == -1) ? lastPos.x - (ix * GRIDSQUARESIZE) : ((ix + 1) * GRIDSQUARESIZE) - lastPos.x;
                float yOffset = (sy == -1) ? lastPos.y - (iy * GRIDSQUARESIZE) : ((iy + 1) * GRIDSQUARESIZE) - lastPos.y;

                if (xOffset * unitVec.y < yOffset * unitVec.x)
                {
                    lastPos.x += xOffset * sx;
                    float yDistance = (xOffset * unitVec.y / unitVec.x);
                    lastPos.y += yDistance * sy;
                    ix += sx;
                }
                else
                {
                    lastPos.y += yOffset * sy;
                    float xDistance = (yOffset * unitVec.x / unitVec.y);
                    lastPos.x += xDistance * sx;
                    iy += sy;
                }
            }

            return ret;
        }

    }
}
