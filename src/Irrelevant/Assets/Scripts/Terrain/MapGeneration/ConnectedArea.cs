/*
 * Splits a hex map into connected regions of hexes that pass a caller-supplied InAreaTest, and
 * records each hex's region index in a shared ushort array laid out row by row. FindAreas scans
 * the map and starts a TraceArea flood fill at each unclaimed hex that passes the test. The fill
 * claims whole row spans, then queues neighbouring hexes in the rows above and below.
 * GetEmptryAreaMap must create the array first, because only hexes still holding UNASSIGNED can be
 * claimed. Each ConnectedArea keeps its index, its starting hex and a running bounding box, and
 * GetHexes later reads its hexes back out of the same array.
 */
using System.Collections.Generic;
using System;
namespace Irrelevant.Assets.Scripts.Terrain.MapGeneration
{
    public class ConnectedArea
    {
        /// <summary>
        /// Called for each candidate hex; a hex joins an area only when this returns true and the
        /// hex is still UNASSIGNED.
        /// </summary>
        public delegate bool InAreaTest(SPos pos, SMap map);

        /// <summary>
        /// Marks a hex that no area has claimed; area indices are written as ushort, so they must
        /// stay below this value to be told apart from it.
        /// </summary>
        public const ushort UNASSIGNED = ushort.MaxValue;
        public int Index;
        public SPos SeedPos;

        public int XMin, XMax, YMax, YMin;
        public int NumHexes;

        public ConnectedArea(int idx, SPos start)
        {
            Index = idx;
            SeedPos = start;
            XMin = XMax = start.X;
            YMax = YMin = start.Y;
            NumHexes = 0;
        }

        /// <summary>
        /// A single stack shared by every trace; TraceArea clears it on entry, so two traces must
        /// not run at the same time.
        /// </summary>
        static List<SPos> tempOpenNodeList = new List<SPos>();

        /// <summary>
        /// Grows the count and the bounding box to include pos; it does not write areaMap, so
        /// callers mark the hex themselves.
        /// </summary>
        public void AddHex(SPos pos)
        {
            NumHexes++;
            if (pos.X < XMin) XMin = pos.X;
            if (pos.X > XMax) XMax = pos.X;
            if (pos.Y < YMin) YMin = pos.Y;
            if (pos.Y > YMax) YMax = pos.Y;
        }

        /// <summary>
        /// Scans only the bounding box and keeps the hexes tagged with this area's Index, so
        /// areaMap must be the array this area was traced into; hexes of other areas inside the box
        /// are skipped.
        /// </summary>
        public List<SPos> GetHexes(SMap map, ushort[] areaMap)
        {
            List<SPos> hexes = new List<SPos>();
            for (int y = YMin; y <= YMax; y++)
            {
                int yW = y * map.Width;
                for (int x = XMin; x <= XMax; x++)
                {
                    if (areaMap[yW + x] == Index)
                    {
						hexes.Add(new SPos(x, y));
                    }
                }
            }
			return hexes;
        }

        public static List<ConnectedArea> FindAreas(SMap map, ushort[] areaMap, InAreaTest TestInArea)
        {
            //Increment the area index every time a new area is found
            int width = map.Width;
            int height = map.Height;
            List<ConnectedArea> areas = new List<ConnectedArea>();

            for (int y = 0; y < height; y++)
            {
                int yW = width * y;
                for (int x = 0; x < width; x++)
                {
					// The index passed in is areas.Count, so each area's Index equals its position
					// in the returned list.
					if (areaMap[yW + x] == UNASSIGNED && TestInArea(new SPos(x, y), map))
                    {
                        //this part of the map has not been assigned
                        //a continent yet, so find what connects on to x.
						ConnectedArea newArea = TraceArea(new SPos(x, y), map, areaMap, areas.Count, TestInArea);
                        areas.Add(newArea);
                    }
                }
            }
            return areas;
        }

