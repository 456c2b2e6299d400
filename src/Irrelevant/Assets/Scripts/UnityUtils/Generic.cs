/// This file is used for extending the functionality of standard classes and structs provided by Unity

using UnityEngine;

namespace Irrelevant.Assets.Scripts.UnityUtils
{
    /// <summary>
    /// Extensions to generics types
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// Exchanges the two variables; for reference types only the references move, not the
        /// objects.
        /// </summary>
        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            T temp = lhs;
            lhs = rhs;
            rhs = temp;
        }
    }
}
