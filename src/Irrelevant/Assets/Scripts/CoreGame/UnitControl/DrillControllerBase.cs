/*
 * Holds a unit's formation and the movement orders that all drill controllers share, leaving slot
 * layout, turning and wheeling to subclasses. Each order follows the same pattern:
 * GetElementPositionsAt gives positions for a target, and each live element is told to move.
 * SetMarkerElements then picks the elements standing in the formation's marker slots, and
 * MarkerElementOffsets records where each of them sits relative to the unit. The two marker lists
 * are kept in the same order, so offset n belongs to marker n.
 */
using System.Collections.Generic;
using Irrelevant.Assets.Scripts.Animation;
using Irrelevant.Assets.Scripts.CoreGame.ElementControl;
using Irrelevant.Assets.Scripts.CoreTypes;
using Irrelevant.Assets.Scripts.Terrain;
using Neutronium;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.UnitControl {
    internal abstract class DrillControllerBase {
        /// <summary>
        /// Live elements standing in a slot the formation lists as a marker slot; there are fewer
        /// than expected when such a slot is empty.
        /// </summary>
        public readonly List<ElementController> PositionMarkerElements = new List<ElementController>();
        public readonly List<Vector2> MarkerElementOffsets = new List<Vector2>();
        /// <summary>
        /// Replaced whole by OnFormationChanged and ChangeFormation.
        /// </summary>
        public Formation Formation;
        /// <summary>
        /// Copied from the formation only by SetDimensions.
        /// </summary>
        public float Width;
        public float Depth;
        public float MaxFormationWidth;
        public Formation.FormationStyle FormationStyle;
        protected readonly GameUnit gameUnit;
        /// <summary>
        /// Holds the unit's own array, so entries are indexed the same way as in GameUnit.
        /// </summary>
        protected readonly ElementController[] Elements;
        protected readonly UnitType UnitType;

        /// <summary>
        /// The formation is created from the full element counts; ResetFormation or SetDimensions
        /// later resizes it to live counts.
        /// </summary>
        public DrillControllerBase(GameUnit gu) {
            gameUnit = gu;
            Elements = gu.Elements;
            UnitType = gu.UnitType;
            OnFormationChanged();
        }

        public virtual void OnRelease() {
        }

        internal virtual void SetDimensions() {
            Formation.SetDimensions(gameUnit.LiveElementCounts);
            Width = Formation.Width;
            Depth = Formation.Depth;
        }

        internal virtual Bounds GetRotatedBounds() {
            Bounds b = Formation.GetRotatedBounds(gameUnit.WorldPos, gameUnit.Facing);
            return b;
        }

        /// <summary>
        /// A zero maximum width selects the standard block layout, and any other value selects the
        /// packed layout limited to that width. Multi-block unit types get a multi-block formation
        /// either way.
        /// </summary>
        public void OnFormationChanged() {
            FormationStyle = gameUnit.MaxFormationWidth == 0
                                 ? Formation.FormationStyle.Standard
                                 : Formation.FormationStyle.Packed;
            MaxFormationWidth = gameUnit.MaxFormationWidth;
            Formation = Formation.CreateFormation(gameUnit.UnitType, gameUnit.ElementCounts,
                                                  FormationStyle, MaxFormationWidth);
        }

        public abstract void LayoutFormation();

        public abstract GameUnit.Position[] GetElementPositionsAt(GameUnit.Position p);

        public virtual void OrderElementsToPosition(GameUnit.Position p, AnimSet.AnimAction speed) {
            if(Elements != null) {
                GameUnit.Position[] gamePositions = GetElementPositionsAt(p);
                foreach(int i in gameUnit.LiveElementIndices()) {
                    ElementController element = Elements[i];
                    element.BeginMoveToAction(gamePositions[i].Pos3, gamePositions[i].Facing, speed);
                }
            }
        }

        /// <summary>
        /// ResetFormation runs first so that the slots fit the current live elements before target
        /// positions are taken.
        /// </summary>
        public virtual void Flee(GameUnit.Position target) {
            if(Elements != null) {
                ResetFormation();
                GameUnit.Position[] elPositions = GetElementPositionsAt(target);
                foreach(int i in gameUnit.LiveElementIndices()) {
                    ElementController element = Elements[i];
                    element.BeginFlee(elPositions[i].Pos2, elPositions[i].Facing);
                }
            }
            SetMarkerElements();
            SetMarkerElementOffsets(target);
        }

        /// <summary>
        /// The new formation is sized from full counts, then resized to live counts by
        /// ResetFormation before the elements are sent at jog speed to their new slots.
        /// </summary>
        public void ChangeFormation(GameUnit.Position target, Formation.FormationStyle fs, float maxWidth) {
            FormationStyle = fs;
            MaxFormationWidth = maxWidth;
            Formation = Formation.CreateFormation(UnitType, gameUnit.ElementCounts, fs, maxWidth);
            ResetFormation();
            OrderElementsToPosition(target, AnimSet.AnimAction.Jog);
            SetMarkerElements();
            SetMarkerElementOffsets(target);
        }

        public abstract void ResetFormation();

        public abstract void Turn180(GameUnit.Position target);

        public abstract void Wheel(GameUnit.Position target, Vector2 pivot);

        public virtual void SetMarkerElements() {
            if(Elements != null) {
                PositionMarkerElements.Clear();
                List<Pair<int, int>> positions = Formation.GetPositionMarkerElementPositions();
                foreach(ElementController ec in gameUnit.LiveElements()) {
                    // The pair's first value is the column and its second is the row.
                    if(positions.Exists(x => x.first == ec.FormationColumn && x.second == ec.FormationRow)) {
                        PositionMarkerElements.Add(ec);
                    }
                }
            }
        }

        /// <summary>
        /// Fallback that takes the first five live elements in enumeration order regardless of
        /// slot, with offsets read straight from their formation slots.
        /// </summary>
        public virtual void AddEmergencyPositionMarkerElements() {
            PositionMarkerElements.Clear();
            foreach(ElementController ec in gameUnit.LiveElements()) {
                PositionMarkerElements.Add(ec);
                if(PositionMarkerElements.Count == 5) break;
            }
            SetMarkerElementOffsetsFromFormation();
        }

        /// <summary>
        /// Finds the live element directly behind el in the same column, or returns null if that
        /// slot is empty.
        /// </summary>
        public ElementController FindElementToReplace(ElementController el) {
            int row = el.FormationRow + 1;
            foreach(ElementController ec in gameUnit.LiveElements()) {
                if(ec.FormationRow == row && ec.FormationColumn == el.FormationColumn) return ec;
            }
            return null;
        }

        /// <summary>
        /// Expresses each marker's current position in the unit's frame: y is the distance along
        /// the facing and x the distance along its perpendicular. Element positions are 2D, with y
        /// holding world z.
        /// </summary>
        protected void SetMarkerElementOffsets() {
            MarkerElementOffsets.Clear();
            Vector2 forward = GameUtils.FacingToVec2(gameUnit.Facing);
            var sideways = new Vector2(forward.y, -forward.x);
            foreach(ElementController em in PositionMarkerElements) {
                Vector2 pos = em.Position;
                var diff = new Vector2(pos.x - gameUnit.WorldPos.x, pos.y - gameUnit.WorldPos.z);
                float y = Vector2.Dot(diff, forward);
                float x = Vector2.Dot(diff, sideways);
                MarkerElementOffsets.Add(new Vector2(x, y));
            }
        }

        /// <summary>
        /// Works like the overload above but measures each marker's TargetPos against target, so it
        /// must run after the target positions are set.
        /// </summary>
        protected void SetMarkerElementOffsets(GameUnit.Position target) {
            MarkerElementOffsets.Clear();
            Vector2 forward = GameUtils.FacingToVec2(target.Facing);
            var sideways = new Vector2(forward.y, -forward.x);
            foreach(ElementController em in PositionMarkerElements) {
                Vector2 pos = em.TargetPos;
                var diff = new Vector2(pos.x - target.Pos3.x, pos.y - target.Pos3.z);
                float y = Vector2.Dot(diff, forward);
                float x = Vector2.Dot(diff, sideways);
                MarkerElementOffsets.Add(new Vector2(x, y));
            }
        }

        /// <summary>
        /// Uses unrotated formation offsets, jitter included, without reference to the elements'
        /// actual positions.
        /// </summary>
        protected void SetMarkerElementOffsetsFromFormation() {
            MarkerElementOffsets.Clear();
            foreach(ElementController em in PositionMarkerElements) {
                Vector2 offset = Formation.GetOffset(em.FormationRow, em.FormationColumn);
                MarkerElementOffsets.Add(offset);
            }
        }
    }
}
