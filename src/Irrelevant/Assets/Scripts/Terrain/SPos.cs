/*
 * Represents a square of an offset-row hex grid as column X and row Y, and supplies the geometry
 * built on that layout: adjacency, neighbour enumeration, filled areas and rings within a range,
 * hex distance, and conversions between positions, Dir6 directions and facing angles. Nearly every
 * method branches on row parity, because even rows have their upper and lower neighbours at X-1
 * and X while odd rows have them at X and X+1. Bounded variants take a map width and height and
 * drop squares outside it, while unbounded ones may yield negative coordinates. For the six
 * directions, GetAdjacent and GetDirection invert each other.
 */
namespace Irrelevant.Assets.Scripts.Terrain {
    using System;
    using System.Collections.Generic;
    using Neutronium;

    /// <summary>
    /// Refers to a square on the terrain grid.
    /// Note that we use offset rows.
    /// </summary>
    [Serializable]
    public struct SPos {
        /// <summary>
        /// X is the column within a row and Y is the row. Both are public mutable fields, and a
        /// copy of an SPos is a separate value.
        /// </summary>
        public int X;
        public int Y;

        public SPos(SPos n) { X = n.X; Y = n.Y; }

        public SPos(int x, int y) { X = x; Y = y; }

        public override string ToString()
        {
            return "x:"+X+" y:"+Y;
        }

        /// <summary>
        /// A square passes when it is within one step on both axes and shares a row or a column. A
        /// diagonal offset passes only on the side the row's shift allows: for even Y the other
        /// square must be at X-1 (dx == 1), and for odd Y it must be at X+1 (dx == -1). From (5,4),
        /// (4,5) is adjacent but (6,5) is not.
        /// </summary>
        public bool IsAdjacent(SPos s) {
            int dx = X - s.X;
            int dy = Y - s.Y;
            if (Math.Abs(dx) > 1 || Math.Abs(dy) > 1) return false;
            if (dy == 0 || dx == 0) return true;
            if ((Y & 1) == 0) {
                if (dx == 1) return true;
            } else {
                if (dx == -1) return true;
            }
            return false;
        }

        public override bool Equals(object obj) {
            if (obj == null || obj.GetType() != typeof(SPos)) {
                return false;
            }

            SPos other = (SPos)obj;

            return this == other;
        }

        /// <summary>
        /// Packs X into the low 12 bits and Y above them, and FromHash reverses this, so (5,3)
        /// gives 5 | 12288 = 12293. The packing only round-trips while X stays in 0..4095 and Y is
        /// small enough that the shift does not overflow.
        /// </summary>
        public override int GetHashCode() {
            return X | (Y << 12);
        }

        public string LocationName {
            get {
                string name = "";
                return name + " (" + X + ", " + Y + ")";
            }
        }

