// Stands in for the subscription service's quota client and subscription resolver (a billing
// service): in memory, it knows no subscription and no feature included in one, so every vault is
// unpaid (no subscription found, the feature not entitled) until a test's own call sets otherwise.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SubscriptionClient.Interfaces;
using SubscriptionService.Contracts.Enums;
using SubscriptionService.Contracts.Models;

namespace SubscriptionClient
{
	/// <summary>Finds the subscription of a vault by the server's licence serial number and the vault's GUID.</summary>
	public class SubscriptionResolver : ISubscriptionResolver
	{
		private readonly Dictionary<string, string> subscriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Records the subscription the server's licence and the vault belong to (a test's own call).</summary>
		public void Add(string serialNumber, string vaultGuid, string subscriptionId)
		{
			lock (subscriptions)
				subscriptions[serialNumber + "/" + vaultGuid] = subscriptionId;
		}

		/// <summary>Null when no subscription is found.</summary>
		public Task<string> ResolveSubscriptionIdAsync(string serialNumber, string vaultGuid, CancellationToken cancellationToken = default(CancellationToken))
		{
			lock (subscriptions)
				return Task.FromResult(subscriptions.TryGetValue(serialNumber + "/" + vaultGuid, out var subscriptionId) ? subscriptionId : null);
		}
	}

	/// <summary>Answers quota checks from the tokens reported against each feature of a subscription.</summary>
	public class QuotaClient : IQuotaClient
	{
		private readonly Dictionary<string, long[]> quotas = new Dictionary<string, long[]>();

		/// <summary>Includes the feature in the subscription with a limit of tokens (a test's own call).</summary>
		public void Entitle(string subscriptionId, string featureId, long limit)
		{
			lock (quotas)
				quotas[subscriptionId + "/" + featureId] = new[] { 0, limit };
		}

		/// <summary>A feature that no subscription found includes is not entitled.</summary>
		public Task<QuotaCheckResult> CheckQuotaAsync(QuotaCheckRequest request, CancellationToken cancellationToken = default(CancellationToken))
		{
			lock (quotas)
			{
				if (!quotas.TryGetValue(request.SubscriptionId + "/" + request.FeatureId, out var quota))
					return Task.FromResult(new QuotaCheckResult { Status = QuotaStatus.NotEntitled });
				return Task.FromResult(new QuotaCheckResult
				{
					Status = quota[0] < quota[1] ? QuotaStatus.Allowed : QuotaStatus.Exceeded,
					QuotaUsed = quota[0],
					QuotaLimit = quota[1],
					QuotaRemainingPct = Math.Max(0, 100.0 * (quota[1] - quota[0]) / quota[1])
				});
			}
		}

		/// <summary>Refuses usage of a feature the subscription does not include.</summary>
		public Task ReportUsageAsync(UsageReport report, CancellationToken cancellationToken = default(CancellationToken))
		{
			lock (quotas)
			{
				if (!quotas.TryGetValue(report.SubscriptionId + "/" + report.FeatureId, out var quota))
					return Task.FromException(new InvalidOperationException($"Subscription '{report.SubscriptionId}' does not include feature '{report.FeatureId}'."));
				quota[0] += report.TokensIn + report.TokensOut;
				return Task.CompletedTask;
			}
		}
	}
}
