/*
 * Generic delegates that give a bool for one value, or for a pair of values.
 */
using System;

namespace Neutronium
{
    #region Container Delegates

    public delegate Boolean Predicate<T>(T t);

    public delegate Boolean Matches<T>(T t1, T t2);

    #endregion
}
