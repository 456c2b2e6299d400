/*
 * Assigns each live element of a unit a row and column in the unit's formation grid, and turns
 * those slots into world positions, facings and movement paths. Slot assignment runs first,
 * through SetPositionsInFormation and StorePositionsInFormation. Layout, turn and wheel code then
 * read the formation's offsets, and LayoutFormation and GetElementPositionsAt wrap their reads in
 * Formation.SetIndexPositions and ReleaseIndexPositions. The formationReversed and rowsReversed
 * flags record whether slots are currently mirrored. A second reversal therefore restores the
 * plain order, and ResetFormation can reapply a mirror after reallocating slots. After elements
 * are placed or sent, the marker elements and their offsets are rebuilt.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.UnityUtils;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl {
    internal class BasicDrillController : DrillControllerBase {
        /// <summary>
        /// True while slots are mirrored by SetReversedPositionsInFormation; any plain reallocation
        /// clears it.
        /// </summary>
        private bool formationReversed;
        /// <summary>
        /// Whether the active mirror also flipped rows, so ResetFormation can reapply the same kind
        /// of mirror.
        /// </summary>
        private bool rowsReversed;

        public BasicDrillController(GameUnit gu): base(gu) {
        }

        public override void OnRelease() {
            base.OnRelease();
        }

        /// <summary>
        /// Snaps every live element straight to its slot without a movement path. Slots are
        /// reallocated from live counts, which drops any mirror, and each offset is rotated by the
        /// unit facing and added to the unit position. Height comes from the terrain's wading
        /// height, not from the offset. The cached index positions must exist for the loop and are
        /// released at the end.
        /// </summary>
        public override void LayoutFormation() {
            Formation.SetIndexPositions(gameUnit.LiveElementCounts);
            SetPositionsInFormation();
            float unitFacing = gameUnit.Facing;
            Vector3 pos0 = gameUnit.WorldPos;
            Quaternion q = Quaternion.Euler(0, unitFacing, 0);
            foreach(ElementController el in gameUnit.LiveElements()) {
                byte row = el.FormationRow;
                byte col = el.FormationColumn;
                Vector2 v2 = Formation.GetPosition(row, col);
                Vector3 v3 = new Vector3(v2.x, 0, v2.y);
                v3 = q * v3;
                v3 += pos0;
                v3.y = HeightMapManager.GetWadingHeightAtPoint(v3.x, v3.z);
                el.SetPosition(v3);
                float elementFacing = Formation.GetFacing(el.FormationRow, el.FormationColumn);
                float facing = GameUtils.AdjustFacing(unitFacing, elementFacing);
                el.SetFacing(facing);
                el.TargetFacing = facing;
                el.ClearAction(true);
            }
            // Markers are picked from the new slots, and their offsets are then measured from the
            // positions just set.
            SetMarkerElements();
            SetMarkerElementOffsets();
            Formation.ReleaseIndexPositions();
        }

        /// <summary>
        /// Returns an array indexed like Elements; only live indices are filled and the rest stay
        /// at their default value. Every position takes its height from p.Pos3, since the rotated
        /// offset has zero height, unlike LayoutFormation, which uses terrain height.
        /// </summary>
        public override GameUnit.Position[] GetElementPositionsAt(GameUnit.Position p) {
            var gamePositions = new GameUnit.Position[Elements.Length];
            // Uses live element counts, so the grid matches the one used when slots were
            // allocated.
            Formation.SetIndexPositions(gameUnit.LiveElementCounts);
            Quaternion q = Quaternion.Euler(0, p.Facing, 0);
            foreach(int i in gameUnit.LiveElementIndices()) {
                byte row = Elements[i].FormationRow;
                byte col = Elements[i].FormationColumn;
                Vector2 v2 = Formation.GetPosition(row, col);
                Vector3 v3 = new Vector3(v2.x, 0, v2.y);
                v3 = q * v3;
                v3 += p.Pos3;
                float elementFacing = Formation.GetFacing(row, col);
                float facing = GameUtils.AdjustFacing(p.Facing, elementFacing);
                gamePositions[i] = new GameUnit.Position(v3, facing);
            }
            Formation.ReleaseIndexPositions();
            return gamePositions;
        }

        public override void ResetFormation() {
            Formation.SetDimensions(gameUnit.LiveElementCounts);
            SetPositionsInFormation(true);
            SetMarkerElements();
            SetMarkerElementOffsetsFromFormation();
        }

        /// <summary>
        /// Reallocates slots from live counts and clears the mirror flag. When maintainReversal is
        /// set and a mirror was active, the mirror is reapplied with the same row choice. The flag
        /// must be cleared before that call, because SetReversedPositionsInFormation treats an
        /// active flag as a request to unmirror.
        /// </summary>
        public void SetPositionsInFormation(bool maintainReversal) {
            bool reversed = formationReversed;
            byte[][,] elPositions = Formation.AllocateRowsAndColumns(gameUnit.LiveElementCounts);
            StorePositionsInFormation(elPositions);
            formationReversed = false;
            if(reversed && maintainReversal) {
                SetReversedPositionsInFormation(rowsReversed);
            }
        }

        public void SetPositionsInFormation() {
            SetPositionsInFormation(false);
        }

        /// <summary>
        /// Walks each element type's index range in Elements and hands that type's slots out in
        /// order to live elements only. Null entries are skipped without taking a slot, and Dying
        /// or Dead elements get row and column 255 instead of a slot, so slots stay packed with no
        /// gaps. Example: for a type at indices 4..7 where index 5 is dying, indices 4, 6 and 7 get
        /// slots 0, 1 and 2.
        /// </summary>
        public void StorePositionsInFormation(byte[][,] elPositions) {
            for(int e = 0; e < gameUnit.ElementCounts.Length; e++) {
                int firstIndex = gameUnit.ElementBaseIndices[e];
                int endIndex = firstIndex + gameUnit.ElementCounts[e];
                int posiIndex = 0;
                for(int i = firstIndex; i < endIndex; i++) {
                    if(Elements[i] == null) continue;
                    if(Elements[i].Action == ElementAction.Dying || Elements[i].Action == ElementAction.Dead) {
                        Elements[i].FormationRow = 255;
                        Elements[i].FormationColumn = 255;
                        continue;
                    }
                    byte row = elPositions[e][posiIndex, 0];
                    byte col = elPositions[e][posiIndex, 1];
                    Elements[i].FormationRow = row;
                    Elements[i].FormationColumn = col;
                    posiIndex++;
                }
            }
        }

        /// <summary>
        /// Acts as a toggle: if a mirror is already active, it restores plain slots and returns.
        /// Otherwise it moves each live element to the column on the opposite side of the centre
        /// line, matching BlockFormation's alternating column layout, and flips rows front to back
        /// when reverseRows is set.
        /// </summary>
        public void SetReversedPositionsInFormation(bool reverseRows = true) {
            if(formationReversed) {
                SetPositionsInFormation();
                return;
            }
            byte lastRowCols = Formation.NumInLastRow;
            bool oddCols = Utils.IsOdd(Formation.Columns);
            foreach(ElementController el in Elements) {
                if(el == null) continue;
                if(el.Action == ElementAction.Dead || el.Action == ElementAction.Dying) continue;
                byte row = el.FormationRow;
                byte col = el.FormationColumn;
                // With an odd column count, column 0 is the centre and stays put; odd columns lie
                // on one side and even ones on the other, so 1 swaps with 2 and 3 with 4. Example:
                // column 3, at -2 spacings, becomes column 4, at +2.
                if(oddCols) {
                    if(Utils.IsOdd(col)) {
                        col++;
                    } else if(col != 0) {
                        col--;
                    }
                } else {
                    // With an even count, every column sits half a spacing off centre, so the
                    // pairs are 0 and 1, then 2 and 3. Column 0, at +0.5 spacing, becomes column
                    // 1, at -0.5.
                    if(Utils.IsOdd(col)) {
                        col--;
                    } else {
                        col++;
                    }
                }
                // Rows flip so that the back becomes the front. Columns not reached by a partial
                // last row are one row shorter, so they shift up one more and their front slot
                // stays filled; the check uses the element's original column. Example: with Rows 3
                // and NumInLastRow 2, an element at row 0, column 4 maps to row 3-1-0-1 = 1.
                if(reverseRows) {
                    row = (byte) (Formation.Rows - 1 - row);
                    if(el.FormationColumn >= lastRowCols) {
                        row--;
                    }
                }
                el.FormationRow = row;
                el.FormationColumn = col;
            }
            formationReversed = true;
            rowsReversed = reverseRows;
        }

        /// <summary>
        /// Multi-block formations keep their slots; other formations toggle the mirror, so two
        /// turns in a row return to the original assignment. Each live element then gets a
        /// two-segment path, a turn animation followed by a move to its own target. Marker offsets
        /// are measured against the target rather than current positions.
        /// </summary>
        public override void Turn180(GameUnit.Position target) {
            if(!(Formation is MultiBlockFormation)) {
                SetReversedPositionsInFormation(true);
            }
            if(Elements != null) {
                GameUnit.Position[] elPositions = GetElementPositionsAt(target);
                var path = new ActionPath(2);
                path.AddAnimationSegment(AnimSet.AnimAction.Turn180);
                path.AddIndividualTargetSegment();
                for(int i = 0; i < UnitType.Elements.Count; i++) {
                    foreach(int j in gameUnit.LiveElementIndices(i)) {
                        ElementController element = Elements[j];
                        element.TargetFacing = elPositions[j].Facing;
                        element.TargetPos = elPositions[j].Pos2;
                        element.BeginActionPath(path, 1, 1);
                    }
                }
            }
            SetMarkerElements();
            SetMarkerElementOffsets(target);
        }

        public override void Wheel(GameUnit.Position target, Vector2 pivot) {
            // wheelAngle is the negated signed difference from current to target facing; for
            // facings 0 and 90 it is -90. pivotStart is the unit centre rotated about pivot by
            // that angle, which is where the curve ends.
            float wheelAngle = -Mathf.DeltaAngle(gameUnit.Facing, target.Facing);
            var originPos = new Vector2(gameUnit.WorldPos.x, gameUnit.WorldPos.z);
            var targetPos = target.Pos2;
            Vector2 pivotStart = GameUtils.RotateAboutPoint2DDegrees(originPos, pivot, wheelAngle);
            // An invalid result is only logged; the paths are still built from it.
            if(Misc.IsInvalid(pivotStart)) {
                Debug.LogWarning("After wheel pos invalid " +
                                 "Target " + target.Pos3 +
                                 " Facing " + target.Facing +
                                 " " + pivot);
            }
            Vector2 originVec = GameUtils.FacingToVec2(gameUnit.Facing);
            Vector2 targetVec = GameUtils.FacingToVec2(target.Facing);
            // These are perpendiculars to the old and new facings, used to spread each column
            // sideways by its x offset.
            var originSide = new Vector2(originVec.y, -originVec.x);
            var targetSide = new Vector2(targetVec.y, -targetVec.x);
            // Each column gets its own path: a straight run to its place on the current front, a
            // curve about pivot that ends on the wheeled front, then a straight run to the target
            // front. Column offsets come from row 0, so that row's jitter shifts the whole column.
            var wheelPaths = new ActionPath[Formation.Columns];
            for(int i = 0; i < Formation.Columns; i++) {
                float centreDiff = Formation.GetOffset(0, i).x;
                Vector2 v2 = originPos + originSide * centreDiff;
                Vector2 v3 = pivotStart + targetSide * centreDiff;
                Vector2 v4 = targetPos + targetSide * centreDiff;
                var ap = new ActionPath(3);
                ap.AddStraightSegment(v2, AnimSet.AnimAction.Jog);
                ap.AddCurveSegment(v3, pivot, target.Facing, AnimSet.AnimAction.Jog);
                ap.AddStraightSegment(v4, AnimSet.AnimAction.Jog);
                wheelPaths[i] = ap;
            }
            // The value passed as delay compares each element's depth behind the front with the
            // distance from the curve's end to the target: delay = 1 - depth/dis, floored at 0.
            // Example: dis 10 with depth 4 gives 0.6, and depth 12 gives 0.
            float dis = (targetPos - pivotStart).magnitude;
            foreach(ElementController el in gameUnit.LiveElements()) {
                float diff = -Formation.GetOffset(el.FormationRow, el.FormationColumn).y;
                float delay = 1 - diff / dis;
                if(delay < 0) delay = 0;
                // An element whose column is outside the path array is logged and left without a
                // path.
                if(el.FormationColumn >= wheelPaths.Length) {
                    MyDebug.Error("Soldiers",
                                  "Invalid formation column. Soldier col = " + el.FormationColumn +
                                  " of " + Formation.Columns + " " + el.Unit);
                    continue;
                }
                el.BeginActionPath(wheelPaths[el.FormationColumn], 2, delay, el.FormationRow == 0);
                el.TargetFacing = target.Facing;
            }
        }
    }
}
