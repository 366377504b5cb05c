/*
 * Holds the per-instance state and processing setup for discovery. It names the instance's task
 * queues and builds task processors whose handlers forward jobs to the DiscoveryService host. It
 * then registers those processors in a concurrent queue and a sequential queue, retrying on
 * failure. Before concurrent registration it can rebuild the scenario-specific executable
 * configuration, compile it into ProcedureInstruction and store itself back in the manager's
 * InstanceModels. It also applies instance logging settings, records errors, resets state and
 * decides through CheckSearchAndIndexes whether this node should run the indexer search.
 */
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Configuration.Interfaces;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Discovery.Logging;
using CyviRel.Extensibility.Applications;
using SolviVio.AppTasks;
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using MFilesAPI;
using Newtonsoft.Json;
using Polly;
using System;
using System.Collections.Generic;
using BPCore = CyviRel.BatchProcessor;


namespace CyviRel.Discovery.BatchProcessor.Components
{
    /// <summary>
    /// Model that contains all relevant data from the M-Files Discovery service
    /// which are necessary for the Admin Dialog and for the actual processing.
    /// </summary>
    public class DiscoveryInstanceModel : InstanceModel<DiscoveryInstanceState, DiscoveryInstanceStateFactory>
    {
        /// <summary>
        /// Queue ids are these prefixes plus the instance id: instance X gets
        /// CyviRel.Discovery.Task.X for concurrent work and CyviRel.Discovery.Task.Exec.X for
        /// custom execution methods.
        /// </summary>
        internal static string ConcurrentQueuePrefix { get; } = "CyviRel.Discovery.Task.";
        internal static string ExecQueuePrefix { get; } = "CyviRel.Discovery.Task.Exec.";

        /// <summary>
        /// Null when State is not a DiscoveryInstanceState, because of the as cast.
        /// </summary>
        public DiscoveryInstanceState DiscoveryState => State as DiscoveryInstanceState;

        public TaskProcessor BulkAnalyzeTaskProcessor { get; set; }
        public TaskProcessor CustomExecutionMethodTaskProcessor { get; set; }
        public string CustomExecutionMethodQueueId { get; protected set; }

        /// <summary>
        /// Set only after the sequential queue has registered successfully.
        /// </summary>
        public bool AreSequentialProcessorsRegistered{ get; protected set; }

        private DiscoveryInstanceModelManager DiscoveryInstanceModelManager => InstanceModelManager as DiscoveryInstanceModelManager;

        /// <summary>
        /// Serializes RegisterConcurrentProcessors so two callers cannot both pass the
        /// already-registered check and register the queue twice.
        /// </summary>
        private readonly object queueRegistrationLockObject = new object();

        public DiscoveryInstanceModel(
            string instanceId, 
            IInstanceModelManager instanceModelManager, 
            IBatchConfiguration configuration, 
            Vault vault)
            : base(instanceId, instanceModelManager, configuration, vault)
        {
            // Both queue ids are derived here from InstanceId, before any registration uses them.
            Logger = InstanceLoggerFactory.CreateLogger<DiscoveryInstanceModel>(instanceId);
            ConcurrentQueueId = ConcurrentQueuePrefix + InstanceId;
            CustomExecutionMethodQueueId = ExecQueuePrefix + InstanceId;
        }

        public override void SetupTaskProcessors(Vault vault)
        {
            // Analysis tasks get MaxRequeues and MaxRetries of 0, so a failed task is neither
            // retried nor requeued.
            this.BulkAnalyzeTaskProcessor = new TaskProcessor<AnalyzeObjectsDirective>(
                //An appTaskQueueProcessor needs a unique task queue ID
                "TaskType.TaskTypeAnalyzeObjects",
                //A delegate method to handle tasks
                AnalyzeObjectsTask,
                //Run this task within transaction
                TransactionMode.Full,
                new TaskProcessorSettings()
                { 
                    MaxRequeues = 0, 
                    MaxRetries = 0
                });

            // Custom extension methods are the only processor here allowed up to 5 retries and 5
            // requeues.
            this.CustomExecutionMethodTaskProcessor = new TaskProcessor<ExecuteCustomExtensionMethodDirective>(
                //An appTaskQueueProcessor needs a unique task queue ID
                "TaskType.ExecuteCustomExtensionMethod",
                //A delegate method to handle tasks
                ExcuteCustomExtensionMethodTask,
                //Run this task within transaction
                TransactionMode.Full,
                new TaskProcessorSettings()
                {
                    MaxRequeues = 5,
                    MaxRetries = 5
                });

            this.SetMetadataTaskProcessor = new TaskProcessor<SetMetadataDirective>(
                //An appTaskQueueProcessor needs a unique task queue ID
                "TaskType.SetMetadata",
                //A delegate method to handle tasks
                SetMetadataTask,
                //Run this task within transaction
                TransactionMode.Full,
                 new TaskProcessorSettings()
                 {
                     MaxRequeues = 0,
                     MaxRetries = 0
                 });

        }

