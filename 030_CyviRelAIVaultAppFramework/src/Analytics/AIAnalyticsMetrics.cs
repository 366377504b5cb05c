/*
 * Names the metric key that the builder's WithDuration writes to.
 */
namespace CyviRel.AIVaultAppFramework.Analytics
{
    public static class AIAnalyticsMetrics
    {
        public readonly static string DurationMs = "Duration";
    }
}
