/*
 * Holds the context labels that AnalyticsHelper.DetermineContextType returns, one for each shape a
 * chat turn's context can take.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyviRel.Aino.Analytics
{
   /// <summary>
   /// Context type names for analytics.
   /// </summary>
   [ExcludeFromCodeCoverage]
   public static class ContextType
   {
      public static readonly string SingleDoc = "SingleDoc";
      public static readonly string MultipleDoc = "MultipleDocs";
      public static readonly string SingleVaultObj = "SingleVaultObject";
      public static readonly string MultipleVaultObj = "MultipleVaultObjects";
      public static readonly string ViewOrFolder = "ViewOrFolder";
      public static readonly string SearchResult = "SearchResult";

      /// <summary>
      /// This is returned for a null context, NoContext mode and unmatched modes.
      /// </summary>
      public static readonly string NoContext = "NoContext";
   }
}
