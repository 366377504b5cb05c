namespace CyviRel.Aino.Model.VaultExtensions
{
   /// <summary>
   /// Exposes the possible client-side context modes for AI Chat tools.
   /// </summary>
   public enum ClientSideContextMode
   {
      /// <summary>
      /// No context.
      /// </summary>
      NoContext = 0,

      /// <summary>
      /// Selected objects in an M-Files view.
      /// </summary>
      SelectedObjects = 1,

      /// <summary>
      /// Search results.
      /// </summary>
      SearchResults = 2,

      /// <summary>
      /// Objects in an M-Files view, or the objects of a specific folder.
      /// </summary>
      ViewOrFolder = 3,
   }
}
