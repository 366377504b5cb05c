/*
 * Turns two timestamps into an elapsed-milliseconds metric, and returns 0 for sentinel timestamps
 * or reversed ones.
 */
using System;
using CyviRel.Extensibility.Applications;

namespace CyviRel.AIVaultAppFramework.Analytics
{
    public static class AnalyticsHelper
    {
        public static double ToDurationMetric(DateTime started, DateTime ended)
        {
            if (started == DateTime.MinValue ||
                started == DateTime.MaxValue ||
                ended == DateTime.MinValue ||
                ended == DateTime.MaxValue)
            {
                return 0;
            }

            // Equal or reversed times give 0 rather than a negative duration.
            if (ended <= started)
            {
                return 0;
            }

            return (ended - started).TotalMilliseconds;
        }
    }
}
