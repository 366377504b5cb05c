/*
 * Defines the ObjectID property key for analytics events.
 */
namespace CyviRel.NewOutlook.VaultApplication.Analytics
{
    public static class AnalyticsProperties
    {
        public static readonly string ObjectId = "ObjectID";
    }
}
