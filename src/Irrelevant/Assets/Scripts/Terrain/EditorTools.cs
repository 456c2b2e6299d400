/*
 * Applies brush edits of terrain and climate to the square map, records each changed square's
 * previous value in an UndoAction, and invalidates the 4x4-square map patches and height caches
 * touched by the changes. SetTerrain and SetClimate sweep a square brush, skip squares off the map
 * or already holding the target value, write the new value and collect the changed positions. Undo
 * restores the recorded values while building an inverse UndoAction, so undoing that inverse
 * reapplies the edit. Edits and undo each end with a single call to
 * InvalidatePatchesForChangedSquares.
 */
using System.Collections.Generic;
using UnityEngine;
using Irrelevant.Assets.Scripts.Debugging;

namespace Irrelevant.Assets.Scripts.Terrain {
    class EditorTools {
        /// <summary>
        /// The map every edit reads and writes; UndoAction.Undo reaches it through the EditorTools
        /// instance passed to it.
        /// </summary>
        SMap sMap;

        public EditorTools(SMap map) {
            sMap = map;
        }



        /// <summary>
        /// Holds prior values in the order they were recorded; one square can appear twice, since
        /// SetClimate records both its terrain and its climate.
        /// </summary>
        public class UndoAction {
            private enum ActionType {
                ChangedClimate,
                ChangedTerrain
            }

            /// <summary>
            /// Only the old value matching action is meaningful; the other field keeps its default.
            /// </summary>
            private class UndoItem {
                public ActionType action;
                public SPos square;
                public ClimateType oldClimate;
                public TerrainType oldTerrain;
                public UndoItem(SPos s, ClimateType ct) {
                    action = ActionType.ChangedClimate;
                    square = s;
                    oldClimate = ct;
                }
                public UndoItem(SPos s, TerrainType tt) {
                    action = ActionType.ChangedTerrain;
                    square = s;
                    oldTerrain = tt;
                }
            }
            private List<UndoItem> items = new List<UndoItem>();

            public UndoAction() { }

            public void AddAction(SPos s, ClimateType ct) {
                items.Add(new UndoItem(s, ct));
            }
            public void AddAction(SPos s, TerrainType tt) {
                items.Add(new UndoItem(s, tt));
            }
            /// <summary>
            /// Walking the items in reverse means that when a square was recorded more than once,
            /// the earliest recorded value is written last and wins. Each restore first records the
            /// current value into invAct, so the inverse holds items in the opposite order.
            /// </summary>
            public UndoAction Undo(EditorTools et) {
                UndoAction invAct = new UndoAction();
                List<SPos> pointsChanged = new List<SPos>();
                SMap sMap = et.sMap;

                // undo in reverse order
                items.Reverse();

                foreach (UndoItem item in items) {
                    SPos s = item.square;
                    pointsChanged.Add(s);
                    switch (item.action) {
                        case ActionType.ChangedClimate:
                            ClimateType ct = sMap.GetClimate(s);
                            invAct.AddAction(s, ct);
                            sMap.SetClimate(s.X, s.Y, item.oldClimate.Index);
                            break;
                        case ActionType.ChangedTerrain:
                            TerrainType tt = sMap.GetTerrain(s);
                            invAct.AddAction(s, tt);
                            sMap.SetTerrain(s.X, s.Y, item.oldTerrain.Index);
                            break;

                    }
                }
                et.InvalidatePatchesForChangedSquares(pointsChanged);

                // Puts the list back in recording order so this action can be undone again.
                items.Reverse();

                return invAct;
            } // Undo()

            /// <summary>
            /// Zero when an edit changed nothing. SetClimate adds two entries per changed square.
            /// </summary>
            public int Count {
                get { return items.Count; }
            }
        } // UndoAction




        /// <summary>
        /// Sets the terrain to the supplied value, returns what was there before.
        /// </summary>
        /// <param name="tt"></param>
        /// <param name="pos"></param>
        /// <param name="brushRadius"></param>
        /// <returns></returns>
        /// 
        public UndoAction SetTerrain(TerrainType tt, SPos pos, int brushRadius, bool fixupClimate) {
            UndoAction ua = new UndoAction();
            // A brushRadius of 1 touches only pos; 3 gives a 5x5 block centred on pos; 0 or less
            // gives no squares.
            int radius = brushRadius - 1;
            List<SPos> pointsChanged = new List<SPos>();

            for (int i = pos.Y - radius; i <= pos.Y + radius; ++i) {
                for (int j = pos.X - radius; j <= pos.X + radius; ++j) {
                    SPos s = new SPos(j, i);
                    if (sMap.OnMap(s)) {
                        TerrainType tTypeAdjustedForClimate = tt;
                        if (fixupClimate) {
                            // adjust tt for current climate at s
                            int baseType = tt.BaseType != null ? tt.BaseType.Index : tt.Index;
                            // Climate terrain tables are indexed by base terrain, so a climate
                            // variant is first reduced to its base type (or kept if BaseType is
                            // null) and then mapped to the matching variant for the climate
                            // already at s.
                            ClimateType ct = sMap.GetClimate(s);
                            tTypeAdjustedForClimate = ct.TerrainTypes[baseType];
                        }
                        // Only squares whose value actually differs are recorded and invalidated.
                        if (sMap.GetTerrain(s) != tTypeAdjustedForClimate) {
                            ua.AddAction(s, sMap.GetTerrain(s));
                            sMap.SetTerrain(j, i, tTypeAdjustedForClimate.Index);
                            pointsChanged.Add(s);
                        }
                    } // on map
                }
            }
            InvalidatePatchesForChangedSquares(pointsChanged);
            return ua;
        } // SetTerrain()

