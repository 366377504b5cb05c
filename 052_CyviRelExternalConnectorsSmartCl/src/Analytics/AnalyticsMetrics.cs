/*
 * Defines the fixed metric-name strings recorded with analytics events, covering preprocessing and
 * file counts, training results, classification confidence and error counts, and suggestion
 * confidence statistics.
 */
namespace CyviRel.ExternalConnectors.SmartClassifier.Analytics
{
	public static class AnalyticsMetrics
	{
		public static readonly string PreprocessingTime = "PreprocessingTime";
		public static readonly string FileSize = "FileSize";
		public static readonly string NumberOfFiles = "NumberOfFiles";

		public static readonly string NumberOfClasses = "NumberOfClasses";
		public static readonly string TrainingDuration = "TrainingDuration";
		/// <summary>
		/// FMeasure, Recall, Precision and the four true/false positive and negative counts match
		/// the result fields that DashboardModelStatus copies from a ModelStatus.
		/// </summary>
		public static readonly string FMeasure = "FMeasure";
		public static readonly string Recall = "Recall";
		public static readonly string Precision = "Precision";
		public static readonly string TrueNegatives = "TrueNegatives";
		public static readonly string TruePositives = "TruePositives";
		public static readonly string FalseNegatives = "FalseNegatives";
		public static readonly string FalsePositives = "FalsePositives";

		public static readonly string Confidence = "Confidence";
		public static readonly string ErrorsCount = "ErrorsCount";

		/// <summary>
		/// Each value here equals its field's name, so the stored metric key is the same text a
		/// reader sees in code.
		/// </summary>
		public static readonly string SuggestionCount = "SuggestionCount";
		public static readonly string MaxConfidence = "MaxConfidence";
		public static readonly string MinConfidence = "MinConfidence";
		public static readonly string AvgConfidence = "AvgConfidence";
	}
}