        /// <summary>
        /// Both handlers cast the host service to DiscoveryService; if the host is another type,
        /// the cast yields null and the call throws NullReferenceException.
        /// </summary>
        protected void AnalyzeObjectsTask(ITaskProcessingJob<AnalyzeObjectsDirective> job)
        {
            (InstanceModelManager.GetHostService() as DiscoveryService).AnalyzeObjectsTask(job);
        }

        protected void ExcuteCustomExtensionMethodTask(ITaskProcessingJob<ExecuteCustomExtensionMethodDirective> job)
        {
            (InstanceModelManager.GetHostService() as DiscoveryService).ExecuteCustomExtensionMethodTask(job);
        }

        /// <summary>
        /// Register sequential processors, retrying if the registration fails.
        /// </summary>
        public void RegisterSequentialProcessors()
        {
            // WaitAndRetry(5, ...) gives at most six attempts: the first runs at once and each of
            // the other five follows a fixed 10-second wait, about 50 seconds of waiting in all.
            // Each retry is logged as a warning with its number.
            var policy = Policy
                .Handle<Exception>()
                .WaitAndRetry(5,
                    retryAttempt => TimeSpan.FromSeconds(10),
                    (exception, timeSpan, retryCount, context) =>
                    {
                        string message = $"Retry {retryCount}. " +
                                      $"Waiting {timeSpan.TotalSeconds} " +
                                      "seconds before next attempt.";
                        Logger?.Warn(exception, $"{message}");
                    });

            Logger?.Trace($"Attempting to register sequential processors.");
            try
            {
                policy.Execute(() =>
                {
                    // Only the main node gets a concurrency of 1; other nodes register the queue
                    // with 0.
                    var concurrency = State.IsMainNode ? 1 : 0;
                    var result = (InstanceModelManager as DiscoveryInstanceModelManager).RegisterInstanceSequentialQueue(
                        CustomExecutionMethodQueueId,
                        new List<SolviVio.AppTasks.Processor>()
                        {
                            CustomExecutionMethodTaskProcessor
                        },
                        new TaskQueueSettings()
                        {
                            MaxConcurrency = concurrency,
                            BroadcastPollInterval = TimeSpan.FromSeconds(10),
                            TaskPollInterval = TimeSpan.FromSeconds(30)
                        });

                    // A false result is turned into an exception so the retry policy treats it
                    // like any other failure.
                    if (result)
                    {
                        string message = "Sequential processors have been registered with concurrency of " + $"{concurrency}.";
                        Logger?.Debug($"{message}");
                        AreSequentialProcessorsRegistered = true;
                    }
                    else
                    {
                        throw new Exception("Failed to register the sequential queue.");
                    }
                });
            }
            catch (Exception ex)
            {
                // After the last attempt the error is logged and rethrown to the caller, and
                // AreSequentialProcessorsRegistered stays false.
                Logger?.Error(ex, $"Failed to register sequential processors after retries.");
                throw;
            }
        }

