/*
 * Maps a chat turn's client-side context to one of the ContextType label strings used in analytics
 * events. A null context, NoContext mode or any unmatched mode yields the no-context label.
 */
using CyviRel.Aino.Model;
using CyviRel.Aino.Model.VaultExtensions;
using System.Linq;

namespace CyviRel.Aino.Analytics
{
   /// <summary>
   /// Helper class for analytics.
   /// </summary>
   internal static class AnalyticsHelper
   {
      public static string DetermineContextType(ChatTurnContext context)
      {
         if (context == null)
            return ContextType.NoContext;

         switch (context.ContextMode)
         {
            case ClientSideContextMode.SelectedObjects:
               var moreThanOneSelected = context.SelectedObjectContext.SelectedObjectInfo.Count > 1;
               // All returns true for an empty list, so an empty selection gives SingleDoc. For
               // example, two items that both have Type 0 give MultipleDocs, and two items of
               // mixed types give MultipleVaultObjects.
               var allDocuments = context.SelectedObjectContext.SelectedObjectInfo.All(x => x.Type == 0);
               if (allDocuments)
                  return moreThanOneSelected ? ContextType.MultipleDoc : ContextType.SingleDoc;
               else
                  return moreThanOneSelected ? ContextType.MultipleVaultObj : ContextType.SingleVaultObj;

            case ClientSideContextMode.SearchResults:
               return ContextType.SearchResult;

            case ClientSideContextMode.ViewOrFolder:
               return ContextType.ViewOrFolder;

            case ClientSideContextMode.NoContext:
            default:
               return ContextType.NoContext;
         }
      }
   }
}
