/*
 * Throttling contract. Callers consume quota per Limits.Service, report a requested cooldown with
 * optional SharePoint rate-limit figures, and can replace the settings.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling
{
    public interface IRateLimiter
    {
        bool TenantScope { get; }

        void ConsumeServiceQuota(Limits.Service service);

        /// <summary>
        /// The three SharePoint figures default to -1 when a caller passes only the requested
        /// cooldown.
        /// </summary>
        void SetCooldownPeriod(int requestedCoolDown, int sharePointRateLimitLimit = -1, int sharePointRateLimitRemaining = -1, int sharePointRateLimitReset = -1);

        void UpdateSettings(RateLimitSettings rateLimitSettingsToUpdate);
    }
}
