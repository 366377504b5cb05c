namespace CyviRel.Discovery.Analytics
{
   /// <summary>
   /// Event type names sent with analytics events; the string values are what gets recorded, so
   /// renaming a field is safe but changing a value is not.
   /// </summary>
   public static class AnalyticsEvents
   {
      /// <summary>
      /// Event Type to capture when the Evaluation Scenario has been completed
      /// </summary>
      public static readonly string EvaluationComplete = "EVAL-COMPLETE";

      /// <summary>
      /// Event Type to capture when the Binding Scenario has been completed
      /// </summary>
      public static readonly string ScenarioComplete = "SCENARIO-COMPLETE";

      /// <summary>
      /// Event Type to capture when the Binding Scenario Starts
      /// </summary>
      public static readonly string ScenarioStart = "SCENARIO-START";
   }

   /// <summary>
   /// Metric names attached to analytics events. Duration is expected in seconds.
   /// </summary>
   public static class AnalyticsMetrics
   {
      /// <summary>
      /// Duration metric for an event. Should be in seconds
      /// </summary>
      public static readonly string Duration = "Duration";

      /// <summary>
      /// Count metric for an event
      /// </summary>
      public static readonly string Count = "Count";

      /// <summary>
      /// ErrorCount metric for an event
      /// </summary>
      public static readonly string ErrorCount = "ErrorCount";

      /// <summary>
      /// PropertiesAddedViaIML metric for an event
      /// </summary>
      public static readonly string PropertiesAddedViaIML = "PropertiesAddedViaIML";

      /// <summary>
      /// ObjectsFiltered metric for an event
      /// </summary>
      public static readonly string ObjectsFiltered = "ObjectsFiltered";

      /// <summary>
      /// ObjectsModified metric for an event
      /// </summary>
      public static readonly string ObjectsModified = "ObjectsModified";
   }

   /// <summary>
   /// Property names describing the configuration an event came from.
   /// </summary>
   public static class AnalyticsProperties
   {
      // configuration props
      /// <summary>
      /// Scenario type property for an event
      /// </summary>
      public static readonly string ScenarioType = "ScenarioType";
   }
}
