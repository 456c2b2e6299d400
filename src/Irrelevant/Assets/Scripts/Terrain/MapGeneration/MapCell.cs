/*
 * Groups map hexes into cells, one per AreaSeed, from a row-major array that gives each hex's
 * nearest seed index, then works out where the cells meet. CreateCellList counts each seed's
 * hexes, sizes each cell's hexes array, fills it in row-major order and sets the bounding box.
 * CalculateBorders checks the six neighbours of each hex in a cell using the row-parity offsets,
 * and groups the cell's own hex slots by the neighbouring cell they touch. Each group becomes a
 * Border whose hexes OrderBorderHexes tries to arrange into one path. GetBorderContaining,
 * CountLandHexes and GetCenter read the filled cell afterwards.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    internal class MapCell
    {
        /// <summary>
        /// Equals the seed's position in the seeds list passed to CreateCellList, and is the value
        /// this cell's hexes hold in the cell map.
        /// </summary>
        public int Index;
        public AreaSeed Seed;

        public int NumHexes = 0;
        /// <summary>
        /// The first NumHexes slots hold real positions; the remaining slots keep the (-1,-1)
        /// placeholder set by the constructor.
        /// </summary>
        public SPos[] hexes;
        public int NumLandHexes = 0;

        public int SubClimateIndex;

        //store bounds to avoid unnecessary searches
        public int xMin; //inclusive
        public int yMin; //inclusive
        public int xMax; //inclusive
        public int yMax; //inclusive


        /// <summary>
        /// Allocates five spare slots beyond the expected count and fills each slot with (-1,-1),
        /// so unused slots can be recognised; NumHexes grows as CreateCellList appends hexes.
        /// </summary>
        private MapCell(int idx, AreaSeed s, int numHexes)
        {
            Index = idx;
            Seed = s;
            NumHexes = 0;
            hexes = new SPos[numHexes + 5];
            for (int i = 0; i < hexes.Length; i++)
            {
                hexes[i] = new SPos(-1, -1);
            }
        }


        public List<Border> Borders = new List<Border>();


        /// <summary>
        /// Parallel scratch lists rebuilt by each CalculateBorders call: entry k of
        /// tempAdjacentCellIndices is a neighbouring cell index, and entry k of tempBorderCells
        /// lists this cell's hex slots that touch that cell. Because they are static, all cells
        /// share them.
        /// </summary>
        static List<short> tempAdjacentCellIndices;
        static List<List<int>> tempBorderCells;

        /// <summary>
        /// cellMap must hold the cell Index of every hex in row-major order. Neighbours outside the
        /// map are skipped, so the map edge creates no border.
        /// </summary>
        public void CalculateBorders(short[] cellMap, int width, int height)
        {
            tempAdjacentCellIndices = new List<short>();
            tempBorderCells = new List<List<int>>();

            //find all hex edges that are touching another cell
            for (int idx = 0; idx < NumHexes; idx++)
            {
                SPos hPos = hexes[idx];

                //west
                if (hPos.X > 0)
                {
                    if (cellMap[(hPos.Y) * width + hPos.X - 1] != Index)
                    {
                        FoundAdjacent(cellMap, idx, hPos, -1, 0, width);
                    }
                }
                //east
                if (hPos.X < width - 1)
                {
                    if (cellMap[(hPos.Y) * width + hPos.X + 1] != Index)
                    {
                        FoundAdjacent(cellMap, idx, hPos, 1, 0, width);
                    }
                }
                //north
                if (hPos.Y > 0)
                {
                    // Even rows reach the neighbouring row at x-1 and x, and odd rows at x and
                    // x+1. For example, (4,2) touches (3,1) and (4,1), while (4,3) touches (4,2)
                    // and (5,2). The south checks below use the same offsets.
                    if ((hPos.Y & 0x00000001) == 0)
                    {
                        if (hPos.X > 0)
                        {
                            if (cellMap[(hPos.Y - 1) * width + hPos.X - 1] != Index)
                            {
                                FoundAdjacent(cellMap, idx, hPos, -1, -1, width);
                            }
                        }
                        if (cellMap[(hPos.Y - 1) * width + hPos.X] != Index)
                        {
                            FoundAdjacent(cellMap, idx, hPos, 0, -1, width);
                        }
                    }
                    else
                    {
                        if (cellMap[(hPos.Y - 1) * width + hPos.X] != Index)
                        {
                            FoundAdjacent(cellMap, idx, hPos, 0, -1, width);
                        }
                        if (hPos.X < width - 1)
                        {
                            if (cellMap[(hPos.Y - 1) * width + hPos.X + 1] != Index)
                            {
                                FoundAdjacent(cellMap, idx, hPos, 1, -1, width);
                            }
                        }
                    }
                }
                //south
                if (hPos.Y < height - 1)
                {
                    if ((hPos.Y & 0x00000001) == 0)
                    {
                        if (hPos.X > 0)
                        {
                            if (cellMap[(hPos.Y + 1) * width + hPos.X - 1] != Index)
                            {
                                FoundAdjacent(cellMap, idx, hPos, -1, 1, width);
                            }
                        }
                        if (cellMap[(hPos.Y + 1) * width + hPos.X] != Index)
                        {
                            FoundAdjacent(cellMap, idx, hPos, 0, 1, width);
                        }
                    }
                    else
                    {
                        if (cellMap[(hPos.Y + 1) * width + hPos.X] != Index)
                        {
                            FoundAdjacent(cellMap, idx, hPos, 0, 1, width);
                        }
                        if (hPos.X < width - 1)
                        {
                            if (cellMap[(hPos.Y + 1) * width + hPos.X + 1] != Index)
                            {
                                FoundAdjacent(cellMap, idx, hPos, 1, 1, width);
                            }
                        }
                    }
                }
            }

            //add a border for each of the adjacent cells
            for (int i=0; i< tempAdjacentCellIndices.Count; i++)
            {
                // Borders are created in the order their neighbouring cells were first met, and
                // each one is ordered straight away against this cell's hexes.
                Border newBorder = new Border(i, tempAdjacentCellIndices[i], tempBorderCells[i]);
                Borders.Add(newBorder);
                newBorder.OrderBorderHexes(hexes);
            }
        }

        /// <summary>
        /// Finds h's slot in hexes with Array.IndexOf, then returns the first border holding that
        /// slot, skipping exludeBorder and, when asked, any unordered border; idx receives the
        /// slot's position within BorderHexIndices. A corner hex can lie on several borders, and
        /// exludeBorder lets the caller step past one of them. A null result with idx -1 means h is
        /// not in this cell or no remaining border holds it.
        /// </summary>
        public Border GetBorderContaining(SPos h, Border exludeBorder, bool ignoreUnorderd, out int idx)
        {
            idx = -1;
            int hIdx = Array.IndexOf(hexes, h);
            if (hIdx == -1)
            {
                return null;
            }
            foreach (Border c in Borders)
            {
                if (c == exludeBorder)
                {
                    continue;
                }
                if (ignoreUnorderd && !c.OrderedBorder)
                {
                    continue;
                }
                for (int j = 0; j < c.BorderHexIndices.Length; j++)
                {
                    if (c.BorderHexIndices[j] == hIdx)
                    {
                        idx = j;
                        return c;
                    }
                }
            }
            return null;
        }

        public void CountLandHexes(SMap map)
        {
            // Starts at zero before counting any hex, so the result is the number of land
            // hexes.
            NumLandHexes = 0;
            for (int i = 0; i < NumHexes; i++)
            {
                SPos pos = hexes[i];
                // Placeholder slots hold (-1,-1) and are not hexes of the cell.
                if (pos.X == -1)
                {
                    continue;
                }
                TerrainType tt = map.GetTerrain(pos);
                if (!tt.IsWater)
                {
                    NumLandHexes++;
                }
            }
        }
        /// <summary>
        /// Returns the cell hex nearest the integer mean of all its hexes, so the result comes from
        /// the cell's own hexes rather than being the raw mean. For example, hexes (0,0), (1,0) and
        /// (3,0) sum to (4,0) and give a mean of (1,0); that hex is in the cell, so it is returned
        /// at once. When two hexes are equally near, the earliest in hexes wins. An empty cell
        /// falls back to its seed position.
        /// </summary>
        public SPos GetCenter()
        {
            if (NumHexes == 0)
            {
                return Seed.Pos;
            }
            SPos meanPos = new SPos(0, 0);
            for (int i = 0; i < NumHexes; i++)
            {
                meanPos += hexes[i];
            }
            SPos mean = new SPos(meanPos.X / NumHexes, meanPos.Y / NumHexes);
            int minDist = int.MaxValue;
            SPos minPos = new SPos(0, 0);
            for (int i = 0; i < NumHexes; i++)
            {
                if (hexes[i] == mean)
                {
                    return mean;
                }
                int dist = mean.Distance(hexes[i]);
                if (dist < minDist)
                {
                    minDist = dist;
                    minPos = hexes[i];
                }
            }
            return minPos;
        }


        /// <summary>
        /// Creates a new list of MapCells, each with a seed assigned.
        /// The nearest seeds list holds the index of a seed for each hex.
        /// </summary>
        /// <param name="nearestSeeds">Nearest seed.</param>
        /// <param name="seeds">Seeds.</param>
        /// <param name="width">Width.</param>
        /// <param name="height">Height.</param>
        /// <returns> The List of map cells. </returns>
        public static List<MapCell> CreateCellList(short[] nearestSeeds, List<AreaSeed> seeds, int width, int height)
        {
            //count the number of times each seed shows up to find 
            //how big each cell should be.
            int[] sizes = new int[seeds.Count];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    short s = nearestSeeds[width * y + x];
                    sizes[s]++;
                }
            }

            // Cell s is built from seeds[s], so nearestSeeds must hold indices into this same
            // seeds list, such as the array AreaSeed.FindNearestSeedForEachHex returns for it.
            List<MapCell> cells = new List<MapCell>(seeds.Count);
            for (int s = 0; s < seeds.Count; s++)
            {
                MapCell cell = new MapCell(s, seeds[s], sizes[s]);
                cells.Add(cell);
            }
            //fill the cells with hex positions
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    short s = nearestSeeds[width * y + x];
                    MapCell cell = cells[s];
                    // This pass visits hexes in the same order as the counting pass, so each cell
                    // receives exactly sizes[s] hexes and its spare slots stay unused.
                    cell.hexes[cell.NumHexes] = new SPos(x, y);
                    cell.NumHexes++;
                }
            }
            //determine bounding box of cells
            foreach (MapCell cell in cells)
            {
                // A cell that received no hexes keeps the int.MaxValue and int.MinValue starting
                // bounds, so a loop from xMin to xMax over it runs zero times.
                cell.SetBoundingBox();
            }

            return cells;
        }

        /// <summary>
        /// Records that the hex in slot hexIndex touches the cell at pos plus the offset. The
        /// neighbouring cell is found by a linear search, and a hex that touches the same cell on
        /// several edges is listed only once for it.
        /// </summary>
        private void FoundAdjacent(short[] cellMap, int hexIndex, SPos pos, int xOffset, int yOffset, int mapWidth)
        {
            SPos adjacent = new SPos(pos.X + xOffset, pos.Y + yOffset);
            short adjacentCell = cellMap[(adjacent.Y) * mapWidth + adjacent.X];

            //near this hex, we have touched another cell
            int indexOfTouchingCell = tempAdjacentCellIndices.IndexOf(adjacentCell);
            // A new neighbour gets an entry at the same position in both parallel lists, which
            // keeps the two lists aligned.
            if (indexOfTouchingCell == -1)
            {
                //we have not found this cell before, so add accordingly
                tempAdjacentCellIndices.Add(adjacentCell);
                List<int> touchedHexIndices = new List<int>();
                touchedHexIndices.Add(hexIndex);
                tempBorderCells.Add(touchedHexIndices);
            }
            else
            {
                //already found this cell, just add the hex to the list
                if (!tempBorderCells[indexOfTouchingCell].Contains(hexIndex))
                {
                    //don't want to duplicate this
                    tempBorderCells[indexOfTouchingCell].Add(hexIndex);
                }
            }
        }

        void SetBoundingBox()
        {
            xMin = int.MaxValue;
            yMin = int.MaxValue;
            xMax = int.MinValue;
            yMax = int.MinValue;

            for (int i = 0; i < NumHexes; ++i)
            {
                SPos h = hexes[i];
                if (h.X == -1) continue; // this slot holds no hex, so skip it

                if (xMin > h.X)
                    xMin = h.X;
                if (xMax < h.X)
                    xMax = h.X;
                if (yMin > h.Y)
                    yMin = h.Y;
                if (yMax < h.Y)
                    yMax = h.Y;
            }
        }

        /// <summary>
        /// One stretch of the cell's edge facing a single neighbouring cell; BorderHexIndices are
        /// slots in the owning cell's hexes array, not map positions.
        /// </summary>
        public class Border
        {
            public short NeigbbouringCellIndex;
            private short StartConnectingBorderIndex;
            private short EndConnectingBorderIndex;
            public short[] BorderHexIndices;

            /// <summary>
            /// Set to true once the slots form a path from one end to the other; it stays false
            /// when OrderBorderHexes rejects the shape, and the slots then keep the order they were
            /// found in.
            /// </summary>
            public bool OrderedBorder = false;

            public Border(int idx, short adjacenetCell, List<int> hexIndices)
            {
                NeigbbouringCellIndex = adjacenetCell;

                // Slots are narrowed to short, so a cell's hex count must fit in the short range
                // for the slots to survive the cast.
                BorderHexIndices = new short[hexIndices.Count];
                for (int i = 0; i < hexIndices.Count; i++)
                {
                    BorderHexIndices[i] = (short)hexIndices[i];
                }
            }


            /// <summary>
            /// Treats the border hexes as a graph linked by SPos.IsAdjacent and walks it from one
            /// end to the other. The shape is rejected when any hex has more than three border
            /// neighbours, or when the number of hexes with exactly one neighbour is not two. A
            /// border of two or fewer hexes is accepted in its current order.
            /// </summary>
            public void OrderBorderHexes(SPos[] hexes)
            {
                if (BorderHexIndices.Length <= 2)
                {
                    OrderedBorder = true;
                    return;
                }

				List<short>[] adjacents = new List<short>[BorderHexIndices.Length];
                for (int i=0; i < adjacents.Length; i++)
                {
                    adjacents[i] = new List<short>();
                }

                // Each pair is tested once and the link is stored in both directions, so a border
                // of n hexes takes n(n-1)/2 adjacency tests.
                for (short i=0; i < BorderHexIndices.Length; i++)
                {
                    SPos p = hexes[BorderHexIndices[i]];
                    for (short j=(short) (i+1); j < BorderHexIndices.Length; j++)
                    {
                        SPos q = hexes[BorderHexIndices[j]];
                        if (p.IsAdjacent(q))
                        {
                            adjacents[i].Add(j);
                            adjacents[j].Add(i);
                        }
                    }
                }

                int numTerminals = 0;
                int iTerminal =- 1;
                for (int i=0; i < adjacents.Length; i++)
                {
                    if (adjacents[i].Count > 3)
                    {
                        return; //wrong shape
                    }
                    // The walk starts from the first end hex found in the list.
                    if (adjacents[i].Count == 1)
                    {
                        if (iTerminal == -1)
                        {
                            iTerminal = i;
                        }
                        ++numTerminals;
                    }
                }

                if (numTerminals != 2)
                {
                    return; //wrong shape
                }

                short[] ordered = new short[BorderHexIndices.Length];
                short previous = -1;
                short prevprevious = -1;
                short current = (short) iTerminal;
                int s = 0;

                // Each step records the current hex and then picks the next one: at an end, its
                // only neighbour; on a plain path, the neighbour that is not the previous hex. The
                // walk stops when an end's only neighbour is the hex just left, which is what
                // happens at the far end.
                while (true)
                {
                    ordered[s++] = current;

                    short candidateNext = -1;

                    List<short> adjacent = adjacents[current];
                    if (adjacent.Count == 1)
                    {
                        //normal end state
                        candidateNext = adjacent[0];

                        if (candidateNext == previous)
                        {
                            break; //shouldn't be possible with odd number of hexes, but whatever
                        }
                    }
                    else if (adjacent.Count == 2)
                    {
                        //normal path state
                        if (adjacent[0] != previous)
                        {
                            candidateNext = adjacent[0];
                        }
                        else
                        {
                            candidateNext = adjacent[1];
                        }
                    }
                    else if (adjacent.Count == 3)
                    {
                        //this normally happens right at the end of a curve... like a noise line under a river,
                        //we need to find the other end.
                        for (int i=0; i < 3; i++)
                        {
                            // Skipping both previous and prevprevious stops the walk from turning
                            // back where three border hexes all touch one another. Going A to B to
                            // C, where C is also adjacent to A, C's neighbours are B, A and the
                            // next hex, so only the next hex is left. A neighbour on a plain path
                            // is preferred, and an end hex is taken only when there is none.
                            if (adjacent[i] == previous || adjacent[i] == prevprevious)
                            {
                                continue;
                            }
                            if (adjacents[adjacent[i]].Count == 2)
                            {
                                candidateNext = adjacent[i];
                                break;
                            }
                        }
                        if (candidateNext == -1)
                        {
                            for (int i=0; i < 3; i++)
                            {
                                if (adjacent[i] == previous || adjacent[i] == prevprevious)
                                {
                                    continue;
                                }
                                if (adjacents[adjacent[i]].Count == 1)
                                {
                                    candidateNext = adjacent[i];
                                    break;
                                }
                            }
                        }
                    }

                    prevprevious = previous;
                    previous = current;
                    current = candidateNext;
                }

                // ordered holds positions in the old array, so each step is mapped back to its hex
                // slot; for example, ordered {2,0,1} over old {7,3,5} gives {5,7,3}.
                short[] temp = BorderHexIndices;
                BorderHexIndices = new short[BorderHexIndices.Length];
                for (int i=0; i < BorderHexIndices.Length; i++)
                {
                    BorderHexIndices[i] = temp[ordered[i]];
                }
                OrderedBorder = true;
            }
        }


    }
}
