/*
 * Lays out a unit's elements in a formation built from several sub-blocks described by the unit
 * type's template. ResetSubblocks drives every query: it divides the element counts among the
 * blocks by weight (crew follow the engines they serve), sizes each block, and places it relative
 * to its anchor block. It then gives each block its own range of global rows, columns and position
 * indices. AllocateRowsAndColumns, GetOffset, GetFacing and GetIndex translate between global
 * row/column pairs and block-local ones through rowToSubBlock, so ResetSubblocks must first have
 * run with the current counts; the constructor does this through SetDimensions.
 */
using UnityEngine;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.CoreTypes;
using System;
using Neutronium;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl
{
    class MultiBlockFormation : Formation
    {
        /// <summary>
        /// One block of the formation: the number of elements of each type it received, its engine
        /// rows (up to Template.MaxCols wide) followed by one crew row per engine, and its
        /// front-centre position. Row, column and index values inside it are local; RowOffset,
        /// ColOffset and FirstIndex map them into the formation's global ranges.
        /// </summary>
        class SubBlock
        {
            /// <summary>
            /// Front-centre position and the extent of the engine area; set by CalcDimensions and
            /// SetPosition and zeroed by Clear.
            /// </summary>
            public float CenterFrontX, CenterFrontY, Width, Depth;
            /// <summary>
            /// Bytes, so each holds 0 to 255. Rows counts engine rows plus crew rows; NumIndices is
            /// the sum of colsPerRow, the number of slots this block contributes to IndexPositions.
            /// </summary>
            public byte Rows, MaxColumns, NumIndices;
            public byte RowOffset, ColOffset;
            public int FirstIndex;
            public MultiBlockTemplate.Block Template;
            /// <summary>
            /// Local row where crew rows begin; int.MaxValue when the block has no crew, so
            /// GetGlobalOffset and GetFacing treat every row as an engine row.
            /// </summary>
            public int FirstCrewRow = int.MaxValue;
            /// <summary>
            /// Jitter seed and per-axis scale from GetJitterSettings, set once in the constructor
            /// from the template's forming style and spacing.
            /// </summary>
            int jitterBase;
            float xJitter, yJitter;
            /// <summary>
            /// Elements of each type allocated to this block, indexed by element type.
            /// </summary>
            int[] ElementCounts;
            /// <summary>
            /// For each element type, how many of this block's crew positions it fills; a non-zero
            /// entry marks that type as crew here, and the value is the number of crew slots per
            /// engine.
            /// </summary>
            int[] numCrewElementsPerEngine;
            /// <summary>
            /// Columns in each local row: engine rows first, then crew rows, each crew row as wide
            /// as the crew position list.
            /// </summary>
            int[] colsPerRow;

            public SubBlock(UnitType ut, MultiBlockTemplate.Block sbTemplate)
            {
                Template = sbTemplate;
                ElementCounts = new int[ut.Elements.Count];
                GetJitterSettings(sbTemplate.Forming, sbTemplate.SpacingX, sbTemplate.SpacingY, out jitterBase, out xJitter, out yJitter);
                numCrewElementsPerEngine = new int[ut.Elements.Count];
                // Counts the crew positions per element type; an ElementIndex outside the unit
                // type's element list makes the increment throw.
                if (sbTemplate.CrewPositions.Count > 0)
                {
                    foreach (var cp in sbTemplate.CrewPositions)
                        numCrewElementsPerEngine[cp.ElementIndex]++;
                }
            }
                
            public void AddElement(int elIndex) { ElementCounts[elIndex]++; }

            public void AddElements(int elIndex, int number) { ElementCounts[elIndex] += number; }

            public int NumElements(int elementIndex) { return ElementCounts[elementIndex]; }

            /// <summary>
            /// Lays engine elements out row by row, wrapping after Template.MaxCols, each taking
            /// SpacingX by SpacingY; crew types are skipped here and only flag that crew rows are
            /// needed. Example: 6 engines, MaxCols 4 and spacing 2 by 3 give rows of 4 and 2,
            /// MaxColumns 4, Width 8 and Depth 6. Width and Depth cover the engine rows only.
            /// </summary>
            public void CalcDimensions(UnitType ut)
            {
                int maxcols = Template.MaxCols;
                float sx = Template.SpacingX;
                float sy = Template.SpacingY;
                int colNum = 0;
                float lineWidth = 0f, lineHeight = 0f, blockWidth = 0f, blockHeight=0f;
                MaxColumns = 0;
                Rows = 1;
                int totalEngines = 0;
                bool hasCrew = false;
                for (int builder = 0; builder < ElementCounts.Length; builder++)
                {
                    if (IsCrewElement(builder))
                    {
                        if (ElementCounts[builder] > 0)
                            hasCrew = true;
                        continue;
                    }
                    totalEngines += ElementCounts[builder];
                    for (int els = 0; els < ElementCounts[builder]; els++)
                    {
                        // add a line
                        if (colNum >= maxcols)
                        {
                            // The row is full: its height is added and a new row starts at column
                            // 0.
                            blockHeight += lineHeight;
                            colNum = 0;
                            lineWidth = lineHeight = 0f;
                            Rows++;
                        }

                        float width = sx;
                        float height = sy;

                        lineWidth += width;
                        if (lineWidth > blockWidth)
                            blockWidth = lineWidth;
                        if (height > lineHeight)
                            lineHeight = height;
                        colNum++;

                        if (colNum > MaxColumns)
                            MaxColumns = (byte)colNum;
                    }
                }
                // Adds the height of the last, possibly partial, row.
                blockHeight += lineHeight;

                // With no engines the single starting row is dropped, so a block holding only
                // crew, or nothing, has zero rows and no crew rows, since totalEngines is 0.
                if (MaxColumns == 0)
                    Rows = 0;

                Width = blockWidth;
                Depth = blockHeight;

                // all crew are placed in their own rows below the engine rows
                if (hasCrew)
                {
                    // Crew rows follow the engine rows, one per engine, each with one column per
                    // crew position. In the example above FirstCrewRow is 2, colsPerRow is {4, 2,
                    // c, c, c, c, c, c} for c crew positions, and Rows becomes 8.
                    FirstCrewRow = Rows;
                    // add rows for each row of engines
                    colsPerRow = new int[Rows + totalEngines];
                    // engine rows
                    for (int r = 0; r < Rows; r++)
                    {
                        // Every engine row is full except the last, which takes the remainder: 6
                        // engines at 4 per row leave 6 - 4 = 2.
                        if (r == Rows - 1)
                            colsPerRow[r] = totalEngines - ((Rows - 1) * maxcols);
                        else
                            colsPerRow[r] = maxcols;
                    }
                    // crew rows
                    Rows += (byte)totalEngines;
                    for (int cr = 0; cr < totalEngines; cr++)
                        colsPerRow[cr + FirstCrewRow] = Template.CrewPositions.Count;
                    // MaxColumns widens to the crew row width so that the block's global column
                    // range can hold every crew column.
                    if (MaxColumns < Template.CrewPositions.Count)
                        MaxColumns = (byte)Template.CrewPositions.Count;
                }
                else
                {
                    colsPerRow = new int[Rows];
                    for (int r = 0; r < Rows; r++)
                    {
                        if (r == Rows - 1)
                            colsPerRow[r] = totalEngines - ((Rows - 1) * maxcols);
                        else
                            colsPerRow[r] = maxcols;
                    }
                   
                }
                // NumIndices sums the columns of every row, engine and crew alike: 4 + 2 + 6c in
                // the example.
                NumIndices = 0;
                for (int r = 0; r < colsPerRow.Length; r++)
                    NumIndices += (byte)colsPerRow[r];
            }

            /// <summary>
            /// Places this block relative to its anchor's front centre. With EdgeRelativeX the
            /// offset is measured between the facing edges: anchor width 10, this width 6 and
            /// XOffset 2 put the centre 2 + (10 + 6) / 2 = 10 to the right. With EdgeRelativeY a
            /// positive offset also adds this block's depth, and a negative one subtracts the
            /// anchor's depth. Both blocks need CalcDimensions first.
            /// </summary>
            public void SetPosition(SubBlock anchorBlock)
            {
                CenterFrontX = anchorBlock.CenterFrontX + Template.XOffset;
                if (Template.EdgeRelativeX)
                {
                    if (Template.XOffset < 0f)
                        CenterFrontX -= (anchorBlock.Width + Width)/2f;
                    else if (Template.XOffset > 0f)
                        CenterFrontX += (anchorBlock.Width + Width)/2f;
                }

                CenterFrontY = anchorBlock.CenterFrontY + Template.YOffset;
                if (Template.EdgeRelativeY)
                {
                    if (Template.YOffset > 0f)
                        CenterFrontY += Depth;
                    else if (Template.YOffset < 0f)
                        CenterFrontY -= anchorBlock.Depth;
                }
            }
            
            /// <summary>
            /// Resets position, size, crew start and counts before a fresh allocation; Rows,
            /// MaxColumns, NumIndices and colsPerRow are left for CalcDimensions to overwrite.
            /// </summary>
            public void Clear()
            {
                CenterFrontY = CenterFrontX = 0f;
                Width = Depth = 0f;
                FirstCrewRow = int.MaxValue;
                for (int i = 0; i < ElementCounts.Length; i++)
                    ElementCounts[i] = 0;
            }
                
            /// <summary>
            /// Position of a local slot relative to the formation. Engine rows step back by
            /// SpacingY per row, and columns fan out from the centre alternately: columns 0, 1, 2,
            /// 3, 4 sit at 0, -1, +1, -2, +2 times SpacingX. When the first row has an even count,
            /// every row shifts by half a spacing so that row is centred; with 4 columns the slots
            /// become 0.5, -0.5, 1.5, -1.5.
            /// </summary>
            public Vector2 GetGlobalOffset(int row, int col)
            {
                float xpos, ypos;
                if (row < FirstCrewRow)
                {

                    ypos = -row * Template.SpacingY;
                    int sign = col.IsEven() ? 1 : -1;
                    xpos = (col + 1) / 2 * Template.SpacingX * sign;
                    if(colsPerRow[0].IsEven())
                        xpos += Template.SpacingX/2f;


                    // jitter
                    int idash = jitterBase + (row + 1) * (row + 1) + (col + 1) * (col + 1);
                    // Jitter is fixed per slot: jitterBase + (row+1)^2 + (col+1)^2 is split into
                    // its low three bits for x and the next three bits for y, each 0 to 7. The x
                    // jitter is centred, running from -3.5 to +3.5 times xJitter; the y jitter
                    // only adds 0 to 7 times yJitter.
                    int jx = idash & 7;
                    int jy = (idash & (7 << 3)) >> 3;
                    xpos += ((float)jx - 3.5f) * xJitter;
                    ypos += (float)jy * yJitter;

                }
                else
                {
                    // A crew row stands for one engine. The crew row number is that engine's order
                    // within the engine rows, which is turned back into the engine's row and
                    // column using the first row's width: with 4 per row, ordinal 5 is row 1,
                    // column 1. The crew column picks the crew position whose bone offset (x, and
                    // z used as y) is added to the engine's position.
                    int crewRow = row - FirstCrewRow;
                    int row2 = crewRow / colsPerRow[0];
                    int col2 = crewRow % colsPerRow[0];
                    Vector2 helper = GetGlobalOffset(row2, col2);
                    var offs = Template.CrewPositions[col].Offset;
                    ypos = helper.y + offs.z;
                    xpos = helper.x + offs.x;
                }
                xpos += CenterFrontX;
                ypos += CenterFrontY;
               
                return new Vector2(xpos, ypos);
            }

            /// <summary>
            /// The column is a local crew column, used directly as an index into the template's
            /// crew positions.
            /// </summary>
            public MultiBlockTemplate.CrewPosition GetCrewPositionData(int col)
            {
                return Template.CrewPositions[col];
            }

            /// <summary>
            /// Engine rows face 0; crew slots take the facing derived from their crew position's
            /// bone rotation.
            /// </summary>
            public float GetFacing(byte row, byte col)
            {
                if (row < FirstCrewRow)
                    return 0;
                
                return Template.CrewPositions[col].Facing;
            }

            /// <summary>
            /// Index of a local slot in IndexPositions: the columns of all earlier rows plus the
            /// column plus FirstIndex. With colsPerRow {4, 2, 3, ...}, row 2 column 1 gives 4 + 2 +
            /// 1 = 7 past FirstIndex, matching the row-major order that SetIndexPositions fills in.
            /// </summary>
            public int GetIndex(int row, int col)
            {
                int index = 0;
                for (int r = 0; r < row; r++)
                    index += colsPerRow[r];

                return index + col + FirstIndex;
            }

            public int ColumnsInRow(int r)
            {
                return colsPerRow[r];
            }

            /// <summary>
            /// For an engine slot, returns the global indices of every crew slot in that engine's
            /// crew row. The engine's local index (engine rows are numbered first) plus
            /// FirstCrewRow gives the crew row; in the example, engine row 1 column 0 has local
            /// index 4 and crew row 6.
            /// </summary>
            public int[] GetCrewOffsets(byte r, byte c)
            {
                int engineIndex = GetIndex(r, c) - FirstIndex;
                int localCrewRow = engineIndex + FirstCrewRow;
                int numEngines = colsPerRow[localCrewRow];
                var offsets = new int[numEngines];
                for (int i = 0; i < numEngines; i++)
                    offsets[i] = GetIndex((byte)localCrewRow, (byte)i);
                return offsets;
            }

            internal bool IsCrewElement(int et)
            {
                return numCrewElementsPerEngine[et] > 0;
            }
            /// <summary>
            /// First crew column used by element type et: the sum of the crew position counts of
            /// all lower element types, so each type's crew columns form one contiguous run in
            /// element-index order.
            /// </summary>
            internal int FirstCrewColForElement(int et)
            {
                int num = 0;
                for (int i = 0; i < et; i++)
                    num += numCrewElementsPerEngine[i];
                return num;
            }

            internal int CrewPerEngine(int et)
            {
                return numCrewElementsPerEngine[et];
            }
        }

        /// <summary>
        /// Blocks in template order; created once and reused, with counts and layout refreshed by
        /// ResetSubblocks.
        /// </summary>
        List<SubBlock> subBlocks;
        // assigns each Row to the sub block it lies within and is also used
        // for determining the offset from the formation center
        SubBlock[] rowToSubBlock;

        public MultiBlockFormation(UnitType ut, int[] elementCounts) : base (ut, elementCounts)
        {
            SetDimensions(elementCounts);
        }

        /// <summary>
        /// Returns, per element type, a [count, 2] array holding the global row and column of each
        /// element. Engine types fill each block's rows in order, and the per-block cursor kept in
        /// elRowCol lets a later element type continue where an earlier one stopped in the same
        /// block. Crew types start at the block's first crew row and their own column run, moving
        /// to the next crew row after CrewPerEngine columns: a run starting at column 1 with 2 per
        /// engine places 3 crew at (crew row, 1), (crew row, 2) and (crew row + 1, 1).
        /// </summary>
        public override byte[][,] AllocateRowsAndColumns(int[] elementCounts)
        {
            ResetSubblocks(elementCounts);

            var res = new byte[elementCounts.Length][,];// Rows,Columns
            int blocks = subBlocks.Count;

            // row,col
            byte[] elRowCol = new byte[blocks * 2];
            for (int i = 0; i < elementCounts.Length; i++)
            {
                res[i] = new byte[elementCounts[i], 2];
                // indexInRowCol runs across all blocks, so the elements of one type are listed
                // block after block.
                int indexInRowCol = 0;
                for (int b = 0; b < blocks; b++)
                {
                    var block = subBlocks[b];
                    // need to return an array of block position OFFSETTED by FirstRow

                    byte row = elRowCol[b * 2];
                    byte col = elRowCol[b * 2 + 1];
                    if (block.IsCrewElement(i))
                    {
                        int rowc = block.FirstCrewRow;
                        int colc = block.FirstCrewColForElement(i);
                        int neededCol = colc + block.CrewPerEngine(i);
                        for (int c = 0; c < block.NumElements(i); c++)
                        {
                            if (colc >= neededCol)
                            {
                                colc = block.FirstCrewColForElement(i);
                                rowc++;
                            }
                            // Local positions become global by adding the block's row and column
                            // offsets, cast to byte.
                            res[i][indexInRowCol, 0] = (byte)(rowc + block.RowOffset);
                            res[i][indexInRowCol, 1] = (byte)(colc + block.ColOffset);
                            indexInRowCol++;
                            colc++;
                        }
                    }
                    else
                    {
                        for (int c = 0; c < block.NumElements(i); c++)
                        {
                            if (col >= block.ColumnsInRow(row))
                            {
                                col = 0;
                                row++;
                            }
                            res[i][indexInRowCol, 0] = (byte)(row + block.RowOffset);
                            res[i][indexInRowCol, 1] = (byte)(col + block.ColOffset);
                            indexInRowCol++;
                            col++;
                        }
                    }
                    elRowCol[b * 2] = row;
                    elRowCol[b * 2 + 1] = col;
                }
            }
            return res;
        }

        /// <summary>
        /// Finds the owning block from the global row, converts both coordinates to that block's
        /// local ones and returns its position.
        /// </summary>
        public override Vector2 GetOffset(int row, int col)
        {
            var block = rowToSubBlock[row];
            row -= block.RowOffset;
            col -= block.ColOffset;
            return block.GetGlobalOffset(row, col);
        }

        /// <summary>
        /// Same global-to-local mapping as GetOffset, returning the slot's facing instead.
        /// </summary>
        public override float GetFacing(byte row, byte col)
        {
            var block = rowToSubBlock[row];
            row -= block.RowOffset;
            col -= block.ColOffset;
            return block.GetFacing(row, col);
        }

        /// <summary>
        /// Only the column is adjusted once the block is known, since it indexes that block's crew
        /// positions directly.
        /// </summary>
        public MultiBlockTemplate.CrewPosition GetCrewPositionData(int row, int col)
        {
            var block = rowToSubBlock[row];
            col -= block.ColOffset;
            return block.GetCrewPositionData(col);
        }
        
        public override int GetIndex(byte row, byte col)
        {
            var block = rowToSubBlock[row];
            var relativeRow = row - block.RowOffset;
            var relativeCol = col - block.ColOffset;

            return block.GetIndex(relativeRow, relativeCol);
        }

        /// <summary>
        /// Recomputes the layout and writes one position per slot of every block, blocks in order
        /// and each block row by row, which is the order GetIndex and FirstIndex rely on. The array
        /// is reallocated only when the total slot count changes.
        /// </summary>
        public override void SetIndexPositions(int[] elementCounts)
        {
            ResetSubblocks(elementCounts);

            int indexCount = 0;
            foreach (var block in subBlocks)
                indexCount += block.NumIndices;

            // ensure the list is correct size
            if (IndexPositions == null || IndexPositions.Length != indexCount)
                IndexPositions = new Vector2[indexCount];

            int curIndexPosition = 0;
            foreach (var block in subBlocks)
            {
                for (int r = 0; r < block.Rows; r++)
                {
                    for (int c = 0; c < block.ColumnsInRow(r); c++)
                    {
                        IndexPositions[curIndexPosition++] = block.GetGlobalOffset(r, c);
                    }
                }
            }
        }
        public override int ExpectedNumMarkerElementPositions() { return 1; }

        /// <summary>
        /// Reports a single position marker element, at row 0, column 0.
        /// </summary>
        public override List<Pair<int, int>> GetPositionMarkerElementPositions()
        {
            var res = new List<Pair<int, int>>();
            res.Add(new Pair<int, int>(0, 0));
            MyDebug.Assert(res.Count == ExpectedNumMarkerElementPositions(), "Num marker element positions does not match expected number in multi-block formation");
            return res;
        }

        /// <summary>
        /// Width and Depth are the bounding box of all placed blocks. Rows is the sum of the block
        /// rows and Columns the sum of the block widths, because each block gets its own column
        /// range.
        /// </summary>
        public override void SetDimensions(int[] elementCounts)
        {
            ResetSubblocks(elementCounts);
            Vector2 extents = GetDimensionsFromBlocks(subBlocks);
            Width = extents.x;
            Depth = extents.y;
            Rows = Columns = 0;
            foreach (var block in subBlocks)
            {
                Rows += block.Rows;
                Columns += block.MaxColumns;
            }
        }

        /// <summary>
        /// Returns the overall bounding depth of the blocks.
        /// </summary>
        public override float FirstToLastRowDist()
        {
            return Depth;
        }

        /// <summary>
        /// Global-to-local form of SubBlock.GetCrewOffsets; the returned indices are already global
        /// because the block adds its FirstIndex.
        /// </summary>
        public int[] GetCrewOffsets(byte r, byte c)
        {
            // block
            var block = rowToSubBlock[r];
            // rows and cols local to the block
            r -= block.RowOffset;
            c -= block.ColOffset;
            return block.GetCrewOffsets(r, c);
        }

        /// <summary>
        /// Measures a formation for the given counts without an instance, using fresh blocks.
        /// Allocation, sizing and anchoring run as in ResetSubblocks; x and z then come from the
        /// block bounding box and y from FindMaxElementDimensions. Row and column offsets are not
        /// set, because only the extents are needed.
        /// </summary>
        public static Vector3 GetDimension(UnitType ut, int[] elementCounts)
        {
            var blocks = CreateSubBlocks(ut);

            AllocateElementsToSubBlocks(ut, elementCounts, blocks);

            foreach (var block in blocks)
                block.CalcDimensions(ut);

            // calc sub block positions
            foreach (var block in blocks)
            {
                // Blocks are positioned in list order, so an anchor later in the list is still at
                // its cleared origin when it is read.
                if (block.Template.AnchorBlock != -1)
                    block.SetPosition(blocks[block.Template.AnchorBlock]);
            }

            var dim2 = GetDimensionsFromBlocks(blocks);
            Vector3 maxElement = FindMaxElementDimensions(ut, elementCounts);

            return new Vector3(dim2.x, maxElement.y, dim2.y);
        }

        /// <summary>
        /// Rebuilds the layout for the given counts, in an order that matters. Counts come first,
        /// then CalcDimensions, because SetPosition reads widths and depths. Positions follow, then
        /// offsets, and last rowToSubBlock, which needs the summed Rows.
        /// </summary>
        void ResetSubblocks(int[] elementCounts)
        {
            if(subBlocks == null)
                subBlocks = CreateSubBlocks(unitType);
            
            AllocateElementsToSubBlocks(unitType, elementCounts, subBlocks);

            foreach (var block in subBlocks)
                block.CalcDimensions(unitType);

            Rows = 0;
            Columns = 0;
            // calc sub block positions
            foreach (var block in subBlocks)
            {
                if (block.Template.AnchorBlock != -1)
                    block.SetPosition(subBlocks[block.Template.AnchorBlock]);

                Rows += block.Rows;
                Columns += block.MaxColumns;
            }
            SetBlockRowAndColOffsets(subBlocks);

            // One entry per global row, so any global row resolves to its block with a single
            // lookup.
            rowToSubBlock = new SubBlock[Rows];
            int curRow = 0;
            foreach (var block in subBlocks)
            {
                for (int r = 0; r < block.Rows; r++)
                    rowToSubBlock[curRow++] = block;
            }
        }

        /// <summary>
        /// Bounding box of the blocks: x spans each centre plus and minus half its width, and y
        /// spans from each front to front plus depth. Blocks of width 8 at x 0 and width 6 at x 10
        /// cover -4 to 13, a width of 17. With no blocks, both differences overflow to negative
        /// infinity.
        /// </summary>
        static Vector2 GetDimensionsFromBlocks(List<SubBlock> blocks)
        {
            // find min y and max x,z
            float minx = float.MaxValue;
            float maxx = float.MinValue;
            float miny = float.MaxValue;
            float maxy = float.MinValue;

            foreach (var block in blocks)
            {
                float xmin = block.CenterFrontX - block.Width / 2f;
                if (xmin < minx)
                    minx = xmin;
                float xmax = xmin + block.Width;
                if (xmax > maxx)
                    maxx = xmax;

                if (block.CenterFrontY < miny)
                    miny = block.CenterFrontY;
                float ymax = block.CenterFrontY + block.Depth;
                if (ymax > maxy)
                    maxy = ymax;
            }

            float xsize = maxx - minx;
            float ysize = maxy - miny;

            return new Vector2(xsize, ysize);
        }

        static void CalculateNumRowsAndColumns(int totalElements, int preferredDepth, out int numRows, out int numCols)
        {
            numRows = 1;
            numCols = totalElements; //  this could be uneven too
        }

        /// <summary>
        /// Creates one SubBlock per template block, in template order, so AnchorBlock values index
        /// this list.
        /// </summary>
        static List<SubBlock> CreateSubBlocks(UnitType ut)
        {
            MultiBlockTemplate temp = ut.FormationTemplate;
            List<SubBlock> blocks = new List<SubBlock>(temp.Blocks.Count);
            foreach (var block in temp.Blocks)
            {
                SubBlock sb = new SubBlock(ut, block);
                blocks.Add(sb);
            }
            return blocks;
        }

        // divides the elements between the sub blocks that accept them, along with their crew
        static void AllocateElementsToSubBlocks(UnitType ut, int[] elementCounts, List<SubBlock> blocks)
        {
            // to ensure reentrant under multiple calls, reset subBlocks
            foreach (var block in blocks)
                block.Clear();

            // track how many currently assigned in case more than one assignment-per-element-type is set
            int[] elementsLeft = new int[elementCounts.Length];
            for (int i = 0; i < elementCounts.Length; i++)
                elementsLeft[i] = elementCounts[i];

            // for each element type (i)
            // assign to subblocks containing matching element type index (j)
            for (int elementIndex = 0; elementIndex < elementCounts.Length; elementIndex++)
            {
                // Crew types that AssignCrew already used up while their engines were placed reach
                // zero here and are skipped.
                if (elementsLeft[elementIndex] == 0)
                    continue;

                // sub blocks which contain element type
                // parallel arrays: SubBlocks -> Weights
                List<SubBlock> containingSubBlocks = new List<SubBlock>();
                List<float> subBlockWeights = new List<float>();

                foreach (var block in blocks)
                {
                    // Only the first matching entry in a block's ElementIndices counts, and its
                    // weight comes from the same position in the parallel ElementWeights list.
                    int idx = block.Template.ElementIndices.IndexOf(elementIndex);
                    if (idx != -1)
                    {
                        containingSubBlocks.Add(block);
                        subBlockWeights.Add(block.Template.ElementWeights[idx]);
                    }
                }

                MyDebug.Assert(containingSubBlocks.Count > 0, "Units", "No suitable block in formation for element index " + elementIndex + " in " + ut.ID);

                // if only one sub block contains the type, lucky for everybody!
                if (containingSubBlocks.Count == 1)
                {
                    int num = elementsLeft[elementIndex];
                    containingSubBlocks[0].AddElements(elementIndex, num);
                    elementsLeft[elementIndex] = 0;
                    // also asign crew
                    AssignCrew(containingSubBlocks[0], elementsLeft, num);
                    continue;
                }
                // At least one sub block contains the type, and so do others
                // divide elements between the sub blocks containing the type
                // because element assignment to a sub block is exclusive, the 
                // assigned type to a subblock is depedendent on which element types
                // respectively precede it in the list. Say if 2 sub blocks are a formation
                // and the second block can contain one of two element types, it might get
                // last pick, and may get the entirety of the second Element in the block. 

                int allEls = elementsLeft[elementIndex];
                // Worked split: 10 elements with weights 1 and 2 give floor(10/3) = 3 and
                // floor(20/3) = 6. The one left over is dealt from the first block, ending at 4
                // and 6.
                int startEls = allEls;
                float totalWeight = 0f;
                for (int i = 0; i < subBlockWeights.Count; i++)
                    totalWeight += subBlockWeights[i];

                // first divide the elements up as per weighting, rounding down because we need at least one element left to
                // assign to every sub block
                for (int j = 0; j < containingSubBlocks.Count; j++)
                {
                    float num = subBlockWeights[j] / totalWeight;
                    int amount = (int)Mathf.Floor(num * startEls);
                    containingSubBlocks[j].AddElements(elementIndex, amount);
                    elementsLeft[elementIndex] -= amount;
                    allEls -= amount;
                    // also assign crew
                    AssignCrew(containingSubBlocks[j], elementsLeft, amount);
                }

                // now deal element number with one element at a time until there are none left
                int curBlockIndex = 0;
                // Every block that receives an element also gets that element's crew, so crew stay
                // in proportion to the engines in each block.
                while (allEls > 0)
                {
                    containingSubBlocks[curBlockIndex].AddElement(elementIndex);
                    elementsLeft[elementIndex]--;
                    allEls--;
                    // also assign crew
                    AssignCrew(containingSubBlocks[curBlockIndex], elementsLeft, 1);

                    curBlockIndex++;
                    if (curBlockIndex >= containingSubBlocks.Count)
                        curBlockIndex = 0;
                }
            }
        }

        /// <summary>
        /// For each crew position of the block, adds num crew of that position's element type,
        /// capped by what is left of that type. With 4 engines, two crew positions of one type and
        /// 5 crew left, the first position takes 4 and the second the last 1.
        /// </summary>
        static void AssignCrew(SubBlock subBlock, int[] elementsLeft, int num)
        {
            // assign crew
            var crewpos = subBlock.Template.CrewPositions;
            foreach (var crewpositionData in crewpos)
            {
                int elIndex = crewpositionData.ElementIndex;
                int assignment = num;
                if (assignment > elementsLeft[elIndex])
                    assignment = elementsLeft[elIndex];
                if (assignment == 0)
                    continue;
                subBlock.AddElements(elIndex, assignment);
                elementsLeft[elIndex] -= assignment;
            }
        }

        /// <summary>
        /// Stacks the blocks in list order: each gets the next free rows, columns and index range,
        /// so global ranges never overlap. Row and column offsets are bytes, holding 0 to 255.
        /// </summary>
        static void SetBlockRowAndColOffsets(List<SubBlock> blocks)
        {
            byte r = 0;
            byte c = 0;
            int firstIndex = 0;

            foreach (var block in blocks)
            {
                block.RowOffset = r;
                block.ColOffset = c;
                block.FirstIndex = firstIndex;
                r += block.Rows;
                c += block.MaxColumns;
                firstIndex += block.NumIndices;
            }
        }
    }
}
