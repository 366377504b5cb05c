/*
 * Adds a Median extension for integer sequences that rejects null and empty input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.ServerBackends.Common.Utils
{
    public static class StatisticsExtensions
    {
        /// <summary>
        /// Computes median from enumerable.
        /// </summary>
        /// <param name="data">The enumerable to calculate median for.</param>
        /// <returns>The median</returns>
        public static double Median(this IEnumerable<int> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("Median cannot be computed for null.");
            }
            else if (data.Any() == false)
            {
                throw new ArgumentException("Median cannot be computed for empty enumerable.");
            }

            // Sorts a copy, so the input is left unchanged; the sequence is enumerated twice, once
            // by Any and once here.
            var sorted = data.OrderBy(x => x).ToList();

            int count = sorted.Count;
            int middle = count / 2;
            if (count % 2 == 0)
            {
                // With an even count the two middle values are averaged in floating point; for
                // {4,1,3,2} sorted to {1,2,3,4}, middle is 2, giving (3+2)/2.0 = 2.5.
                return (sorted[middle] + sorted[middle - 1]) / 2.0;
            }
            else
            {
                // With an odd count the middle element is returned; {5,1,3} sorts to {1,3,5},
                // middle is 1, giving 3.
                return sorted[middle];
            }

        }
    }
}
