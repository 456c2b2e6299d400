/*
 * Picks auto-explore moves for a player's stacks and stack splits. Targets are map patches with no
 * explored square, lying within one patch of the explored area. Patches near the destinations of
 * stacks already under way are removed first; if that leaves no reachable patch, the full list is
 * tried again. The route does not end in the target patch itself. It ends on an explored square
 * the units can end in, inside a ring of partly explored patches around the target, and nearer the
 * target's centre than the start. SetAutoExploreTargetsForAll removes each patch as it is claimed,
 * so later stacks spread out.
 */
namespace Irrelevant.Assets.Scripts.CoreGame.Stacks
{
    using System.Collections.Generic;
    using Irrelevant.Assets.Scripts.CoreGame.Players;
    using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
    using Irrelevant.Assets.Scripts.Terrain;
    using Irrelevant.Assets.Scripts.Debugging;
    using Neutronium;

    internal static class ExplorationHelper
    {

        /// <summary>
        /// Pairs of x, y offsets from a patch's top-left square, each between 0 and 3, so all 16
        /// squares of a 4 by 4 patch are tried in this order.
        /// </summary>
        private static int[] patchSearchOffsets = {
            // start at the centre of the patch
            1, 1, 1, 2, 2, 2, 2, 1,
            // then the edges
            0, 1, 0, 2, 3, 1, 3, 2,
            1, 0, 2, 0, 1, 3, 2, 3,
            // corners last
            0, 0, 0, 3, 3, 0, 3, 3,
        };

        public static void SetAutoExploreTargetsForAll(Player player)
        {
            List<UnitStack> autostacks = new List<UnitStack>();
            foreach (UnitStack st in UnitStack.OfPlayer(player))
            {
                // Only stacks set to auto-explore that have no path yet get a target; stacks
                // already moving keep their route.
                if (st.AutoExplore && st.HexPath == null)
                {
                    autostacks.Add(st);
                }
            }
            // Returning early skips the patch scan when no stack needs a target.
            if (autostacks.Count == 0)
                return;

            List<SPos> someUnexploredPatches = GetTotallyUnexploredPatches(player);
            // Working copy: patches claimed by earlier stacks in this loop are removed from it,
            // while someUnexploredPatches stays whole for the fallback.
            List<SPos> unexploredPatchesToUse = new List<SPos>(someUnexploredPatches);

            RemovePatchesThatAreBeingExplored(player, unexploredPatchesToUse);
            // now for each of the auto stacks - go exploring
            foreach (UnitStack st in autostacks)
            {
                SPos patchChosen;
                // first move on unexplored patches
                if (SetAutoExploreMove(st, unexploredPatchesToUse, out patchChosen))
                {
                    unexploredPatchesToUse.Remove(patchChosen);
                }
                else
                {
                    // Fallback when no unclaimed patch can be reached; the patch chosen here is
                    // not removed, so several stacks may head for it.
                    SetAutoExploreMove(st, someUnexploredPatches, out patchChosen);
                }
            }
        }

        public static bool SetAutoExploreTargetsForStack(UnitStack st)
        {
            Player player = st.Player;
            List<SPos> underExploredPatches = GetTotallyUnexploredPatches(player);
            List<SPos> patchesUsed = new List<SPos>(underExploredPatches);

            RemovePatchesThatAreBeingExplored(player, patchesUsed);
            SPos patchChosen;
            // Same two-step choice as for all stacks, but nothing is claimed; returns false when
            // neither list yields a route.
            if (SetAutoExploreMove(st, patchesUsed, out patchChosen))
                return true;
            if (SetAutoExploreMove(st, underExploredPatches, out patchChosen))
                return true;
            return false;
        }

