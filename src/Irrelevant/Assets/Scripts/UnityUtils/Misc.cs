/*
 * Small maths helpers for Unity types: NaN checks for vectors and quaternions, a yaw-to-rotation
 * helper, colour-to-hex conversion and 2D segment and line intersection tests. Each method stands
 * alone and uses only its arguments.
 */
using System;
using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// Extensions to miscelaneous unity classes
    /// </summary>
    public static class Misc
    {
        /// <summary>
        /// Only NaN counts as invalid; infinite components pass. The Quaternion and Vector4
        /// overloads are plain static calls, while the Vector2 and Vector3 ones are extension
        /// methods.
        /// </summary>
        public static bool IsInvalid(Quaternion q)
        {
            if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w))
            {
                return true;
            }

            return false;
        }

        public static bool IsInvalid(this Vector2 v)
        {
            if (float.IsNaN(v.x) || float.IsNaN(v.y))
            {
                return true;
            }

            return false;
        }

        public static bool IsInvalid(this Vector3 v)
        {
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z))
            {
                return true;
            }

            return false;
        }

        public static bool IsInvalid(Vector4 v)
        {
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsNaN(v.w))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The facing is in degrees, as a rotation about the world up axis.
        /// </summary>
        internal static Quaternion FacingToQuaternion(float facing)
        {
            return Quaternion.AngleAxis(facing, Vector3.up);
        }

        /// <summary>
        /// Alpha is ignored and each channel is truncated, not rounded: r = 0.5 gives 127, which is
        /// "7F", and white gives "FFFFFF".
        /// </summary>
        public static string RGBToHex(this Color color)
        {
            string hex = string.Empty;

            hex += ((Int32)(color.r * 255)).ToString("X2");
            hex += ((Int32)(color.g * 255)).ToString("X2");
            hex += ((Int32)(color.b * 255)).ToString("X2");

            return hex;
        }

        /// <summary>
        /// Writes each segment as a start point plus t times its direction and solves for both
        /// parameters; a crossing needs both within 0 to 1. For (0,0)-(2,2) against (0,2)-(2,0):
        /// denom = -8, ua = -4/-8 = 0.5 and ub = 0.5, so the result is true.
        /// </summary>
        public static bool LineSegmentsIntersect(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4)
        {
            float ua;

            float denom = (p4.y - p3.y) * (p2.x - p1.x) - (p4.x - p3.x) * (p2.y - p1.y);
            if (denom != 0.0f)
            {
                float ua_nom = (p4.x - p3.x) * (p1.y - p3.y) - (p4.y - p3.y) * (p1.x - p3.x);
                ua = ua_nom / denom;
                if (ua < 0.0f || ua > 1.0f)
                    return false;

                float ub_nom = (p2.x - p1.x) * (p1.y - p3.y) - (p2.y - p1.y) * (p1.x - p3.x);
                float ub = ub_nom / denom;
                if (ub < 0.0f || ub > 1.0f)
                    return false;

                return true;
            }

            // A zero denominator means the segments are parallel. They can meet only if p3 lies on
            // the first line, within 1e-7 in y, and the segments then overlap.
            if (p2.x - p1.x != 0.0f)
            {
                ua = (p3.x - p1.x) / (p2.x - p1.x);

                float y = (ua * (p2.y - p1.y)) + p1.y - p3.y;
                if (Mathf.Abs(y) > 0.0000001f)
                    return false;

                if (ua >= 0.0f && ua <= 1.0f)
                    return true;

                if ((p4.x - p3.x) != 0.0f)
                {
                    ua = (p1.x - p3.x) / (p4.x - p3.x);
                    if (ua >= 0.0f && ua <= 1.0f)
                        return true;
                }
                else
                {
                    float min = Mathf.Min(p3.y, p4.y);
                    float max = Mathf.Max(p3.y, p4.y);
                    if (p1.y >= min && p1.y <= max)
                        return true;
                }
            }
            else
            {
                // Here the first segment is vertical, so the two must share x within 1e-7 and
                // overlap in y, tested in both directions.
                if (Mathf.Abs(p3.x - p1.x) > 0.0000001f)
                    return false;

                float min = Mathf.Min(p3.y, p4.y);
                float max = Mathf.Max(p3.y, p4.y);
                if (p1.y >= min && p1.y <= max)
                    return true;

                min = Mathf.Min(p1.y, p2.y);
                max = Mathf.Max(p1.y, p2.y);
                if (p3.y >= min && p3.y <= max)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Intersects two infinite lines. For p = (0,0) with dirP = (1,0) and q = (2,-1) with dirQ
        /// = (0,1): sDenom = 1, s = 2 and intersect = (2,0). Exactly parallel directions return
        /// false and leave intersect at zero.
        /// </summary>
        public static bool GetLineIntersection(Vector2 p, Vector2 q, Vector2 dirP, Vector2 dirQ,
                        out Vector2 intersect)
        {
            intersect = Vector2.zero;

            float sDenom = CrossProduct(dirP, dirQ);

            // Lines are parallel
            if (sDenom == 0f)
            {
                return false;
            }

            // s is a scalar such as Vs == P
            float s = CrossProduct(q - p, dirQ) / sDenom;

            intersect = p + s * dirP;

            return true;
        }

        /// <summary>
        /// The z part of the 3D cross product: positive when q turns counterclockwise from p, and
        /// zero when they are parallel.
        /// </summary>
        public static float CrossProduct(Vector2 p, Vector2 q)
        {
            return p.x * q.y - p.y * q.x;
        }


    }
}
