/*
 * Holds the property key strings attached to analytics events. Most values equal their field
 * names, but a few differ, so the string, not the field name, is what appears in recorded data.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Aino.Analytics
{
   /// <summary>
   /// Properties names for analytics.
   /// </summary>
   [ExcludeFromCodeCoverage]
   public static class AnalyticsProperties
   {
      public static readonly string MethodName = "MethodName";
      public static readonly string Success = "Success";
      public static readonly string ContextType = "ContextType";
      /// <summary>
      /// The recorded key is TargetLanguage, while code must reference the field as TargetLangauge.
      /// </summary>
      public static readonly string TargetLangauge = "TargetLanguage";
      /// <summary>
      /// This key and the next carry a User prefix that their field names lack.
      /// </summary>
      public static readonly string FeedbackType = "UserFeedbackType";
      public static readonly string HasFeedbackText = "HasUserFeedbackText";
      public static readonly string AccessedTs = "AccessedTs";
      public static readonly string CreatedTs = "CreatedTs";
      public static readonly string ModifiedTs = "ModifiedTs";
      public static readonly string MetadataSaved = "MetadataSaved";
      public static readonly string ErrorCode = "ErrorCode";
      public static readonly string InsightsLicensed = "InsightsLicensed";
      public static readonly string InsightsEnabled = "InsightsEnabled";
      public static readonly string SearchToolUsed = "SearchToolUsed";
      public static readonly string SummaryLength = "SummaryLength";
      public static readonly string SummaryWritingStyle = "SummaryWritingStyle";
      public static readonly string SummaryFormat = "SummaryFormat";
   }
}
