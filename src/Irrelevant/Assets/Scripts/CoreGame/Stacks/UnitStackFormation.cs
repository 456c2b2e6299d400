/*
 * Arranges a stack's units into up to four rows inside one hex and turns that arrangement into
 * positions and facings. Naval stacks take a separate path that fits each row to the water
 * measured from the height map, and can also get waypoints for a move between two hexes.
 * SetFormationPositions or MoveUnitInFormation must run first. They fill the shared row state: the
 * position grid, units per row, row widths and depths, NumRows and totalDepth. GetUnitPositions
 * and GetFormationNavalWaypoints then read that state. Every unit index stored here points into
 * the totalUnits list, so later calls must pass a list in the same order.
 */
using Irrelevant.Assets.Scripts.CoreGame.HexMovement;
using Irrelevant.Assets.Scripts.Terrain;

using Neutronium;
using System.Collections.Generic;

using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Stacks {
    public class UnitStackFormation {
        /// <summary>
        /// Caps the formation at four rows. The positions grid reserves eight slots per row.
        /// </summary>
        private const int MAX_LINES = 4;
        /// <summary>
        /// A row takes a unit only while its summed padded widths stay at or below this value.
        /// SetData also uses it as the threshold for recentering a water sample point.
        /// </summary>
        private const float maxRowWidth = 64;
        /// <summary>
        /// AdjustPaddingToFit trims rear padding until totalDepth is no more than this, or until no
        /// row can be trimmed further.
        /// </summary>
        private const float maxFormationDepth = 53.425625f;
        /// <summary>
        /// Reset sets this to 1, so even an empty formation reports one row.
        /// </summary>
        public int NumRows = 0;

        /// <summary>
        /// GetRowsInFormation treats Circle as two rows and Auto as one.
        /// </summary>
        public enum Formation { OneLine, TwoLines, ThreeLines, FourLines, Circle, Auto };
        public Formation DesiredFormation;
        public Formation ActualFormation;
        /// <summary>
        /// Count of filled slots per row. Only columns below this count hold meaningful entries in
        /// positions, because Reset does not clear the grid.
        /// </summary>
        public int[] unitsPerLine = new int[MAX_LINES];
        private float[] rowWidths = new float[MAX_LINES];
        private float[] rowDepths = new float[MAX_LINES];
        /// <summary>
        /// The deepest FormationDepth plus PaddingRear among the row's units. It is the spacing to
        /// the next row and the amount AdjustPaddingToFit shrinks.
        /// </summary>
        private float[] rowDepthPadded = new float[MAX_LINES];
        /// <summary>
        /// The padded depths of every row except the last, plus the unpadded depth of the last row.
        /// </summary>
        private float totalDepth;
        /// <summary>
        /// A flat grid indexed as row * 8 + column, holding each unit's index into totalUnits cast
        /// to a byte.
        /// </summary>
        private byte[] positions = new byte[MAX_LINES * 8];

        public UnitStackFormation() {
            DesiredFormation = Formation.Auto;
            ActualFormation = Formation.OneLine;
        }

        /// <summary>
        /// Rebuilds the whole formation. If the units spill into more rows than the desired
        /// formation allows, the row count decides the formation instead. For example, TwoLines
        /// requested but three rows used gives ThreeLines. Circle counts as two rows here, so it is
        /// kept only while NumRows is 1 or 2.
        /// </summary>
        public void SetFormationPositions(List<GameUnit> totalUnits, List<GameUnit> unitsToPosition, Vector3 hexWorldPos, float facing) {
            Reset();
            AddUnitsToFormation(totalUnits, unitsToPosition, hexWorldPos, facing);
            if(DesiredFormation == Formation.Auto || NumRows > GetRowsInFormation(DesiredFormation)) {
                ActualFormation = GetDefaultForLines(NumRows);
            } else {
                ActualFormation = DesiredFormation;
            }
        }

        /// <summary>
        /// Does not call Reset, so units are appended to whatever rows already exist. unitsToAdd
        /// must all be members of totalUnits.
        /// </summary>
        public void AddUnitsToFormation(List<GameUnit> totalUnits, List<GameUnit> unitsToAdd, Vector3 hexWorldPos, float facing) {
            List<List<int>> prefRows = GroupUnitsByPreferredRow(unitsToAdd, totalUnits);
            ArrangeFormation(totalUnits, prefRows, hexWorldPos, facing);
            return;
        }

        /// <summary>
        /// Does not check col against unitsPerLine[row]. Past that count the slot holds whatever
        /// was last written there.
        /// </summary>
        public int GetUnitAtPos(int row, int col) {
            return positions[row * 8 + col];
        }


        /// <summary>
        /// Returns NumRows when the index is not placed in any row. GetColumn returns -1 in the
        /// same case.
        /// </summary>
        public int GetRow(int unitIndex) {
            for(int ri = 0; ri < NumRows; ri++) {
                for(int ci = 0; ci < unitsPerLine[ri]; ci++) {
                    if(positions[ri * 8 + ci] == unitIndex) {
                        return ri;
                    }
                }
            }
            return NumRows;
        }

        public int GetColumn(int unitIndex) {
            for(int ri = 0; ri < NumRows; ri++) {
                for(int ci = 0; ci < unitsPerLine[ri]; ci++) {
                    if(positions[ri * 8 + ci] == unitIndex) {
                        return ci;
                    }
                }
            }
            return -1;
        }

        public GameUnit.Position[] GetUnitPositions(List<GameUnit> units, Vector3 hexWorldPos, float facing) {
            // If any single unit is naval, the whole stack is placed with the water-fitted naval
            // layout.
            if(units.Exists(x => x.UnitType.IsNaval)) {
                HexMoveCaps moveCaps = new HexMoveCaps(units);
                RiverDeploymentArea depAreaData = new RiverDeploymentArea(SMap.WorldToSquare(hexWorldPos.x, hexWorldPos.z), facing, moveCaps);
                return GetNavalUnitPositions(units, depAreaData, facing);
            }

            GameUnit.Position[] deployPos = new GameUnit.Position[units.Count];
            // Facing is a rotation in degrees about the vertical axis. Local +x becomes "right"
            // and local -z becomes "back".
            Quaternion rot = Quaternion.Euler(0, facing, 0);
            Vector3 right = rot * new Vector3(1, 0, 0);
            Vector3 back = rot * new Vector3(0, 0, -1);
            Vector3 rowStart = new Vector3(0, 0, 0);
            // Subtracting half the depth along "back" moves the first row forward, which centers
            // the block of rows on the hex.
            rowStart -= back * totalDepth / 2;
            for(int row = 0; row < NumRows; row++) {
                float rowWidth = rowWidths[row];
                // Each row is centered sideways: placement starts at minus half the row's padded
                // width. Each unit sits in the middle of its own padded slot. For a row with
                // padded widths 10 and 6, the start is -8, the centers are -3 and 5, and the row
                // ends at 8.
                Vector3 unitPos = rowStart - right * rowWidth / 2;
                for(int col = 0; col < unitsPerLine[row]; col++) {
                    int unitIndex = GetUnitAtPos(row, col);
                    GameUnit unit = units[unitIndex];
                    float fw = unit.FormationWidth + unit.UnitType.PaddingSide * 2;
                    Vector3 deployUnitPos = hexWorldPos + unitPos;
                    deployUnitPos += right * fw / 2;
                    // Results are stored by unit index, not by grid order, so units must match the
                    // list the formation was built from.
                    deployPos[unitIndex] = new GameUnit.Position(deployUnitPos, facing);
                    unitPos += right * fw;
                }
                // Rows are spaced by padded depth, so any trimming done by AdjustPaddingToFit
                // tightens the layout.
                rowStart += back * rowDepthPadded[row];
            }
            return deployPos;
        }

        public static int GetRowsInFormation(Formation f) {
            switch(f) {
                case Formation.OneLine:
                return 1;
                case Formation.TwoLines:
                return 2;
                case Formation.ThreeLines:
                return 3;
                case Formation.FourLines:
                return 4;
                case Formation.Circle:
                return 2;

                case Formation.Auto:
                return 1;
            }
            // Any value not matched above also counts as one row.
            return 1;
        }

        public static Formation GetDefaultForLines(int NumRows) {
            switch(NumRows) {
                case 1:
                return Formation.OneLine;
                case 2:
                return Formation.TwoLines;
                case 3:
                return Formation.ThreeLines;
                // Four or more rows map to FourLines, and so do zero or negative counts.
                default:
                return Formation.FourLines;
            }
        }
        /// <summary>
        /// Rebuilds the preferred rows from the current grid without the moved unit, inserts that
        /// unit at the requested place, then rearranges from scratch. Units can still overflow into
        /// later rows if the target row is too wide. A row emptied by the move stays in the list,
        /// so NumRows still counts it. ActualFormation is left as it was.
        /// </summary>
        public void MoveUnitInFormation(int unitIndex, int newRow, int newPosInLine, List<GameUnit> units) {
            List<List<int>> prefRows = new List<List<int>>(NumRows);
            for(int ri = 0; ri < NumRows; ri++) {
                prefRows.Add(new List<int>());
                for(int ci = 0; ci < unitsPerLine[ri]; ci++) {
                    int index = GetUnitAtPos(ri, ci);
                    if(index != unitIndex) {
                        prefRows[ri].Add(index);
                    }
                }
            }
            List<int> moveToRow;
            // A row index past the last row opens a new row while fewer than four exist. Otherwise
            // Mathf.Min clamps it to the last row; for example, newRow 6 with four rows goes to
            // row 3.
            if(newRow >= NumRows && NumRows < MAX_LINES) {
                moveToRow = new List<int>();
                prefRows.Add(moveToRow);
            } else {
                moveToRow = prefRows[Mathf.Min(newRow, NumRows - 1)];
            }
            // A position past the end of the row appends the unit instead of inserting it.
            if(newPosInLine > moveToRow.Count) {
                moveToRow.Add(unitIndex);
            } else {
                moveToRow.Insert(newPosInLine, unitIndex);
            }
            Reset();
            ArrangeFormation(units, prefRows, Vector3.zero, 0);
            return;
        }

        #region Naval Deploy positioning
        /// <summary>
        /// Gives each unit four waypoints. Waypoints 0 to 2 come from GetWayPointPos, based on the
        /// unit's row, and waypoint 3 is the row's final place in the end hex. The start area faces
        /// from startHex toward endHex. The end area uses startHex as its back neighbour, so the
        /// back sample points back along the path the stack arrives on.
        /// </summary>
        public List<GameUnit.Position>[] GetFormationNavalWaypoints(List<GameUnit> units, SPos startHex, SPos endHex, float finalFacing) {
            List<GameUnit.Position>[] wayPointsForUnits = new List<GameUnit.Position>[units.Count];
            for(int ui = 0; ui < units.Count; ui++) {
                wayPointsForUnits[ui] = new List<GameUnit.Position>();
            }
            HexMoveCaps moveCaps = new HexMoveCaps(units);
            float startFacing = startHex.GetDirection(endHex).DirToFacing();
            RiverDeploymentArea startDeployment = new RiverDeploymentArea(startHex, startFacing, moveCaps);
            RiverDeploymentArea endDeployment = new RiverDeploymentArea(startHex, endHex, finalFacing, moveCaps);

            
            for(int row = 0; row < NumRows; row++) {

                List<GameUnit> unitsInRow = GetUnitsInRow(units, row);
                float rowWidth = rowWidths[row];

                for(int wp = 0; wp < 4; wp++) {
                    float minRiverWidth; 
                  
                    GameUnit.Position wayPointPos;
                    if(wp == 3) {
                        wayPointPos = endDeployment.GetCenterForNavalRow(row, NumRows, rowDepthPadded);
                        minRiverWidth = endDeployment.minRiverWidth;
                    } else {
                        wayPointPos = GetWayPointPos(row, wp, startDeployment, endDeployment, out minRiverWidth);
                    }
                    // Each row is spread again at every waypoint, using the narrowest water width
                    // of whichever area that waypoint was taken from.
                    GameUnit.Position[] wayPointsInRow = GetPositionsForNavalUnitsInRow(unitsInRow, minRiverWidth, rowWidth, wayPointPos);
                    int unit = 0;
                    // Positions come back in column order, which matches the order GetUnitsInRow
                    // built the row in.
                    for(int col = 0; col < unitsPerLine[row]; col++) {
                        int unitIndex = GetUnitAtPos(row, col);
                        wayPointsForUnits[unitIndex].Add(wayPointsInRow[unit++]);
                    }
                }
            }
            return wayPointsForUnits;
        }

        /// <summary>
        /// Holds three sample points across a hex: index 0 is halfway toward the forward neighbour,
        /// index 1 is the hex center, and index 2 is halfway toward the back neighbour. For each
        /// point it also keeps a facing and the water width measured crosswise there. minRiverWidth
        /// is the smallest of the three widths.
        /// </summary>
        private class RiverDeploymentArea {
            public float minRiverWidth;
            public float[] direction = new float[3];
            public Vector2[] center = new Vector2[3];
            public float[] width = new float[3];
            private float offsetAmount;
            private Vector2 offsetTowards = Vector2.zero;
            private float rowFacing;

            public RiverDeploymentArea(SPos hex, float facing, HexMoveCaps moveCaps) {
                Dir6 hexDir = SPos.FacingToDir6(facing);
                // The forward direction comes from the facing, adjusted toward a neighbour the
                // units can end in.
                Dir6 forwardDir = GetForwardFacingDirection(hex, moveCaps, hexDir);
                Dir6 backDir = hexDir.GetOppositeDir();

                Dir6 backMovementDir = backDir;
                // The back side is the reverse of the facing when that neighbour passes
                // HexInDirValid. Otherwise a chain of alternatives around the reversed forward
                // direction and the back direction is tried in turn. If none passes, the plain
                // reverse of the facing is kept.
                if(!HexInDirValid(hex, backMovementDir, moveCaps)) {
                    Dir6 forwardMovementDir = forwardDir.GetOppositeDir();
                    if(HexInDirValid(hex, forwardMovementDir, moveCaps)) {
                        backMovementDir = forwardMovementDir;
                    } else {
                        Dir6 forward1Over = forwardMovementDir.GetNextCCW();
                        if(HexInDirValid(hex, forward1Over, moveCaps)) {
                            backMovementDir = forward1Over;
                        } else {
                            Dir6 forward1Under = forwardMovementDir.GetNextCW();
                            if(HexInDirValid(hex, forward1Under, moveCaps)) {
                                backMovementDir = forward1Under;
                            } else {
                                Dir6 back1Over = backMovementDir.GetNextCCW();
                                if(HexInDirValid(hex, back1Over, moveCaps)) {
                                    backMovementDir = back1Over;
                                } else {
                                    Dir6 back1Under = forwardMovementDir.GetNextCCW();
                                    if(HexInDirValid(hex, back1Under, moveCaps)) {
                                        backMovementDir = back1Under;
                                    }
                                }
                            }
                        }
                    }
                }
                SPos forwardHex = hex.GetAdjacent(forwardDir);
                SPos backHex = hex.GetAdjacent(backMovementDir);

                SetData(hex, forwardDir, backMovementDir, forwardHex, backHex);
            }

            /// <summary>
            /// The back side is fixed to the hex the stack comes from, with no validity check.
            /// </summary>
            public RiverDeploymentArea(SPos previousHex, SPos hex, float facing, HexMoveCaps moveCaps) {
                Dir6 hexDir = SPos.FacingToDir6(facing);
                Dir6 forwardDir = GetForwardFacingDirection(hex, moveCaps, hexDir);
                SPos forwardHex = hex.GetAdjacent(forwardDir);
                Dir6 backDir = hex.GetDirection(previousHex);

                SetData(hex, forwardDir, backDir, forwardHex, previousHex);
            }

            /// <summary>
            /// Moves from the hex center toward the forward or back sample point by a distance that
            /// depends on the row count. With two rows and rowDepthPadded[0] of 10, row 0 moves 5
            /// forward and row 1 moves 5 back. With three rows, the middle row stays at the center.
            /// With four rows, the offsets are pad0 + pad1/2 and pad1/2 forward, then pad1/2 and
            /// pad1/2 + pad2 back.
            /// </summary>
            internal GameUnit.Position GetCenterForNavalRow(int row, int NumRows, float[] rowDepthPadded) {
                // The single-row case and the middle of three sit exactly at the center. A row
                // count outside one to four matches no branch, so the fields keep the values from
                // the previous call.
                if(NumRows == 1 || (NumRows == 3 && row == 1)) {
                    rowFacing = direction[1];
                    offsetAmount = 0;
                    offsetTowards = center[1];
                } else if(NumRows == 2) {
                    offsetAmount = rowDepthPadded[0] / 2;
                    offsetTowards = (row == 0) ? center[0] : center[2];
                    rowFacing = (row == 0) ? direction[0] : direction[2];

                } else if(NumRows == 3) {
                    offsetAmount = (row == 0) ? rowDepthPadded[0] : rowDepthPadded[1];
                    offsetTowards = (row == 0) ? center[0] : center[2];
                    rowFacing = (row == 0) ? direction[0] : direction[2];
                } else if(NumRows == 4) {
                    offsetAmount = (row == 0) ? rowDepthPadded[0] + rowDepthPadded[1] / 2 :
                        (row == 1) ? rowDepthPadded[1] / 2 :
                        (row == 2) ? rowDepthPadded[1] / 2 :
                        rowDepthPadded[1] / 2 + rowDepthPadded[2];
                    offsetTowards = (row < 2) ? center[0] : center[2];
                    rowFacing = (row < 2) ? direction[0] : direction[2];
                }
                Vector2 dir = offsetTowards - center[1];
                // With a zero offset the direction can be a zero vector. Unity's Normalize leaves
                // that as zero, so the center is unchanged.
                dir.Normalize();
                Vector2 newCenter = center[1] + dir * offsetAmount;

                return new GameUnit.Position(newCenter, rowFacing);
            }

            private bool HexInDirValid(SPos hex, Dir6 direction, HexMoveCaps moveCaps) {
                SPos adjHex = hex.GetAdjacent(direction);
                // A neighbour counts only if it is on the map and the stack's move capabilities
                // allow ending a move there.
                if(!SMap.Current.OnMap(adjHex)) {
                    return false;
                }
                if(!moveCaps.CanEndIn(adjHex)) {
                    return false;
                }
                return true;
            }

            private void SetData(SPos hex, Dir6 forwardDir, Dir6 backwardDir, SPos forwardHex, SPos backwardHex) {
                center[1] = SMap.SquareCenterToWorld(hex).ToPos2();
                // The side sample points are midpoints between this hex's center and each
                // neighbour's center, in 2D.
                center[0] = (SMap.SquareCenterToWorld(forwardHex).ToPos2() + center[1]) / 2;
                center[2] = (SMap.SquareCenterToWorld(backwardHex).ToPos2() + center[1]) / 2;
                direction[0] = forwardDir.DirToFacing();
                // The back neighbour's direction is reversed, so the back point faces the same way
                // as travel from the back hex through the center. The center's facing is the
                // average of the two ends.
                direction[2] = backwardDir.DirToFacing().ReverseFacing();
                direction[1] = GameUtils.GetAverageFacing(direction[0], direction[2]);

                for(int i = 0; i < 3; i++) {
                    Vector2 testCenter = center[i];
                    Vector2 vecFacing = GameUtils.FacingToVec2(direction[i]);
                    // A unit vector perpendicular to the facing. The width is measured along this
                    // vector in both directions.
                    Vector2 vecAlignedWithWidth  = new Vector2(vecFacing.y, -vecFacing.x);
                    float minLeft = 0;
                    float minRight = 0;
                    // Steps one unit at a time, up to 32 steps, until the ground rises above sea
                    // level. Each side therefore reads 0 to 32, and the total reads at most 64.
                    for(; minLeft < 32; minLeft++) {
                        Vector2 testPoint = testCenter - vecAlignedWithWidth * (minLeft + 1);
                        if(HeightMapManager.GetHeightAtPoint(testPoint.x, testPoint.y) > HeightMapManager.SeaLevel) {
                            break;
                        }
                    }
                    for(; minRight < 32; minRight++) {
                        Vector2 testPoint = testCenter + vecAlignedWithWidth * (minRight + 1);
                        if(HeightMapManager.GetHeightAtPoint(testPoint.x, testPoint.y) > HeightMapManager.SeaLevel) {
                            break;
                        }
                    }


                    float totalWidth = minLeft + minRight;
                    width[i] = totalWidth;
                    // If land was found on at least one side, the point moves to the middle of the
                    // water. For example, 4 clear on one side and 10 on the other shifts it by 3
                    // toward the wider side, leaving 7 on each side.
                    if(totalWidth < maxRowWidth) {
                        center[i] = testCenter + (minRight - minLeft) * 0.5f * vecAlignedWithWidth;
                    }
                }

                minRiverWidth = Mathf.Min(width[0], Mathf.Min(width[1], width[2]));
            }

            /// <summary>
            /// Tries the given direction, then its clockwise neighbour, then its counter-clockwise
            /// neighbour. If none is valid, the original direction is returned anyway.
            /// </summary>
            private Dir6 GetForwardFacingDirection(SPos hex, HexMoveCaps moveCaps, Dir6 originalForwardDir) {
                Dir6 forwardDir = originalForwardDir;
                if(!HexInDirValid(hex, forwardDir, moveCaps)) {
                    //Main direction isn't available
                    Dir6 forward1Under = forwardDir.GetNextCW();
                    if(HexInDirValid(hex, forward1Under, moveCaps)) {
                        forwardDir = forward1Under;
                    } else {
                        //1 under isnt available
                        Dir6 forward1Over = forwardDir.GetNextCCW();
                        if(HexInDirValid(hex, forward1Over, moveCaps)) {
                            forwardDir = forward1Over;
                        }
                    }
                }
                return forwardDir;
            }
        }

        #endregion

        #region private helpers
        /// <summary>
        /// Clears the per-row sizes and counts but not the positions grid. Stale grid entries are
        /// harmless only because reads stop at unitsPerLine.
        /// </summary>
        private void Reset() {
            for(int i = 0; i < MAX_LINES; i++) {
                rowWidths[i] = 0;
                rowDepths[i] = 0;
                rowDepthPadded[i] = 0;
                unitsPerLine[i] = 0;
            }
            NumRows = 1;
        }

        private void ArrangeFormation(List<GameUnit> totalUnits, List<List<int>> prefRows, Vector3 hexWorldPos, float facing) {
            // Each preferred row index opens one more row while fewer than four exist. An empty
            // preferred row therefore still counts toward NumRows.
            for(int row = 0; row < prefRows.Count; row++) {
                if(row >= NumRows && NumRows < MAX_LINES) {
                    NumRows++;
                }
                for(int unitI = 0; unitI < prefRows[row].Count; unitI++) {
                    int unitIndex = prefRows[row][unitI];
                    GameUnit unit = totalUnits[unitIndex];
                    AddUnitToFirstRowPossible(row, unitIndex, unit);
                }
            }
            // totalDepth must be computed before padding can be trimmed to fit it.
            CalcFormationsSize();
            AdjustPaddingToFit();
        }
        /// <summary>
        /// A unit's width is FormationWidth plus PaddingSide on both sides. If it fits in the
        /// preferred row, it goes there. Otherwise later rows are scanned and the first with room
        /// wins. If none has room, the scan stops at row 3 and the unit is placed there even though
        /// the row is over width.
        /// </summary>
        private void AddUnitToFirstRowPossible(int prefRow, int unitIndex, GameUnit gu) {
            float width = gu.FormationWidth + gu.UnitType.PaddingSide * 2;
            float depth = gu.FormationDepth;
            float depthPadded = depth + gu.UnitType.PaddingRear;
            if(rowWidths[prefRow] + width <= maxRowWidth) {
                AddUnitToRow(prefRow, unitIndex);
                rowWidths[prefRow] += width;
                if(depth > rowDepths[prefRow]) {
                    rowDepths[prefRow] = depth;
                }
                if(depthPadded > rowDepthPadded[prefRow]) {
                    rowDepthPadded[prefRow] = depthPadded;
                }
            } else {
                int r = prefRow;
                while(r < MAX_LINES - 1) {
                    r++;
                    if(rowWidths[r] + width <= maxRowWidth) {
                        break;
                    }
                }
                // Rows past NumRows are empty and always have room, so the scan reaches at most
                // NumRows. Only then does the row count grow.
                if(r == NumRows) {
                    NumRows++;
                }
                AddUnitToRow(r, unitIndex);
                rowWidths[r] += width;
                if(depth > rowDepths[r]) {
                    rowDepths[r] = depth;
                }
                if(depthPadded > rowDepthPadded[r]) {
                    rowDepthPadded[r] = depthPadded;
                }

            }
        }

        private void AddUnitToRow(int row, int unitIndex) {
            // Appends to the row's next free slot. The index is stored as a byte.
            int posIndex = row * 8 + unitsPerLine[row];
            positions[posIndex] = (byte)unitIndex;
            unitsPerLine[row]++;
        }

        private List<List<int>> GroupUnitsByPreferredRow(List<GameUnit> units, List<GameUnit> totalUnits) {
            int rows;
            // Auto uses one row, or two when there are more than four units. Otherwise the desired
            // formation's row count is used, but never more rows than units.
            if(DesiredFormation == Formation.Auto) {
                rows = 1;
                if(units.Count > MAX_LINES) {
                    rows = 2;
                }
            } else {
                rows = GetRowsInFormation(DesiredFormation);
                if(rows > units.Count) {
                    rows = units.Count;
                }
            }
            int unitsInRow = units.Count.DivideRoundingUp(rows);
            List<List<int>> prefRows = new List<List<int>>(rows);
            for(int i = 0; i < rows; i++) {
                prefRows.Add(new List<int>(unitsInRow));
            }
            List<int> sortedIndexes = new List<int>(units.Count);
            // Indices are listed in reverse before sorting, and Comapre returns -1 for any tie.
            // The starting order therefore affects how fully tied units end up.
            for(int i = units.Count - 1; i >= 0; i--) {
                sortedIndexes.Add(i);
            }
            sortedIndexes.Sort((x, y) => Comapre(x, y, units));

            int row = 0;
            int unitInRow = 0;
            for(int i = 0; i < sortedIndexes.Count; i++) {
                int unitIndex = sortedIndexes[i];
                byte upref = units[unitIndex].PreferredFormationRow;
                // A unit with its own preferred row below MAX_LINES and past the current row
                // starts a new row early. This happens only if the current row already has units,
                // more rows remain, and the unit's preference is higher than the previous unit's
                // or the previous unit had no valid preference.
                if(upref < MAX_LINES && upref > row && unitInRow > 0 && row < rows - 1) {
                    GameUnit lastUnit = units[sortedIndexes[i - 1]];
                    if(upref > lastUnit.PreferredFormationRow || lastUnit.PreferredFormationRow > MAX_LINES) {
                        row++;
                        unitInRow = 0;

                        // Once the remaining rows are as many as the units still left, the target
                        // drops to one unit per row, so no row stays empty. With 5 units and 3
                        // rows the target is 2, giving rows of 2, 2 and 1.
                        if(rows - row >= (sortedIndexes.Count - 1 - i)) {
                            unitsInRow = 1;
                        }
                    }
                }
                GameUnit unitOfInterest = units[unitIndex];
                // The result holds indices into totalUnits, so every unit in units must appear in
                // totalUnits. An IndexOf result of -1 would later be used directly as an index.
                int index = totalUnits.IndexOf(unitOfInterest);
                prefRows[row].Add(index);
                unitInRow++;

                if(unitInRow == unitsInRow && row < rows - 1) {
                    unitInRow = 0;
                    row++;
                    if(rows - row >= (sortedIndexes.Count - 1 - i)) {
                        unitsInRow = 1;
                    }
                }
            }
            return prefRows;
        }

        /// <summary>
        /// Orders units by effective preferred row first: the unit's own value, or its type's value
        /// when the unit's value exceeds MAX_LINES. Ties are broken by the unit's raw
        /// PreferredFormationRow, then PreferredFormationPos, then higher CardArmor first. If every
        /// key ties, it returns -1 for distinct indices.
        /// </summary>
        private int Comapre(int index1, int index2, List<GameUnit> units) {
            if(index1 == index2) {
                return 0;
            }
            GameUnit unit1 = units[index1];
            GameUnit unit2 = units[index2];
            int p1 = unit1.PreferredFormationRow;
            if(p1 > MAX_LINES) {
                p1 = unit1.UnitType.PreferredFormationRow;
            }
            int p2 = unit2.PreferredFormationRow;
            if(p2 > MAX_LINES) {
                p2 = unit2.UnitType.PreferredFormationRow;
            }

            if(p1 < p2) {
                return -1;
            } else if(p1 > p2) {
                return 1;
            }
            if(unit1.PreferredFormationRow < unit2.PreferredFormationRow) {
                return -1;
            } else if(unit2.PreferredFormationRow < unit1.PreferredFormationRow) {
                return 1;
            }
            if(unit1.PreferredFormationPos < unit2.PreferredFormationPos) {
                return -1;
            } else if(unit2.PreferredFormationPos < unit1.PreferredFormationPos) {
                return 1;
            }
            if(unit1.UnitType.CardArmor > unit2.UnitType.CardArmor) {
                return -1;
            } else if(unit2.UnitType.CardArmor > unit1.UnitType.CardArmor) {
                return 1;
            }
            return -1;
        }
        /// <summary>
        /// Each pass takes one unit of padding from every row except the last, but only while that
        /// row keeps at least one unit of padding beyond its depth. For example, a row padded to 30
        /// (depth 20) in front of a last row 30 deep starts at 60. Seven passes bring it to 23 + 30
        /// = 53, which fits under the limit.
        /// </summary>
        private void AdjustPaddingToFit() {
            while(totalDepth > maxFormationDepth) {
                totalDepth = 0;
                bool stillPaddable = false;
                for(int i = 0; i < NumRows; i++) {
                    // The last row contributes only its unpadded depth, the same rule
                    // CalcFormationsSize uses.
                    if(i != NumRows - 1) {
                        if(rowDepthPadded[i] >= rowDepths[i] + 2) {
                            rowDepthPadded[i]--;
                            stillPaddable = true;
                        }
                        totalDepth += rowDepthPadded[i];
                    } else {
                        totalDepth += rowDepths[i];
                    }
                }
                if(!stillPaddable) {
                    break;
                }
            }
        }

        /// <summary>
        /// Recomputes totalDepth from the current rows. It must run after every placement change,
        /// because GetUnitPositions and AdjustPaddingToFit read it.
        /// </summary>
        private void CalcFormationsSize() {
            float totalWidth = 0;
            totalDepth = 0;
            for(int i = 0; i < NumRows; i++) {
                if(rowWidths[i] > totalWidth) {
                    totalWidth = rowWidths[i];
                }
                if(i != NumRows - 1) {
                    totalDepth += rowDepthPadded[i];
                } else {
                    totalDepth += rowDepths[i];
                }
            }
        }

        /// <summary>
        /// For each row, asks the deployment area for that row's center and facing, then spreads
        /// the row's units across the narrowest water width found in the hex.
        /// </summary>
        private GameUnit.Position[] GetNavalUnitPositions(List<GameUnit> units, RiverDeploymentArea depAreaData, float facing) {
            GameUnit.Position[] deployPos = new GameUnit.Position[units.Count];
            for(int row = 0; row < NumRows; row++) {
                List<GameUnit> unitsInRow = GetUnitsInRow(units, row);
                float rowWidth = rowWidths[row];
                GameUnit.Position rowCenter = depAreaData.GetCenterForNavalRow(row, NumRows, rowDepthPadded);
                GameUnit.Position[] posForRow = GetPositionsForNavalUnitsInRow(unitsInRow, depAreaData.minRiverWidth, rowWidth, rowCenter);
                int unit = 0;
                for(int col = 0; col < unitsPerLine[row]; col++) {
                    int unitIndex = GetUnitAtPos(row, col);
                    deployPos[unitIndex] = posForRow[unit++];
                }

            }
            return deployPos;
        }

        /// <summary>
        /// Builds the row in column order. Callers rely on that order when writing results back by
        /// grid position.
        /// </summary>
        private List<GameUnit> GetUnitsInRow(List<GameUnit> units, int row) {
            List<GameUnit> unitsIn = new List<GameUnit>();
            for(int col = 0; col < unitsPerLine[row]; col++) {
                int unitIndex = GetUnitAtPos(row, col);
                unitsIn.Add(units[unitIndex]);
            }
            return unitsIn;
        }

        /// <summary>
        /// The usable span is the narrowest water width minus the widest unit. Both the row width
        /// and each unit's step are capped to fit it. For example, a width of 40 and a widest unit
        /// of 8 give a span of 32. Three units 20 wide each get a step of 16, and their centers
        /// land at -8, 8 and 24 from the row center.
        /// </summary>
        private GameUnit.Position[] GetPositionsForNavalUnitsInRow(List<GameUnit> unitsInRow, float minRiverWidth, float rowWidth, GameUnit.Position thisRowPos) {
            GameUnit.Position[] unitsPos = new GameUnit.Position[unitsInRow.Count];
            float widestUnit = GetWidthOfWidestInRow(unitsInRow);
            float unitSpace = minRiverWidth - widestUnit;
            if(rowWidth > unitSpace) {
                rowWidth = unitSpace;
            }
            // A single unit has no gap to divide, so 10000 acts as no cap.
            float deperateColMax = (unitsInRow.Count < 2) ? 10000 : unitSpace / (unitsInRow.Count - 1);

            Quaternion rot = Quaternion.Euler(0, thisRowPos.Facing, 0);
            Vector3 right = rot * new Vector3(1, 0, 0);
            Vector3 back = rot * new Vector3(0, 0, -1);
            Vector3 rowStart = -right * rowWidth / 2;
            for(int i = 0; i < unitsInRow.Count; i++) {
                GameUnit unit = unitsInRow[i];
                float fw = unit.FormationWidth + unit.UnitType.PaddingSide * 2;
                if(fw > deperateColMax) {
                    fw = deperateColMax;
                }
                Vector3 deployUnitPos = rowStart + thisRowPos.Pos3;
                deployUnitPos += right * fw / 2;
                unitsPos[i] = new GameUnit.Position(deployUnitPos, thisRowPos.Facing);
                rowStart += right * fw;
            }
            return unitsPos;
        }

        /// <summary>
        /// Uses the width of the first element of each unit's type. An empty list returns
        /// float.MinValue.
        /// </summary>
        private float GetWidthOfWidestInRow(List<GameUnit> units) {
            float maxWidth = float.MinValue;
            for(int i = 0; i < units.Count; i++) {
                GameUnit unitOfInterest = units[i];
                float formationWidth = unitOfInterest.UnitType.Elements[0].Width;
                if(formationWidth > maxWidth) {
                    maxWidth = formationWidth;
                }
            }
            return maxWidth;
        }

        /// <summary>
        /// Picks a route by row. The first row of a multi-row stack, and row 1 of four, goes
        /// through the end hex's back point, then halfway to its center, then the center. Row 1 of
        /// two and rows 2 and up start at the start hex's center, pass the midpoint toward the
        /// end's back point, then reach that back point. A single row, or row 1 of three, takes
        /// that midpoint, then the back point, then halfway to the center.
        /// </summary>
        private GameUnit.Position GetWayPointPos(int row, int wp, RiverDeploymentArea startDeployment, RiverDeploymentArea endDeployment, out float minRiverWidth) {
            GameUnit.Position wayPointPos = new GameUnit.Position(Vector2.zero, 0);
            bool deplR = false;
            bool halfway = false;
            bool forward = false;
            if(row == 0) {
                if(NumRows > 1) {
                    halfway = true;
                }
            } else if(row == 1) {
                if(NumRows == 2) {
                    forward = true;
                } else if(NumRows == 4) {
                    halfway = true;
                }

            } else if(row >= 2) {
                forward = true;
            }
            if(halfway) {
                deplR = true;
                if(wp == 0) {
                    wayPointPos = new GameUnit.Position(endDeployment.center[2], endDeployment.direction[2]);
                } else if(wp == 1) {
                    Vector2 center = (endDeployment.center[2] + endDeployment.center[1]) * 0.5f;
                    float facing = GameUtils.GetAverageFacing(endDeployment.direction[2], endDeployment.direction[1]);
                    wayPointPos = new GameUnit.Position(center, facing);
                } else {
                    wayPointPos = new GameUnit.Position(endDeployment.center[1], endDeployment.direction[1]);
                }
            } else if(forward) {
                if(wp == 0) {
                    wayPointPos = new GameUnit.Position(startDeployment.center[1], startDeployment.direction[1]);
                } else if(wp == 1) {
                    Vector2 center = (endDeployment.center[2] + startDeployment.center[1]) * 0.5f;
                    float facing = GameUtils.GetAverageFacing(endDeployment.direction[2], startDeployment.direction[1]);
                    wayPointPos = new GameUnit.Position(center, facing);
                } else {
                    wayPointPos = new GameUnit.Position(endDeployment.center[2], endDeployment.direction[2]);
                    deplR = true;
                }
            } else {
                if(wp == 0) {
                    Vector2 center = (endDeployment.center[2] + startDeployment.center[1]) * 0.5f;
                    float facing = GameUtils.GetAverageFacing(endDeployment.direction[2], startDeployment.direction[1]);
                    wayPointPos = new GameUnit.Position(center, facing);
                } else if(wp == 1) {
                    wayPointPos = new GameUnit.Position(endDeployment.center[2], endDeployment.direction[2]);
                    deplR = true;
                } else {
                    Vector2 center = (endDeployment.center[2] + endDeployment.center[1]) * 0.5f;
                    float facing = GameUtils.GetAverageFacing(endDeployment.direction[2], endDeployment.direction[1]);
                    wayPointPos = new GameUnit.Position(center, facing);
                    deplR = true;
                }
            }
            // Waypoints taken from the end hex use its narrowest water width; the others use the
            // start hex's.
            minRiverWidth = (deplR) ? endDeployment.minRiverWidth : startDeployment.minRiverWidth;
            return wayPointPos;
        }
        #endregion

    }
}
