/*
 * Builds per-turn fog-of-war bitmaps over the hex map and uses them to decide which scene avatars
 * exist. CheckAvatarsForPlayerTurn first fills partlyVisibleMap from the current player's stacks,
 * settlements and their external buildings. It then creates avatars for settlements, garrisons,
 * external buildings and stacks that are visible and explored, and releases avatars of other
 * players' stacks that are no longer seen. PrepVisibilityMapForBattlePrediction separately fills
 * visibleToAnyHuman from every human player's holdings, and IsVisibleToAnyHuman reads that map.
 * Both bitmaps store one bit per hex in row-major order, are sized by CheckMapSize and are painted
 * by the same hexagon routine.
 */
using System.Collections;
using Irrelevant.Assets.Scripts.CoreGame.Players;
using Irrelevant.Assets.Scripts.CoreGame.Rules;
using Irrelevant.Assets.Scripts.CoreGame.Settlements;

namespace Irrelevant.Assets.Scripts.CoreGame {
    internal static class VisibilityHelper {
        /// <summary>
        /// Invisible must stay the first member (value 0), because the external-building check
        /// compares a level with &lt;= 0 to mean Invisible.
        /// </summary>
        public enum VisibilityLevel {
            Invisible,
            PartlyVisible,
            Visible
        }
        
        public static object Rules { get; set; }
        
        /// <summary>
        /// One bit per hex at index X + Y * map width, set for hexes the current player sees this
        /// turn; GetVisibilityForHex reads a set bit back as Visible, so PartlyVisible is never
        /// produced here.
        /// </summary>
        private static BitArray partlyVisibleMap;
        /// <summary>
        /// Same layout, set for hexes seen by any human player, including along planned stack
        /// paths; only PrepVisibilityMapForBattlePrediction refills it.
        /// </summary>
        private static BitArray visibleToAnyHuman;

        /// <summary>
        /// The map for the current player is rebuilt first, because every GetVisibilityForHex call
        /// below reads it.
        /// </summary>
        public static void CheckAvatarsForPlayerTurn() {
            InitVisMapForPlayerTurn();
            
            Player curPlayer = GameController.CurrentPlayer;
            PlayerKnowledge playerKnowledge = GameController.CurrentPlayer.Knowledge;
            // With fog of war off, every settlement, building and stack gets an avatar regardless
            // of exploration or current sight.
            bool disableFogOfWar = !PlayerSettings.FogOfWar;

            // check Settlements and create Avatars
            foreach (var settlement in Settlement.Settlements) {
                VisibilityLevel vl = GetVisibilityForHex(settlement.Square);

                // Settlement avatars are only created here, never released. The garrison branch is
                // an else, so a garrison whose settlement avatar is created in this pass gets its
                // own avatar only on a later call.
                if (settlement.Avatar == null) {
                    bool settlementExplored = playerKnowledge.Explored(settlement.Square);
                    if (disableFogOfWar || settlementExplored)
                        settlement.CreateAvatar();
                } else if (settlement.GarrisonStack != null && settlement.GarrisonStack.Avatar == null) {
                    bool settlementExplored = playerKnowledge.Explored(settlement.Square);
                    if (disableFogOfWar || settlementExplored) {
                        settlement.GarrisonStack.CreateAvatar();
                        settlement.Avatar.ShowTab(true);
                    }
                }

                if (settlement.Avatar == null && vl != VisibilityLevel.Invisible && playerKnowledge.Explored(settlement.Square)) {
                    settlement.CreateAvatar();
                }

                foreach (var fct in settlement.Facilities) {
                    if (fct.ExtBuilding != null && !fct.ExtBuilding.HasAvatar) {
                        // True only when the hex is not Invisible this turn and is already
                        // explored; with fog on, an unexplored or currently unseen building stays
                        // without an avatar.
                        bool structExplored = !(GetVisibilityForHex(fct.ExtBuilding.Square) <= 0) && playerKnowledge.Explored(fct.ExtBuilding.Square);
                        if (disableFogOfWar || structExplored) {
                            fct.ExtBuilding.CreateAvatar();
                        }
                    }
                }
            }
            
            // create map object avatars

            foreach (UnitStack stack in UnitStack.Stacks) {
                if (stack.InGarrison)
                    continue;
                VisibilityLevel vl = GetVisibilityForHex(stack.LastMapPos);
                bool dispAvatar = (vl != VisibilityLevel.Invisible && playerKnowledge.Explored(stack.LastMapPos)) || disableFogOfWar;
                if (stack.Avatar != null) {
                    // Only other players' avatars are released: a foreign stack on an explored hex
                    // outside all vision gives dispAvatar false and loses its avatar, while an own
                    // stack in the same case keeps it.
                    if (!dispAvatar && stack.Player != curPlayer) stack.ReleaseAvatar();
                } else if (dispAvatar)
                    stack.CreateAvatar();
            }
        }

        public static void ShowSpriteMarkersForPlayer() {
            if (GameController.CurrentPlayer != null) {
                UI.UIHelper.ShowSpriteMarkersForResources();
                UI.UIHelper.ShowSpriteMarkersForEncounters();
            }
        }

        public static VisibilityLevel GetVisibilityForHex(Terrain.SPos p)
        {
            if (Terrain.SMap.Current.OnMap(p))
            {
                // Row-major index: on a 10-wide map, hex (3,2) maps to bit 23.
                int idx = p.X + p.Y * Terrain.SMap.CurWidth;
                return partlyVisibleMap[idx] ? VisibilityLevel.Visible : VisibilityLevel.Invisible;
            }

            // Off-map positions count as unseen, so the bitmap is never indexed outside its
            // bounds.
            return VisibilityLevel.Invisible;
        }
        
