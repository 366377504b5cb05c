/*
 * Chooses where rate-limit stats come from for a user. When the new path is active, it asks the
 * quota client about the Aino feature, using the subscription and vault given at construction;
 * otherwise it asks the legacy IRateUsage service. Both calls block on async APIs.
 * BuildRateLimitStatsFromQuotaResult turns a quota result into a small anonymous object for
 * output.
 */
using System;
using System.Threading;
using CyviRel.Aino.Client;
using SubscriptionClient.Interfaces;
using SubscriptionService.Contracts.Models;

using ILogger = SolviVio.Configuration.Logging.ILogger;
using LogManager = SolviVio.Configuration.Logging.LogManager;

namespace CyviRel.Aino
{
    /// <summary>
    /// Picks between the legacy costing-service stats path and the new license-service <see cref="IQuotaClient.CheckQuotaAsync"/>
    /// path, falling back to the legacy path when the quota check fails.
    /// </summary>
    internal class RateLimitRouter
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(RateLimitRouter));

        private readonly bool useNewRateLimiting;
        private readonly IQuotaClient quotaClient;
        private readonly IRateUsage rateUsage;
        private readonly string subscriptionId;
        private readonly string vaultGuid;

        internal RateLimitRouter(bool useNewRateLimiting, IQuotaClient quotaClient, IRateUsage rateUsage, string subscriptionId, string vaultGuid)
        {
            this.useNewRateLimiting = useNewRateLimiting;
            this.quotaClient = quotaClient;
            this.rateUsage = rateUsage;
            this.subscriptionId = subscriptionId;
            this.vaultGuid = vaultGuid;
        }

        /// <summary>
        /// Needs both the flag and a non-null client; with a null client the flag alone does
        /// nothing.
        /// </summary>
        internal bool IsNewPathActive => this.useNewRateLimiting && this.quotaClient != null;

        /// <summary>
        /// Returns either a QuotaCheckResult or whatever the legacy service returns, hence the
        /// object type, so callers must check which one they got. A failed quota call, cancellation
        /// included, is logged and falls through to the legacy call with the same token. A failure
        /// in the legacy call is not caught.
        /// </summary>
        internal object GetStats(string userId, CancellationToken cancellationToken)
        {
            if (this.IsNewPathActive)
            {
                try
                {
                    var quotaResult = this.quotaClient.CheckQuotaAsync(new QuotaCheckRequest
                    {
                        SubscriptionId = this.subscriptionId,
                        VaultGuid = this.vaultGuid,
                        FeatureId = QuotaGate.AinoFeatureId
                    }, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();

                    return quotaResult;
                }
                catch (Exception e)
                {
                    logger?.Warn(e, $"CheckQuota failed for Sub ID: {this.subscriptionId} and Vault GUID: {this.vaultGuid}).");
                }
            }

            return this.rateUsage.GetStatsAsync(userId, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        internal static object BuildRateLimitStatsFromQuotaResult(QuotaCheckResult result)
        {
            // Fixes the output names and gives status as the enum's name; a null result throws.
            return new
            {
                used = result.QuotaUsed,
                limit = result.QuotaLimit,
                remaining_pct = result.QuotaRemainingPct,
                status = result.Status.ToString()
            };
        }
    }
}
