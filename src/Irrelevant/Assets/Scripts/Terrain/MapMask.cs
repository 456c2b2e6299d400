/*
 * Records which cells of a width-by-height grid are marked. Each row holds a sorted linked list of
 * inclusive horizontal runs, and each run carries an area number. A list of Area records gives
 * each area number a bounding rectangle. Update stamps a region that narrows with distance from a
 * centre cell, joins runs that overlap or touch on the same row, and relabels joined areas so the
 * lower number survives. Rows are offset: cell x on an even row touches x-1 and x on the rows
 * above and below, while on an odd row it touches x and x+1. ConvertToBytes and the byte-array
 * constructor share one layout, and GetInnerBorderOfRegion walks connected runs to list a region's
 * edge cells.
 */
using System.Collections.Generic;
using System;
using System.IO;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain
{
    [Serializable]
    class MapMask
    {
        private int width;
        private int height;
        /// <summary>
        /// One entry per row, null when the row has nothing marked, otherwise the head of a chain
        /// sorted by start. Neighbouring runs are always at least one cell apart because AddSegment
        /// joins runs that touch.
        /// </summary>
        private LineMaskSegment[] lines;
        public List<Area> Areas {get; private set;}
        /// <summary>
        /// Tag for the next area Update creates. Update increments it, Clear and SetAllSquares
        /// reset it, and CopyFrom and the byte constructor load it, so later stamps carry higher
        /// tags than earlier ones.
        /// </summary>
        private ushort nextArea;

        /// <summary>
        /// Starts an empty mask sized to the map, with every row null, no areas and nextArea left
        /// at zero.
        /// </summary>
        public MapMask(SMap sm)
        {
            width = sm.Width;
            height = sm.Height;
            lines = new LineMaskSegment[height];
            Areas = new List<Area>();
        }

        /// <summary>
        /// Reads the layout ConvertToBytes writes: width, height and nextArea, then one record per
        /// run, then a -1 row marker, then the area list. Bad indices raise InvalidDataException,
        /// and truncated data raises the reader's end-of-stream exception.
        /// </summary>
        public MapMask(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            BinaryReader reader = new BinaryReader(ms);

            width = reader.ReadInt32();
            height = reader.ReadInt32();
            // Row numbers are stored as 16-bit values, so a taller mask could not be written back.
            if (height < 0 || height > short.MaxValue) {
                throw new InvalidDataException("Map mask height out of range");
            }
            nextArea = reader.ReadUInt16();
            lines = new LineMaskSegment[height];
            LineMaskSegment lSeg = null;
            while (true) {
                
                short y = reader.ReadInt16();
                if (y == -1) break;
                if (y < 0 || y >= height) {
                    throw new InvalidDataException("Map mask line index out of range");
                }
                
                short start = reader.ReadInt16();
                short end = reader.ReadInt16();
                ushort area = reader.ReadUInt16();
                bool hasNext = reader.ReadBoolean();
                
                LineMaskSegment nSeg = new LineMaskSegment(start, end, area);
                // A record extends the previous chain only when the previous record's hasNext flag
                // was set; otherwise it becomes the head of row y. Flags true then false on two
                // row-3 records, followed by a row-5 record, give row 3 two runs and row 5 one.
                if (lSeg != null) {
                    lSeg.next = nSeg;
                } else {
                    lines[y] = nSeg;
                }
                
                if (!hasNext) {
                    lSeg = null;
                } else {
                    lSeg = nSeg;
                }
            }
            int count = reader.ReadInt32();
            // Each area needs five 4-byte integers, so the count cannot exceed the remaining bytes
            // divided by 20. With 40 bytes left, at most 2 are accepted, which stops a corrupt
            // count from preallocating a huge list.
            if (count < 0 || count > (ms.Length - ms.Position) / (5 * sizeof(int))) {
                throw new InvalidDataException("Map mask area count out of range");
            }
            Areas = new List<Area>(count);
            for (int i = 0; i < count; ++i) {
                int x = reader.ReadInt32();
                int y = reader.ReadInt32();
                int w = reader.ReadInt32();
                int h = reader.ReadInt32();
                int tag = reader.ReadInt32();
                
                Rectangle bounds = new Rectangle(x, y, w, h);
                Area a = new Area(bounds, tag);
                Areas.Add(a);
            }
            
            reader.Close();
            ms.Close();
        }

        /// <summary>
        /// Walks row pos.Y's chain and reports whether any run covers pos.X. A Y outside
        /// 0..height-1 throws from the array index.
        /// </summary>
        public bool Set(SPos pos)
        {
            LineMaskSegment lms = lines[pos.Y];
            if (lms == null) return false;
            do {
                if (pos.X >= lms.start && pos.X <= lms.end) {
                    return true;
                }
                lms = lms.next;
            } while (lms != null);
            return false;
        }

        /// <summary>
        /// Same test as Set(SPos), taking raw coordinates.
        /// </summary>
        public bool Set(int x, int y) {
            LineMaskSegment lms = lines[y];
            if (lms == null) return false;
            do {
                if (x >= lms.start && x <= lms.end) {
                    return true;
                }
                lms = lms.next;
            } while (lms != null);
            return false;
        }

        /// <summary>
        /// Returns the area tag of the run covering pos, or -1 when the cell is unmarked.
        /// </summary>
        public int GetArea(SPos pos)
        {
            LineMaskSegment lms = lines[pos.Y];
            if (lms == null) return -1;
            do {
                if (pos.X >= lms.start && pos.X <= lms.end) {
                    return lms.area;
                }
                lms = lms.next;
            } while (lms != null);
            return -1;
        }

        public void Clear()
        {
            for (int i = 0; i < height; ++i) {
                lines[i] = null;
            }
            nextArea = 0;
            Areas = new List<Area>();
        }

        /// <summary>
        /// Marks every cell within range of start under one area. That area is joined with any area
        /// it meets on the same rows or on the rows just above and below the stamp.
        /// </summary>
        public void Update(SPos start, int range)
        {
            // Register a new area covering the bounding box of the range
            int minY = Math.Max(0, start.Y-range);
            // The recorded rectangle is this clamped square box, not the exact stamped shape.
            int maxY = Math.Min(height-1, start.Y+range);
            int minX = Math.Max(0, start.X-range);
            int maxX = Math.Min(width-1, start.X+range);
            // curArea starts as the new tag, but AddSegment lowers it whenever a row joins an
            // older area, so later rows carry the merged tag.
            ushort curArea = nextArea;
            Rectangle r = new Rectangle(minX, minY,
                maxX+1-minX, maxY+1-minY);
            Areas.Add(new Area(r, curArea));
            nextArea ++;

            // Loop from minimum y to maximum y, adding lines to segment
            for (int y = minY; y <= maxY; ++y) {

                // Calculate halfwidth based on distance from starty
                int halfWidth = range - (Math.Abs(y - start.Y) + 1)/2;
        
                // Calculate new start and end x coordinates
                int xl = start.X - halfWidth;
                int xr = start.X + halfWidth;
        
                // Correct start and end values based on parity
                if ((start.Y & 1) != (y & 1)) {
                    // A row whose parity differs from start.Y gains one cell on the left when odd
                    // and on the right when even. With start (10,4) and range 3, row 4 spans
                    // 7..13. Rows 3 and 5 get halfWidth 2 and then xl--, giving 7..12. Row 6 spans
                    // 8..12, and row 7 gets halfWidth 1 and then xl--, giving 8..11.
                    if ((y & 1) == 1) {
                        xl--;
                    } else {
                        xr++;
                    }
                }
        
                // Bounds check
                if (xl < 0) xl = 0;
                if (xr >= width) xr = width-1;
        
                // Add to the line with new area number, updating area number if it is updated
                AddSegment(y, xl, xr, ref curArea);
            }

            // Merge on first and last lines to adjacent lines
            MergeAreasOnAdjacentLine(minY, -1);
            // Only the outer rows are compared with neighbours outside the stamp: row minY against
            // minY-1, and row maxY against maxY+1.
            MergeAreasOnAdjacentLine(maxY,  1);
        }
        
        /// <summary>
        /// Marks the whole grid as one area-0 run per row and a single full-grid rectangle, so the
        /// next stamp takes tag 1.
        /// </summary>
        internal void SetAllSquares()
        {
            for (int y = 0; y < height; ++y) {
                LineMaskSegment seg = new LineMaskSegment(0, width-1, 0);
                lines[y] = seg;
            }
            nextArea = 1;
            Areas = new List<Area>();
            Rectangle r = new Rectangle(0, 0, width, height);
            Areas.Add(new Area(r, 0));
        }

        /// <summary>
        /// Rebuilds the other mask's area records and segment chains, so later edits to either mask
        /// leave the other alone. The lines array itself is reused, which is why the sizes must
        /// match.
        /// </summary>
        internal void CopyFrom(MapMask other)
        {
            MyDebug.Assert(height == other.height && width == other.width,
                "Misc", "Attempting to copy map mask to another of a different size");
            Areas.Clear();
            foreach (MapMask.Area a in other.Areas) {
                Areas.Add(new Area(a.bounds, a.tag));
            }
            nextArea = other.nextArea;
            for (int index = 0; index < height; ++index) {
                if (other.lines[index] == null) {
                    lines[index] = null;
                } else {
                    LineMaskSegment otherLMS = other.lines[index];
                    LineMaskSegment newLMS = new LineMaskSegment(otherLMS.start, otherLMS.end, otherLMS.area);
                    lines[index] = newLMS;
                    otherLMS = otherLMS.next;
                    while (otherLMS != null) {
                        LineMaskSegment nNewLMS = new LineMaskSegment(otherLMS.start, otherLMS.end, otherLMS.area);
                        newLMS.next = nNewLMS;
                        newLMS = nNewLMS;
                        otherLMS = otherLMS.next;
                    }
                }
            }
        }

        /// <summary>
        /// Each run record repeats its row number and ends with a flag saying whether the next
        /// record continues the same row. A -1 row number ends the runs, and the area rectangles
        /// and tags follow.
        /// </summary>
        internal byte[] ConvertToBytes()
        {
            MemoryStream ms = new MemoryStream();

            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(width);
            writer.Write(height);
            writer.Write(nextArea);
            // The row counter is a short, so it writes two bytes, matching ReadInt16 on load.
            for (short lineCount = 0; lineCount < lines.Length; ++lineCount) {
                for (LineMaskSegment lms = lines[lineCount]; lms != null; lms = lms.next) {
                    writer.Write(lineCount);
                    writer.Write(lms.start);
                    writer.Write(lms.end);
                    writer.Write(lms.area);
                    writer.Write((lms.next == null ? false : true));
                }
            }
            writer.Write((short)(-1)); // Line mask marker
            writer.Write(Areas.Count);
            for (int i = 0; i < Areas.Count; ++i) {
                Rectangle r = Areas[i].bounds;
                writer.Write(r.X);
                writer.Write(r.Y);
                writer.Write(r.Width);
                writer.Write(r.Height);
                writer.Write(Areas[i].tag);
            }
            
            writer.Close();
            ms.Close();

            // ToArray still works on a closed MemoryStream, so the bytes are taken after both are
            // closed.
            byte[] bytes = ms.ToArray();

            return bytes;
        }

        /// <summary>
        /// Returns the bounding box of marked cells, built from the first and last non-null rows,
        /// the smallest run start and the largest run end. It relies on sorted chains, so a row's
        /// first run holds its minimum and its last run holds its maximum.
        /// </summary>
        public Rectangle GetLimits()
        {
            int minY = 0;
            while (minY < lines.Length && lines[minY] == null) minY++;
            int maxY = minY;
            for (int y = minY; y < lines.Length; ++y) if (lines[y] != null) maxY = y;
            int minX = int.MaxValue;
            int maxX = int.MinValue;
            for (int y = minY; y < lines.Length; ++y) {
                if (lines[y] != null) {
                    LineMaskSegment curSeg = lines[y];
                    short curMin = curSeg.start;
                    if (curMin < minX) minX = curMin;
                    short curMax = curSeg.end;
                    while (curSeg.next != null) {
                        curSeg = curSeg.next;
                        curMax = curSeg.end;
                    }
                    if (curMax > maxX) maxX = curMax;
                }
            }

            return new Rectangle(minX, minY, 1+maxX-minX, 1+maxY-minY);
        }

        /// <summary>
        /// Returns the edge cells of the connected region containing start, or an empty list if
        /// start is unmarked. It recursively visits every run reachable through the row-offset
        /// adjacency rule. For each run it keeps both end cells plus any interior cell lacking both
        /// neighbours on an adjacent row.
        /// </summary>
        public List<SPos> GetInnerBorderOfRegion(SPos start)
        {
            List<SPos> results = new List<SPos>();
            LineMaskSegment startSeg = GetSegmentContaining(start);
            if (startSeg == null) {
                return results;
            }
            // Runs are matched by reference because LineMaskSegment does not override Equals,
            // which keeps the recursion from revisiting a run.
            List<LineMaskSegment> processedSegs = new List<LineMaskSegment>();
            processedSegs.Add(startSeg);
            GetInnerRegionHelper(start.Y, startSeg, results, processedSegs);
            return results;
        }

        /// <summary>
        /// Inserts run xl..xr into row y, keeping the chain sorted. Runs that overlap or merely
        /// touch are joined through MergeSegments, which may replace area with an older tag and
        /// hands that back to the caller through ref.
        /// </summary>
        private void AddSegment(int y, int xl, int xr, ref ushort area)
        {
            if (lines[y] == null) {
                lines[y] = new LineMaskSegment(xl, xr, area);
                return;
            }
            // A gap of at least one cell before the head makes a new head. With head 10..12, a new
            // run 5..8 goes in front because 10 > 9, while 5..9 would merge instead.
            if (lines[y].start > xr+1) {
                // Insert at front of list
                LineMaskSegment temp = new LineMaskSegment(xl, xr, area);
                temp.next = lines[y];
                lines[y] = temp;
            } else if (lines[y].end+1 < xl) {

                // Loop through until in the right position
                LineMaskSegment first = lines[y];
                // The new run starts after the head with a gap, so walk the pairs (first, last)
                // until it fits before last, merges with last, or reaches the end.
                while (true) {
                    MyDebug.Assert
                        (first != null, "Resources", "THIS SHOULD NOT HAPPEN");
                    MyDebug.Assert(first != null, "THIS SHOULD NOT HAPPEN");
                    LineMaskSegment last = first.next;

                    // Reached end of the list, can insert segment here and be done
                    if (last == null) {
                        first.next = new LineMaskSegment(xl, xr, area);
                        break;
                    }
                    // Need to insert segment inbetween first and last
                    if (last.start > xr+1) {
                        LineMaskSegment temp = new LineMaskSegment(xl, xr, area);
                        temp.next = last;
                        first.next = temp;
                        break;
                    }
                    // Overlap with last seg, need to merge to last seg
                    if (xl <= last.end+1) {
                        // Getting here means last.start <= xr+1, so xl <= last.end+1 means the
                        // runs overlap or touch.
                        MergeSegments(last, y, xl, xr, ref area);
                        break;
                    }

                    first = last;
                }
                return;
            } else {
                // Overlap with first seg, need to merge to first seg
                MergeSegments(lines[y], y, xl, xr, ref area);
            }
        }

        /// <summary>
        /// Widens lms to cover xl..xr and unifies both tags, keeping the lower one. If the widened
        /// run reaches its successor, the successor is unlinked and folded in by recursion, so one
        /// call can swallow several runs, and area ends as the surviving tag.
        /// </summary>
        private void MergeSegments(LineMaskSegment lms, int y, int xl, int xr,
            ref ushort area)
        {
            if (xl < lms.start) lms.start = (short)xl;
            if (xr > lms.end) lms.end = (short)xr;
            if (lms.area < area) {
                MergeAreas(lms.area, area);
                area = lms.area;
            } else if (area < lms.area) {
                MergeAreas(area, lms.area);
            }
            // With lms widened to 5..12 and next 13..15, 13 >= 12+1 holds, so next is removed and
            // lms becomes 5..15.
            if (lms.next != null && lms.end+1 >= lms.next.start) {
                area = lms.next.area;
                int newEnd = lms.next.end;
                lms.next = lms.next.next;
                MergeSegments(lms, y, lms.start, newEnd, ref area);
            }
        }

        /// <summary>
        /// Relabels every run tagged from as into across all rows, grows into's rectangle to the
        /// union of both, and drops from's record. The cost scales with the number of runs in the
        /// whole mask.
        /// </summary>
        private void MergeAreas(ushort into, ushort from)
        {
            for (int y = 0; y < height; ++y) {
                for (LineMaskSegment lms = lines[y]; lms != null; lms = lms.next) {
                    if (lms.area == from) {
                        lms.area = into;
                    }
                }
            }
            // Area tags are ints while run tags are ushorts, so the comparison widens the ushort.
            Area intoArea = Areas.Find(x => x.tag == into);
            MyDebug.Assert(intoArea != null, "Terrain", "Couldn't find area");
            MyDebug.Assert(intoArea != null, "Couldn't find area");
            Area fromArea = Areas.Find(x => x.tag == from);
            if (fromArea != null) {
                Rectangle r = Rectangle.Union(intoArea.bounds, fromArea.bounds);
                intoArea.bounds = r;
                Areas.Remove(fromArea);
            }
        }

        /// <summary>
        /// Joins the areas of row y with those of row y+offset wherever runs touch under the
        /// row-parity rule, keeping the lower tag. Does nothing past the grid edge or when either
        /// row is empty.
        /// </summary>
        private void MergeAreasOnAdjacentLine(int y, int offset)
        {
            if (y+offset < 0 || y+offset >= height) return;
            LineMaskSegment baseLine = lines[y];
            LineMaskSegment adjLine = lines[y+offset];
            if (baseLine == null || adjLine == null) return;

            short shrinkLeft = 0;
            short shrinkRight = 0;
            // On an even row the adjacent run may end one cell left of the base run; on an odd row
            // it may start one cell right. For example, an even-row base run 10..12 meets an
            // adjacent run 4..9 but not 4..8.
            if (y.IsEven()) {
                shrinkLeft = -1;
            } else {
                shrinkRight = 1;
            }
            do {
                adjLine = lines[y+offset];
                do {
                    // Tags are reread on every pass because an earlier MergeAreas may already have
                    // relabelled these runs.
                    if (baseLine.area != adjLine.area &&
                        adjLine.end >= baseLine.start+shrinkLeft &&
                        adjLine.start <= baseLine.end+shrinkRight) {
                        if (baseLine.area < adjLine.area) {
                            MergeAreas(baseLine.area, adjLine.area);
                        } else {
                            MergeAreas(adjLine.area, baseLine.area);
                        }
                    }
                    adjLine = adjLine.next;
                } while (adjLine != null);
                baseLine = baseLine.next;
            } while (baseLine != null);
        }
        
        /// <summary>
        /// Adds the run's two end cells, then scans the rows above and below where they exist.
        /// </summary>
        private void GetInnerRegionHelper(int startY, LineMaskSegment startSeg,
            List<SPos> results, List<LineMaskSegment> processedSegs)
        {
            AddResultIfNew(results, new SPos(startSeg.start, startY));
            AddResultIfNew(results, new SPos(startSeg.end, startY));
            if (startY > 0) {
                GIRProcessAdjacentRow(startSeg, startY, startY-1, results, processedSegs);
            }
            if (startY < height-1) {
                GIRProcessAdjacentRow(startSeg, startY, startY+1, results, processedSegs);
            }
        }

        /// <summary>
        /// An interior cell of startSeg is an edge cell when no single run on newY covers both of
        /// its neighbours there. Unvisited adjacent runs are then explored recursively.
        /// </summary>
        private void GIRProcessAdjacentRow(LineMaskSegment startSeg,
            int startY, int newY, List<SPos> results, List<LineMaskSegment> processedSegs)
        {
            List<LineMaskSegment> adjSegs = GetAdjacentSegments(startSeg, newY);
            for (int x = startSeg.start+1; x < startSeg.end; ++x) {
                if (!HasTwoAdjacent(x, startY, adjSegs)) {
                    AddResultIfNew(results, new SPos(x, startY));
                }
            }
            foreach (LineMaskSegment lms in adjSegs) {
                if (!processedSegs.Contains(lms)) {
                    processedSegs.Add(lms);
                    GetInnerRegionHelper(newY, lms, results, processedSegs);
                }
            }
        }

        /// <summary>
        /// Returns true when one run covers both neighbours of x on the adjacent row: x-1 and x
        /// when startY is even, x and x+1 when odd. For example, with startY even, x 7 and run
        /// 7..10, the test needs x &gt; 7 and so fails.
        /// </summary>
        private bool HasTwoAdjacent(int x, int startY, List<LineMaskSegment> adjSegments)
        {
            foreach (LineMaskSegment lms in adjSegments) {
                if ((startY&1) == 0) {
                    if (x > lms.start && x <= lms.end) return true;
                } else {
                    if (x >= lms.start && x < lms.end) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the runs on row newY that touch baseSeg, which lies on a neighbouring row of the
        /// other parity. An even newY lets a run start one cell past baseSeg.end, and an odd newY
        /// lets a run end one cell before baseSeg.start.
        /// </summary>
        private List<LineMaskSegment> GetAdjacentSegments(LineMaskSegment baseSeg, int newY)
        {
            List<LineMaskSegment> results = new List<LineMaskSegment>();
            for (LineMaskSegment lms = lines[newY]; lms != null; lms = lms.next) {
                if ((newY&1) == 0) {
                    if (lms.start <= baseSeg.end+1 && lms.end >= baseSeg.start) {
                        results.Add(lms);
                    }
                } else {
                    if (lms.start <= baseSeg.end && lms.end >= baseSeg.start-1) {
                        results.Add(lms);
                    }
                }
            }
            return results;
        }

        private void AddResultIfNew(List<SPos> results, SPos newPos)
        {
            // The duplicate check is a linear scan, so building the result list grows
            // quadratically with its size.
            if (!results.Contains(newPos)) {
                results.Add(newPos);
            }
        }

        /// <summary>
        /// Returns the run covering start, or null when the cell is unmarked.
        /// </summary>
        private LineMaskSegment GetSegmentContaining(SPos start)
        {
            LineMaskSegment lms = lines[start.Y];
            if (lms == null) return null;
            do {
                if (start.X >= lms.start && start.X <= lms.end) {
                    return lms;
                }
                lms = lms.next;
            } while (lms != null);
            return null;
        }

        /// <summary>
        /// An inclusive run start..end on one row, stored as shorts so coordinates must fit in 16
        /// bits. The next field links the following run in the same row.
        /// </summary>
        [Serializable]
        private sealed class LineMaskSegment {
            public LineMaskSegment next;
            public short start, end;
            public ushort area;

            public LineMaskSegment(int xl, int xr, ushort a)
            {
                start = (short)xl;
                end = (short)xr;
                area = a;
            }

            /// <summary>
            /// Copies the next link as well, so the new run shares the remainder of the chain.
            /// </summary>
            public LineMaskSegment(LineMaskSegment n)
            {
                next = n.next;
                start = n.start;
                end = n.end;
                area = n.area;
            }
        }

        /// <summary>
        /// Bounding rectangle for one area, whose tag matches the area numbers stored in runs.
        /// </summary>
        [Serializable]
        public sealed class Area {
            public Rectangle bounds;
            public int tag;

            public Area(Rectangle r, int n)
            {
                bounds = r;
                tag = n;
            }
        }

    }

}
