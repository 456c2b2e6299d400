using System.Collections.Generic;
using Irrelevant.Assets.Scripts.CoreGame.Battle.Control;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame.Battle
{
    /// <summary>
    /// Battle geometry: firing arcs, the sides of a unit to attack from, and turns to face a
    /// target. Facings are compass degrees (0 = north, clockwise, as in GameUtils); angles relative
    /// to a facing are positive to the right and negative to the left.
    /// </summary>
    public static class BattleUtils
    {
        /// <summary>
        /// Edge-to-edge distance within which a unit holds the side of another that it stands by.
        /// </summary>
        const float SideHoldingDistance = 10f;

        /// <summary>
        /// Sides of the target unit that face the attacker and so can be attacked without going
        /// round the unit: one side when the attacker is square on, two otherwise.
        /// </summary>
        public static DirBits CalcPossibleAttackDirs(BattleUnit attacker, BattleUnit target)
        {
            float bearing = BearingFromUnit(target.Unit, attacker.Unit.WorldPos2);
            DirBits dirs = DirBits.None;
            if (Mathf.Abs(bearing) < 90f) dirs |= DirBits.Front;
            if (Mathf.Abs(bearing) > 90f) dirs |= DirBits.Rear;
            if (bearing > 0f && bearing < 180f) dirs |= DirBits.Right;
            if (bearing < 0f) dirs |= DirBits.Left;
            return dirs;
        }

        public static int CountDirections(DirBits dirs)
        {
            int count = 0;
            for (int bits = (int)(dirs & DirBits.All); bits != 0; bits >>= 1)
                count += bits & 1;
            return count;
        }

        /// <summary>
        /// Sides of the target that none of the given units (other than the target, and only
        /// those on the field) stands by. A unit holds the side it would attack from, with the
        /// same split as ElementHelper.GetAttackDirectionRelativeToDefender: within 75 degrees of
        /// the target's facing is the front, beyond 125 the rear.
        /// </summary>
        public static DirBits FindAttackableSides(BattleUnit target, List<BattleUnit> units)
        {
            GameUnit t = target.Unit;
            DirBits free = DirBits.All;
            foreach (BattleUnit bu in units)
            {
                GameUnit u = bu.Unit;
                if (bu == target || !u.OnSoldierGrid) continue;
                float reach = (UnitSize(t) + UnitSize(u)) * 0.5f + SideHoldingDistance;
                if ((u.WorldPos2 - t.WorldPos2).sqrMagnitude > reach * reach) continue;

                float bearing = BearingFromUnit(t, u.WorldPos2);
                if (Mathf.Abs(bearing) < 75f) free &= ~DirBits.Front;
                else if (Mathf.Abs(bearing) > 125f) free &= ~DirBits.Rear;
                else if (bearing < 0f) free &= ~DirBits.Left;
                else free &= ~DirBits.Right;
            }
            return free;
        }

        /// <summary>
        /// Signed turn, in degrees, that brings the facing onto the nearest edge of the target's
        /// circle; 0 when the facing already points at some part of it.
        /// </summary>
        public static float MinTurnToFace(Vector2 targetPos, float targetRadius, Vector2 pos, float facing)
        {
            float left, right;
            GetTargetAngleCoverage(targetPos, targetRadius, pos, facing, out left, out right);
            if (left > 0f) return left;
            if (right < 0f) return right;
            return 0f;
        }

        public static bool PointInFiringArc(Vector3 point, Vector2 firingPos, float facing, float halfArcDegrees)
        {
            float pointFacing = GameUtils.Vec2ToFacing(GameUtils.ToPos2(point) - firingPos);
            return Mathf.Abs(Mathf.DeltaAngle(facing, pointFacing)) <= halfArcDegrees;
        }

        /// <summary>
        /// True when any part of the target's frontage, taken as a circle of half its formation
        /// width, lies within the arc.
        /// </summary>
        public static bool TargetUnitInFiringArc(GameUnit target, Vector2 firingPos, float facing, float halfArcDegrees)
        {
            float left, right;
            GetTargetAngleCoverage(target.WorldPos2, target.FormationWidth * 0.5f, firingPos, facing, out left, out right);
            return left <= halfArcDegrees && right >= -halfArcDegrees;
        }

        /// <summary>
        /// Angles, relative to the attacker's facing, of the left and right edges of the target's
        /// circle as the attacker sees it. A target the attacker stands within covers 90 degrees
        /// either side of its direction.
        /// </summary>
        public static void GetTargetAngleCoverage(Vector2 targetPos, float targetRadius, Vector2 attackerPos, float attackerFacing, out float left, out float right)
        {
            Vector2 toTarget = targetPos - attackerPos;
            float dist = toTarget.magnitude;
            float centre = Mathf.DeltaAngle(attackerFacing, GameUtils.Vec2ToFacing(toTarget));
            float halfWidth = dist > targetRadius ? Mathf.Asin(targetRadius / dist) * Mathf.Rad2Deg : 90f;
            left = centre - halfWidth;
            right = centre + halfWidth;
        }

        /// <summary>
        /// Direction of the point as seen from the unit, relative to the unit's facing, in -180..180.
        /// </summary>
        static float BearingFromUnit(GameUnit unit, Vector2 point)
        {
            return Mathf.DeltaAngle(unit.Facing, GameUtils.Vec2ToFacing(point - unit.WorldPos2));
        }

        static float UnitSize(GameUnit unit)
        {
            return Mathf.Max(unit.FormationWidth, unit.FormationDepth);
        }
    }
}