        /// <summary>
        /// Yields the six neighbours in a fixed order round the square: east, then the two on row
        /// Y+1, then west, then the two on row Y-1. No map bounds are applied, so edge squares
        /// yield negative or out-of-range coordinates.
        /// </summary>
        public IEnumerable<SPos> Neighbours() {
            yield return new SPos(X + 1, Y);
            if ((Y & 1) == 0) {
                yield return new SPos(X, Y + 1);
                yield return new SPos(X - 1, Y + 1);
            } else {
                yield return new SPos(X + 1, Y + 1);
                yield return new SPos(X, Y + 1);
            }
            yield return new SPos(X - 1, Y);
            if ((Y & 1) == 0) {
                yield return new SPos(X - 1, Y - 1);
                yield return new SPos(X, Y - 1);
            } else {
                yield return new SPos(X, Y - 1);
                yield return new SPos(X + 1, Y - 1);
            }
        }
        /// <summary>
        /// Keeps the same order as Neighbours(), but each candidate is tested only against the
        /// edges it could cross. A square on a w by h map therefore yields only on-map neighbours,
        /// and edge squares get fewer than six.
        /// </summary>
        public IEnumerable<SPos> Neighbours(int w, int h) {
            if (X < w - 1) yield return new SPos(X + 1, Y);
            if (Y < h - 1) {
                if ((Y & 1) == 0) {
                    yield return new SPos(X, Y + 1);
                    if (X > 0) yield return new SPos(X - 1, Y + 1);
                } else {
                    if (X < w - 1) yield return new SPos(X + 1, Y + 1);
                    yield return new SPos(X, Y + 1);
                }
            }
            if (X > 0) yield return new SPos(X - 1, Y);
            if (Y > 0) {
                if ((Y & 1) == 0) {
                    if (X > 0) yield return new SPos(X - 1, Y - 1);
                    yield return new SPos(X, Y - 1);
                } else {
                    yield return new SPos(X, Y - 1);
                    if (X < w - 1) yield return new SPos(X + 1, Y - 1);
                }
            }
        }
        /// <summary>
        /// Produces the same bounded set, in the same order, as Neighbours(w, h), but as a new List
        /// rather than a lazy sequence.
        /// </summary>
        public List<SPos> GetNeighbourList(int w, int h) {
            List<SPos> n = new List<SPos>();
            if (X < w - 1) n.Add(new SPos(X + 1, Y));
            if (Y < h - 1) {
                if ((Y & 1) == 0) {
                    n.Add(new SPos(X, Y + 1));
                    if (X > 0) n.Add(new SPos(X - 1, Y + 1));
                } else {
                    if (X < w - 1) n.Add(new SPos(X + 1, Y + 1));
                    n.Add(new SPos(X, Y + 1));
                }
            }
            if (X > 0) n.Add(new SPos(X - 1, Y));
            if (Y > 0) {
                if ((Y & 1) == 0) {
                    if (X > 0) n.Add(new SPos(X - 1, Y - 1));
                    n.Add(new SPos(X, Y - 1));
                } else {
                    n.Add(new SPos(X, Y - 1));
                    if (X < w - 1) n.Add(new SPos(X + 1, Y - 1));
                }
            }
            return n;
        }

        /// <summary>
        /// Low 12 bits give X and the arithmetic right shift gives Y, so FromHash(12293) returns
        /// (5,3).
        /// </summary>
        public static SPos FromHash(int h) {
            int x = h & 0xfff;
            int y = h >> 12;
            return new SPos(x, y);
        }

        /// <summary>
        /// Uses the same angles as DirToFacing: ±90 on the same row, ±30 for row Y+1 and ±150 for
        /// row Y-1. The sign is negative when n has the lower X of the two possible squares on that
        /// row. The result is decided from rows and relative X only, so callers pass an adjacent
        /// square.
        /// </summary>
        internal float FacingToNeighbour(SPos n) {
            if (n.Y == Y) {
                if (n.X < X)
                    return -90;
                else
                    return 90;
            }

            if (n.Y > Y) {
                if ((Y & 1) == 0) { // even
                    if (n.X < X)
                        return -30;
                    else
                        return 30;
                } else { // odd
                    if (n.X > X)
                        return 30;
                    else
                        return -30;
                }
            }

            if ((Y & 1) == 0) { // even
                if (n.X < X)
                    return -150;
                else
                    return 150;
            } else { // odd
                if (n.X > X)
                    return 150;
                else
                    return -150;
            }

        }

        /// <summary>
        /// For two adjacent squares this yields the two on-map squares that touch both of them. For
        /// example, (5,4) and (6,4) share (5,5) and (5,3).
        /// </summary>
        public IEnumerable<SPos> MutualNeighbours(SPos other, int w, int h) {
            foreach (SPos n in Neighbours(w, h)) {
                if (n == other)
                    continue; // skip the hex sent in

                if (other.IsAdjacent(n)) {
                    yield return n;
                }
            }
        }

        /// <summary>
        /// Return the hex that is this + offset
        /// </summary>
        /// <returns>The offset position.</returns>
        /// <param name="XOffset">X offset.</param>
        /// <param name="YOffset">Y offset.</param>
        public SPos GetOffsetPosition(int XOffset, int YOffset) {
            // An odd row offset lands on a row of the other parity, so when Utils.IsOdd holds for
            // both YOffset and this.Y, X gains one more. This matches GetAdjacent, which puts
            // NorthEast at (X+1, Y+1) on odd rows and at (X, Y+1) on even rows.
            if (Neutronium.Utils.IsOdd(YOffset)) {
                // This local Y shadows the field and holds the target row used by both returns
                // below.
                int Y = this.Y + YOffset;
                if (Neutronium.Utils.IsOdd(this.Y)) {
                    return new SPos(X + XOffset + 1, Y);
                } else {
                    return new SPos(X + XOffset, Y);
                }
            } else {
                return new SPos(X + XOffset, Y + YOffset);
            }
        }

