using SolviVio.Configuration;

namespace CyviRel.Discovery.BatchProcessor.Scenarios
{
   /// <summary>
   /// Class mapping options when defining Class/Class Mapping rules for discovery mappings
   /// </summary>
   [System.Serializable]
   public enum ClassNameOptions
   {
      /// <summary>
      /// Automatic
      /// </summary>
      [JsonConfEditor(Label = "All")]
      Automatic,
      /// <summary>
      /// Manual
      /// </summary>
      [JsonConfEditor(Label = "Subset")]
      Manual
   }
}