        public static bool SetAutoExploreTargetsForSplit(UnitStack st, StackSplit sp)
        {
            Player player = st.Player;
            List<SPos> underExploredPatches = GetTotallyUnexploredPatches(player);
            List<SPos> patchesUsed = new List<SPos>(underExploredPatches);

            RemovePatchesThatAreBeingExplored(player, patchesUsed);
            SPos patchChosen;
            // Tries the unclaimed patches, then all unexplored ones, as in
            // SetAutoExploreTargetsForStack, but ordering the split rather than the whole stack.
            if (SetAutoExploreMove(st, sp, patchesUsed, out patchChosen))
                return true;
            if (SetAutoExploreMove(st, sp, underExploredPatches, out patchChosen))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the top-left squares of every completely unexplored patch in the explored area
        /// grown by one patch on each side.
        /// </summary>
        public static List<SPos> GetTotallyUnexploredPatches(Player player)
        {
            // compute the set of unexplored patches that are within the range of the explored map (+MapPatch.WidthInSquares)
            Rectangle explored = player.Knowledge.GetLimitsOfExploredArea();

            // Grow the explored rectangle by one patch per side, clamp it to the map, then round
            // each edge down to a patch boundary. With X 5, Right 13 and 4-square patches: left 1
            // and right 17, clamped if needed, then 0 and 16 after alignment.
            int left = explored.X - MapPatch.WidthInSquares;
            int right = explored.Right + MapPatch.WidthInSquares;
            int top = explored.Y - MapPatch.DepthInSquares;
            int bottom = explored.Bottom + MapPatch.DepthInSquares;

            if (left < 0) left = 0;
            if (top < 0) top = 0;
            if (right >= SMap.CurWidth) right = SMap.CurWidth - 1;
            if (bottom >= SMap.CurHeight) bottom = SMap.CurHeight - 1;

            // move to be aligned with the patch grid
            left -= left % MapPatch.WidthInSquares;
            right -= right % MapPatch.WidthInSquares;
            top -= top % MapPatch.DepthInSquares;
            bottom -= bottom % MapPatch.DepthInSquares;

            List<SPos> unexploredPatches = new List<SPos>();
            // Both bounds are inclusive, so the patches starting at right and bottom are checked
            // too.
            for (int y = top; y <= bottom; y += MapPatch.DepthInSquares)
            {
                for (int x = left; x <= right; x += MapPatch.WidthInSquares)
                {
                    if (player.Knowledge.MapPatchCompletelyUnexplored(x, y))
                    {
                        unexploredPatches.Add(new SPos(x, y));
                    }
                }
            }
            return unexploredPatches;
        }

        private static bool SetAutoExploreMove(UnitStack st, List<SPos> patchesToExplore, out SPos patchChosen)
        {
            List<GameUnit> autoUnits = new List<GameUnit>(st.Units);
            ExplorationTarget autoTgt = GetAutoExploreMove(st.Player, autoUnits, st.LastMapPos, patchesToExplore);
            if (!autoTgt.valid)
            {
                // (-1, -1) marks that no patch was chosen.
                patchChosen = new SPos(-1, -1);
                return false;
            }
            st.OrderMove(autoTgt.path, autoTgt.targetFacing);
            patchChosen = autoTgt.targetPatch;
            return true;
        }

        private static bool SetAutoExploreMove(UnitStack st, StackSplit sp, List<SPos> patchesToExplore, out SPos patchChosen)
        {
            // Uses the split's units and orders the split, but the search still starts from the
            // parent stack's last map position.
            List<GameUnit> autoUnits = new List<GameUnit>(sp.Units);
            ExplorationTarget autoTgt = GetAutoExploreMove(st.Player, autoUnits, st.LastMapPos, patchesToExplore);
            if (!autoTgt.valid)
            {
                patchChosen = new SPos(-1, -1);
                return false;
            }
            sp.OrderMove(autoTgt.path, autoTgt.targetFacing);
            patchChosen = autoTgt.targetPatch;
            return true;
        }

        public class ExplorationTarget
        {
            public SPos targetPatch;
            public SPos targetMovePos;
            public float targetFacing;
            public HexMovePath path;
            /// <summary>
            /// False only from the parameterless constructor, which stands for "no target found".
            /// </summary>
            public bool valid;

            public ExplorationTarget()
            {
                this.valid = false;
            }

            public ExplorationTarget(SPos patch, SPos movePos, float facing, HexMovePath mp)
            {
                this.targetPatch = patch;
                this.targetMovePos = movePos;
                this.targetFacing = facing;
                this.path = mp;
                this.valid = true;
            }
        }

        private static ExplorationTarget GetAutoExploreMove(Player player, List<GameUnit> units, SPos startPos, List<SPos> patchesToExplore)
        {
            // Patches for which no route was found in this call, so each later attempt picks the
            // next nearest one.
            List<SPos> patchesTried = new List<SPos>();
            SPos curPos = startPos;
            HexMoveCaps moveCaps = new HexMoveCaps(units);
            // try several patches to prevent auto exploration giving up too early
            int numberOfAttempts = 3;
            for (int attempt = 0; attempt < numberOfAttempts; attempt++)
            {
                // look for matching knowledge
                int minDist = int.MaxValue;
                SPos patchChosen = new SPos(-1, -1);
                foreach (SPos p in patchesToExplore)
                {
                    if (patchesTried.Contains(p))
                        continue;
                    // Distance is taken to the patch centre, top-left plus 2 on both axes; strict
                    // < keeps the first of equally near patches.
                    SPos tmp = new SPos(p.X + 2, p.Y + 2);
                    int dist = curPos.Distance(tmp);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        patchChosen = p;
                    }
                }
                // X still -1 means every patch in the list was already tried.
                if (patchChosen.X == -1)
                    break;
                HexMovePath movePath = FindMoveHexTowardsPatch(player, curPos, moveCaps, patchChosen);
                if (movePath == null)
                {
                    patchesTried.Add(patchChosen);
                }
                else
                {
                    // The target records the path's end square and the facing of its last step.
                    return new ExplorationTarget(patchChosen, movePath.End, movePath.FinalStepFacing(), movePath);
                }
            }
            return new ExplorationTarget();
        }

