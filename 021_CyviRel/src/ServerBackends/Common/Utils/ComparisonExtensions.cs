using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ServerBackends.Common.Utils
{
    /// <summary>
    /// Comparisons the result and status models use in their Equals and GetHashCode.
    /// </summary>
    public static class ComparisonExtensions
    {
        /// <summary>
        /// Tells whether two numbers differ by at most <paramref name="tolerance"/>.
        /// </summary>
        public static bool IsApproximatelyEqualTo(this double value, double other, double tolerance)
        {
            return Math.Abs(value - other) <= tolerance;
        }

        /// <summary>
        /// Tells whether two sequences hold the same items the same number of times, in any order.
        /// Two nulls are equivalent; a null and a sequence are not.
        /// </summary>
        public static bool Equivalent<T>(this IEnumerable<T> items, IEnumerable<T> others)
        {
            if (items == null || others == null)
            {
                return items == null && others == null;
            }
            var counts = new Dictionary<object, int>();
            int nulls = 0;
            foreach (var item in items)
            {
                if (item == null) { nulls++; continue; }
                counts.TryGetValue(item, out int count);
                counts[item] = count + 1;
            }
            foreach (var other in others)
            {
                if (other == null) { nulls--; continue; }
                if (!counts.TryGetValue(other, out int count) || count == 0)
                {
                    return false;
                }
                counts[other] = count - 1;
            }
            return nulls == 0 && counts.Values.All(c => c == 0);
        }

        /// <summary>
        /// Combines the hash codes of the items. With <paramref name="ignoreOrder"/> the result does
        /// not depend on their order (as <see cref="Equivalent{T}"/> does not); with
        /// <paramref name="ignoreNulls"/> null items leave it unchanged.
        /// </summary>
        public static int GetCombinedHashCode<T>(this IEnumerable<T> items, bool ignoreOrder, bool ignoreNulls)
        {
            if (items == null)
            {
                return 0;
            }
            int hash = 17;
            foreach (var item in items)
            {
                if (item == null && ignoreNulls)
                {
                    continue;
                }
                int itemHash = item == null ? 0 : item.GetHashCode();
                hash = ignoreOrder ? unchecked(hash + itemHash * 31) : unchecked(hash * -1521134295 + itemHash);
            }
            return hash;
        }
    }
}
