namespace CyviRel.Discovery.Helpers
{
   /// <summary>
   /// Constants for class names used by the MFiles.Discovery.BatchProcessor application.
   /// </summary>
   public static class ClassNameHelper
   {
      /// <summary>
      /// MFiles.Discovery.BatchProcessor.Component
      /// </summary>
      public const string ComponentClassName = "MFiles.Discovery.BatchProcessor.Component";
   }
}