        public static ConnectedArea TraceArea(SPos seedPos, SMap map, ushort[] areaMap, int areaIndex, InAreaTest TestInArea)
        {
            int width = map.Width;
            int height = map.Height;
            tempOpenNodeList.Clear();

            //Trace the first strip of the area (the line containing the seedPos)
            ConnectedArea newArea = new ConnectedArea(areaIndex, seedPos);
            areaMap[seedPos.Y * width + seedPos.X] = (ushort)areaIndex;
            SPos nextPos = seedPos;
            // Each pass extends the current row span left and right over unclaimed hexes that pass
            // the test and queues candidates in the neighbouring rows. It then pops the stack
            // until it finds a hex that is still unclaimed, which becomes the start of the next
            // pass. The fill ends when the stack runs dry.
            while (true)
            {
                int yw = nextPos.Y * width;
                int startX = nextPos.X;
                while (startX > 0)
                {
                    SPos pos = new SPos(startX - 1, nextPos.Y);
                    if (areaMap[yw + startX - 1] == UNASSIGNED && TestInArea(pos, map))
                    {
                        startX--;
                        newArea.AddHex(pos);
                        areaMap[yw + startX] = (ushort)areaIndex;
                    }
                    else
                    {
                        break;
                    }
                }

                int endX = nextPos.X;
                while (endX < width - 1)
                {
                    SPos pos = new SPos(endX + 1, nextPos.Y);
                    if (areaMap[yw + endX + 1] == UNASSIGNED && TestInArea(pos, map))
                    {
                        endX++;
                        newArea.AddHex(pos);
                        areaMap[yw + endX] = (ushort)areaIndex;
                    }
                    else
                    {
                        break;
                    }
                }

                // Rows are offset in turn: an odd row's hexes touch columns x and x+1 in the rows
                // above and below, and an even row's touch x-1 and x. For example, a span of
                // columns 2 to 5 checks columns 2 to 6 next to row 3 and columns 1 to 5 next to
                // row 2, clamped to the map edge.
                int stX = Math.Max(0, nextPos.Y % 2 != 0 ? startX : startX - 1);
                int enX = Math.Min(width - 1, nextPos.Y % 2 != 0 ? endX + 1 : endX);

                if (nextPos.Y > 0)
                {
                    int northYw = yw - width;
                    for (int northX = stX; northX <= enX; northX++)
                    {
                        if (areaMap[northYw + northX] == UNASSIGNED)
                        {
                            SPos n = new SPos(northX, nextPos.Y - 1);
                            if (TestInArea(n, map))
                            {
                                tempOpenNodeList.Add(n);
                            }
                        }
                    }
                }
                if (nextPos.Y < height - 1)
                {
                    int southYw = yw + width;
                    for (int southX = stX; southX <= enX; southX++)
                    {
                        if (areaMap[southYw + southX] == UNASSIGNED)
                        {
                            SPos s = new SPos(southX, nextPos.Y + 1);
                            if (TestInArea(s, map))
                            {
                                tempOpenNodeList.Add(s);
                            }
                        }
                    }
                }

                bool foundNext = false;

                while (tempOpenNodeList.Count > 0)
                {
                    SPos n = tempOpenNodeList[tempOpenNodeList.Count - 1];
                    tempOpenNodeList.RemoveAt(tempOpenNodeList.Count - 1);

                    // A hex can be queued more than once, or claimed by a later span after it was
                    // pushed, so each popped hex is checked again before use.
                    if (areaMap[n.Y * width + n.X] == UNASSIGNED)
                    {
                        foundNext = true;
                        areaMap[n.Y * width + n.X] = (ushort)areaIndex;
                        newArea.AddHex(n);
                        nextPos = n;
                        break;
                    }
                }

                if (!foundNext)
                    break;

            }

            return newArea;

        }

        /// <summary>
        /// Every entry starts as UNASSIGNED, which FindAreas and TraceArea need in order to treat a
        /// hex as unclaimed.
        /// </summary>
        public static ushort[] GetEmptryAreaMap(SMap map)
        {
            ushort[] areas = new ushort[map.Width * map.Height];
            for (int i = 0; i < areas.Length; i++)
            {
                areas[i] = UNASSIGNED;
            }
            return areas;
        }
    }
}
