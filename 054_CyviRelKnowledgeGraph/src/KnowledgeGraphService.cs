/*
 * Runs the knowledge graph indexing service inside a vault application. It keeps at most one
 * indexer, built from the loaded configuration, and shows it to the server's object indexing only
 * while the shared run state is Running. Admin commands (continue, pause, start, restart) arrive
 * through ExecuteCustomExtensionMethod; each one changes the run state under a lock, asks the
 * server to refresh or reset its indexers, and sends an analytics event with the since-restart
 * counters. Saving a configuration first validates it. It then either updates the live indexer in
 * place or replaces it and resets the counters, depending on whether any reindex-relevant property
 * changed. The shared state is created at construction and is migrated once from an older named
 * value storage entry.
 */
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.KnowledgeGraph.Analytics;
using CyviRel.KnowledgeGraph.Model;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CyviRel.KnowledgeGraph
{
    /// <summary>
    /// Holds the rolling list of timestamped dashboard messages; the same instance is passed to the
    /// indexer, so the service and the indexer write into one queue.
    /// </summary>
    public class KnowledgeGraphServiceDashboardData
    {
        public string LogFile { get; set; }

        public ConcurrentQueue<IntelligenceServiceDashboardMessage> MsgQueue { get; private set; } = new ConcurrentQueue<IntelligenceServiceDashboardMessage>();

        /// <summary>
        /// Upper bound on kept messages; it starts at 50 and is replaced by whatever value the
        /// two-argument AddMsg passes.
        /// </summary>
        public uint QueueLength { get; private set; } = 50;

        /// <summary>
        /// Sets the cap before adding, so the trim already uses the new length. Example: with 50
        /// queued and a new cap of 10, the queue reaches 51 after the enqueue and the loop drops
        /// the 41 oldest entries.
        /// </summary>
        internal void AddMsg(string msg, uint queueLength)
        {
            QueueLength = queueLength;
            AddMsg(msg);
        }

        internal void AddMsg(string msg)
        {
            // Enqueues before trimming, so the queue briefly holds QueueLength + 1 items; the loop
            // then removes from the head, which drops the oldest first.
            MsgQueue.Enqueue(new IntelligenceServiceDashboardMessage(msg, DateTime.Now));
            // Remove extra items from queue
            while (MsgQueue.Count > QueueLength)
            {
                // If another caller dequeues the item first, this call just returns false, and the
                // Count check in the loop condition still ends the loop.
                MsgQueue.TryDequeue(out var _); // can run concurrency
            }
        }
    }

    /// <summary>
    /// A configurable service that also implements the object indexer service, so the server gets
    /// its indexers from ObjectIndexers.
    /// </summary>
    public class KnowledgeGraphService :
        ConfigurableService<KnowledgeGraphConfiguration>,
        IObjectIndexerService
    {
        public ObjectIndexerCollection ObjectIndexers
        {
            get
            {
                // A new collection is built on every read, so a paused indexer drops out of what
                // the server sees without being disposed.
                var indexerCollection = new ObjectIndexerCollection();
                // The null-conditional chain gives an empty collection when there is no indexer,
                // no state on it, or a state that is not Running.
                if (this.activeIndexerCanBeNull?.KnowledgeGraphState?.RunState == RunState.Running)
                {
                    indexerCollection.Add(this.activeIndexerCanBeNull);
                }
                return indexerCollection;
            }
        }

        public override Guid Guid { get; } = new Guid("9479ae1f-1194-4c33-b317-5e4973360207");
        public override string Name { get; } = "M-Files Knowledge Graph";
        public KnowledgeGraphServiceDashboardData DashboardData { get; private set; } = new KnowledgeGraphServiceDashboardData();
        /// <summary>
        /// Shared with the indexer and the dashboard; this class writes RunState and the counters
        /// on it under lockObject.
        /// </summary>
        public KnowledgeGraphSharedState KnowledgeGraphState { get; set; }

        /// <summary>
        /// Null before the first sync or while the configuration is disabled; it is replaced only
        /// in SyncIndexersToConfigurationAsync.
        /// </summary>
        private KnowledgeGraphIndexer activeIndexerCanBeNull;
        /// <summary>
        /// Guards writes to KnowledgeGraphState from commands, resets and loading.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly Analytics.AnalyticsService analyticsService;
        /// <summary>
        /// Container and key of the legacy named value entry; they are read and removed only during
        /// migration.
        /// </summary>
        private readonly string nvsStorageName = "CyviRel.KnowledgeGraph.Model";
        private readonly string storedName = "KnowledgeGraphState";
        /// <summary>
        /// Passed both to the indexer and to the shared state constructor, so both keep the same id
        /// when the indexer is replaced.
        /// </summary>
        private readonly string indexerId = "mfkg-indexer-0";

        /// <summary>
        /// These strings serve both as command IDs and as the switch cases in
        /// ExecuteCustomExtensionMethod, so a button reaches its case only while the two match.
        /// </summary>
        private static class InstanceConfigurationMethods
        {
            public const string ActionPlayCmd = "ActionPlayCmd";
            public const string ActionPauseCmd = "ActionPauseCmd";
            public const string ActionRestartCmd = "ActionRestartCmd";
            public const string ActionStartCmd = "ActionStartCmd";
        }

        public KnowledgeGraphService(
            IOperationContext operationContext,
            KnowledgeGraphApplication vaultApplication
        ) : base(operationContext, vaultApplication)
        {
            // Creates KnowledgeGraphState, which ExecuteCustomExtensionMethod and the dashboard
            // read without a null check.
            LoadKnowledgeGraphState();
            // The analytics logger starts unset and is pointed at the indexer by
            // SyncIndexersToConfigurationAsync.
            analyticsService = new AnalyticsService(vaultApplication.ApplicationContext, null);
        }

        public override List<IConfigurationDomainCommand> GetServiceCommands(IOperationContext operationContext)
        {
            var commands = base.GetServiceCommands(operationContext);
            // Appends the four run-control commands after whatever commands the base class
            // supplies.
            AddCommands(commands);
            return commands;
        }

        public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
        {
            // Every call builds a refresh-dashboard response. The three handled methods return it,
            // while the default case replaces it with the base result.
            var commandResponse = new ConfigurationDomainCommandResponse();
            commandResponse.Directives.Add(new RefreshDashboard
            {
                DomainId = GetDomainId(instance),
            });
            var res =
                ConfigurationManager.SerializeObject(
                    this,
                    commandResponse
                );


            // Stays empty for methods passed to the base class, which suppresses the analytics
            // event below.
            var analyticEvent = "";
            switch (method)
            {
                case InstanceConfigurationMethods.ActionPlayCmd:
                    lock (lockObject)
                    {
                        KnowledgeGraphState.RunState = RunState.Running;
                    }
                    analyticEvent = AnalyticsEvents.IndexResume;
                    // Makes the server read ObjectIndexers again, which now includes the indexer
                    // because RunState is Running.
                    ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
                    break;
                case InstanceConfigurationMethods.ActionPauseCmd:
                    lock (lockObject)
                    {
                        KnowledgeGraphState.RunState = RunState.Paused;
                    }
                    analyticEvent = AnalyticsEvents.IndexPause;
                    // After this refresh ObjectIndexers returns an empty collection, which is how
                    // pausing stops indexing.
                    ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
                    break;
                // Start and Restart share one path: the counters are zeroed and the server resets
                // its indexers instead of only refreshing them.
                case InstanceConfigurationMethods.ActionRestartCmd:
                case InstanceConfigurationMethods.ActionStartCmd:
                    ResetKnowledgeGraphState();
                    analyticEvent = AnalyticsEvents.IndexStart;
                    break;
                default:
                    res = base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
                    break;
            }

            // Counters are read after the switch, so for Start and Restart the event reports the
            // freshly zeroed values.
            if (!string.IsNullOrEmpty(analyticEvent))
                analyticsService.CreateEvent(analyticEvent)
                .WithMetric(AnalyticsMetrics.IndexedCount, KnowledgeGraphState.ObjectsIndexedSinceRestart)
                .WithMetric(AnalyticsMetrics.IndexFailedCount, KnowledgeGraphState.ObjectsIndexedFailedSinceRestart)
                .WithMetric(AnalyticsMetrics.DeletedCount, KnowledgeGraphState.ObjectsDeletedSinceRestart)
                .WithMetric(AnalyticsMetrics.DeleteFailedCount, KnowledgeGraphState.ObjectsDeletedFailedSinceRestart)
                .WithMetric(AnalyticsMetrics.AnalyzedCount, KnowledgeGraphState.ObjectsAnalyzedSinceRestart)
                .Send();

            return res;
        }

        /// <summary>
        /// Sets Running, stamps the restart time and zeroes the five since-restart counters under
        /// the lock. Then, outside the lock, it asks the server to reset and refresh the indexer
        /// with the current id.
        /// </summary>
        private void ResetKnowledgeGraphState()
        {
            lock (lockObject)
            {
                KnowledgeGraphState.RunState = RunState.Running;
                KnowledgeGraphState.LastAnalysisRestartTime = DateTime.Now;
                KnowledgeGraphState.ObjectsAnalyzedSinceRestart = 0;
                KnowledgeGraphState.ObjectsDeletedSinceRestart = 0;
                KnowledgeGraphState.ObjectsIndexedSinceRestart = 0;
                KnowledgeGraphState.ObjectsDeletedFailedSinceRestart = 0;
                KnowledgeGraphState.ObjectsIndexedFailedSinceRestart = 0;
            }
            ApplicationContext.ServerAccess.ObjectIndexes.ResetAndRefreshObjectIndexers(new List<string> { activeIndexerCanBeNull?.Id});
        }

        /// <summary>
        /// The command calls back with the id of the indexer that exists when the command is built,
        /// which is why both save paths rebuild the commands after syncing.
        /// </summary>
        private ConfigurationDomainCommand CreateCommand(
            string method,
            string displayName,
            string confirmation = null
        )
        {
            return new ConfigurationDomainCommand
            {
                ID = method,
                ExtensionMethod = new MethodSourceDefinition(
                    new ExtendedVaultExtensionMethodSource
                    {
                        Read = GetExtendedVaultExtensionMethodCall(activeIndexerCanBeNull?.Id, method)
                    }
                ),
                DisplayName = displayName,
                ConfirmMessage = confirmation,
                Locations = new List<ICommandLocation>()
            };

        }

        private void AddCommands(List<IConfigurationDomainCommand> subDomainCommands)
        {
            subDomainCommands.Add(CreateCommand(InstanceConfigurationMethods.ActionPlayCmd, "Continue"));
            subDomainCommands.Add(CreateCommand(InstanceConfigurationMethods.ActionPauseCmd, "Pause"));
            subDomainCommands.Add(CreateCommand(InstanceConfigurationMethods.ActionStartCmd, "Start"));
            // Only Restart asks for confirmation, since it discards the since-restart counters.
            subDomainCommands.Add(CreateCommand(InstanceConfigurationMethods.ActionRestartCmd, "Restart", "You are about to restart the object processing. Select OK to continue."));
        }

        /// <summary>
        /// Makes sure the single "default" configuration instance exists, then does a full sync so
        /// an indexer is created if that configuration is enabled.
        /// </summary>
        public async Task StartAsync(IOperationContext operationContext)
        {
            if (!ConfigurationManager.GetAvailableConfigurations(operationContext, this).Contains(GetServiceConfigurationId()))
            {
                ConfigurationManager.AddConfiguration(operationContext, this, GetServiceConfigurationId(), GetDefaultConfigurationString(operationContext, GetServiceConfigurationId()));
                // cause the configuration to load and HookToConfigurationChange to run.
                ConfigurationManager.GetAvailableConfigurations(operationContext, this);
            }

            // Passing false disposes any existing indexer and builds a new one.
            await SyncIndexersToConfigurationAsync(operationContext, GetServiceConfigurationId(), false);
        }

        public override string GetServiceConfigurationId()
        {
            return "default";
        }

        public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
        {
            return KnowledgeGraphConfiguration.GetDefaultConfiguration();
        }

        public override string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            var config = ConfigurationManager.LoadConfiguration<KnowledgeGraphConfiguration>(operationContext, this, instance);

            // The dashboard combines the stored configuration for the instance with the live
            // shared counters and run state.
            return KnowledgeGraphDashboardGenerator.CreateInstanceDashboard(this, config, KnowledgeGraphState).ToString();
        }

        /// <summary>
        /// With updateOnly, the live indexer only receives the new options, and nothing happens if
        /// there is none. Otherwise the old indexer is disposed and cleared, and a new one is built
        /// only when config.Enabled is true.
        /// </summary>
        public async Task SyncIndexersToConfigurationAsync(IOperationContext operationContext, string instance, bool updateOnly)
        {
            var config = ConfigurationManager.LoadConfiguration<KnowledgeGraphConfiguration>(operationContext, this, instance);
            ValidateConfiguration(operationContext, instance, config);
            if (updateOnly)
            {
                if (this.activeIndexerCanBeNull != null)
                {
                    await this.activeIndexerCanBeNull.UpdateConfigurableOptionsAsync(config);
                }
            }
            else
            {
                // Replace
                this.activeIndexerCanBeNull?.Dispose();
                this.activeIndexerCanBeNull = null;
                // Detaches analytics logging from the disposed indexer; it stays null when the
                // configuration is disabled.
                analyticsService.Logger = null;
                if (config.Enabled)
                {
                    // The indexer gets the same dashboard data and shared state as this service,
                    // so the counters and messages it writes show up on this service's dashboard.
                    this.activeIndexerCanBeNull =
                        new KnowledgeGraphIndexer(
                            indexerId,
                            config,
                            (KnowledgeGraphApplication)this.VaultApplication,
                            this,
                            analyticsService,
                            this.DashboardData,
                            KnowledgeGraphState
                        );
                    analyticsService.Logger = activeIndexerCanBeNull;
                }
            }
        }

        /// <summary>
        /// Saves the configuration (extension method implementation).
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="inputs">The inputs.</param>
        /// <returns>The result of the extension method invocation.</returns>
        public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Loaded before the base save overwrites it, so CanIndexersBeUpdated compares against
            // the previous values.
            var oldConfiguration = ConfigurationManager.LoadConfiguration<KnowledgeGraphConfiguration>(operationContext, this, instance);
            // Raw configuration text from the editor's "text" input.
            var newConfigurationData = inputs["text"] as string;
            var newConfiguration = ConfigurationManager.LoadConfigurationFromData<KnowledgeGraphConfiguration>(this, newConfigurationData);

            // Validate the new configuration
            var validations = this.ValidateConfiguration(operationContext, instance, newConfiguration);

            // Any Error or Exception finding aborts before anything is saved or restarted; other
            // finding types let the save go ahead.
            foreach (var validation in validations)
            {
                if (validation.Type == ValidationFindingType.Error || validation.Type == ValidationFindingType.Exception)
                {
                    // throwing here to indicate to M-Files admin web that the save failed.
                    throw new System.ApplicationException("Configuration error.");
                }
            }

            DashboardData.AddMsg("Restarting background service (due to configuration change/save).");
            // The base save runs first, so the configuration that SyncIndexersToConfigurationAsync
            // loads for this instance is the new one.
            base.SaveConfigurationExtensionMethodImpl(operationContext, instance, inputs);

            // True only when every reindex-relevant property is unchanged. Example: editing only
            // properties marked ReindexNotRequired keeps the indexer and its counters.
            var canIndexersBeUpdated = CanIndexersBeUpdated(oldConfiguration, newConfiguration);
            // Blocks on the async sync because this override returns synchronously.
            SyncIndexersToConfigurationAsync(operationContext, instance, canIndexersBeUpdated).GetAwaiter().GetResult();
            // Counters are reset only when the indexer was replaced, not when it was updated in
            // place.
            if (!canIndexersBeUpdated)
                ResetKnowledgeGraphState();

            var commandResponse = new ConfigurationDomainCommandResponse();
            // Commands are rebuilt so their callbacks carry the id of the possibly new indexer.
            commandResponse.Directives.Add(new UpdateCommands
            {
                DomainId = GetDomainId(instance),
                Commands = GetServiceCommands(operationContext),
            });
            return ConfigurationManager.SerializeObject(
                this,
                commandResponse
            );
        }

        /// <summary>
        /// Always does a full replace and counter reset, unlike
        /// SaveConfigurationExtensionMethodImpl, which may update the indexer in place.
        /// </summary>
        public override string OnSaveConfigurationExecutedExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            DashboardData.AddMsg("Restarting background service (due to configuration change/save).");
            SyncIndexersToConfigurationAsync(operationContext, instance, false).GetAwaiter().GetResult();
            ResetKnowledgeGraphState();

            var commandResponse = new ConfigurationDomainCommandResponse();
            commandResponse.Directives.Add(new UpdateCommands
            {
                DomainId = GetDomainId(instance),
                Commands = GetServiceCommands(operationContext),
            });
            return ConfigurationManager.SerializeObject(
                this,
                commandResponse
            );
        }

        public override IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, KnowledgeGraphConfiguration newConfiguration)
        {
            // Custom validation here covers only the external key vault settings.
            return ValidateKeyVaultConfigurations(operationContext, instance, newConfiguration);
        }

        /// <summary>
        /// An iterator, so nothing runs, including the load of the saved configuration, until a
        /// caller enumerates it. Checks run only when the feature flag and the key vault are both
        /// enabled and the key settings differ from the saved ones. Each blank field gives its own
        /// Error, so four blank fields give four errors.
        /// </summary>
        private IEnumerable<ValidationFinding> ValidateKeyVaultConfigurations(IOperationContext operationContext, string instance, KnowledgeGraphConfiguration newConfiguration)
        {
            var features = new ApplicationFlaggedFeatures(ApplicationContext);
            if (features.V69710_CustomerKeyVaultInKnowledgeGraph && newConfiguration.KeyVaultConfiguration.Enabled)
            {
                var oldConfiguration = ConfigurationManager.LoadConfiguration<KnowledgeGraphConfiguration>(operationContext, this, instance);
                // The settings returned here, not the raw input, are the ones compared and checked
                // below.
                var keyVaultSettings = KeyVaultConfiguration.SetDefaultsFromRegistry(ApplicationContext, newConfiguration.KeyVaultConfiguration);
                // When KeyEquals reports a match with the saved key vault settings, no findings
                // are produced.
                if (!keyVaultSettings.KeyEquals(oldConfiguration?.KeyVaultConfiguration))
                {
                    if (string.IsNullOrWhiteSpace(keyVaultSettings.KeyName))
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, instance, "Key Vault Name", "External Key Vault", "Key Vault Name is required when Enable External Key Vault is enabled.", null);
                    }

                    if (string.IsNullOrWhiteSpace(keyVaultSettings.KeyClientId))
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, instance, "Client ID", "External Key Vault", "Client ID is required when Enable External Key Vault is enabled.", null);
                    }

                    if (string.IsNullOrWhiteSpace(keyVaultSettings.KeyTenantId))
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, instance, "Client Tenant ID", "External Key Vault", "Client Tenant Id is required when Enable External Key Vault is enabled.", null);
                    }

                    if (string.IsNullOrWhiteSpace(keyVaultSettings.KeyClientSecret))
                    {
                        yield return new ValidationFinding(ValidationFindingType.Error, instance, "Client Secret", "External Key Vault", "Client Secret is required when Enable External Key Vault is enabled.", null);
                    }
                }
            }
        }

        /// <summary>
        /// Uses reflection over every public instance property of the configuration. Properties
        /// marked ReindexNotRequired, and password fields still showing the mask, are skipped, and
        /// any other difference means the indexer must be rebuilt. A null old or new configuration
        /// counts as a change.
        /// </summary>
        private bool CanIndexersBeUpdated(KnowledgeGraphConfiguration oldConfiguration, KnowledgeGraphConfiguration newConfiguration)
        {
            if (oldConfiguration == null || newConfiguration == null)
                return false;

            var properties = typeof(KnowledgeGraphConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var property in properties)
            {
                if (Attribute.IsDefined(property, typeof(ReindexNotRequiredAttribute)))
                    continue;

                var oldValue = property.GetValue(oldConfiguration);
                var newValue = property.GetValue(newConfiguration);

                if (Attribute.IsDefined(property, typeof(SecurityAttribute)))
                {
                    var securityAttribute = property.GetCustomAttribute<SecurityAttribute>();
                    if (securityAttribute.IsPassword && "****".Equals(newValue))
                    {
                        // the setting wasn't reentered in a password field, ignore the value
                        continue;
                    }
                }

                // Two nulls count as unchanged. If the old value is set and the new one is null,
                // the check falls to Equals, which returns false, so the method returns false.
                if ((oldValue == null && newValue != null) || (oldValue != null && !oldValue.Equals(newValue)))
                    return false;
            }

            return true;

        }

        public override void RegisterToConfigurationsEditor(IOperationContext operationContext)
        {
            // Exposes the domain with a status, a status dashboard and commands, which is what
            // makes the four run-control buttons appear.
            var capabilities =
                ConfigurationDomain.Capabilities.ExposeDomain
                | ConfigurationDomain.Capabilities.HasStatus
                | ConfigurationDomain.Capabilities.StatusDashboard
                | ConfigurationDomain.Capabilities.Commands
            ;

            RegisterServiceConfigurationDomain(capabilities, ConfigurationDomain.DefaultNamespaces.ProviderDomains);

        }

        protected override string ConfigurationEditorNamespace => ConfigurationDomain.DefaultNamespaces.ProviderDomains;

        public override void UnregisterFromConfigurationsEditor(IOperationContext operationContext)
        {
            UnregisterServiceConfigurationDomain(ConfigurationDomain.DefaultNamespaces.ProviderDomains);
        }

        private KnowledgeGraphState DeserializeKnowledgeGraphState(string stateString)
        {
            // The legacy JSON type uses different property names for the failed counters (singular
            // Object…), so the migration copies fields one by one.
            return JsonConvert.DeserializeObject<KnowledgeGraphState>(stateString);
        }

        /// <summary>
        /// Creates the shared state and migrates it inside one lock, so writers that take the same
        /// lock wait until the migration ends.
        /// </summary>
        private void LoadKnowledgeGraphState()
        {
            lock (lockObject)
            {
                KnowledgeGraphState = new KnowledgeGraphSharedState(ApplicationContext.PermanentVault, indexerId);
                TransferOlderNvsStorageIfRequired();
            }
        }

        /// <summary>
        /// Reads the serialized state from the older named value storage location.
        /// </summary>
        private string TryGettingSerializedKnowledgeGraphStateFromNvs()
        {
            var namedValues = ApplicationContext.PermanentVault.NamedValueStorageOperations.GetNamedValues(MFNamedValueType.MFSystemAdminConfiguration, nvsStorageName);
            // Returns null when the vault returns no named values for the legacy container.
            return namedValues is null ? null : Convert.ToString(namedValues[storedName]);
        }

        private void TransferOlderNvsStorageIfRequired()
        {
            // The MigrationCompleted flag on the shared state makes the transfer a one-time step.
            if (KnowledgeGraphState.MigrationCompleted)
                return;

            // Try transfere data from old NVS if possible.
            try
            {
                var oldState = TryGettingSerializedKnowledgeGraphStateFromNvs();
                var oldKnowledgeGraphState = oldState is null ? null : DeserializeKnowledgeGraphState(oldState);
                // Values are copied and the legacy key removed only when an old state was found;
                // otherwise the migration is just marked complete.
                if (oldKnowledgeGraphState != null)
                {
                    DashboardData.AddMsg("Restoring values from old location");
                    KnowledgeGraphState.LastAnalysisRestartTime = oldKnowledgeGraphState.LastAnalysisRestartTime;
                    KnowledgeGraphState.ObjectAnalyzedLastTime = oldKnowledgeGraphState.ObjectAnalyzedLastTime;
                    KnowledgeGraphState.ObjectsDeletedFailedSinceRestart = oldKnowledgeGraphState.ObjectDeletedFailedSinceRestart;
                    KnowledgeGraphState.ObjectsIndexedFailedSinceRestart = oldKnowledgeGraphState.ObjectIndexedFailedSinceRestart;
                    KnowledgeGraphState.ObjectsAnalyzedSinceRestart = oldKnowledgeGraphState.ObjectsAnalyzedSinceRestart;
                    KnowledgeGraphState.ObjectsDeletedSinceRestart = oldKnowledgeGraphState.ObjectsDeletedSinceRestart;
                    KnowledgeGraphState.ObjectsIndexedSinceRestart = oldKnowledgeGraphState.ObjectsIndexedSinceRestart;
                    KnowledgeGraphState.RunState = oldKnowledgeGraphState.RunState;
                    KnowledgeGraphState.ServerStatus = oldKnowledgeGraphState.ServerStatus;

                    var namesToRemove = new Strings();
                    // Removes only the one legacy key and leaves any other values in the
                    // container.
                    namesToRemove.Add(0, storedName);
                    ApplicationContext.PermanentVault.NamedValueStorageOperations.RemoveNamedValues(MFNamedValueType.MFSystemAdminConfiguration, nvsStorageName, namesToRemove);
                }
                // Reached only when nothing threw, so a failed read, parse or removal leaves the
                // flag false and the transfer is tried again on the next load.
                KnowledgeGraphState.MigrationCompleted = true;
            }
            catch (Exception ex)
            {
                // The failure goes only to the dashboard; construction continues with the fresh
                // shared state.
                DashboardData.AddMsg($"Loading state from older NVS failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// CanIndexersBeUpdated skips properties carrying this marker, so changing them updates the
    /// live indexer instead of replacing it and resetting the counters.
    /// </summary>
    public class ReindexNotRequiredAttribute : Attribute
    {
        // used to decorate a property that does not require a full reindex of the vault.
        public ReindexNotRequiredAttribute() : base() { }
    }
}
