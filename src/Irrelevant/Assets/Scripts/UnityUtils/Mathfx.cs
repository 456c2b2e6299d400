using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// Maths helpers missing from Mathf.
    /// </summary>
    public static class Mathfx
    {
        /// <summary>
        /// True when the two angles in degrees differ by at most tolerance, going the short way
        /// round, so 359 and 1 are 2 apart.
        /// </summary>
        public static bool ApproxDegrees(this float a, float b, float tolerance)
        {
            return Mathf.Abs(Mathf.DeltaAngle(a, b)) <= tolerance;
        }
    }
}
