/*
 * Runs one discovery instance inside the batch processor. The constructor reads the target
 * configuration to decide whether indexers are needed, and builds them through CreateIndexers when
 * this server is the main node and the run state is active or on demand. It also starts a timer
 * when a scheduled pause is configured. The timer alternates between two handlers: ScheduledPause
 * switches the instance to NODE_INACTIVE and arms the resume, and ResumeAfterScheduledPause
 * switches it back to NODE_ACTIVE and arms the next pause. CreateIndexers and both handlers fetch
 * the shared DiscoveryInstanceModel by InstanceId and work under its LockObject, and each ends by
 * asking the server to refresh its object indexers.
 */
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.Helpers;
using CyviRel.Discovery.Logging;
using SolviVio.AppTasks;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Core;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Timers;
using CyviRel.AIVaultAppFramework.Logging;
using SolviVio.Configuration.Logging.NLog;


namespace CyviRel.Discovery.BatchProcessor.Components
{
    /// <summary>
    /// Implements IUseIndexersComponent through the public Indexers list, which
    /// CheckSearchAndIndexes in the instance model reads to decide whether a search is worth
    /// running on this node.
    /// </summary>
    public class DiscoveryComponent :
        CyviRel.BatchProcessor.Components.BatchProcessorComponent<
            BatchProcessor.Configuration.DiscoveryConfiguration>, IUseIndexersComponent, IDisposable
    {
        private readonly Application application;
        private readonly ILogger logger;
        private bool disposed;
        /// <summary>
        /// Null when no pause time is configured or it fails to parse; Dispose tolerates that
        /// through its null-conditional calls.
        /// </summary>
        private Timer ScheduledPauseTimer { get; set; }
        /// <summary>
        /// Both timer handlers cast this back to the struct, which relies on it being set whenever
        /// the timer exists.
        /// </summary>
        private ScheduledPauseHelper.ScheduledPauseInfoStruct? ScheduledPauseInfo { get; set; }

        /// <summary>
        /// Rebuilt from scratch by each CreateIndexers call, so it only ever holds the indexers of
        /// the latest build.
        /// </summary>
        public List<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer> Indexers { get; } = new List<CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>();

        public DiscoveryComponent(
            Application application,
            string instanceId, 
            IInstanceModelManager instanceModelManager, 
            BatchProcessor.Configuration.DiscoveryConfiguration configuration,
            DiscoveryService hostService)
            : 
            base(instanceId, configuration, hostService, application.ApplicationContext)
        {
            Name = $"M-Files Discovery Instance {instanceId}";
            // Lookups inside this class go through the manager singleton; the instanceModelManager
            // argument is only consulted for IsMainNode below.
            InstanceModelManager = DiscoveryInstanceModelManager.GetInstance();
            this.application = application;
            this.logger = InstanceLoggerFactory.CreateLogger<DiscoveryComponent>(instanceId);
            this.logger?.Trace($"Creating component.");

            // Create the model, which will contain the VAO copy of the vault.
            var discoveryInstanceModel = InstanceModelManager.GetInstanceModel(instanceId, configuration) as DiscoveryInstanceModel;
            // Applies the instance's log settings; this does nothing when the configuration or its
            // LogConfig is missing or disabled.
            discoveryInstanceModel.ConfigureInstanceLogging();

            //Check if the config is asking for a Vault (Custom) Indexer
            var targetConfiguration = configuration.TargetConfiguration as TargetConfiguration;
            // RepositoryCrawler and SearchOperations are the two mechanisms tested; any other
            // value leaves both flags false, and then only repository indexers can make
            // indexerNeeded true.
            bool managedContentIndexer = targetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.RepositoryCrawler;
            bool unmanagedContentIndexer = targetConfiguration.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations;

            var externalRepositoryIndexingConfigurations = targetConfiguration.ExternalRepositoryIndexingConfigurations;
            // A vault indexer is wanted only when vault scanning is on, the object type is not
            // Unmanaged and the crawler mechanism is chosen.
            bool vaultIndexerNeeded = (targetConfiguration.VaultIndexingConfiguration.VaultScanEnabled && targetConfiguration.ObjectType != CyviRel.BatchProcessor.Configuration.ObjectType.Unmanaged) && managedContentIndexer;
            // Empty object sets are reported to the indexers when the instance runs on demand or
            // is set to pause after the current batch.
            bool notifyEmptyObjectSets = discoveryInstanceModel.State.RunState == RunStateEnum.NODE_ON_DEMAND || discoveryInstanceModel.ConfigCanBeNull.ExecutionMode == ExecutionModeType.PauseAfterAnalyzingCurrentBatch;

            // Only non-null, enabled repository entries count, and only when the object type is
            // not Managed; a null entry fails the == true test instead of throwing.
            bool managedRepositoryIndexerNeeded = externalRepositoryIndexingConfigurations.Any
            (
                extRepIndexingConf => extRepIndexingConf?.ScanEnabled == true
                && targetConfiguration.ObjectType != CyviRel.BatchProcessor.Configuration.ObjectType.Managed
            );

            // && binds tighter than ||, so this reads (vault needed and not SearchOperations) or
            // repository needed. Example: scan enabled, object type Managed, RepositoryCrawler
            // gives vaultIndexerNeeded true and repository false, so indexerNeeded is true.
            bool indexerNeeded = vaultIndexerNeeded && !unmanagedContentIndexer || managedRepositoryIndexerNeeded;

            // Otherwise the Indexers list stays empty until CreateIndexers is called again.
            if ((discoveryInstanceModel.State.RunState == RunStateEnum.NODE_ON_DEMAND
                || discoveryInstanceModel.State.RunState == RunStateEnum.NODE_ACTIVE
                ) && indexerNeeded && instanceModelManager.IsMainNode)
            {
                CreateIndexers(notifyEmptyObjectSets, discoveryInstanceModel.State.ServerGuid);
            }

            // An empty trigger time means no scheduled pause, and no timer is created.
            if (!string.IsNullOrEmpty(configuration.ScheduledPauseTriggerTime))
            {
                ScheduledPauseInfo = ScheduledPauseHelper.ParseConfiguration(configuration.ScheduledPauseTriggerTime, (int)configuration.ScheduledPauseTriggerDuration);
                if (ScheduledPauseInfo != null)
                {
                    // The flag passed to TimeInMsUntilNextTrigger is true when the next event is a
                    // pause start and false when it is a pause end, matching the two handlers; a
                    // component built while the state already records a pause waits for the resume
                    // first.
                    ScheduledPauseTimer = new Timer(ScheduledPauseHelper.TimeInMsUntilNextTrigger((ScheduledPauseHelper.ScheduledPauseInfoStruct)ScheduledPauseInfo, !discoveryInstanceModel.State.IsInScheduledPause));
                    if (discoveryInstanceModel.State.IsInScheduledPause)
                    {
                        ScheduledPauseTimer.Elapsed += ResumeAfterScheduledPause;
                    }
                    else
                    {
                        ScheduledPauseTimer.Elapsed += ScheduledPause;
                    }
                    // With AutoReset the timer keeps firing at the same interval until a handler
                    // swaps handler and interval, so a tick that returns early is retried one
                    // interval later.
                    ScheduledPauseTimer.AutoReset = true;
                    ScheduledPauseTimer.Start();
                }
                else
                {
                    logger?.Warn($"Unable to parse the scheduled pause settings.");
                }
            }
        }

        /// <summary>
        /// Pauses only when this server is the main node and the instance is NODE_ACTIVE; otherwise
        /// it returns without touching the timer.
        /// </summary>
        private void ScheduledPause(object sender, ElapsedEventArgs e)
        {
            var instanceModel = InstanceModelManager.GetInstanceModel(InstanceId) as DiscoveryInstanceModel;
            lock (instanceModel.LockObject)
            {
                if (!instanceModel.State.IsMainNode)
                {
                    return;
                }

                if (instanceModel.State.RunState != RunStateEnum.NODE_ACTIVE)
                {
                    return;
                }

                instanceModel.State.IsInScheduledPause = true;
                instanceModel.Logger?.Info($"Starting scheduled pause.");

                // The handler is swapped while the timer is stopped, so the next tick reaches
                // ResumeAfterScheduledPause once the interval to the pause's end has passed.
                ScheduledPauseTimer.Stop();
                ScheduledPauseTimer.Elapsed -= ScheduledPause;
                ScheduledPauseTimer.Elapsed += ResumeAfterScheduledPause;
                ScheduledPauseTimer.Interval = ScheduledPauseHelper.TimeInMsUntilNextTrigger((ScheduledPauseHelper.ScheduledPauseInfoStruct)ScheduledPauseInfo, false);
                ScheduledPauseTimer.Start();

                // Monitor locks are re-entrant, so this inner lock on the object this thread
                // already holds does not block.
                lock (instanceModel.LockObject)
                {
                    instanceModel.State.RunState = RunStateEnum.NODE_INACTIVE;
                }
                // The refresh follows the state change, so it runs with the instance already
                // marked NODE_INACTIVE.
                application.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
            }

        }

        /// <summary>
        /// Acts only on the main node and only while IsInScheduledPause is set; it does not check
        /// the run state, so it sets NODE_ACTIVE whatever state the instance is in at that moment.
        /// </summary>
        private void ResumeAfterScheduledPause(object sender, ElapsedEventArgs e)
        {
            var instanceModel = InstanceModelManager.GetInstanceModel(InstanceId) as DiscoveryInstanceModel;
            lock (instanceModel.LockObject)
            {
                if (!instanceModel.State.IsMainNode)
                {
                    return;
                }

                if (!instanceModel.State.IsInScheduledPause)
                {
                    return;
                }

                instanceModel.State.IsInScheduledPause = false;
                instanceModel.Logger?.Info($"Resuming after scheduled pause. Please give the indexer some time to resume.");

                ScheduledPauseTimer.Stop();
                ScheduledPauseTimer.Elapsed -= ResumeAfterScheduledPause;
                ScheduledPauseTimer.Elapsed += ScheduledPause;
                // Passing true asks for the time until the next pause start, which re-arms the
                // cycle.
                ScheduledPauseTimer.Interval = ScheduledPauseHelper.TimeInMsUntilNextTrigger((ScheduledPauseHelper.ScheduledPauseInfoStruct)ScheduledPauseInfo, true);
                ScheduledPauseTimer.Start();
                instanceModel.State.RunState = RunStateEnum.NODE_ACTIVE;
                application.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();

            }
        }

        /// <summary>
        /// Returns false when this server is not the main node, the configuration is missing, or
        /// building throws; returns true after a rebuild, even one that produced no indexers. A
        /// non-blank serverGuid is upper-cased into ServerGuid, and a blank one keeps the current
        /// value.
        /// </summary>
        public bool CreateIndexers(bool notifyEmptyObjectSets, string serverGuid = "")
        {
            var instanceModel = InstanceModelManager.GetInstanceModel(InstanceId) as DiscoveryInstanceModel;
            lock (instanceModel.LockObject)
            {
                try
                {
                    if (!instanceModel.State.IsMainNode)
                    {
                        instanceModel.Logger?.Trace($"Server is not the main node, skipping indexer create.");
                        return false;
                    }

                    var config = instanceModel.ConfigCanBeNull as DiscoveryConfiguration;

                    if (config is null)
                    {
                        return false;
                    }

                    if (!string.IsNullOrWhiteSpace(serverGuid))
                    {
                        ServerGuid = serverGuid.ToUpper();
                    }

                    //Destroy any existing indexers
                    Indexers.ForEach(indexer =>
                    {
                        (indexer as IDisposable)?.Dispose();
                    });
                    // Old indexers are disposed and the list cleared before new ones are added, so
                    // repeated calls never leave duplicates; IndexerCount is zeroed so it reads 0
                    // if construction below throws.
                    Indexers.Clear();
                    lock (instanceModel.LockObject)
                    {
                        instanceModel.State.IndexerCount = 0;
                    }
                    var indexerCounter = 0;

                    var targetConfig = config.TargetConfiguration as TargetConfiguration;

                    //One Vault indexer if vault scan enabled.
                    if (targetConfig.VaultIndexingConfiguration.VaultScanEnabled && targetConfig.ObjectType != CyviRel.BatchProcessor.Configuration.ObjectType.Unmanaged)
                    {
                        // Ids count from 0 in creation order: with instance id X, the vault
                        // indexer is X_0 and enabled repositories become X_1, X_2 and so on;
                        // skipped entries use no number. Unlike the constructor's check, this test
                        // ignores the retrieval mechanism.
                        var indexerId = $"{InstanceId}_{indexerCounter++}";
                        instanceModel.Logger?.Trace($"Creating vault indexer {indexerId} for managed content.");
                        // The final argument is true for the vault indexer and false for
                        // repository indexers.
                        var vaultIndexer = new ObjectIndexer(
                            indexerId,
                            targetConfig.VaultIndexingConfiguration,
                            application,
                            instanceModel,
                            notifyEmptyObjectSets,
                            true
                        );
                        Indexers.Add(vaultIndexer);
                    }
                    //One repository indexer per repository defined in the config.
                    if (targetConfig.ObjectType != CyviRel.BatchProcessor.Configuration.ObjectType.Managed)
                    {
                        foreach (var currentExternalRepositoryConfig in targetConfig.ExternalRepositoryIndexingConfigurations)
                        {
                            // Null or disabled repository entries are skipped.
                            if (currentExternalRepositoryConfig is null || !(currentExternalRepositoryConfig.ScanEnabled))
                            {
                                continue;
                            }
                            var indexerId = $"{InstanceId}_{indexerCounter++}";
                            instanceModel.Logger?.Debug($"Creating repository indexer {indexerId} for unmanaged content.");
                            var repositoryIndexer = new ObjectIndexer(
                                indexerId,
                                currentExternalRepositoryConfig,
                                application,
                                instanceModel,
                                notifyEmptyObjectSets,
                                false
                            );
                            Indexers.Add(repositoryIndexer);
                        }
                    }

                    // Written only after every indexer has been built.
                    instanceModel.State.IndexerCount = Indexers.Count;
                    application.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
                }
                catch (System.Exception e)
                {
                    // Any exception from disposal or construction is logged and turned into false;
                    // indexers added before the failure stay in the list.
                    instanceModel.Logger?.Error(e, $"Failed to create the vault indexer.");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">True if managed object should be disposed, otherwise false.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    // dispose all the managed resources
                    foreach (var indexer in Indexers)
                    {
                        (indexer as IDisposable)?.Dispose();
                    }
                    // The timer is stopped before disposal so no further tick is raised; it is
                    // null when no pause is configured.
                    ScheduledPauseTimer?.Stop();
                    ScheduledPauseTimer?.Dispose();
                }

                // Indicate that the instance has been disposed.
                disposed = true;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
    }
}
