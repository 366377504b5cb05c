/*
 * Holds the rate limiters of one tenant: a single tenant-wide limiter created up front, and one
 * limiter per authenticated principal created on first use. App principals share the tenant-wide
 * limiter. Every other principal gets its own limiter, built from the user settings and given the
 * tenant-wide limiter as its second argument. All access to the dictionary and the settings goes
 * through one lock, so updates and lookups never interleave.
 */
using System;
using System.Collections.Generic;

using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling
{
    public class RateLimiterTenantStorage
    {
        /// <summary>
        /// Reserved dictionary key under which the tenant-wide limiter is stored.
        /// </summary>
        public const string TenantWideRateLimiterId = "__TENANT_WIDE__";

        private RateLimitTenantSettings tenantSettings;
        private Dictionary<string, IRateLimiter> storage = new Dictionary<string, IRateLimiter>();
        private object sync = new object();

        public RateLimiterTenantStorage(RateLimitTenantSettings tenantSettings = null)
        {
            this.tenantSettings = tenantSettings ?? new RateLimitTenantSettings();

            storage.Add(TenantWideRateLimiterId, new RateLimiter(this.tenantSettings.TenantRateLimiting, null));
        }

        public void UpdateRateLimitSettings(RateLimitTenantSettings rateLimitSettingsToUpdate)
        {
            if(rateLimitSettingsToUpdate == null)
            {
                return;
            }

            lock (sync)
            {
                // Replacing the stored settings also gives the new user limits to limiters created
                // after this update.
                tenantSettings = rateLimitSettingsToUpdate;
                foreach(var rateLimiter in storage.Values)
                {
                    // TenantScope decides which half of the settings applies: the tenant-wide
                    // limiter gets the tenant limits and per-principal limiters get the user
                    // limits.
                    var rateLimitSettings = rateLimiter.TenantScope ? rateLimitSettingsToUpdate.TenantRateLimiting : rateLimitSettingsToUpdate.UserRateLimiting;

                    rateLimiter.UpdateSettings(rateLimitSettings);
                }
            }
        }

        public IRateLimiter GetRateLimiter(string authenticatedPrincipalId)
        {
            lock (sync)
            {
                if (ShallApplyTenantWideLimits(authenticatedPrincipalId))
                {
                    return storage[TenantWideRateLimiterId];
                }

                if (!storage.TryGetValue(authenticatedPrincipalId, out IRateLimiter rateLimiter))
                {
                    rateLimiter = new RateLimiter(tenantSettings.UserRateLimiting, storage[TenantWideRateLimiterId]);
                    storage.Add(authenticatedPrincipalId, rateLimiter);
                }

                return rateLimiter;
            }
        }

        private static bool ShallApplyTenantWideLimits(string authenticatedPrincipalId)
        {
            // Example: "app|1234" splits with "app" as its first part and uses the tenant-wide
            // limiter. "user|x", or an id without '|', keeps something else as the first part and
            // gets its own limiter. The comparison is case-sensitive, and a null id throws from
            // Split.
            var authenticatedPrincipalIdParts = authenticatedPrincipalId.Split('|');

            if(authenticatedPrincipalIdParts[0] == "app")
            {
                return true;
            }
            
            return false;
        }
    }
}
