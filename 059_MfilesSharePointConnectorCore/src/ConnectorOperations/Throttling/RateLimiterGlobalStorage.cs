/*
 * Keeps one RateLimiterTenantStorage per tenant id for the whole process, guarded by a single
 * lock. ReadRateLimitSettingsFromNVS loads per-tenant limits as JSON from vault named value
 * storage and drops tenants whose settings fail validation. It pushes the remaining settings into
 * tenant storages that already exist and keeps them for tenants created later. GetRateLimiter
 * creates a tenant's storage on first request, from those saved settings or from defaults when
 * none were loaded. It then leaves the per-principal choice to that storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings;
using Newtonsoft.Json;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling
{
    public static class RateLimiterGlobalStorage
    {
        private static string ConnectorNamespace = "M-Files.SharePointOnline";
        private static Dictionary<string, RateLimiterTenantStorage> g_globalStorage = new Dictionary<string, RateLimiterTenantStorage>();
        private static object g_sync = new object();
        private static RateLimitGlobalSettings g_rateLimitGlobalSettings = null;

        public static void ReadRateLimitSettingsFromNVS(MFilesAPI.VaultNamedValueStorageOperations operations)
        {
            RateLimitGlobalSettings rateLimitGlobalSettings = null;
            // A missing key, an empty value, a storage error or invalid JSON all end with null
            // settings, and nothing below changes.
            try
            {
                string? storedSettingsSerialized = null;
                var namedValues = operations.GetNamedValues(MFilesAPI.MFNamedValueType.MFNamedValueTypeNone, ConnectorNamespace);
                const string key = "globalRateLimitSettings";
                if (namedValues.Contains(key))
                {
                    storedSettingsSerialized = namedValues[key].ToString();
                }
                if (!string.IsNullOrEmpty(storedSettingsSerialized))
                {
                    rateLimitGlobalSettings = JsonConvert.DeserializeObject<RateLimitGlobalSettings>(storedSettingsSerialized);                    
                }
            }
            catch (Exception)
            {
                // ignored
                rateLimitGlobalSettings = null;
            }

            if (rateLimitGlobalSettings != null && rateLimitGlobalSettings.GlobalRateLimitSettings.Count > 0)
            {
                var validSettings = new RateLimitGlobalSettings();
                foreach (var tenantSettingsPair in rateLimitGlobalSettings.GlobalRateLimitSettings)
                {
                    // Validate is a lazy iterator, so its checks run again for the Where below.
                    // Findings of every type are logged, but only Error findings exclude the
                    // tenant.
                    var findings = tenantSettingsPair.Value.Validate();
                    foreach (var finding in findings ?? new List<SolviVio.Configuration.ValidationFinding>())
                    {
                        MfLog.Warn($"Tenant: {tenantSettingsPair.Key}, Settings validation finding: {finding.Reference} {finding.Description}");
                    }

                    if (!(findings?.Where(f => f.Type == SolviVio.Configuration.ValidationFindingType.Error).Any() ?? false))
                    {
                        validSettings.GlobalRateLimitSettings.Add(tenantSettingsPair.Key, tenantSettingsPair.Value);
                    }
                }                    

                // If no tenant passes, the method returns before taking the lock, so earlier
                // settings and existing limiters stay as they were.
                if (!validSettings.GlobalRateLimitSettings.Any())
                {
                    return;
                }

                lock (g_sync)
                {
                    // Only tenants that are already in storage and also present in the new
                    // settings are updated. Other tenants keep the limits they were created with.
                    foreach (var storage in g_globalStorage)
                    {
                        if (validSettings.GlobalRateLimitSettings.TryGetValue(storage.Key, out var referencedStorageSettings))
                        {
                            storage.Value.UpdateRateLimitSettings(referencedStorageSettings);
                        }
                    }
                
                    // save parsedSettings in this storage to be used when the rate limiter is requested for a tenant which is not in storage yet
                    g_rateLimitGlobalSettings = validSettings;
                }
            }
        }

        public static IRateLimiter GetRateLimiter(string authenticatedPrincipalId, string tenantId)
        {
            RateLimiterTenantStorage tenantStorage = null;

            lock (g_sync)
            {
                // The first request for a tenant creates its storage. A later settings reload
                // reaches that storage through UpdateRateLimitSettings.
                if (!g_globalStorage.TryGetValue(tenantId, out tenantStorage))
                {
                    RateLimitTenantSettings rateLimitTenantSettings = null;
                    if (g_rateLimitGlobalSettings != null)
                    {
                        g_rateLimitGlobalSettings.GlobalRateLimitSettings.TryGetValue(tenantId, out rateLimitTenantSettings);
                    }

                    if (rateLimitTenantSettings == null)
                    {
                        rateLimitTenantSettings = new RateLimitTenantSettings();
                    }

                    tenantStorage = new RateLimiterTenantStorage(rateLimitTenantSettings);

                    g_globalStorage.Add(tenantId, tenantStorage);
                }
            }

            // Runs outside the global lock; the tenant storage takes its own lock for the
            // per-principal lookup.
            return tenantStorage.GetRateLimiter(authenticatedPrincipalId);
        }
    }
}
