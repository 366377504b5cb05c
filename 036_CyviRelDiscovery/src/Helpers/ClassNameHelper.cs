namespace CyviRel.Discovery.Helpers
{
   /// <summary>
   /// Constants for class names used by the CyviRel.Discovery.BatchProcessor application.
   /// </summary>
   public static class ClassNameHelper
   {
      /// <summary>
      /// CyviRel.Discovery.BatchProcessor.Component
      /// </summary>
      public const string ComponentClassName = "CyviRel.Discovery.BatchProcessor.Component";
   }
}