        /// <summary>
        /// Gets the hexes within a range of this.
        /// All hexes between this and that range are included.
        /// Hexes outside the map are not included.
        /// </summary>
        /// <returns>The hexes within range.</returns>
        /// <param name="range">Range.</param>
        public List<SPos> GetHexesWithin(int range, int mapWidth, int mapHeight) {
            // Builds a filled hexagon row by row: row offset i spans from X - range + |i|/2 to X +
            // range - |i|/2. On rows where IsOdd(i) holds, the start row's parity trims one end,
            // and then the span is clamped to the map. A span that lies wholly off the map ends
            // with x1 > x2 and adds nothing.
            List<SPos> hexes = new List<SPos>();
            for (int i = -range; i <= range; i++) {
                int y = this.Y + i;
                if (y < 0 || y >= mapHeight) {
                    continue;
                }

                int absI = Math.Abs(i);
                int x1 = this.X - range + (absI / 2);
                int x2 = this.X + range - (absI / 2);
                // Example for range 1 at (5,4): row 4 covers x 4..6. Row 5 starts as 4..6, and
                // where IsOdd(1) holds the even start row trims x2 to 5, giving (4,5) and (5,5).
                if (Neutronium.Utils.IsOdd(i)) {
                    if (Neutronium.Utils.IsOdd(this.Y)) {
                        x1++;
                    } else {
                        x2--;
                    }
                }
                // now make sure we're on the map
                if (x1 < 0) x1 = 0;
                if (x2 >= mapWidth) x2 = mapWidth - 1;

                // now create the hexes
                for (int x = x1; x <= x2; x++) {
                    hexes.Add(new SPos(x, y));
                }
            }
            return hexes;
        }

        /// <summary>
        /// Walks the ring exactly range steps away. It starts at (X - range, Y), goes up the left
        /// side, across row Y + range, down the right side, across row Y - range from right to
        /// left, and back up the left side. Each point is kept only if it passes the edge tests for
        /// its side. Range 0 returns this square alone, with no bounds check.
        /// </summary>
        public List<SPos> GetHexesAtRange(int range, int mapWidth, int mapHeight) {
            List<SPos> hexes = new List<SPos>();
            if (range == 0) {
                hexes.Add(this);
                return hexes;
            }

            // Range 1 at (5,4) yields (4,4), (4,5), (5,5), (6,4), (5,3), (4,3), which are the six
            // neighbours taken round from the west.
            SPos start = new SPos(X - range, Y);
            if (start.X >= 0) hexes.Add(start);

            // add the up NE sides
            for (int i = 1; i < range; i++) {
                // ((Y & i) & 1) is 1 only when both Y and i are odd, that is, an odd step away
                // from an odd row. That case shifts the point right by one, the same parity rule
                // GetOffsetPosition applies.
                int x = X - range + (i / 2);
                if (((Y & i) & 1) == 1) {
                    x++;
                }
                int y = Y + i;
                if ((x >= 0) && (y < mapHeight)) {
                    hexes.Add(new SPos(x, y));
                }
            }

            // add E
            if (Y + range < mapHeight) {
                // The top row spans range + 1 squares, from x to x + range, and each one is tested
                // against both side edges.
                int x = X - range + (range / 2);
                if (((Y & range) & 1) == 1) {
                    x++;
                }
                for (int i = x, end = x + range; i <= end; i++) {
                    if ((i >= 0) && (i < mapWidth)) {
                        hexes.Add(new SPos(i, Y + range));
                    }
                }
            }

            // add the down SE sides
            for (int i = range - 1; i >= 0; i--) {
                // i counts down, so the walk descends the right side from row Y + range - 1 to row
                // Y itself, where i = 0 places (X + range, Y).
                int x = X + range - ((i + 1) / 2);
                if (((Y & i) & 1) == 1) {
                    x++;
                }
                int y = Y + i;
                if ((x < mapWidth) && (y < mapHeight)) {
                    hexes.Add(new SPos(x, y));
                }
            }

            // add the down SW sides
            for (int i = 1; i < range; i++) {
                int x = X + range - ((i + 1) / 2);
                if (((Y & i) & 1) == 1) {
                    x++;
                }
                int y = Y - i;
                if ((x < mapWidth) && (y >= 0)) {
                    hexes.Add(new SPos(x, y));
                }
            }

            // Add W
            if (Y - range >= 0) {
                // The bottom row uses the same span as the top row but is added from its right end
                // to its left, which keeps the walk in order.
                int x = X - range + (range / 2);
                if (((Y & range) & 1) == 1) {
                    x++;
                }
                int max = x + range;
                for (; max >= x; max--) {
                    if ((max >= 0) && (max < mapWidth)) {
                        hexes.Add(new SPos(max, Y - range));
                    }
                }
            }

            // Add NW
            for (int i = range - 1; i > 0; i--) {
                // Stops at row Y + 1 below the start row, because (X - range, Y) was added first
                // as the start.
                int x = X - range + (i / 2);
                if (((Y & i) & 1) == 1) {
                    x++;
                }
                int y = Y - i;
                if ((x >= 0) && (y >= 0)) {
                    hexes.Add(new SPos(x, y));
                }
            }

            return hexes;

        }

