/*
 * Sends analytics events through the vault's server access and adds a shared set of global
 * properties to each one. The constructor gathers the vault and application identity into that set
 * at once. If gathering fails, IsInitialized stays false and TrackEvent drops every event until a
 * later Initialize succeeds. Callers may add or remove further global properties, but
 * SetGlobalProperty refuses the identity keys.
 */
using System;
using System.Collections.Generic;
using CyviRel.Extensibility.Applications;

namespace CyviRel.AIVaultAppFramework.Analytics
{
    public class ExternalConnectorHostAnalyticsService : IAnalyticsService
    {
        private readonly IApplicationContext applicationContext;
        /// <summary>
        /// Shared by all events: it holds the identity keys from Initialize plus any keys that
        /// callers set.
        /// </summary>
        private readonly Dictionary<string, string> globalProperties;
        public bool IsInitialized { get; private set; }
        public ExternalConnectorHostAnalyticsService(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
            this.globalProperties = new Dictionary<string, string>();
            Initialize(true);
        }
        public void Initialize(bool force = false)
        {
            // Without force, an earlier successful run is kept, while a failed run is retried.
            if (IsInitialized && !force)
            {
                return;
            }

            try
            {
                this.globalProperties[AIAnalyticsProperties.VaultGuid] = applicationContext.PermanentVault.GetGUID().ToString();
                this.globalProperties[AIAnalyticsProperties.VaultApplicationGuid] = applicationContext.ApplicationInfo.Guid.ToString();
                this.globalProperties[AIAnalyticsProperties.VaultApplicationName] = applicationContext.ApplicationInfo.Name;
                this.globalProperties[AIAnalyticsProperties.VaultApplicationVersion] = applicationContext.ApplicationInfo.Version;
                this.globalProperties[AIAnalyticsProperties.VaultApplicationPublisher] = applicationContext.ApplicationInfo.Publisher;
                this.globalProperties[AIAnalyticsProperties.ServerVersion] = applicationContext.PermanentVault.GetServerVersionOfVault().Display;

                IsInitialized = true;
            }
            catch (Exception)
            {
                // Values written before the failure stay in the dictionary, but they are not sent
                // while the service is uninitialized.
                IsInitialized = false;
            }           
        }

        public void SetGlobalProperty(string propertyName, string propertyValue)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            var forbiddenValues = new List<string>
            {
                AIAnalyticsProperties.VaultGuid,
                AIAnalyticsProperties.VaultApplicationGuid,
                AIAnalyticsProperties.VaultApplicationName,
                AIAnalyticsProperties.VaultApplicationVersion,
                AIAnalyticsProperties.VaultApplicationPublisher,
                AIAnalyticsProperties.ServerVersion,
            };

            foreach (var forbiddenValue in forbiddenValues)
            {
                // The comparison ignores case, so "vault" is refused as well as "Vault".
                if (propertyName.Equals(forbiddenValue, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            // An empty or whitespace value removes the key instead of storing it, and removing a
            // key that is absent does nothing.
            if (string.IsNullOrWhiteSpace(propertyValue))
            {
                this.globalProperties.Remove(propertyName);
            }
            else
            {
                this.globalProperties[propertyName] = propertyValue;
            }
        }

        public void TrackEvent(AnalyticsEvent analyticsEvent)
        {
            if (!IsInitialized)
            {
                return;
            }

            foreach (var globalProperty in globalProperties)
            {
                // Global values overwrite any event property with the same key, and the passed
                // event itself is changed.
                analyticsEvent.AddProperty(globalProperty.Key, globalProperty.Value);
            }

            // The name and category are passed as separate arguments, while the JSON body carries
            // only the metrics and properties.
            applicationContext.ServerAccess.SendAnalyticsMessage(analyticsEvent.EventName, analyticsEvent.EventCategory, analyticsEvent.ToJson());
        }
    }
}
