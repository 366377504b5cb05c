/*
 * Wraps the analytics client so that vault code can send named telemetry events under one
 * category. Initialize must succeed with a non-blank connection string before anything is tracked.
 * CreateEvent fills a shared property dictionary with vault and application details the first time
 * the vault can be reached, then copies those details onto each new builder. TrackEvent sends an
 * event only when both the client and the vault globals have initialized; otherwise it logs a
 * warning and drops the event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using CyviRel.AIVaultAppFramework.Analytics;
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace CyviRel.NewOutlook.VaultApplication.Analytics
{
    public class AnalyticsService : IAnalyticsService
    {
        public static readonly string DefaultAnalyticsCategory = "VA_MFOUTLOOKPRO";

        /// <summary>
        /// Becomes true only after the client initializes without error, and from then on
        /// Initialize does nothing.
        /// </summary>
        private bool isAnalyticsInitialized;
        /// <summary>
        /// Stays false until the vault globals are gathered. Until then each CreateEvent retries,
        /// and TrackEvent drops events.
        /// </summary>
        private bool isVaultInitialized;

        private const string ApplicationName = "Document Vault for Outlook Pro";

        private readonly ILogger logger;
        private readonly SolviVio.IVaultApplication vaultApplication;

        private readonly CyviRel.Analytics.Analytics analytics;
        /// <summary>
        /// Filled by InitializeVaultGlobals and copied onto every builder that CreateEvent returns.
        /// </summary>
        private readonly Dictionary<string, string> globalProperties;

        public AnalyticsService(SolviVio.IVaultApplication vaultApplication)
        {
            this.analytics = new CyviRel.Analytics.Analytics();
            this.vaultApplication = vaultApplication;
            this.globalProperties = new Dictionary<string, string>();
            this.logger = LogManager.GetLogger<AnalyticsService>();
        }

        /// <summary>
        /// A blank connection string or a thrown exception leaves the flag false, so a later call
        /// can try again.
        /// </summary>
        public void Initialize(string connectionString, string jsonAdvancedConfig, string jsonGlobalProperties)
        {
            if (this.isAnalyticsInitialized) { return; }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                this.logger?.Error($"Invalid analytics connection string provided.");
                this.isAnalyticsInitialized = false;
                return;
            }

            try
            {
                // Fixed at false, so the log-mode choice below always resolves to Off.
                var debugMode = false;
                this.analytics.Initialize(
                    CyviRel.Analytics.TelemetryChannelMode.InMemory,
                    debugMode ? CyviRel.Analytics.DebugLogMode.LogToTempFile : CyviRel.Analytics.DebugLogMode.Off,
                    debugMode,
                    connectionString,
                    AnalyticsService.ApplicationName,
                    ApplicationDefinition.Version.ToString(),
                    jsonAdvancedConfig,
                    jsonGlobalProperties);

                this.logger?.Info($"Successfully initialized analytics.");
                this.isAnalyticsInitialized = true;
            }
            catch (Exception exc)
            {
                this.logger?.Error(exc, $"Failed to initialize analytics.");
                this.isAnalyticsInitialized = false;
            }
        }

        private void InitializeVaultGlobals()
        {
            if (this.isVaultInitialized) { return; }

            // Without a permanent vault there is nothing to record yet, and the flag stays false
            // so the next CreateEvent retries.
            var vault = this.vaultApplication?.PermanentVault;
            if (vault == null) { return; }

            try
            {
                // If a call throws partway through, earlier keys stay in the dictionary but the
                // flag stays false, so a later pass overwrites them by key.
                this.globalProperties[AIAnalyticsProperties.VaultGuid] = vault.GetGUID().ToString();
                this.globalProperties[AIAnalyticsProperties.VaultApplicationGuid] = ApplicationDefinition.Guid.ToString();
                this.globalProperties[AIAnalyticsProperties.VaultApplicationName] = ApplicationDefinition.Name;
                this.globalProperties[AIAnalyticsProperties.VaultApplicationVersion] = ApplicationDefinition.Version.ToString();
                this.globalProperties[AIAnalyticsProperties.VaultApplicationPublisher] = ApplicationDefinition.Publisher;
                this.globalProperties[AIAnalyticsProperties.ServerVersion] = vault.GetServerVersionOfVault().Display;
                this.isVaultInitialized = true;
            }
            catch (Exception) { this.isVaultInitialized = false; }
        }

        public AnalyticsEventBuilder CreateEvent(string eventName)
        {
            logger?.Trace($"Creating analytics builder.");
            var builder = AnalyticsEventBuilder.CreateBuilder(this, eventName, DefaultAnalyticsCategory);
            this.InitializeVaultGlobals();
            logger?.Trace($"Initializing analytics global values.");
            // If the vault was not yet available, the dictionary is empty and the builder gets no
            // global properties.
            foreach (var globalProperty in this.globalProperties)
            {
                builder.WithProperty(globalProperty.Key, globalProperty.Value);
            }

            logger?.Trace($"Event builder completed..");
            return builder;
        }

        public void TrackEvent(AnalyticsEvent analyticsEvent)
        {
            // While either flag is false, events are dropped rather than queued.
            if (!this.isAnalyticsInitialized || !this.isVaultInitialized)
            {
                this.logger.Warn($"Attempted to track event ",
                    $"${analyticsEvent.EventCategory}-${analyticsEvent.EventName} ",
                    $"before successful initialization.");

                return;
            }

            // The client receives the event's name, its category and its JSON form from ToJson.
            this.analytics.TrackCustomEventMetricsWithProperties(
                analyticsEvent.EventName,
                analyticsEvent.EventCategory,
                analyticsEvent.ToJson());
        }
    }
}