        /// <summary>
        /// Each row step also covers half a column, so dy/2 is taken off the column gap. An odd dy
        /// takes one more off when other lies on the side this row's diagonals lean toward: right
        /// of X for odd rows, left for even rows. What remains of dx, floored at 0, is added to dy.
        /// From (5,4), dx for (4,5) drops to 0, giving 1, while for (6,5) it stays 1, giving 2.
        /// </summary>
        public int Distance(SPos other) {
            int dx = Math.Abs(other.X - X);
            int dy = Math.Abs(other.Y - Y);
            dx -= (dy / 2);
            if ((dy & 1) == 1) {
                if ((Y & 1) == 1) {
                    if (other.X > X) dx--;
                } else {
                    if (other.X < X) dx--;
                }
            }
            if (dx < 0) dx = 0;
            return dx + dy;
        }

        /// <summary>
        /// Diagonals keep their names except NorthWest, which becomes Dir6.FirstDir. North and
        /// South are resolved by the row parity of y to the direction whose GetAdjacent square
        /// keeps the same X. For example, North gives NorthEast on an even row and FirstDir on an
        /// odd row. Unlisted values give None.
        /// </summary>
        public static Dir6 Dir8ToDir6(Dir8 d, int y) {

            switch (d) {
                case Dir8.None:
                    return Dir6.None;
                case Dir8.East:
                    return Dir6.East;
                case Dir8.West:
                    return Dir6.West;
                case Dir8.NorthEast:
                    return Dir6.NorthEast;
                case Dir8.NorthWest:
                    return Dir6.FirstDir;
                case Dir8.SouthEast:
                    return Dir6.SouthEast;
                case Dir8.SouthWest:
                    return Dir6.SouthWest;
                case Dir8.South:
                    return ((y & 1) == 0) ? Dir6.SouthEast : Dir6.SouthWest;
                case Dir8.North:
                    return ((y & 1) == 0) ? Dir6.NorthEast : Dir6.FirstDir;
            }

            return Dir6.None;

        }

        /// <summary>
        /// Pairs each direction with the one pointing back, so GetAdjacent(d) followed by
        /// GetAdjacent(GetOppositeDir(d)) returns to the start square.
        /// </summary>
        public static Dir6 GetOppositeDir(Dir6 d) {
            switch (d) {
                case Dir6.East:
                    return Dir6.West;
                case Dir6.West:
                    return Dir6.East;
                case Dir6.SouthEast:
                    return Dir6.FirstDir;
                case Dir6.NorthEast:
                    return Dir6.SouthWest;
                case Dir6.SouthWest:
                    return Dir6.NorthEast;
                case Dir6.FirstDir:
                    return Dir6.SouthEast;
                default:
                    return Dir6.None;
            }
        }

