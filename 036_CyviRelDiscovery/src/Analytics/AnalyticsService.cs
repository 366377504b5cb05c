/*
 * Builds analytics events in the discovery category and tags each one with the vault GUID. The
 * GUID is read from the permanent vault through a Lazy, so creating the service does not touch the
 * vault.
 */
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.Extensibility.Applications;
using System;

namespace CyviRel.Discovery.Analytics
{
    internal class AnalyticsService
    {
        private readonly IApplicationContext applicationContext;
        public static readonly string AnalyticsCategory = AIAnalyticsCategories.Discovery;

        private readonly Lazy<string> vaultGuidLazy;

        public AnalyticsService(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;

            this.vaultGuidLazy = new Lazy<string>(() => this.applicationContext.PermanentVault.GetGUID());
        }

        public AnalyticsEventBuilder CreateEvent(string eventName)
        {
            // Every builder gets the same Lazy instance, so the vault lookup is shared by all
            // events from this service rather than repeated per event.
            return AnalyticsEventBuilder.CreateBuilder(
                applicationContext,
                eventName,
                category: AnalyticsCategory)
                .WithProperty(AIAnalyticsProperties.VaultGuid, vaultGuidLazy);
        }

    }
}
