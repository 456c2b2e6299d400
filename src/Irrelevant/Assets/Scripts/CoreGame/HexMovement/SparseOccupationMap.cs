/*
 * Stores any number of items per hex. A hex with one item keeps it directly in map; when a second
 * item arrives, map holds null for that key as a marker and the items move to a list in multimap,
 * and removals fold the list back into map once one item is left. The inherited bitmaps are marked
 * on every add and cleared only when a hex's last single item goes, so range scans can skip empty
 * blocks and hexes. As in the single-item map, InitForNewMap and Clear hide the base versions and
 * must be called on this type.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;

namespace Irrelevant.Assets.Scripts.CoreGame.HexMovement {
    public class SparseOccupationMap<T> : MapBase where T : class {
        /// <summary>
        /// A null value means the hex's items are in multimap under the same key.
        /// </summary>
        private Dictionary<int, T> map;
        /// <summary>
        /// Holds lists only for hexes with two or more items.
        /// </summary>
        private Dictionary<int, List<T>> multimap;

        public SparseOccupationMap() { }

        public new void InitForNewMap() {
            base.InitForNewMap();
            map = new Dictionary<int, T>(100);
            multimap = new Dictionary<int, List<T>>(100);
        }

        public void Clear() {
            base.Clear();
            map.Clear();
            multimap.Clear();
        }

        /// <summary>
        /// Example: adding A, then B, then C at one hex gives map A, then map null with list [A,
        /// B], then list [A, B, C]. The same item added twice is stored twice.
        /// </summary>
        public void AddItem(T item, SPos pos) {
            ProtectedSetItemAt(pos);
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (elem != null) {
                    var newList = new List<T>();
                    newList.Add(elem);
                    newList.Add(item);
                    multimap.Add(hash, newList);
                    map[hash] = null;
                }
                else {
                    List<T> list = multimap[hash];
                    list.Add(item);
                }
            }
            else {
                map.Add(hash, item);
            }
        }

        /// <summary>
        /// A single item is compared by reference; a list is searched with List.Contains.
        /// </summary>
        public bool Contains(T item, SPos pos) {
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (elem == null) {
                    List<T> list = multimap[hash];
                    return list.Contains(item);
                }
                return elem == item;
            }
            return false;
        }

        /// <summary>
        /// Removes the first match from a crowded hex's list, and once one item is left it moves
        /// back into map: [A, B] minus A leaves map holding B. An item missing from the list leaves
        /// the hex unchanged, and the bitmap bits stay set while any item remains.
        /// </summary>
        public void RemoveItem(T item, SPos pos) {
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (elem == null) {
                    List<T> list = multimap[hash];
                    list.Remove(item);
                    if (list.Count == 1) {
                        T last = list[0];
                        multimap.Remove(hash);
                        map[hash] = last;
                    }
                }
                else {
                    if (item == elem) {
                        map.Remove(hash);
                        ProtectedAllItemsRemovedAt(pos);
                    }
                    else {
                        MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item);
                    }
                }
            }
            else {
                MyDebug.Error("Misc", "Removing item from hex that doesn't contains it at " + pos + " " + item);
            }
        }

        public int GetNumberAt(SPos pos) {
            // The presence bit is checked first, so empty hexes skip the dictionary lookup.
            if (!presenceMap[pos.Y*width + pos.X]) {
                return 0;
            }
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (elem != null) {
                    return 1;
                }
                else {
                    List<T> list = multimap[hash];
                    return list.Count;
                }
            }
            return 0;
        }

        /// <summary>
        /// Lists keep insertion order, so a crowded hex returns its earliest-added remaining item;
        /// an empty hex gives null.
        /// </summary>
        public T GetFirst(SPos pos) {
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (elem != null) {
                    return elem;
                }
                else {
                    List<T> list = multimap[hash];
                    return list[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Lazy: a crowded hex is enumerated straight from its live list, so adding or removing
        /// items at that hex mid-iteration makes the List enumerator throw.
        /// </summary>
        public IEnumerable<T> GetAll(SPos pos) {
            int hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (elem != null) {
                    yield return elem;
                }
                else {
                    List<T> list = multimap[hash];
                    foreach (T item in list) {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Always returns a new list, so the caller may change it without affecting the map; an
        /// empty hex gives an empty list.
        /// </summary>
        public List<T> GetListOfAll(SPos pos) {
            var hash = pos.GetHashCode();
            T elem;
            if (map.TryGetValue(hash, out elem)) {
                if (elem != null) {
                    return new List<T>(1) {elem};
                }
                else {
                    List<T> list = multimap[hash];
                    return new List<T>(list);
                }
            }
            return new List<T>(0);
        }

        /// <summary>
        /// Same block and hex scan as MapBase.InRange, but it collects every item at each in-range
        /// hex. Unlike SingleOccupationMap there is no duplicate check, so an item added twice
        /// appears twice.
        /// </summary>
        public List<T> GetAllInRange(SPos startPos, int range) {
            var result = new List<T>();

            int area_x1 = (startPos.X - range)/AREA_SIZE;
            int area_x2 = (startPos.X + range)/AREA_SIZE;
            int area_y1 = (startPos.Y - range)/AREA_SIZE;
            int area_y2 = (startPos.Y + range)/AREA_SIZE;
            Neutronium.Utils.ClampMin(ref area_x1, 0);
            Neutronium.Utils.ClampMin(ref area_y1, 0);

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
                                result.AddRange(GetListOfAll(testPos));
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lazy form of GetAllInRange that yields items straight from storage without copying
        /// lists, so callers can stop early; the same rule about changing a crowded hex
        /// mid-iteration applies.
        /// </summary>
        public IEnumerable<T> EnumerateAllInRange(SPos startPos, int range) {
            int area_x1 = (startPos.X - range)/AREA_SIZE;
            int area_x2 = (startPos.X + range)/AREA_SIZE;
            int area_y1 = (startPos.Y - range)/AREA_SIZE;
            int area_y2 = (startPos.Y + range)/AREA_SIZE;
            Neutronium.Utils.ClampMin(ref area_x1, 0);
            Neutronium.Utils.ClampMin(ref area_y1, 0);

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
                                int hash = testPos.GetHashCode();
                                T elem;
                                if (map.TryGetValue(hash, out elem)) {
                                    if (elem != null) {
                                        yield return elem;
                                    }
                                    else {
                                        List<T> list = multimap[hash];
                                        foreach (T item in list) {
                                            yield return item;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the first item the filter accepts, so it walks only as much of the range as
        /// needed; no items in range gives false.
        /// </summary>
        public bool ExistsInRange(SPos pos, int range, Func<T, bool> filter) {
            foreach (T item in EnumerateAllInRange(pos, range)) {
                if (filter(item)) {
                    return true;
                }
            }
            return false;
        }

        public bool this[SPos p] {
            get { return presenceMap[p.Y*width + p.X]; }
        }
    }
}
