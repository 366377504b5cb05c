using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SubscriptionClient.Interfaces;
using CyviRel.ServerBackends.Llm.Client;
using SubscriptionService.Contracts.Enums;
using SubscriptionService.Contracts.Models;


using ILogger = SolviVio.Configuration.Logging.ILogger;
using LogManager = SolviVio.Configuration.Logging.LogManager;

namespace CyviRel.Aino
{
    /// <summary>
    /// Quota side-channel, separate from <see cref="RateLimitRouter"/>.
    /// Emits usage reports and feature-level hard-stop checks when the new quota path is active.
    /// </summary>
    internal class QuotaGate
    {
        /// <summary>
        /// Feature ID sent to the subscription service for the assistant; RateLimitRouter also uses
        /// it when it asks for stats.
        /// </summary>
        internal const string AinoFeatureId = "129";
        private const string UsageReportDeploymentType = "GlobalStandard";

        private static readonly ILogger logger = LogManager.GetLogger(typeof(QuotaGate));

        private readonly bool useNewRateLimiting;
        private readonly IQuotaClient quotaClient;
        private readonly string subscriptionId;
        private readonly string vaultGuid;

        internal QuotaGate(bool useNewRateLimiting, IQuotaClient quotaClient, string subscriptionId, string vaultGuid)
        {
            this.useNewRateLimiting = useNewRateLimiting;
            this.quotaClient = quotaClient;
            this.subscriptionId = subscriptionId;
            this.vaultGuid = vaultGuid;
        }

        /// <summary>
        /// The new path runs only when the flag is on and a client was supplied; with either
        /// missing, every check allows and nothing is reported.
        /// </summary>
        internal bool IsActive => this.useNewRateLimiting && this.quotaClient != null;

        /// <summary>
        /// Returns true when the feature is allowed for this subscription.
        /// Only a <see cref="QuotaStatus.NotEntitled"/> result denies; a failed check fails open.
        /// </summary>
        internal bool IsAllowed(string featureId, CancellationToken cancellationToken)
        {
            if (!this.IsActive)
            {
                return true;
            }

            try
            {
                // Blocks the calling thread until the async check finishes; the caller's token can
                // cancel it, which then fails open through the catch below.
                var result = this.quotaClient.CheckQuotaAsync(new QuotaCheckRequest
                {
                    SubscriptionId = this.subscriptionId,
                    VaultGuid = this.vaultGuid,
                    FeatureId = featureId
                }, cancellationToken).GetAwaiter().GetResult();

                if (result.Status == QuotaStatus.NotEntitled)
                {
                    logger?.Info($"Quota check hard-denied feature '{featureId}' for Sub ID: {this.subscriptionId} and Vault GUID: {this.vaultGuid}.");
                }

                // Any status other than NotEntitled allows, so statuses that report a used-up
                // quota still pass this gate.
                return result.Status != QuotaStatus.NotEntitled;
            }
            catch (Exception e)
            {
                logger?.Warn(e, $"Quota check failed for feature '{featureId}', Sub ID: {this.subscriptionId} and Vault GUID: {this.vaultGuid}; failing open.");
                return true;
            }
        }


        /// <summary>
        /// Reports usage after a successful remote-generation response when the new quota path is active.
        /// This is fire-and-forget: business requests must not wait on or fail because usage reporting failed.
        /// </summary>
        internal void ReportUsageFireAndForget(string featureId, OpenAiResponse response)
        {
            if (!this.IsActive)
            {
                return;
            }

            // Usage is reported only for responses that came back with ErrorCode.None; a null or
            // failed response reports nothing.
            if (response == null || response.ErrorCode != ErrorCode.None)
            {
                return;
            }

            // A vault GUID that does not parse is sent as null rather than stopping the report.
            var vaultGuidParsed = Guid.TryParse(this.vaultGuid, out var guid) ? (Guid?)guid : null;
            if (vaultGuidParsed == null)
            {
                logger?.Warn($"Could not parse Vault GUID '{this.vaultGuid}' while reporting usage for feature '{featureId}'.");
            }

            // The task is discarded; the continuation only logs a fault, so a failed report never
            // reaches the caller.
            _ = this.quotaClient.ReportUsageAsync(new UsageReport
            {
                SubscriptionId = this.subscriptionId,
                VaultGuid = vaultGuidParsed,
                CloudInstanceId = this.subscriptionId,
                FeatureId = featureId,
                Model = ResolveModel(response),
                DeploymentType = UsageReportDeploymentType,
                TokensIn = response.PromptTokens,
                TokensOut = response.CompletionTokens ?? 0,
                TimestampUtc = DateTime.UtcNow,
                CorrelationId = Guid.NewGuid().ToString("N")
            }).ContinueWith(t =>
                logger?.Warn(t.Exception, $"Usage report faulted for feature '{featureId}'."),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns null when neither source names exactly one model.
        /// </summary>
        private static string ResolveModel(OpenAiResponse response)
        {
            return
                // Prefer token usage metadata when every model agrees.
                SingleAgreedModel(response.Usage?.Select(usage => usage.ModelName))
                // Fall back to prompt metrics when usage metadata is unavailable or ambiguous.
                ?? SingleAgreedModel(response.Prompts?.Select(prompt => prompt.Model));
        }

        /// <summary>
        /// Blank names are ignored and names differing only in case count as one, so "GPT-4" and
        /// "gpt-4" agree and "a","b" gives null; the result is trimmed.
        /// </summary>
        private static string SingleAgreedModel(System.Collections.Generic.IEnumerable<string> models)
        {
            if (models == null)
            {
                return null;
            }

            // Names are not trimmed before Distinct, so " x" and "x" count as two different
            // models.
            var names = models
                .Where(model => !string.IsNullOrWhiteSpace(model))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (names.Length != 1)
            {
                return null;
            }

            return names[0].Trim();
        }
    }
}
