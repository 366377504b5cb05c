/*
 * Names the analytics property keys, reusing the framework's keys for the communication protocol
 * and its gRPC and HTTP values.
 */
using CyviRel.AIVaultAppFramework.Analytics;

namespace CyviRel.ExternalConnectors.SmartClassifier.Analytics
{
	public static class AnalyticsProperties
	{
		/// <summary>
		/// Taken from AIAnalyticsProperties so this key always matches the framework's own; the
		/// keys below come from nameof, so renaming a field changes its recorded key.
		/// </summary>
		public static readonly string CommunicationProtocol = AIAnalyticsProperties.CommunicationProtocol;
		public static readonly string FailureReason = nameof(FailureReason);
		public static readonly string Extension = nameof(Extension);
		public static readonly string Language = nameof(Language);
		public static readonly string InstanceType = nameof(InstanceType);
		public static readonly string ClassProperty = nameof(ClassProperty);
		public static readonly string TriggerType = nameof(TriggerType);

		public static class CommunicationProtocols
		{
			public static readonly string Grpc = AIAnalyticsProperties.CommunicationProtocols.Grpc;
			public static readonly string Http = AIAnalyticsProperties.CommunicationProtocols.Http;
		}
	}
}