        private static HexMovePath FindMoveHexTowardsPatch(Player player, SPos startPos, HexMoveCaps moveCaps, SPos targetPatch)
        {
            // The +2 centre and the 0 to 3 offset table both rely on 4 by 4 patches.
            MyDebug.Assert(MapPatch.WidthInSquares == 4, "Unsupported map patch width");
            MyDebug.Assert(MapPatch.DepthInSquares == 4, "Unsupported map patch depth");

            // we have a target patch - look for suitable walkable terrain in the middle of the patch, where possible
            SPos target = new SPos(targetPatch.X + 2, targetPatch.Y + 2);

            int startDist = startPos.Distance(target);

            // this is still quite naive - doesn't find it if there is no path along these beaten tracks
            for (int pass = 1; pass < 10; pass++)
            {
                List<SPos> partiallyExploredPatches = GetPartiallExploredPatchesWithinRangeOfPatch(player, targetPatch, pass);
                if (partiallyExploredPatches.Count == 0)
                {
                    return null; // no point continuing
                }
                // Ring patches nearer the start, measured to their top-left squares, are tried
                // first.
                partiallyExploredPatches.Sort(delegate(SPos x, SPos y)
                {
                    if (startPos.Distance(x) == startPos.Distance(y))
                        return 0;
                    return startPos.Distance(x) < startPos.Distance(y) ? -1 : 1;
                });

                foreach (SPos curPatch in partiallyExploredPatches)
                {
                    for (int i = 0; i < patchSearchOffsets.Length; i += 2)
                    {
                        // Offsets are added to the ring patch's top-left, so its centre four
                        // squares come before its edges and corners.
                        int x = curPatch.X + patchSearchOffsets[i];
                        int y = curPatch.Y + patchSearchOffsets[i + 1];
                        SPos pos = new SPos(x, y);
                        if (pos.Distance(target) >= startDist)
                            continue;   // make some progress on end distance to make it worth trying
                        if (!SMap.Current.OnMap(pos))
                            continue;
                        // check that this point has already been explored
                        if (!player.Knowledge.Explored(pos))
                            continue;
                        // is this suitable terrain to end up in for the units?
                        TerrainType terrain = SMap.Current.GetTerrain(pos);
                        TerrainType baseType = terrain.BaseType != null ? terrain.BaseType : terrain;
                        // Only squares the units may end a move in are kept.
                        if (!moveCaps.CanEndIn(pos))
                            continue;
                        // The path search is capped at GoodGoingTime times 100; the first square
                        // with a path is returned, so later squares and patches are not compared.
                        HexMovePath mp = HexMovePath.GetPath(startPos, pos, player, moveCaps, HexMovePath.MovementRestriction.None, moveCaps.GoodGoingTime * 100);
                        if (mp != null)
                        {
                            return mp;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the patches exactly range patches away from centerPatch that are on the map and
        /// have at least one explored square: up to 8 times range of them, so up to the 8
        /// neighbours for range 1.
        /// </summary>
        private static List<SPos> GetPartiallExploredPatchesWithinRangeOfPatch(Player player, SPos centerPatch, int range)
        {

            List<SPos> ret = new List<SPos>();
            for (int i = -range; i <= range; i++)
            {
                // add in the top and bottom lines
                int py = centerPatch.Y + i * MapPatch.DepthInSquares;
                // Only the first and last rows take every column; rows between take just the two
                // end columns, so no patch is added twice.
                if (i == -range || i == range)
                {
                    for (int j = -range; j <= range; j++)
                    {
                        int px = centerPatch.X + j * MapPatch.WidthInSquares;
                        SPos p = new SPos(px, py);
                        if (SMap.Current.OnMap(p) && !player.Knowledge.MapPatchCompletelyUnexplored(px, py))
                        {
                            ret.Add(p);
                        }
                    }
                }
                else
                {
                    // add in the left and right sides
                    int px = centerPatch.X - range * MapPatch.WidthInSquares;
                    SPos p = new SPos(px, py);
                    if (SMap.Current.OnMap(p) && !player.Knowledge.MapPatchCompletelyUnexplored(px, py))
                    {
                        ret.Add(p);
                    }

                    px = centerPatch.X + range * MapPatch.WidthInSquares;
                    p = new SPos(px, py);
                    if (SMap.Current.OnMap(p) && !player.Knowledge.MapPatchCompletelyUnexplored(px, py))
                    {
                        ret.Add(p);
                    }
                }

            }
            return ret;
        }

        private static void RemovePatchesThatAreBeingExplored(Player player, List<SPos> unexploredPatches)
        {
            // Only stacks with a path count, and their splits are checked only when the parent
            // stack has one.
            foreach (UnitStack st in UnitStack.OfPlayer(player))
            {
                if (st.HexPath == null)
                    continue;
                SPos dest = st.DestinationSquare;
                // Removes the destination patch and its eight neighbours, so new targets stay
                // clear of where other stacks are already going.
                RemovePatchAndAdjacent(unexploredPatches, dest);

                if (st.Splits.Count > 0)
                {
                    foreach (StackSplit s in st.Splits)
                    {
                        SPos dest2 = s.DestinationSquare;
                        RemovePatchAndAdjacent(unexploredPatches, dest2);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the patch holding start and its eight neighbours. The step uses MapPatch.WidthInSquares
        /// for both axes, which matches while patches are square.
        /// </summary>
        private static void RemovePatchAndAdjacent(List<SPos> unexploredPatches, SPos start)
        {
            for (int yo = -MapPatch.WidthInSquares; yo <= MapPatch.WidthInSquares; yo += MapPatch.WidthInSquares)
            {
                for (int xo = -MapPatch.WidthInSquares; xo <= MapPatch.WidthInSquares; xo += MapPatch.WidthInSquares)
                {
                    SPos pos = new SPos(start.X + xo, start.Y + yo);
                    SPos patch = MapPatch.SquareToPatchTopLeft(pos);
                    // Remove ignores patches not in the list and drops only one copy;
                    // GetTotallyUnexploredPatches adds each patch once.
                    unexploredPatches.Remove(patch);
                }
            }
        }
    }
}