        /// <summary>
        /// A maxConcurrency of -1 means use the configured value and rebuild the executable
        /// configuration first; any other value is used as given and skips the rebuild.
        /// </summary>
        public override void RegisterConcurrentProcessors(IApplicationContext applicationContext, int maxConcurrency = -1)
        {
            lock(queueRegistrationLockObject)
            {
                // Once registered, later calls return at once, even when they pass a different
                // maxConcurrency.
                if (AreConcurrentProcessorsRegistered)
                {
                    Logger?.Trace($"Processor is already registered.");
                    return;
                }

                if (maxConcurrency == -1)
                {
                    RecreateExecutableConfigurationByBusinessScenario(applicationContext);
                }

                // Without a configuration the default is 5. Example: BackgroundTaskConcurrency 8
                // and maxConcurrency -1 give 8; maxConcurrency 3 gives 3 whatever the
                // configuration says.
                var defaultMaxConcurrency = (int)(ConfigCanBeNull == null ? 5 : ConfigCanBeNull.BackgroundTaskConcurrency);
                var concurrency = maxConcurrency == -1 ? defaultMaxConcurrency : maxConcurrency;

                // Uses the same policy as the sequential queue: up to six attempts 10 seconds
                // apart, all made while holding the registration lock.
                var policy = Policy
                    .Handle<Exception>()
                    .WaitAndRetry(5,
                        retryAttempt => TimeSpan.FromSeconds(10),
                        (exception, timeSpan, retryCount, context) =>
                        {
                            string message = $"Retry {retryCount}. " +
                                          $"Waiting {timeSpan.TotalSeconds} " +
                                          "seconds before next attempt.";
                            Logger?.Warn(exception, $"{message}");
                        });
                try
                {
                    policy.Execute(() =>
                    {
                        //Register task processors.

                        //the task processor needs a unique queue id
                        if (InstanceModelManager.RegisterInstanceConcurrentQueue(
                            ConcurrentQueueId,
                            new List<Processor>
                            {
                                SetMetadataTaskProcessor,
                                BulkAnalyzeTaskProcessor
                            },
                            new TaskQueueSettings() { MaxConcurrency = concurrency }))
                        {
                            string message = "Concurrent processors have been registered with concurrency of " + $"{concurrency}.";
                            Logger?.Debug($"{message}");
                            AreConcurrentProcessorsRegistered = true;
                        }
                        else
                        {
                            throw new Exception("Failed to register the concurrent queue.");
                        }

                    });
                }
                catch(Exception ex)
                {
                    // Rethrown after the last attempt; AreConcurrentProcessorsRegistered stays
                    // false, so a later call tries again.
                    Logger?.Error(ex, $"Failed to register concurrent processor after retries.");
                    throw;
                }
            }
        }

        /// <summary>
        /// Does nothing unless a configuration with a LogConfig exists and both the instance and
        /// its logging are enabled.
        /// </summary>
        public void ConfigureInstanceLogging()
        {
            if (ConfigCanBeNull == null)
            {
                return;
            }

            var config = ConfigCanBeNull as DiscoveryConfiguration;

            if (config.LogConfig == null)
            {
                return;
            }

            if (config.Enabled && config.LogConfig.Enabled)
            {
                DiscoveryInstanceLoggingConfiguration logConfiguration = config.LogConfig;
                if(logConfiguration != null)
                {
                    // The default target gets the instance id and the dashboard target filters on
                    // it, so both are tied to this instance before the configuration is stored.
                    logConfiguration.DefaultTargetConfiguration.InstanceId = InstanceId;
                    logConfiguration.DashboardTargetConfiguration.FilterString = InstanceId;
                }

                //Update the instance logging configurations
                var loggingConfig = DiscoveryInstanceModelManager.CurrentLoggingConfig;
                // Stored under the instance id, replacing any earlier entry for this instance;
                // UpdateLogConfiguration then applies the whole set.
                loggingConfig.Configs[InstanceId] = logConfiguration;   
                
                //Update the config in the logManager
                loggingConfig.UpdateLogConfiguration();

            }
        }

        /// <summary>
        /// Add an error on the instanceModel to be shown on the VAF Ops Dashboard
        /// </summary>
        /// <param name="objId">The id of the object that the error is about</param>
        /// <param name="e">The exception (Optional)</param>
        public override void AddError(ObjID objId, Exception e)
        {
            // The exception is logged first, then recorded against the object in the scenario
            // state.
            Logger?.Error(e);
            State.ScenarioState.AddError(objId, e);          

        }

        public override void ResetInstanceState()
        {
            // The discovery-specific part of the state is reset before the base reset runs.
            DiscoveryState.Reset();
            base.ResetInstanceState();
        }

