using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.CoreGame
{
    /// <summary>
    /// Facings are compass degrees (0 = north, clockwise); angles are math degrees (0 = +x,
    /// counterclockwise). Results keep the sign of the input, since C# % does.
    /// </summary>
    static class GameUtils
    {
        /// <summary>
        /// Return the unsigned angle between the two facings
        /// </summary>
        public static float UnsignedTurnAmount(this float fromFacing, float toFacing)
        {
            // DeltaAngle wraps, so 350 to 10 gives 20, not 340.
            float turnAmount = Mathf.DeltaAngle(fromFacing, toFacing);
            turnAmount = Mathf.Abs(turnAmount);
            return turnAmount;
        }

        public static Vector2 FacingToVec2(float Facing)
        {
            float facing_rad = Facing * Mathf.Deg2Rad;
            float sin = Mathf.Sin(facing_rad);
            float cos = Mathf.Cos(facing_rad);

            // Sin on x and cos on y makes facing 0 point along +y and facing 90 along +x.
            return new Vector2(sin, cos);
        }

        /// <summary>
        /// Convert a facing into the coresponding angle
        /// </summary>
        public static float FacingToAngle(float facing)
        {
            // Negative results are not wrapped: facing 180 gives -90.
            return (90f - facing) % 360f;
        }

        /// <summary>
        /// Convert an angle into the coresponding facing
        /// </summary>
        public static float AngleToFacing(float angle)
        {
            return (90f - angle) % 360f;
        }

        /// <summary>
        /// Return the inverse of given facing
        /// </summary>
        internal static float ReverseFacing(this float f)
        {
            // A negative input stays negative: -90 gives 90, but -270 gives -90.
            return (f + 180f) % 360f;
        }

        /// <summary>
        /// Convenenience method to add two facings together and return the normalized 
        /// facing
        /// </summary>
        internal static float AdjustFacing(float facing, float adjustment)
        {
            facing += adjustment;
            // Result lies in (-180, 180]; 270 + 0 becomes -90.
            while (facing <= -180) { facing += 360; }
            while (facing > 180) { facing -= 360; }
            return facing;
        }

        /// <summary>
        /// Converts the given facing to the nearest facing corresponding to a unity
        /// hexes direction of travel.  assuming units are aligned to one of those facings
        /// </summary>
        internal static float GetNearestHex2HexFacing(float facing)
        {
            // Negative facings are not wrapped here, so -10 floors to bucket -1 and returns -30.
            facing %= 360.0f;

            facing = Mathf.Floor(facing / 60);
            // Returns the centre of the 60-degree sector: 45 gives 30, 100 gives 90. Hex
            // directions are taken to sit at 30 + 60k.
            facing = (facing * 60) + 30;
            return facing;
        }

        /// <summary>
        /// Convenenience method to add two radian angles together and return the normalized
        /// angle 
        /// </summary>
        internal static float AdjustAngleRadians(float angle, float adjustment)
        {
            angle += adjustment;
            // Result lies in (-pi, pi].
            while (angle <= -Mathf.PI) { angle += (2 * Mathf.PI); }
            while (angle > Mathf.PI) { angle -= (2 * Mathf.PI); }
            return angle;
        }

        /// <summary>
        /// Return true if b represents a clockwise rotation from a
        /// http://stackoverflow.com/questions/13221873/determining-if-one-2d-vector-is-to-the-right-or-left-of-another
        /// </summary>
        public static bool IsClockwise(Vector2 a, Vector2 b)
        {
            // Sign of the 2D cross product; zero (parallel vectors) counts as not clockwise.
            return ((a.x * b.y) - (a.y * b.x)) < 0;
        }

        /// <summary>
        /// Convert a Vector2 to a facing where 0 is North
        /// </summary>
        public static float Vec2ToFacing(this Vector2 v)
        {
            // Atan2(y, x) is the math angle; 90 - angle turns it into a facing. Vector (1, 0)
            // gives 90, (0, -1) gives 180, (-1, 1) gives -45.
            float angle = -((Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg) - 90f) % 360f;
            return angle;
        }

        /// <summary>
        /// Convert a Vector3 to a facing where 0 is North; The Y value of this vector3
        /// is ignored 
        /// </summary>
        public static float Vec3ToFacing(Vector3 v)
        {
            // Uses the x-z ground plane, with z as north.
            float angle = -((Mathf.Atan2(v.z, v.x) * Mathf.Rad2Deg) - 90f) % 360f;
            return angle;
        }

        /// <summary>
        /// Get the facing that is the average between the two given facings
        /// http://stackoverflow.com/a/29902594
        /// </summary>
        public static float GetAverageFacing(float facing1, float facing2)
        {
            Vector2 x = FacingToVec2(facing1);
            Vector2 y = FacingToVec2(facing2);
            // Summing unit vectors averages across the 0/360 seam: 350 and 10 give 0. Opposite
            // facings sum to zero and give an arbitrary result.
            Vector2 average = x + y;
            return Vec2ToFacing(average);
        }

        /// <summary>
        /// Transform the given position about the point by the given angle
        /// </summary>
        internal static Vector2 RotateAboutPoint2DDegrees(Vector2 startPos, Vector2 pivotPoint, float angle)
        {
            float angle_rad = angle * Mathf.Deg2Rad;
            float sin = Mathf.Sin(angle_rad);
            float cos = Mathf.Cos(angle_rad);

            float tx = startPos.x - pivotPoint.x;
            float ty = startPos.y - pivotPoint.y;
            // Positive angle rotates counterclockwise in x-y, which is clockwise in facing terms.
            float newx = (cos * tx) - (sin * ty);
            float newy = (sin * tx) + (cos * ty);

            return new Vector2(newx + pivotPoint.x, newy + pivotPoint.y);
        }

        internal static Vector2 RotateAboutOrigin2DDegrees(Vector2 pos, float angle)
        {
            float angle_rad = angle * Mathf.Deg2Rad;
            float sin = Mathf.Sin(angle_rad);
            float cos = Mathf.Cos(angle_rad);

            float newx = (cos * pos.x) - (sin * pos.y);
            float newy = (sin * pos.x) + (cos * pos.y);

            return new Vector2(newx, newy);
        }

        internal static Vector2 TranslateToUnitFrame(Vector2 pos, GameUnit gu)
        {
            float facing_rad = gu.Facing * Mathf.Deg2Rad;
            float sin = Mathf.Sin(facing_rad);
            float cos = Mathf.Cos(facing_rad);

            float tx = pos.x - gu.WorldPos.x;
            // The unit's ground position is x-z, so its z pairs with pos.y.
            float ty = pos.y - gu.WorldPos.z;
            // Rotating by +facing undoes the unit's clockwise heading, so a point straight ahead
            // lands on +y.
            float newx = (cos * tx) - (sin * ty);
            float newy = (sin * tx) + (cos * ty); 

            return new Vector2(newx, newy);
        }

        internal static Vector2 TranslateToUnitFrame(Vector3 pos, GameUnit gu)
        {
            float facing_rad = gu.Facing * Mathf.Deg2Rad;
            float sin = Mathf.Sin(facing_rad);
            float cos = Mathf.Cos(facing_rad);

            float tx = pos.x - gu.WorldPos.x;
            float ty = pos.z - gu.WorldPos.z;
            float newx = (cos * tx) - (sin * ty);
            float newy = (sin * tx) + (cos * ty);

            return new Vector2(newx, newy);
        }

        internal static Vector3 AdjustTargetPosForLeading(Vector2 firingPos, Vector2 targetPos, float leadingVel, Vector2 targetVelocity)
        {
            // Single-step estimate using the present distance, not the intercept distance.
            // leadingVel of zero divides by zero.
            float time = (targetPos - firingPos).magnitude / leadingVel;
            Vector2 velocity = targetVelocity * time;
            return targetPos + velocity;
        }

        internal static Vector2 ToPos2(this Vector3 v)
        {
            return new Vector2(v.x, v.z);
        }
    }
}