        /// <summary>
        /// Steps through Dir6 by numeric value and wraps from West back to FirstDir, so the
        /// directions from FirstDir to West form the cycle.
        /// </summary>
        public static Dir6 GetNextCW(Dir6 d) {
            if (d == Dir6.West) {
                return Dir6.FirstDir;
            } else {
                return (Dir6)((byte)d + 1);
            }
        }

        /// <summary>
        /// Runs the same cycle backwards, wrapping from FirstDir to West.
        /// </summary>
        public static Dir6 GetNextCCW(Dir6 d) {
            if (d == Dir6.FirstDir) {
                return Dir6.West;
            } else {
                return (Dir6)((byte)d - 1);
            }
        }

        /// <summary>
        /// NorthEast and FirstDir go to row Y+1, and SouthEast and SouthWest go to row Y-1. The X
        /// of each depends on parity: X-1 and X on even rows, X and X+1 on odd rows. Any other
        /// value returns a copy of this square, and no bounds are applied.
        /// </summary>
        public SPos GetAdjacent(Dir6 d) {
            bool odd = (Y & 1) == 1;
            switch (d) {
                case Dir6.West:
                    return new SPos(X - 1, Y);
                case Dir6.East:
                    return new SPos(X + 1, Y);
                case Dir6.NorthEast:
                    return odd ? new SPos(X + 1, Y + 1) : new SPos(X, Y + 1);
                case Dir6.SouthEast:
                    return odd ? new SPos(X + 1, Y - 1) : new SPos(X, Y - 1);
                case Dir6.FirstDir:
                    return odd ? new SPos(X, Y + 1) : new SPos(X - 1, Y + 1);
                case Dir6.SouthWest:
                    return odd ? new SPos(X, Y - 1) : new SPos(X - 1, Y - 1);
                default:
                    return new SPos(X, Y);
            }
        }

        /// <summary>
        /// Any square that is not one of the six neighbours returns None. This includes this square
        /// itself and the diagonal on the wrong side for the row parity.
        /// </summary>
        public Dir6 GetDirection(SPos other) {
            if (other.Y == this.Y) {
                if (other.X == this.X - 1)
                    return Dir6.West;
                else if (other.X == this.X + 1)
                    return Dir6.East;
            }

            bool odd = (Y & 1) == 1;
            if (other.Y == this.Y - 1) {
                if (other.X == this.X) {
                    return odd ? Dir6.SouthWest : Dir6.SouthEast;
                } else if (other.X == this.X - 1) {
                    return odd ? Dir6.None : Dir6.SouthWest;
                } else if (other.X == this.X + 1) {
                    return odd ? Dir6.SouthEast : Dir6.None;
                }
            } else if (other.Y == this.Y + 1) {
                if (other.X == this.X) {
                    return odd ? Dir6.FirstDir : Dir6.NorthEast;
                } else if (other.X == this.X - 1) {
                    return odd ? Dir6.None : Dir6.FirstDir;
                } else if (other.X == this.X + 1) {
                    return odd ? Dir6.NorthEast : Dir6.None;
                }
            }
            return Dir6.None;
        }

        public static bool operator ==(SPos l, SPos r) {
            return (l.X == r.X) && (l.Y == r.Y);
        }

        public static bool operator !=(SPos l, SPos r) {
            return (l.X != r.X) || (l.Y != r.Y);
        }

        /// <summary>
        /// Facing to direction
        /// </summary>
        /// <returns>The to dir6.</returns>
        /// <param name="facing">Facing.</param>
        public static Dir6 FacingToDir6(float facing) {

            // Adding 360 until the angle is non-negative and then taking % 360 brings any angle
            // into 0..360. That range is cut into six 60-degree sectors, and each value
            // DirToFacing returns sits mid-sector. For example, -150 becomes 210 and maps back to
            // SouthWest.
            float f = facing;
            while (f < 0) {
                f += 360;
            }
            f = f % 360;
            if (f < 60) {
                return Dir6.NorthEast;
            } else if (f < 120) {
                return Dir6.East;
            } else if (f < 180) {
                return Dir6.SouthEast;
            } else if (f < 240) {
                return Dir6.SouthWest;
            } else if (f < 300) {
                return Dir6.West;
            } else {
                return Dir6.FirstDir;
            }
        }

