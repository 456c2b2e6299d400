/*
 * Keeps a two-level occupancy bitmap for the current map: presenceMap holds one bit per hex in
 * row-major order, and areaMap holds one bit per 4x4 block that stays set while any hex in that
 * block is marked. Range queries scan only blocks whose bit is set. InitForNewMap must run before
 * any other call, and subclasses change occupancy only through ProtectedSetItemAt and
 * ProtectedAllItemsRemovedAt, which keep both bitmaps in step.
 */
using System.Collections;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement {
    public abstract class MapBase {
        protected const int AREA_SIZE = 4;
        protected int width;
        protected int areaWidth;
        protected int height;
        protected int areaHeight;
        protected BitArray presenceMap;
        protected BitArray areaMap;
        protected MapBase() { }
        public void InitForNewMap() {
            SMap map = SMap.Current;
            width = map.Width;
            height = map.Height;
            presenceMap = new BitArray(width*map.Height);

            // Rounding up gives partial edge blocks their own cell: a width of 10 makes 3 block
            // columns.
            areaWidth = width.DivideRoundingUp(AREA_SIZE);
            areaHeight = map.Height.DivideRoundingUp(AREA_SIZE);
            areaMap = new BitArray(areaWidth*areaHeight);
        }

        public bool InHex(SPos pos) {
            return presenceMap[pos.Y*width + pos.X];
        }

        public bool InHex(int x, int y) {
            return presenceMap[y*width + x];
        }

        /// <summary>
        /// Turns the square around pos into block bounds: pos (5,9) with range 2 gives block
        /// columns 0..1 and block rows 1..2. Lower bounds are clamped to 0, and the loop conditions
        /// cut off the upper bounds.
        /// </summary>
        public bool InRange(SPos pos, int range) {
            int area_x1 = (pos.X - range)/AREA_SIZE;
            int area_x2 = (pos.X + range)/AREA_SIZE;
            int area_y1 = (pos.Y - range)/AREA_SIZE;
            int area_y2 = (pos.Y + range)/AREA_SIZE;
            if (area_x1 < 0)
                area_x1 = 0;
            if (area_y1 < 0)
                area_y1 = 0;

            // When the square fits inside one block, that block is scanned directly without
            // consulting its areaMap bit.
            if (area_x1 == area_x2 && area_y1 == area_y2) {
                return AnyInPresenceMapBlock(area_x1, area_y2, pos, range);
            }

            for (int ay = area_y1; ay <= area_y2 && ay < areaHeight; ay++) {
                int yAreaOffset = ay*areaWidth;
                for (int ax = area_x1; ax <= area_x2 && ax < areaWidth; ax++) {
                    if (!areaMap[yAreaOffset + ax])
                        continue;

                    if (AnyInPresenceMapBlock(ax, ay, pos, range)) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool AnyInPatch(SPos patchPos) {
            // Divides by 4, matching AREA_SIZE, to read the bit of the block that holds patchPos.
            int x = patchPos.X/4;
            int y = patchPos.Y/4;
            return areaMap[y*areaWidth + x];
        }

        /// <summary>
        /// True if any listed hex is marked; an empty list gives false.
        /// </summary>
        public bool InHexes(System.Collections.Generic.List<SPos> hexes) {
            int cnt = hexes.Count;
            for (int i = 0; i < cnt; i++) {
                SPos hex = hexes[i];
                if (presenceMap[hex.Y*width + hex.X])
                    return true;
            }
            return false;
        }

        public void Clear() {
            presenceMap.SetAll(false);
            areaMap.SetAll(false);
        }

        /// <summary>
        /// Clears the hex, then rescans its block, clipped to the map edge, so the block bit stays
        /// set only while another hex in it is still marked.
        /// </summary>
        protected void ProtectedAllItemsRemovedAt(SPos pos) {
            presenceMap.Set(pos.Y*width + pos.X, false);

            int blockareaX = (pos.X/AREA_SIZE)*AREA_SIZE;
            int blockareaY = (pos.Y/AREA_SIZE)*AREA_SIZE;
            bool set = false;
            for (int y = blockareaY; y < blockareaY + AREA_SIZE && y < height && !set; y++) {
                int yOffset = y*width;
                for (int x = blockareaX; x < blockareaX + AREA_SIZE && x < width; x++) {
                    if (presenceMap[yOffset + x]) {
                        set = true;
                        break;
                    }
                }
            }
            areaMap.Set((pos.Y/AREA_SIZE)*areaWidth + pos.X/AREA_SIZE, set);
        }

        protected void ProtectedSetItemAt(SPos pos) {
            presenceMap.Set(pos.Y*width + pos.X, true);

            // Setting the block bit unconditionally is enough, because any marked hex makes its
            // block occupied.
            areaMap.Set((pos.Y/AREA_SIZE)*areaWidth + pos.X/AREA_SIZE, true);
        }

        /// <summary>
        /// Returns true at the first marked hex in block (ax, ay) that lies within range of pos by
        /// SPos.Distance.
        /// </summary>
        protected bool AnyInPresenceMapBlock(int ax, int ay, SPos pos, int range) {
            int px = ax*AREA_SIZE;
            int py = ay*AREA_SIZE;

            for (int y = py; y < py + AREA_SIZE && y < height; y++) {
                int yOffset = y*width;
                for (int x = px; x < px + AREA_SIZE && x < width; x++) {
                    if (!presenceMap[yOffset + x])
                        continue;

                    if (pos.Distance(new SPos(x, y)) <= range) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
