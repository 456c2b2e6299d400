/*
 * Lays elements out in a rectangular grid that fills row by row from the front, with column 0 at
 * the centre and later columns alternating to each side. SetDimensions sizes the grid from the
 * total element count and the unit type's preferred depth, through the overridable
 * CalculateNumRowsAndColumns. AllocateRowsAndColumns then hands out slots in the same row-major
 * order that GetIndex uses, and GetOffset turns a slot into a jittered local offset. Marker slots
 * are taken from the front row.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Neutronium;
using UnityEngine;
using Debug = UnityEngine.Debug;


namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl {
    internal class BlockFormation : Formation {

        public BlockFormation(UnitType ut, int[] elementCounts) : base(ut, elementCounts) {
            SetDimensions(elementCounts);
        }

        /// <summary>
        /// Slots continue across element types without restarting, so the types follow one another
        /// through the grid. Example: Columns 4 with counts {3, 2} gives type 0 slots (0,0), (0,1),
        /// (0,2) and type 1 slots (0,3), (1,0).
        /// </summary>
        public override byte[][,] AllocateRowsAndColumns(int[] elementCounts) {
            var positions = new byte[elementCounts.Length][,];
            byte row = 0;
            byte col = 0;
            for(int el = 0; el < elementCounts.Length; el++) {
                positions[el] = new byte[elementCounts[el], 2];
                for(int n = 0; n < elementCounts[el]; n++) {
                    positions[el][n, 0] = row;
                    positions[el][n, 1] = col++;
                    if(col >= Columns) {
                        col = 0;
                        row++;
                    }
                }
            }
            return positions;
        }

        public override int GetIndex(byte row, byte col) {
            return row * Columns + col;
        }

        /// <summary>
        /// Rows run toward -y, one ySpacing each. Columns alternate sides: column 0 sits at 0, 1 at
        /// -1, 2 at +1 and 3 at -2 spacings. An even column count shifts every column by half a
        /// spacing so the grid stays centred.
        /// </summary>
        public override Vector2 GetOffset(int row, int col) {
            float yOffset = row * -ySpacing;
            int sign = Utils.IsEven(col) ? 1 : -1;
            float xOffset = ((col + 1) / 2) * xSpacing * sign;
            if(Utils.IsEven(Columns)) xOffset += xSpacing / 2;
            // Jitter depends only on jitterBase, row and column, so a slot always gets the same
            // offset within one formation. The low three bits (0..7) shift x by -3.5 to +3.5
            // xJitter, and the next three bits move y forward by 0 to 7 yJitter.
            int indices = jitterBase + (row + 1) * (row + 1) + (col + 1) * (col + 1);
            int smallIndex = indices & 0b111;
            int bigIndex = (indices & 0b111000) >> 3;
            xOffset += (smallIndex - 3.5f) * xJitter;
            yOffset += bigIndex * yJitter;
            return new Vector2(xOffset, yOffset);
        }

        /// <summary>
        /// Matches the count that GetPositionMarkerElementPositions returns: the column count,
        /// capped at 5, and 1 for zero columns.
        /// </summary>
        public override int ExpectedNumMarkerElementPositions() {
            switch(Columns) {
                case 0:
                case 1:
                    return 1;
                case 2:
                    return 2;
                case 3:
                    return 3;
                case 4:
                    return 4;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Pairs are (column, row), the order SetMarkerElements compares them in, and every pair is
        /// in the front row. For five or more columns it takes the centre, the two highest-numbered
        /// columns (the outermost on each side) and the two columns around half the count. Example:
        /// 7 columns give 0, 6, 5, 3 and 2.
        /// </summary>
        public override List<Pair<int, int>> GetPositionMarkerElementPositions() {
            var mes = new List<Pair<int, int>>();
            mes.Add(new Pair<int, int>(0, 0));
            switch(Columns) {
                case 0:
                case 1:
                    break;
                case 2:
                    mes.Add(new Pair<int, int>(1, 0));
                    break;
                case 3:
                    mes.Add(new Pair<int, int>(1, 0));
                    mes.Add(new Pair<int, int>(2, 0));
                    break;
                case 4:
                    mes.Add(new Pair<int, int>(1, 0));
                    mes.Add(new Pair<int, int>(2, 0));
                    mes.Add(new Pair<int, int>(3, 0));
                    break;
                default:
                    mes.Add(new Pair<int, int>(Columns - 1, 0));
                    mes.Add(new Pair<int, int>(Columns - 2, 0));
                    mes.Add(new Pair<int, int>(Columns/2, 0));
                    mes.Add(new Pair<int, int>(Columns/2 - 1, 0));
                    break;
            }
            if(mes.Count != ExpectedNumMarkerElementPositions()) {
                MyDebug.Warning("Units", "Num marker element positions does not match expected number in block formation");
            }
            return mes;
        }

        /// <summary>
        /// Rows and columns are narrowed to bytes. NumInLastRow counts the slots used in the back
        /// row, and a full row counts as Columns. Example: 10 elements over 4 columns leave 2 in
        /// the last row.
        /// </summary>
        public override void SetDimensions(int[] elementCounts) {
            int numElements = 0;
            foreach(int c in elementCounts) {
                numElements += c;
            }
            int tempRows;
            int tempCols;
            CalculateNumRowsAndColumns(numElements, unitType.PreferredDepth, out tempRows, out tempCols);
            Rows = (byte) tempRows;
            Columns = (byte) tempCols;
            if(Columns == 0) {
                MyDebug.Error("Units", "Unit formation with zero colums");
            }
            NumInLastRow = (byte) (Columns == 0 ? 0 : numElements % Columns);
            if(NumInLastRow == 0) NumInLastRow = Columns;
            FindMaxElementDimensions(elementCounts);
            // Width and depth are (count - 1) times the largest element width or depth; spacing is
            // not used here.
            Width = (Columns - 1) * maxElementWidth;
            Depth = (Rows - 1) * maxElementDepth;
        }

        /// <summary>
        /// Uses plain spacing and ignores jitter.
        /// </summary>
        public override float FirstToLastRowDist() {
            return (Rows - 1) * ySpacing;
        }

        /// <summary>
        /// Estimates a unit's footprint without building a formation, using the standard block
        /// rule, and adds one element's size so the outer elements are covered in full. Example: 10
        /// elements with PreferredDepth 4 give 3 columns and 4 rows.
        /// </summary>
        public static Vector3 GetDimension(UnitType ut, int[] elementCounts) {
            int numElements = 0;
            foreach(int c in elementCounts) {
                numElements += c;
            }
            int numCols;
            int numRows = 0;
            numCols = Utils.DivideRoundingUp(numElements, ut.PreferredDepth);
            if(numCols != 0) {
                numRows = Utils.DivideRoundingUp(numElements, numCols);
            }
            Vector3 maxElementSize = FindMaxElementDimensions(ut, elementCounts);
            float width = (numCols - 1) * ut.SpacingX + maxElementSize.x;
            float depth = (numRows - 1) * ut.SpacingY + maxElementSize.z;
            return new Vector3(width, maxElementSize.y, depth);
        }

        /// <summary>
        /// Columns are the total divided by the preferred depth, rounded up; rows are then
        /// recomputed from the columns, so the depth can end below the preference. Example: 10
        /// elements at depth 4 give 3 columns and 4 rows, and 9 elements give 3 columns and 3 rows.
        /// </summary>
        protected virtual void CalculateNumRowsAndColumns(int totalElements, int preferredDepth, out int numRows, out int numCols) {
            numCols = Utils.DivideRoundingUp(totalElements, preferredDepth);
            numRows = numCols == 0 ? 0 : Utils.DivideRoundingUp(totalElements, numCols);
        }
    }
}
