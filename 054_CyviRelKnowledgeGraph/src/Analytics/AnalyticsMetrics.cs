/*
 * Keys for the metrics and properties attached to analytics events. Most values come from nameof,
 * so each string equals its field name, and renaming a field changes the key that gets reported.
 * CommunicationProtocol and the two protocol values are copied from the framework's
 * AIAnalyticsProperties, so they always match the names the framework uses. The fields from
 * DeletedCount onward are internal and visible only inside this assembly.
 */
using CyviRel.AIVaultAppFramework.Analytics;

namespace CyviRel.KnowledgeGraph.Analytics
{
	public static class AnalyticsMetrics
	{
		public static readonly string TimeInStateInMinutes = nameof(TimeInStateInMinutes);
		public static readonly string ProcessingTime = nameof(ProcessingTime);
		public static readonly string ObjectsCount = nameof(ObjectsCount);
		public static readonly string ObjectsSuccessCount = nameof(ObjectsSuccessCount);
		public static readonly string ObjectsFailedCount = nameof(ObjectsFailedCount);
		public static readonly string CommunicationProtocol = AIAnalyticsProperties.CommunicationProtocol;
		public static readonly string RequestSize = nameof(RequestSize);
		public static readonly string OperationName = nameof(OperationName);
		public static readonly string DeleteFailedCount = nameof(DeleteFailedCount);
		public static readonly string IndexFailedCount = nameof(IndexFailedCount);
		public static readonly string IndexedCount = nameof(IndexedCount);
		internal static readonly string DeletedCount = nameof(DeletedCount);
		internal static readonly string AnalyzedCount = nameof(AnalyzedCount);
		internal static readonly string BatchType = nameof(BatchType);
		internal static readonly string FailureReason = nameof(FailureReason);
		internal static readonly string IsEnabled = nameof(IsEnabled);
		internal static readonly string ResponseMessage = nameof(ResponseMessage);

		public static class CommunicationProtocols
		{
			public static readonly string Grpc = AIAnalyticsProperties.CommunicationProtocols.Grpc;
			public static readonly string Http = AIAnalyticsProperties.CommunicationProtocols.Http;
		}
	}
}
