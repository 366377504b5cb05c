/*
 * Holds the metric names reported with analytics counts, and each string matches its field name.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Aino.Analytics
{
   /// <summary>
   /// Metric names for analytics.
   /// </summary>
   [ExcludeFromCodeCoverage]
   public static class AnalyticsMetrics
   {
      public static readonly string RequestMessageCount = "RequestMessageCount";
      public static readonly string InputTokenCount = "InputTokenCount";
      public static readonly string OutputTokenCount = "OutputTokenCount";
   }
}
