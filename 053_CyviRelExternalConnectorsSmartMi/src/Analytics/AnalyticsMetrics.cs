/*
 * Defines fixed metric name strings for duration, counts of processed, failed, managed, unmanaged
 * and duplicate objects, properties added and objects filtered.
 */
namespace CyviRel.ExternalConnectors.SmartMigration.Analytics
{
	/// <summary>
	/// Analytics metrics.
	/// </summary>
	/// <remarks>Total metrics must be unique across the entire module!</remarks>
	public static class AnalyticsMetrics
	{
		public static readonly string Duration = "Duration";
		public static readonly string Count = "Count";
		public static readonly string ErrorCount = "ErrorCount";
		public static readonly string ManagedCount = "ManagedCount";
		public static readonly string UnmanagedCount = "UnmanagedCount";
		/// <summary>
		/// The stored text is "DuplicatesCount", not the field name, so anything matching metric
		/// names sees that string.
		/// </summary>
		public static readonly string DuplicateCount = "DuplicatesCount";
		public static readonly string PropertiesAddedViaIML = "PropertiesAddedViaIML";
		public static readonly string ObjectsFiltered = "ObjectsFiltered";
	}
}
