/*
 * Defines the grid contract that block-style formations share: slot allocation, slot-to-index
 * mapping, jittered local offsets and marker slots, plus grid size and footprint. SetDimensions
 * sets Rows, Columns and the sizes. SetIndexPositions then caches one offset per slot in row-major
 * order, GetPosition reads that cache through GetIndex, and ReleaseIndexPositions drops it, so
 * reads must fall between those two calls. Jitter settings are drawn once per formation from the
 * game's random source, which keeps each slot's offset stable. Static helpers pick the formation
 * class for a unit type and estimate its footprint.
 */
using System;
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Debugging;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using UnityEngine;


namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl {
    public abstract class Formation {
        protected UnitType unitType;
        protected float maxElementWidth;
        protected float maxElementDepth;
        protected float maxElementHeight;
        protected float xSpacing;
        protected float ySpacing;
        /// <summary>
        /// Random value mixed into each slot's jitter, drawn in GetJitterSettings.
        /// </summary>
        protected int jitterBase;
        protected float xJitter;
        protected float yJitter;

        public enum FormationStyle { Standard, Packed }

        public byte Columns { get; protected set; }
        public byte Rows { get; protected set; }
        /// <summary>
        /// Filled slots in the back row; equals Columns when that row is full.
        /// </summary>
        public byte NumInLastRow { get; protected set; }
        public float Width { get; protected set; }
        public float Depth { get; protected set; }

        /// <summary>
        /// One offset per slot in row-major order; null outside a SetIndexPositions and
        /// ReleaseIndexPositions pair.
        /// </summary>
        public Vector2[] IndexPositions { get; protected set; }

        protected Formation(UnitType ut, int[] elementCounts) {
            unitType = ut;
            xSpacing = ut.SpacingX;
            ySpacing = ut.SpacingY;
            GetJitterSettings(ut.Forming, ut.SpacingX, ut.SpacingY, out jitterBase, out xJitter, out yJitter);
        }

        //  1st dim is element type, 2nd is element index within that type, [n, 0] = row, [n, 1] = col
        public abstract byte[][,] AllocateRowsAndColumns(int[] elementCounts);

        public abstract int GetIndex(byte row, byte col);

        public abstract Vector2 GetOffset(int row, int col);

        public abstract int ExpectedNumMarkerElementPositions();

        public abstract List<Pair<int, int>> GetPositionMarkerElementPositions();

        public abstract void SetDimensions(int[] elementCounts);

        public abstract float FirstToLastRowDist();

        /// <summary>
        /// Builds offsets for the whole Rows by Columns grid and does not read elementCounts. The
        /// array is reused while its size still matches.
        /// </summary>
        public virtual void SetIndexPositions(int[] elementCounts) {
            int size = Rows * Columns;
            if(IndexPositions == null || IndexPositions.Length != size) {
                IndexPositions = new Vector2[size];
            }
            int counter = 0;
            for(int row = 0; row < Rows; row++) {
                for(int col = 0; col < Columns; col++) {
                    IndexPositions[counter++] = GetOffset(row, col);
                }
            }
        }

        public virtual Vector2 GetPosition(byte row, byte col) {
            int index = GetIndex(row, col);
            // An index beyond the grid is logged, and slot 0's offset is returned instead.
            if(index >= IndexPositions.Length) {
                MyDebug.Error("Units", "Index position out of range. Row col, index " + row + " " + col + " " + index);
                return IndexPositions[0];
            }
            return IndexPositions[index];
        }

        /// <summary>
        /// Zero means the element faces the same way as the unit; callers combine this value with
        /// the unit facing through GameUtils.AdjustFacing.
        /// </summary>
        public virtual float GetFacing(byte row, byte col) {
            return 0; 
        }

        public virtual void ReleaseIndexPositions() {
            IndexPositions = null;
        }

        /// <summary>
        /// Rotates the slot offset about the origin by the negated unit facing, then adds the unit
        /// position.
        /// </summary>
        public Vector2 CalculatePosition(Vector2 unitPos, float unitFacing, int row, int col, int elementTypeIndex) {
            Vector2 gunitPos = GetOffset(row, col);
            float q = -unitFacing;
            Vector2 elPos = GameUtils.RotateAboutPoint2DDegrees(gunitPos, Vector2.zero, q);
            return elPos + unitPos;
        }

        /// <summary>
        /// Builds an axis-aligned box around the rotated footprint, whose front edge is centred on
        /// worldPos and which is rotated by facing. Vertical bounds come from terrain height at the
        /// four corners, running from the lowest height up to the highest plus maxElementHeight.
        /// </summary>
        internal Bounds GetRotatedBounds(Vector3 worldPos, float facing) {
            var corners = new Vector3[4];
            corners[0] = new Vector3(-Width / 2, 0, 0);
            corners[1] = new Vector3(Width / 2, 0, 0);
            // Depth is added toward -z, matching rows laid out toward -y, so this box points the
            // same way as the row offsets.
            corners[2] = new Vector3(-Width / 2, 0, -Depth);
            corners[3] = new Vector3(Width / 2, 0, -Depth);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Quaternion q = Quaternion.Euler(0, facing, 0);
            for(int i = 0; i < 4; i++) {
                Vector3 v = q * corners[i];
                v += worldPos;
                float height = HeightMapManager.GetHeightAtPoint(v.x, v.z);
                if(v.x < min.x) min.x = v.x;
                if(v.z < min.z) min.z = v.z;
                if(v.x > max.x) max.x = v.x;
                if(v.z > max.z) max.z = v.z;
                if(height < min.y) min.y = height;
                if(height + maxElementHeight > max.y) max.y = height + maxElementHeight;
            }
            Vector3 c = (min + max) / 2;
            Vector3 d = max - min;
            return new Bounds(c, d);
        }

        /// <summary>
        /// MultiBlock unit types always get a MultiBlockFormation. Other types get a BlockFormation
        /// for Standard, and a PackedBlockFormation capped at maxWidth for Packed.
        /// </summary>
        public static Formation CreateFormation(UnitType ut, int[] elementCounts, FormationStyle formationStyle, float maxWidth) {
            if(formationStyle == FormationStyle.Standard) {
                if(ut.Formation == UnitType.FormationStyle.MultiBlock) return new MultiBlockFormation(ut, elementCounts);
                else return new BlockFormation(ut, elementCounts);
            } else {
                if(ut.Formation == UnitType.FormationStyle.MultiBlock) return new MultiBlockFormation(ut, elementCounts);
                else return new PackedBlockFormation(ut, elementCounts, maxWidth);
            }
        }

        public static Vector3 GetDimension(UnitType ut, int[] elementCounts) {
            if (ut.Formation == UnitType.FormationStyle.MultiBlock) return MultiBlockFormation.GetDimension(ut, elementCounts);
            else return BlockFormation.GetDimension(ut, elementCounts);
        }

        /// <summary>
        /// Takes the largest width, height and depth over element types with a nonzero count,
        /// returned as width, height and depth in x, y and z. If every count is zero, width and
        /// depth stay at float.MinValue and height stays at 0.
        /// </summary>
        public static Vector3 FindMaxElementDimensions(UnitType ut, int[] elementCounts) {
            float maxW = float.MinValue;
            float maxD = float.MinValue;
            float maxH = 0;
            for(int i = 0; i < ut.Elements.Count; i++) {
                if(elementCounts[i] == 0) continue;
                UnitType.Element el = ut.Elements[i];
                if(el.Width > maxW) maxW = el.Width;
                if(el.Depth > maxD) maxD = el.Depth;
                if(el.Height > maxH) maxH = el.Height;
            }
            return new Vector3(maxW, maxH, maxD);
        }

        protected static void GetJitterSettings(UnitType.FormingStyle forming, float spacingX, float spacingY,
                                              out int jitterBase,
                                              out float xJitter, out float yJitter) {
            // Each call draws a fresh value from GameRandom. Base jitter is 4% of sideways spacing
            // and 3% of forward spacing: SpacingX 1 gives xJitter 0.04, so BlockFormation's x
            // jitter spans ±0.14. Forming styles other than the three below keep these base
            // values.
            jitterBase = (int) GameController.GameRandom.Next();
            xJitter = spacingX * 0.04f;
            yJitter = spacingY * 0.03f;
            // PoorlyFormed is the loosest setting (1.5x sideways, 2x forward), WellFormed is half, and Mob
            // is 2x sideways and 4x forward.
            if(forming == UnitType.FormingStyle.PoorlyFormed) {
                xJitter *= 1.5f;
                yJitter *= 2;
            } else if(forming == UnitType.FormingStyle.WellFormed) {
                xJitter *= 0.5f;
                yJitter *= 0.5f;
            } else if(forming == UnitType.FormingStyle.Mob) {
                xJitter *= 2f;
                yJitter *= 4f;
            }
        }

        /// <summary>
        /// Caches the largest element sizes for use by SetDimensions and the bounds calculation.
        /// </summary>
        protected void FindMaxElementDimensions(int[] elementCounts) {
            Vector3 maxDims = FindMaxElementDimensions(unitType, elementCounts);
            maxElementWidth = maxDims.x;
            maxElementHeight = maxDims.y;
            maxElementDepth = maxDims.z;
        }
    }
}
