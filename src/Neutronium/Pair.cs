/*
 * Mutable two-value container with value-based equality and hashing. It works as a dictionary key
 * only as long as its fields are not changed.
 */
using System;

namespace Neutronium
{
    [Serializable]
    public class Pair<T1, T2>
    {
        public T1 first;
        public T2 second;

        public Pair(T1 a1, T2 a2)
        {
            first = a1;
            second = a2;
        }

        public Pair()
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // Requires the exact same runtime type, so a subclass instance never equals a plain
            // Pair<T1, T2>.
            if (GetType() != obj.GetType())
                return false;

            Pair<T1, T2> p = obj as Pair<T1, T2>;

            return first.Equals(p.first) && second.Equals(p.second);
        }

        public override int GetHashCode()
        {
            int h1 = first == null ? 0 : first.GetHashCode();
            int h2 = second == null ? 0 : second.GetHashCode();
            // Null fields hash as 0. Multiplying by 397 before the xor makes int pairs (1, 2) and
            // (2, 1) hash differently.
            return unchecked(h1 * 397) ^ h2;
        }

        public override string ToString()
        {
            return "Pair " + first + " : " + second;
        }
    }
}
