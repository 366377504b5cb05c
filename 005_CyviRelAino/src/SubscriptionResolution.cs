/*
 * Blocks on the resolver's async call and reduces every outcome to a string or null. An unresolved
 * vault and a thrown exception, cancellation included, both yield null after a warning, so callers
 * cannot tell them apart and must handle null.
 */
using System;
using System.Threading;
using SubscriptionClient.Interfaces;
using ILogger = SolviVio.Configuration.Logging.ILogger;
using LogManager = SolviVio.Configuration.Logging.LogManager;

namespace CyviRel.Aino
{
    /// <summary>Resolves the Sub ID of a vault through the subscription service, for the new quota client path.</summary>
    internal static class SubscriptionResolution
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(SubscriptionResolution));

        /// <summary>
        /// A null resolver also ends up in the catch block and returns null.
        /// </summary>
        internal static string Resolve(ISubscriptionResolver resolver, string serialNumber, string vaultGuid, CancellationToken cancellationToken)
        {
            try
            {
                var subscriptionId = resolver.ResolveSubscriptionIdAsync(
                    serialNumber, vaultGuid, cancellationToken).GetAwaiter().GetResult();

                if (subscriptionId == null)
                {
                    logger?.Warn($"Subscription ID could not be resolved for vault {vaultGuid} (serial {serialNumber}).");
                }

                return subscriptionId;
            }
            catch (Exception e)
            {
                logger?.Warn(e, $"Failed to resolve subscription ID for vault {vaultGuid} (serial {serialNumber}).");
                return null;
            }
        }
    }
}
