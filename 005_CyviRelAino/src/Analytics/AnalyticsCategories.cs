using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Aino.Analytics
{
    /// <summary>
    /// Collection of different analytics categories
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class AnalyticsCategories
    {
        /// <summary>
        /// All events from the user
        /// </summary>
        public static readonly string AinoUser = "AINO_USER";
    }
}
