/*
 * Holds a fixed-size grid of boolean cells, stored row-major in one BitArray at index y*Width+x.
 * RasterizeLine steps one cell at a time along a segment's longer axis and skips cells outside the
 * grid; RasteriseLines chains segments into a polyline. BoundaryFill runs a scanline flood fill.
 * It uses a copy of a boundary mask as its visited set, and AddRanges queues runs of unvisited
 * cells on neighbouring rows as (x1, x2, y) triples.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.Terrain {
    public class BitMask {

        public readonly int Width;
        public readonly int Height;
        BitArray data;

        public BitMask(int width, int height) {
            Width = width;
            Height = height;
            data = new BitArray(width*height);
        }

        /// <summary>
        /// Callers must keep x and y within the grid; InBounds tests that.
        /// </summary>
        public bool this[int x, int y] {
            get { return data[y * Width + x]; }
            set { data[y * Width + x] = value; }
        }

        public bool InBounds(int x, int y) {
            return (x>=0 && x<Width && y>=0 && y<Height);
        }

        /// <summary>
        /// With fewer than two points nothing is drawn; shared endpoints are written twice.
        /// </summary>
        public void RasteriseLines(List<Vector2> points, bool val) {
            for (int i = 0; i < points.Count - 1; i++) {
                RasterizeLine(points[i], points[i + 1], val);
            }
        }

        public void RasterizeLine(Vector2 p1, Vector2 p2, bool val) {
            float dx = p2.x - p1.x;
            float dy = p2.y - p1.y;

            // Steps along the axis with the larger change, swapping endpoints so the step is
            // always positive.
            if (System.Math.Abs(dx) > System.Math.Abs(dy)) {
                if (dx < 0) {
                    Vector2 swap = p1;
                    p1 = p2;
                    p2 = swap;
                    dx = -dx;
                    dy = -dy;
                }
                // Example: from (0.5,0.5) to (3.5,2.0), dx is 3, dy 1.5 and gradient 0.5. The loop
                // runs floor(3.5)-0+1 = 4 times, and yf takes 0.5, 1.0, 1.5 and 2.0, setting cells
                // (0,0), (1,1), (2,1) and (3,2).
                float gradient = dy / dx; //delta y/ delta x
                int x = (int)(Mathf.Floor(p1.x));
                float yf = p1.y;
                for (int i = (int)(Mathf.Floor(p2.x) - x) + 1; i > 0; i--) {
                    int y = (int)(Mathf.Floor(yf));

                    // Out-of-range cells are skipped, so a line may extend past the grid.
                    if (InBounds(x,y))
                        this[x, y] = val;
                    
                    x++;
                    yf += gradient;
                }
            }
            else {
                // The steep case mirrors the branch above with x and y exchanged.
                if (dy < 0) {
                    Vector2 swap = p1;
                    p1 = p2;
                    p2 = swap;
                    dx = -dx;
                    dy = -dy;
                }
                float invgradient = dx / dy; //delta x/ delta y
                int y = (int)(Mathf.Floor(p1.y));
                float xf = p1.x;
                for (int i = (int)(Mathf.Floor(p2.y) - y) + 1; i > 0; i--) {
                    
                    int x = (int)(Mathf.Floor(xf));
                    if (InBounds(x, y))
                        this[x,y] = val;

                    y++;
                    xf += invgradient;
                }
            }
        }

        /// <summary>
        /// The boundary must have this mask's width, because offsets are computed with this Width.
        /// The fill covers the 4-connected region of cells unset in boundary, and boundary cells
        /// are never written.
        /// </summary>
        public void BoundaryFill(int seedX, int seedY, bool val, BitMask boundary) {
            if(boundary[seedX,seedY]) {
                //Cannot flood boundaries
                return;
            }
            
            // Starting the visited set as a copy of boundary makes the walls count as visited, and
            // leaves boundary itself unchanged.
            BitArray done = boundary.data.Clone() as BitArray;
            Queue<int> q = new Queue<int>(10);
            AddRanges(seedX, seedX, seedY, q, done);
            while(q.Count > 0) {
                int x1 = q.Dequeue();
                int x2 = q.Dequeue();
                int y = q.Dequeue();
                // The same run can be queued from both neighbouring rows. The first copy processed
                // marks the run done, and later copies are skipped by checking its first cell.
                if(done[y * Width + x1]) {
                    continue;
                }
                int offset = y * Width;
                for(int i=x1; i<=x2; i++) {
                    data[offset + i] = val;
                    done[offset + i] = true;
                }
                if (y > 0)
                    AddRanges(x1, x2, y - 1, q, done);

                if (y < Height - 1)
                    AddRanges(x1, x2, y + 1, q, done);
            }
        }

        /// <summary>
        /// Scans row y over [lx,rx] and queues each maximal run of not-done cells touching that
        /// span. The first run is extended left past lx and the last run right past rx. inRange is
        /// true while the scan sits on a done cell.
        /// </summary>
        private void AddRanges(int lx, int rx, int y, Queue<int> rangeQueue, BitArray doneArray) {
            int offset = y * Width;
            bool inRange = doneArray[offset + lx];
            int range = lx;

            if (!inRange) {
                //If we are out of range, we need to scan for the start of the range
                while (range > 0 && !doneArray[offset + range - 1]) {
                    range--;
                }
            }

            int startOfRange = range;
            range++;

            // Example: done for x 0..5 = 1 0 0 1 0 0, with lx=1, rx=4 and Width 6. The scan queues
            // (1,2,y), then opens a run at 4. The closing step below extends it to x=5 and queues
            // (4,5,y).
            while (range <= rx) {
                bool inRangeB = doneArray[offset + range];
                if (inRangeB != inRange) {
                    //We've passed a point where we change from inRange to outOfRange or vice versa
                    if (!inRange) {
                        rangeQueue.Enqueue(startOfRange);
                        rangeQueue.Enqueue(range - 1);
                        rangeQueue.Enqueue(y);
                        inRange = true;
                    }
                    else {
                        inRange = false;
                        startOfRange = range;
                    }
                }
                range++;
            }

            if (!inRange) {
                //This means that the loop ended with an open range, so we need to close that
                while (range < Width && !doneArray[offset + range]) {
                    range++;
                }

                rangeQueue.Enqueue(startOfRange);
                rangeQueue.Enqueue(range - 1);
                rangeQueue.Enqueue(y);
            }
        }
    }
}