        /// <summary>
        /// Recreate analysis requirements and action requirements according to the new business scenario.
        /// </summary>
        /// <param name="applicationContext">Application context</param>
        public void RecreateExecutableConfigurationByBusinessScenario(IApplicationContext applicationContext)
        {
            // A missing or disabled configuration leaves both
            // ExecutableCustomConfigurationByScenario and ProcedureInstruction as they were.
            if (ConfigCanBeNull == null || !ConfigCanBeNull.Enabled)
            {
                return;
            }

            var discoveryConfiguration = ConfigCanBeNull as DiscoveryConfiguration;
            // Each scenario type has its own generator, fed with that scenario's section of the
            // configuration. A scenario not listed leaves ExecutableCustomConfigurationByScenario
            // unchanged, and the compile below then uses the previous value.
            switch(discoveryConfiguration.Scenario)
            {
                case BPCore.Configuration.BatchScenarioType.ScenarioType.CategorizationByPhrases:
                    ExecutableCustomConfigurationByScenario = CategorizationByPhrasesExeConfigGenerator.CreateExecutableConfiguration(
                        discoveryConfiguration.ScenarioCategorizationByPhrasesConfiguration,
                        applicationContext.PermanentVault,
                        Logger);

                    break;

                case BPCore.Configuration.BatchScenarioType.ScenarioType.PiiAnalysis:
                    ExecutableCustomConfigurationByScenario = PiiAnalysisExeConfigGenerator.CreateExecutableConfiguration(
                        discoveryConfiguration.ScenarioPiiAnalysisConfiguration,
                        applicationContext.PermanentVault,
                        Logger);

                    break;


                case BPCore.Configuration.BatchScenarioType.ScenarioType.AutoClassification:
                    ExecutableCustomConfigurationByScenario = AutoClassificationExeConfigGenerator.CreateExecutableConfiguration(
                        discoveryConfiguration.ScenarioAutoClassificationConfiguration,
                        applicationContext.PermanentVault,
                        Logger);

                    break;

                case BPCore.Configuration.BatchScenarioType.ScenarioType.ExtractMetadata:
                    ExecutableCustomConfigurationByScenario = BPCore.Scenarios.ExtractMetadataExeConfigGenerator.CreateExecutableConfiguration(
                        discoveryConfiguration.ScenarioExtractMetadataConfiguration,
                        applicationContext.PermanentVault,
                        Logger);

                    break;
            }

            // Cleared first, so if compilation throws, no instruction built from the previous
            // configuration remains.
            ProcedureInstruction = null;

            // Compile instructions from parametrized analysis item
            var instructionCompiler = new BPCore.ObjectAnalyzer.InstructionCompiler(applicationContext.PermanentVault);

            // Compiled against the permanent vault from the analysis item and actions of the
            // configuration chosen above; afterwards the model is written back into the manager
            // under its instance id.
            ProcedureInstruction = instructionCompiler.BuildFromParametrizedAnalysisItem(
                new BPCore.ObjectAnalyzer.StaticEnvironment(applicationContext),
                ExecutableCustomConfigurationByScenario.ParametrizedAnalysisItem,
                ExecutableCustomConfigurationByScenario.Actions);


            //Update change to the InstansceModelManager
            InstanceModelManager.InstanceModels[InstanceId] = this;
        }


        /// <summary>
        /// Check if the indexer search process can be run for this node.
        /// </summary>
        protected override bool CheckSearchAndIndexes<TConfig>(BatchProcessorComponent<TConfig> component)
        {
            // SearchOperations requires the instance to be running on this node. RepositoryCrawler
            // requires the main node and at least one indexer on the component. Any other
            // mechanism, and any case that passes these checks, returns true.
            var targetConfig = ConfigCanBeNull.TargetConfiguration as TargetConfiguration;

            //Check if VaultScanning is turned on in the configurations (Default: scanning enabled)
            bool isVaultScanEnabled = targetConfig.VaultIndexingConfiguration.VaultScanEnabled;

            //Check if indexing and scanning should occur on a single, designated server (Default: NodeAgnostic)
            bool isVaultSingleNodeOnly = targetConfig.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.SearchOperations;
            bool isVaultNodeAgnostic = targetConfig.VaultIndexingConfiguration.VaultRetrievalMechanism == VaultObjectRetrievalMechanism.RepositoryCrawler;

            //Check if the server that we are in is the main node (or not).
            if (isVaultSingleNodeOnly)
            {
                // Example: with SearchOperations, a node where RunningOnThisNode is false returns
                // false even if it is the main node.
                if(State.RunningOnThisNode == false)
                {
                    return false;
                }
            }
            else if (isVaultNodeAgnostic)
            {
                if(State.IsMainNode == false)
                {
                    return false;
                }

                //No indexers exist to scan, so no point doing the search
                if (((component as DiscoveryComponent)?.Indexers?.Count ?? 0) == 0)
                {
                    // A component that is not a DiscoveryComponent, or one with a null Indexers
                    // list, counts as zero indexers through the ?? 0.
                    return false;
                }
            }

            if (!State.IsMainNode && isVaultNodeAgnostic)
            {
                return false;
            }

            return true;
        }
    }
}