        /// <summary>
        /// Each human stack adds vision at its last position and at every hex of its TurnPath, each
        /// with the full stack vision distance.
        /// </summary>
        public static void PrepVisibilityMapForBattlePrediction() {
            CheckMapSize();
            visibleToAnyHuman.SetAll(false);

            foreach (var stack in UnitStack.Stacks) {
                if (stack.InGarrison || !stack.Player.IsHuman) continue;
                SetVisibleToAnyHuman(stack.LastMapPos, GeneralRules.StackTotalVisionDistance);
                if (stack.TurnPath != null) {
                    foreach (Terrain.SPos pos in stack.TurnPath)
                        SetVisibleToAnyHuman(pos, GeneralRules.StackTotalVisionDistance);
                }
            }

            foreach (var settlement in Settlement.Settlements) {
                if (!settlement.Owner.IsHuman) continue;
                SetVisibleToAnyHuman(settlement.Square, GeneralRules.SettlementTotalVisionDistance);
                foreach (var fct in settlement.Facilities)
                    if (fct.ExtBuilding != null)
                        SetVisibleToAnyHuman(fct.ExtBuilding.Square, 1);
            }
        }

        /// <summary>
        /// Meaningful only after PrepVisibilityMapForBattlePrediction has filled the bitmap for the
        /// current map size; off-map positions return false.
        /// </summary>
        public static bool IsVisibleToAnyHuman(Terrain.SPos p) {
            if (!Terrain.SMap.Current.OnMap(p))
                return false;
            int idx = p.X + p.Y * Terrain.SMap.CurWidth;
            return visibleToAnyHuman[idx];
        }
        
        private static void InitVisMapForPlayerTurn() {
            // Allocates or resizes both bitmaps before clearing, so a bitmap of an old map size is
            // not reused after the map changes.
            CheckMapSize();
            partlyVisibleMap.SetAll(false);
            
            // set current visible areas
            foreach (UnitStack stack in UnitStack.OfPlayer(GameController.CurrentPlayer)) {
                if (!stack.InGarrison)
                    SetFullyVisible(stack.LastMapPos, GeneralRules.StackTotalVisionDistance);
            }

            foreach (Settlement settlement in Settlement.OfPlayer(GameController.CurrentPlayer)) {
                SetFullyVisible(settlement.Square, GeneralRules.SettlementTotalVisionDistance);
                foreach (var fct in settlement.Facilities)
                    if (fct.ExtBuilding != null)
                        SetFullyVisible(fct.ExtBuilding.Square, 1);
            }
        }
        
        /// <summary>
        /// Only partlyVisibleMap's length is checked, but both bitmaps are reallocated together and
        /// so share one size; a new BitArray starts with every bit false.
        /// </summary>
        private static void CheckMapSize() {
            int width = Terrain.SMap.CurWidth;
            int height = Terrain.SMap.CurHeight;
            int required = width * height;

            if (partlyVisibleMap == null || partlyVisibleMap.Length != required) {
                partlyVisibleMap = new BitArray(required);
                visibleToAnyHuman = new BitArray(required);
            }
        }
        
        private static void SetFullyVisible(Terrain.SPos start, int radius) {
            SetFullyVisibleArea(start, radius, partlyVisibleMap);
        }
        
        private static void SetVisibleToAnyHuman(Terrain.SPos start, int radius) {
            SetFullyVisibleArea(start, radius, visibleToAnyHuman);
        }
        
        /// <summary>
        /// Paints a hexagon on an offset-row grid. The centre row spans 2*radius+1 hexes, and each
        /// row further up or down is one hex narrower, trimmed on the right or left by row parity.
        /// Example, start (5,4), radius 2, with row 4 even: row 4 gets columns 3..7, rows 3 and 5
        /// get 3..6, and then, with row 3 odd, rows 2 and 6 get 4..6, for 19 hexes in all. Cells
        /// off the map on either axis are skipped one by one.
        /// </summary>
        private static void SetFullyVisibleArea(Terrain.SPos start, int radius, BitArray map) {
            int iMin = start.X - radius, iMax = start.X + radius;
            int yUp = start.Y, yDown = start.Y;

            for(int i = iMin; i <= iMax; ++i)
                if (i >= 0 && i < Terrain.SMap.CurWidth)
                    map.Set(i + yUp*Terrain.SMap.CurWidth, true);

            // The rows above and below share one column span at each step, so the upper and lower
            // halves mirror each other.
            for (var r = 1; r <= radius; ++r) {
                if (Neutronium.Utils.IsEven(yUp)) --iMax; else ++iMin;
                --yUp;
                ++yDown;
                if (yUp >= 0)
                    for (int i = iMin; i <= iMax; ++i)
                        if (i >= 0 && i < Terrain.SMap.CurWidth)
                            map.Set(i + yUp*Terrain.SMap.CurWidth, true);
                if (yDown < Terrain.SMap.CurHeight) {
                    for (int i = iMin; i <= iMax; ++i)
                        if (i >= 0 && i < Terrain.SMap.CurWidth)
                            map.Set(i + yDown*Terrain.SMap.CurWidth, true);
                }
            }
        }
    }
}