        /// <summary>
        /// The Y+1 neighbours sit at ±30, east and west at ±90, and the Y-1 neighbours at ±150.
        /// None and unlisted values give 0.
        /// </summary>
        public static float DirToFacing(Dir6 dir) {
            switch (dir) {
                case Dir6.East:
                    return 90;
                case Dir6.NorthEast:
                    return 30;
                case Dir6.FirstDir:
                    return -30;
                case Dir6.SouthEast:
                    return 150;
                case Dir6.SouthWest:
                    return -150;
                case Dir6.West:
                    return -90;
            }

            return 0;
        }

        /// <summary>
        /// Collects every on-map neighbour of any listed square that is not itself listed, each
        /// kept once in first-found order. Both checks use List.Contains, so the cost grows with
        /// the set size times the border size.
        /// </summary>
        internal static List<SPos> GetAdjacentHexes(List<SPos> hexes, int mapWidth, int mapHeight) {
            List<SPos> adj = new List<SPos>();
            foreach (SPos hex in hexes) {
                foreach (SPos a in hex.Neighbours(mapWidth, mapHeight)) {
                    if (!adj.Contains(a) && !hexes.Contains(a)) {
                        adj.Add(a);
                    }
                }
            }
            return adj;
        }

        /// <summary>
        /// Takes the bounding box, uses the integer midpoint of its corners as the centre, and
        /// reports as the radius the largest Distance from that centre to a box corner. The centre
        /// need not be in the list. For squares spanning X 2..6 and Y 1..3, the centre is (4,2),
        /// the corner distances are 2, 3, 3 and 2, and the radius is 3. An empty list gives (0,0)
        /// with radius 0.
        /// </summary>
        internal static SPos GetCenterAndRadiusOfHexes(List<SPos> hexes, out int radius) {
            // first find the rectangle
            radius = 0;
            if (hexes.Count == 0) {
                return new SPos(0, 0);
            }

            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            foreach (SPos hex in hexes) {
                if (hex.X < minX) minX = hex.X;
                if (hex.X > maxX) maxX = hex.X;
                if (hex.Y < minY) minY = hex.Y;
                if (hex.Y > maxY) maxY = hex.Y;
            }
            // pick a hex in the middle
            SPos middle = new SPos((minX + maxX) / 2, (minY + maxY) / 2);
            // and find the max distance from that hex
            int d = middle.Distance(new SPos(minX, minY));
            if (d > radius) radius = d;
            d = middle.Distance(new SPos(maxX, minY));
            if (d > radius) radius = d;
            d = middle.Distance(new SPos(maxX, maxY));
            if (d > radius) radius = d;
            d = middle.Distance(new SPos(minX, maxY));
            if (d > radius) radius = d;
            return middle;
        }


        public static SPos operator -(SPos left, SPos right) {
            return new SPos(left.X - right.X, left.Y - right.Y);
        }

        public static SPos operator +(SPos left, SPos right) {
            return new SPos(left.X + right.X, left.Y + right.Y);
        }

        /// <summary>
        /// Each component is divided with truncation toward zero, so (7,-3)/2 is (3,-1), and n = 0
        /// throws DivideByZeroException.
        /// </summary>
        public static SPos operator /(SPos left, int n) {
            return new SPos(left.X / n, left.Y / n);
        }
    }

    /// <summary>
    /// Extension forms of the SPos direction helpers; SPos is a struct and cannot host them.
    /// </summary>
    public static class SPosExtensions {
        /// <summary>
        /// Each method forwards to the SPos static of the same name, so dir.GetNextCW() equals
        /// SPos.GetNextCW(dir).
        /// </summary>
        public static float DirToFacing(this Dir6 dir) { return SPos.DirToFacing(dir); }
        public static Dir6 GetOppositeDir(this Dir6 d) { return SPos.GetOppositeDir(d); }
        public static Dir6 GetNextCW(this Dir6 d) { return SPos.GetNextCW(d); }
        public static Dir6 GetNextCCW(this Dir6 d) { return SPos.GetNextCCW(d); }
    }
}
