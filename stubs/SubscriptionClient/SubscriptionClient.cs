// Stands in for the subscription service's client library and contracts (not served by any
// registry): the quota client and subscription resolver interfaces and the request, result and
// usage models, with the members the AI assistant application calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using SubscriptionService.Contracts.Enums;
using SubscriptionService.Contracts.Models;

namespace SubscriptionClient.Interfaces
{
	public interface IQuotaClient
	{
		Task<QuotaCheckResult> CheckQuotaAsync(QuotaCheckRequest request, CancellationToken cancellationToken = default(CancellationToken));

		Task ReportUsageAsync(UsageReport report, CancellationToken cancellationToken = default(CancellationToken));
	}

	public interface ISubscriptionResolver
	{
		Task<string> ResolveSubscriptionIdAsync(string serialNumber, string vaultGuid, CancellationToken cancellationToken = default(CancellationToken));
	}
}

namespace SubscriptionService.Contracts.Enums
{
	public enum QuotaStatus
	{
		Allowed,
		Warning,
		Exceeded,
		NotEntitled
	}
}

namespace SubscriptionService.Contracts.Models
{
	public class QuotaCheckRequest
	{
		public string SubscriptionId { get; set; }
		public string VaultGuid { get; set; }
		public string FeatureId { get; set; }
	}

	public class QuotaCheckResult
	{
		public QuotaStatus Status { get; set; }
		public long QuotaUsed { get; set; }
		public long QuotaLimit { get; set; }
		public double QuotaRemainingPct { get; set; }
	}

	public class UsageReport
	{
		public string SubscriptionId { get; set; }
		public Guid? VaultGuid { get; set; }
		public string CloudInstanceId { get; set; }
		public string FeatureId { get; set; }
		public string Model { get; set; }
		public string DeploymentType { get; set; }
		public long TokensIn { get; set; }
		public long TokensOut { get; set; }
		public DateTime TimestampUtc { get; set; }
		public string CorrelationId { get; set; }
	}
}
