/*
 * Stores at most one item per hex in a dictionary keyed by the position's hash code, alongside the
 * inherited occupancy bitmaps that speed up range queries. InitForNewMap and Clear hide the
 * MapBase versions rather than override them, so they must be called on this type for the
 * dictionary to be created and emptied.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement {
    public class SingleOccupationMap<T> : MapBase where T : class {
        private Dictionary<int, T> map;

        public SingleOccupationMap() { }

        public new void InitForNewMap() {
            base.InitForNewMap();
            map = new Dictionary<int, T>(100);
        }

        public void Clear() {
            base.Clear();
            map.Clear();
        }

        /// <summary>
        /// An item already stored under the same key is replaced without notice, and the hex stays
        /// marked.
        /// </summary>
        public void AddItem(T item, SPos pos) {
            ProtectedSetItemAt(pos);
            int hash = pos.GetHashCode();
            map[hash] = item;
        }

        /// <summary>
        /// Removes only when the stored item is the same reference; a different item or an empty
        /// hex logs an error and leaves the map unchanged.
        /// </summary>
        public void RemoveItem(T item, SPos pos) {
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (item == elem) {
                    map.Remove(hash);
                    ProtectedAllItemsRemovedAt(pos);
                }
                else {
                    MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item);
                }
            }
            else {
                MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item);
            }
        }

        public T Get(SPos pos) {
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                return elem;
            }
            return null;
        }

        /// <summary>
        /// Scans the same block range as MapBase.InRange, skipping empty blocks and unmarked hexes,
        /// and adds each in-range item once, in block-row then hex-row order; the duplicate check
        /// is a linear search of the result.
        /// </summary>
        public List<T> GetAllInRange(SPos startPos, int range) {
            var result = new List<T>();

            int area_x1 = (startPos.X - range)/AREA_SIZE;
            int area_x2 = (startPos.X + range)/AREA_SIZE;
            int area_y1 = (startPos.Y - range)/AREA_SIZE;
            int area_y2 = (startPos.Y + range)/AREA_SIZE;
            if (area_y1 < 0)
                area_y1 = 0;
            if (area_x1 < 0)
                area_x1 = 0;

            for (int ay = area_y1; ay <= area_y2 && ay < areaHeight; ay++) {
                int yAreaOffset = ay*areaWidth;
                for (int ax = area_x1; ax <= area_x2 && ax < areaWidth; ax++) {
                    if (!areaMap[yAreaOffset + ax])
                        continue;

                    int px = ax*AREA_SIZE;
                    int py = ay*AREA_SIZE;
                    for (int y = py; y < py + AREA_SIZE && y < height; y++) {
                        int yOffset = y*width;
                        for (int x = px; x < px + AREA_SIZE && x < width; x++) {
                            if (!presenceMap[yOffset + x])
                                continue;

                            var testPos = new SPos(x, y);
                            if (startPos.Distance(testPos) <= range) {
                                T elem = Get(testPos);
                                if (!result.Contains(elem)) {
                                    result.Add(elem);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        public bool this[SPos p] {
            get { return presenceMap[p.Y*width + p.X]; }
        }
    }
}