        /// <summary>
        /// Sets the climate to the supplied value, returns what was there before.
        /// </summary>
        /// <param name="ct"></param>
        /// <param name="pos"></param>
        /// <param name="brushRadius"></param>
        /// <returns></returns>
        /// 
        public UndoAction SetClimate(ClimateType ct, SPos pos, int brushRadius) {
            UndoAction act = new UndoAction();
            int radius = brushRadius - 1;
            List<SPos> pointsChanged = new List<SPos>();

            for (int i = pos.Y - radius; i <= pos.Y + radius; ++i) {
                for (int j = pos.X - radius; j <= pos.X + radius; ++j) {
                    SPos s = new SPos(j, i);
                    if (sMap.OnMap(s)) {
                        if (sMap.GetClimate(s) != ct) {
                            // The terrain is remapped to the new climate's variant of the same
                            // base type. It is recorded before the climate, so Undo restores the
                            // climate first and the terrain second.
                            TerrainType tt = sMap.GetTerrain(s);
                            act.AddAction(s, tt);
                            int baseType = tt.BaseType != null ? tt.BaseType.Index : tt.Index;
                            sMap.SetTerrain(j, i, ct.TerrainTypes[baseType].Index);
                            act.AddAction(s, sMap.GetClimate(s));
                            sMap.SetClimate(j, i, ct.Index);
                            pointsChanged.Add(s);
                        }
                    }
                    // on map
                }
            }
            InvalidatePatchesForChangedSquares(pointsChanged);
            return act;
        } // SetClimate()
        private void InvalidatePatchesForChangedSquares(List<SPos> pointsChanged) {
            // Patch size in squares; patch origins are multiples of these values.
            const int patchWidth = 4;
            const int patchHeight = 4;
            List<SPos> patchInvalidations = new List<SPos>();
            foreach (SPos sPos in pointsChanged) {
                List<SPos> toCheck = new List<SPos>();
                // mid is the origin of the patch holding the square. For example, (9,4) gives mid
                // (8,4); since Y%4 is 0, the patch above it at (8,0) is also added.
                SPos mid = new SPos(sPos.X - sPos.X % patchWidth, sPos.Y - sPos.Y % patchHeight);
                toCheck.Add(mid);
                // A square in a patch's first or last column or row also invalidates the adjoining
                // patch, and a corner square also invalidates the diagonal one.
                if (sPos.X % patchWidth == 0) {
                    toCheck.Add(new SPos(mid.X - patchWidth, mid.Y));
                    if (sPos.Y % patchHeight == 0) {
                        toCheck.Add(new SPos(mid.X - patchWidth, mid.Y - patchHeight));
                    }
                    if (sPos.Y % patchHeight == patchHeight - 1) {
                        toCheck.Add(new SPos(mid.X - patchWidth, mid.Y + patchHeight));
                    }
                }
                if (sPos.X % patchWidth == patchWidth - 1) {
                    toCheck.Add(new SPos(mid.X + patchWidth, mid.Y));
                    if (sPos.Y % patchHeight == 0) {
                        toCheck.Add(new SPos(mid.X + patchWidth, mid.Y - patchHeight));
                    }
                    if (sPos.Y % patchHeight == patchHeight - 1) {
                        toCheck.Add(new SPos(mid.X + patchWidth, mid.Y + patchHeight));
                    }
                }
                if (sPos.Y % patchHeight == 0) {
                    toCheck.Add(new SPos(mid.X, mid.Y - patchHeight));
                }
                if (sPos.Y % patchHeight == patchHeight - 1) {
                    toCheck.Add(new SPos(mid.X, mid.Y + patchHeight));
                }

                // Drops neighbour origins that fall off the map, such as mid.X - 4 on the left
                // edge.
                toCheck.RemoveAll(delegate(SPos x) {
                    return !sMap.OnMap(x);
                });

                Neutronium.Utils.AddNonExistingItems(patchInvalidations, toCheck);
            } // foreach
            // ok now we have a nonrepeated list of patches that need invalidation' do itmm !
            foreach (SPos sPos in patchInvalidations) {
                HeightMapManager.InvalidateCache(sPos);
                MapPatch mp = MapPatch.GetPatch(sPos);
                // Each collected origin is expected to resolve to an existing patch.
                MyDebug.Assert(mp != null, "Attempt to invalidate Null patch");
                mp.Invalidate();
            }

        } // InvalidatePatchesForChangedSquares()
    }// EditorTools
} // Irrelevant.Assets.Scripts.Terrain
