/*
 * Runs a multi-instance discovery service. Each configured instance owns a Component, stored in
 * ComponentsByInstance, and a DiscoveryInstanceModel, held by the InstanceModelManager. Editor
 * commands arrive through ExecuteCustomExtensionMethod, change the run state under a lock on the
 * instance models, and start work through Run. Run either primes the instance's object indexers or
 * walks managed objects directly through an Analyzer and the shared Actor. Once Start is called, a
 * timer polls every instance, finishing a run when all its indexers report completion and resuming
 * jobs flagged for resume. Metadata writes return through SetMetadataTask, which routes them to
 * the Actor or to the matching object indexer.
 */
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using Polly;
using Polly.Retry;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.BatchProcessor.Components;
using SolviVio.AppTasks;
using SolviVio.Common;
using System.Collections.Concurrent;
using SolviVio.Configuration.Interfaces.Domain;
using System.Collections.ObjectModel;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.Discovery.Helpers;
using CyviRel.Discovery.Analytics;
using CyviRel.ExternalConnectors.Libs.EntityExtractors;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.Discovery.Dashboards;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor;
using CyviRel.BatchProcessor;
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.BatchProcessor.Scenarios.Report;
using System.Threading;
using System.Web;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Helpers;

namespace CyviRel.Discovery.BatchProcessor
{
	/// <summary>
    /// The Intelligence Service for the Batch Processor.
    /// </summary>
    public class Service : MultiInstanceIntelligenceComponentService<DiscoveryConfiguration>, IObjectIndexerService, IBatchProcessorService
    {
        #region Fields

        /// <summary>
        /// Unique identifier for the service.
        /// </summary>
        public static readonly Guid ServiceGuid = new Guid("E7C25E71-C19D-4C62-833E-AEB33AE140E9");
        /// <summary>
        /// Name of the service.
        /// </summary>
        public static readonly string ServiceName = "CyviRel Discovery";
        /// <summary>
        /// The timer built in Start fires its first status check at once and then repeats after
        /// every interval of this many milliseconds.
        /// </summary>
        private readonly int checkIntervalMs = 10000; // Check indexer status every 10 seconds.
        /// <summary>
        /// Created in Start and kept in this field. The reference keeps the timer alive for as long
        /// as the service holds it.
        /// </summary>
        private System.Threading.Timer indexingCheckTimer;
        /// <summary>
        /// Stores references to created components instance-wise.
        /// </summary>
        private Dictionary<string, Component> ComponentsByInstance { get; } = new Dictionary<string, Component>();
        /// <summary>
        /// Created once in the constructor and shared by all instances. Run sends the start event
        /// through it, and Run and FinishIndexing send the completion events.
        /// </summary>
        private readonly AnalyticsService AnalyticsService;

        #endregion

        /// <summary>
        /// Application service guid.
        /// </summary>
        public override Guid Guid
        {
            get
            {
                return ServiceGuid;
            }
        }

        /// <summary>
        /// Application name.
        /// </summary>
        public override string Name
        {
            get
            {
                return ServiceName;
            }
        }

        /// <summary>
        /// Collection of object indexers
        /// </summary>
        public ObjectIndexerCollection AllObjectIndexers
        {
            get
            {
                // Collects indexers from every instance that has both an instance model and a
                // registered component, whatever its run state. An instance that lacks either one
                // adds nothing and does not cause an error.
                ObjectIndexerCollection objectIndexers = new ObjectIndexerCollection();

                // The lock on InstanceModels keeps the key set stable while it is enumerated.
                // Commands and run-state changes elsewhere in this class take the same lock.
                lock (this.InstanceModelManager.InstanceModels)
                {
                    foreach (string instanceId in this.InstanceModelManager.InstanceModels.Keys)
                    {
                        Component component;

                        if (this.ComponentsByInstance != null && this.ComponentsByInstance.TryGetValue(instanceId, out component))
                        {
                            foreach (var objIdx in component.ObjectIndexers)
                            {
                                objectIndexers.Add(objIdx);
                            }
                        }

                    }
                    return objectIndexers;
                }
            }
        }

        /// <summary>
        /// Collection of the ObjectIndexers of running instances.
        /// </summary>
        public ObjectIndexerCollection ObjectIndexers
        {
            get
            {
                ObjectIndexerCollection objectIndexers = new ObjectIndexerCollection();

                lock (this.InstanceModelManager.InstanceModels)
                {
                    foreach (string instanceId in this.InstanceModelManager.InstanceModels.Keys)
                    {
                        // Only Running and RunningEvaluation instances contribute here. Paused,
                        // stopped or errored instances yield no indexers from this property,
                        // unlike AllObjectIndexers, which ignores run state.
                        RunStateEnum runstate = this.InstanceModelManager.GetInstanceModel(instanceId).State.RunState;
                        if (runstate == RunStateEnum.Running || runstate == RunStateEnum.RunningEvaluation)
                        {
                            Component component;
                            if (this.ComponentsByInstance != null && this.ComponentsByInstance.TryGetValue(instanceId, out component))
                            {

                                foreach (var objIdx in component.ObjectIndexers)
                                {
                                    objectIndexers.Add(objIdx);
                                }
                            }
                        }

                    }

                    return objectIndexers;
                }

            }
        }

        /// <summary>
        /// Returns instance component associated with provided instance id.
        /// </summary>
        /// <param name="schemaName"></param>
        /// <param name="instanceId"></param>
        /// <returns>The component of the instance, or null.</returns>
        internal Component AccessServiceExtension(string schemaName, string instanceId)
        {
            // An unknown instance id gives null rather than an exception, so callers must check
            // the result.
            if (this.ComponentsByInstance.ContainsKey(instanceId))
            {
                return this.ComponentsByInstance[instanceId];
            }

            return null;
        }

        /// <summary>
        /// The Instance model manager.
        /// </summary>
        public IInstanceModelManager InstanceModelManager { get; set; }

        /// <summary>
        /// The Discovery Application.
        /// </summary>
        protected Application Application
        {
            get
            {
                // Casts the base VaultApplication back to the Application that the constructor
                // received. Every member below that uses Application depends on that cast.
                return (Application)this.VaultApplication;
            }

        }

        /// <summary>
        /// Actor that performs actions from the suggestion.
        /// </summary>
        private CyviRel.Discovery.BatchProcessor.Components.Actor Actor { get; set; }

        /// <summary>
        /// Creates the app
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="application"></param>
        public Service(IOperationContext operationContext, Application application) : base(operationContext, application)
        {
            // -------------------
            // EXCEPTION HANDLING NOTICE:
            // -------------------
            // We do not catch exceptions in this method, as the base class will do this
            // for us when we create the component.
            this.InstanceModelManager = new InstanceModelManager(this, this.ApplicationContext);
            // Built once per service and shared by every instance. Run, FinishIndexing and the
            // completion branch of Run all send their events through this object.
            this.AnalyticsService = new AnalyticsService(this.ApplicationContext);
        }

        /// <summary>
        /// Returns schema accordingly to provided instance id.
        /// </summary>
        /// <param name="operationContext">Operation context.</param>
        /// <param name="instance">The instance id.</param>
        /// <param name="inputs">Additional inputs intended for potential extension.</param>
        /// <returns>Schema as a JSON string.</returns>
        public override string GetSchemaExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Generates the JSON schema of DiscoveryConfiguration, then patches two select editors
            // with options read from the server at request time. This way the lists show current
            // repositories and object types rather than values fixed in the configuration type.
            var schema = JObject.Parse(new SchemaGenerator
            {
                ConfigurationRequestContext = new ConfigurableServiceConfigurationRequestContext(operationContext, this.ApplicationContext)
            }.GenerateSchema(typeof(DiscoveryConfiguration)).ToJson());

            // Replace select target configuration with repositories
            var targetVaultExt = schema.SelectToken("editors['CyviRel.BatchProcessor.Configuration.ExternalRepositoryIndexingConfiguration'].members.repositoryConnectionId");
            var result = new List<FriendlyDisplayInConfigEditor>();
            // Each repository root folder becomes one option, labelled with the repository's
            // display name and valued with its connection id. The editor therefore stores the
            // connection id, not the name.
            foreach (var extRepository in this.Application.ApplicationContext.ServerAccess.RepositoryConnectors.GetRepositoryRootFolders())
            {
                var onlyRepo = new FriendlyDisplayInConfigEditor
                {
                    label = extRepository.RepositoryDisplayName,
                    value = extRepository.RepositoryConnectionId.Id
                };
                result.Add(onlyRepo);
            }
            var intialValues = new Dictionary<string, List<FriendlyDisplayInConfigEditor>>()
            {
                { "selectOptions", result }
            };

            // The resulting shape is "options": { "selectOptions": [ { "label": ..., "value": ...
            // } ] }, with the key names taken from the fields of FriendlyDisplayInConfigEditor.
            targetVaultExt["options"] = JToken.FromObject(intialValues);

            // The report class editor gets the same options shape, built by GetDocumentClasses
            // from the vault's object types.
            schema.SelectToken("editors['CyviRel.BatchProcessor.Configuration.ReportCriteria'].members.reportClass")["options"] = GetDocumentClasses();

            return schema.ToString();
        }

        /// <summary>
        /// Add all Object types from vault to selectOptions
        /// </summary>
        /// <returns></returns>
        private JToken GetDocumentClasses()
        {
            // Values list
            var objectTypes = Application.ApplicationContext.PermanentVault.ValueListItemOperations.GetValueListItemsEx2((int)MFBuiltInValueList.MFBuiltInValueListObjTypes).Cast<ValueListItem>();
            // Identifiers of all types in vault
            var objectTypeIdsInVault = Application.ApplicationContext.PermanentVault.ClassOperations.GetObjectClasses().Cast<ObjectClass>().Select(x => x.ObjectType);

            // Object types are kept only when some class in the vault names their numeric ID as
            // its ObjectType. The option value is the item's GUID, not that ID. For example, a
            // type with ID 5 stays if any class has ObjectType 5 and is dropped otherwise.
            List<FriendlyDisplayInConfigEditor> result = new List<FriendlyDisplayInConfigEditor>();
            foreach (var item in objectTypes)
            {
                // Only object types that have at least one class in the vault are offered.
                if (objectTypeIdsInVault.Contains(item.ID))
                {
                    result.Add(new FriendlyDisplayInConfigEditor()
                    {
                        label = item.Name,
                        value = item.ItemGUID
                    });
                }
            }

            var intialValues = new Dictionary<string, List<FriendlyDisplayInConfigEditor>>()
            {
                { "selectOptions", result }
            };

            // Wraps the list in the same selectOptions object used for the repository editor, so
            // both editors read one format.
            return JToken.FromObject(intialValues);
        }

        /// <summary>
        /// Retrieves the dashboard content for service or given instance.
        /// </summary>
        /// <param name="operationContext">Operation context.</param>
        /// <param name="instanceId">The instance id.</param>
        /// <returns>Dashboard content as a JSON string.</returns>
        public override string GetDashboardContent(IOperationContext operationContext, string instanceId)
        {
            // The feature flag decides, for both the summary and the instance view, whether the
            // Discovery generators or the batch processor generators build the dashboard.
            bool updatedDashboard = new ApplicationFlaggedFeatures(ApplicationContext).F55075_DiscoveryDashboardUpdate;

            // A null or empty instance id asks for the service-level page. That page lists every
            // available configuration, each loaded through GetConfiguredInstanceData.
            if (String.IsNullOrEmpty(instanceId))
            {
                // Return a dashboard that shows all instances as summary indexing information in the instances.
                IEnumerable<string> instanceNames = this.ConfigurationManager.GetAvailableConfigurations(operationContext, this);
                var instances = new List<ConfiguredInstanceData<DiscoveryConfiguration>>();
                foreach (string iName in instanceNames)
                {
                    instances.Add(this.GetConfiguredInstanceData(operationContext, iName));
                }
                if (updatedDashboard)
                    return DiscoveryDashboardGenerator.CreateSummaryDashboard(this.Application, instances, Service.ServiceGuid, this.InstanceModelManager, ApplicationContext).ToString();
                else
                    return BatchProcessorDashboardGenerator.CreateSummaryDashboard(instances, this.InstanceModelManager, ApplicationContext.Guid, Service.ServiceGuid, ApplicationContext, Application).ToString();
            }

            var currentInstanceModel = this.InstanceModelManager.GetInstanceModel(instanceId);
            // Without an instance model there is no run state to show, so the base class builds
            // the dashboard.
            if (currentInstanceModel == null)
            {
                return base.GetDashboardContent(operationContext, instanceId);
            }

            // Return a dashboard with information about the current configuration (if we have one).
            var configuredInstanceData = this.GetConfiguredInstanceData(operationContext, instanceId);

            if(updatedDashboard)
                return DiscoveryDashboardGenerator.CreateInstanceDashboard(this, instanceId, configuredInstanceData, currentInstanceModel, operationContext).ToString();
            else
                return BatchProcessorDashboardGenerator.CreateInstanceDashboard(this, instanceId, configuredInstanceData, currentInstanceModel, operationContext).ToString();
        }

        /// <summary>
        /// Creates the intelligence component.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        protected override ConfigurableIntelligenceComponent<DiscoveryConfiguration> CreateIntelligenceComponent(string instanceId, DiscoveryConfiguration configuration)
        {
            // When the model reports HasComponent and a component is already registered for this
            // id, that component is returned, so its indexers and logger survive. When the flag is
            // false, or the dictionary has no entry, a new component is built and registered in
            // place of any old one.
            var instanceModel = (DiscoveryInstanceModel)this.InstanceModelManager.GetInstanceModel(instanceId, configuration);
            if (instanceModel.HasComponent)
            {
                if (this.ComponentsByInstance.TryGetValue(instanceId, out Component currentComponent))
                {

                    return currentComponent;
                }
            }

            // The service passes itself to the component, so the component can reach this service.
            var newComponent = new Component(this.Application, instanceId, instanceModel, configuration, this);
            this.AddOrReplace(newComponent);
            return newComponent;
        }


        /// <summary>
        /// Adds or replaces the instance.
        /// </summary>
        /// <param name="component"></param>
        private void AddOrReplace(Component component)
        {
            // Replacing is done as a remove followed by an add, each under its own lock on the
            // dictionary. Dictionary.Add throws ArgumentException on a duplicate key, so the old
            // entry must be removed first.
            if (this.ComponentsByInstance.TryGetValue(component.InstanceId, out Component oldComponent))
            {
                lock (this.ComponentsByInstance)
                {
                    this.ComponentsByInstance.Remove(component.InstanceId);
                }
            }

            lock (this.ComponentsByInstance)
            {
                this.ComponentsByInstance.Add(component.InstanceId, component);
            }
        }

        /// <summary>
        /// Resumes paused discovery job.
        /// </summary>
        /// <param name="instanceModel">The instance model which job will be resumed.</param>
        /// <param name="operationContext">Operation context.</param>
        internal void ResumeDiscovery(DiscoveryInstanceModel instanceModel, IOperationContext operationContext)
        {
            // Called by IndexerStatusCheck when the state's ResumeJob flag is set. The dashboard
            // message is written before the state changes, and indexers are not triggered directly
            // here.
            string instanceId = instanceModel.InstanceId;

            this.AddMsg(instanceId, "Discovery resumed."); // NOTE: We dont TriggerObjectIndexers here. It says resumed in the log and the indexer will be run after a short while.
            lock (this.InstanceModelManager.InstanceModels)
            {
                // Batch counters restart so the resumed pass counts from zero. The earlier run's
                // totals in the instance state are kept.
                instanceModel.RestartBatchCounting();

                // Running is stored as the PauseOrigin too, so a later pause records that it
                // interrupted a normal run and not an evaluation.
                instanceModel.State.RunState = RunStateEnum.Running;
                instanceModel.State.PauseOrigin = RunStateEnum.Running;
                // Writes the batch size into the configuration object of this instance model
                // before the run starts.
                instanceModel.Configuration.BatchSize = 1000;

                // Remove resume job flag.
                instanceModel.State.ResumeJob = false;
            }

            // RunDiscovery stamps a new StartTime and calls Run, which primes the indexers again
            // or processes managed objects.
            RunDiscovery(operationContext, instanceModel);
        }

        /// <summary>
        /// Checks if work is done.
        /// </summary>
        /// <param name="instanceModel">The instance model.</param>
        internal void FinishIndexingWork(DiscoveryInstanceModel instanceModel)
        {

            // Captures the run state before it may be overwritten with Stopped, because the
            // branches below depend on which kind of run just finished. A monitoring instance
            // keeps its run state. Example: a non-monitoring instance in RunningEvaluation becomes
            // Stopped, gets DryRunCompletionTime and the evaluation message, and is never marked
            // JobComplete.
            var previousState = instanceModel.State.RunState;
            if (!instanceModel.IsMonitoring)
            {
                lock (instanceModel)
                {
                    instanceModel.State.RunState = RunStateEnum.Stopped;
                }
            }

            // An evaluation only records its completion time and message. JobComplete is reserved
            // for real runs.
            if (previousState == RunStateEnum.RunningEvaluation)
            {
                lock (instanceModel)
                {
                    // Registering Indexing Completion time
                    instanceModel.State.DryRunCompletionTime = DateTime.Now;
                }

                // Adding Dry Run notifications
                this.AddMsg(instanceModel, MessageHelper.BuildEvaluationCompletedMessage(instanceModel));
                // Returning here keeps a finished evaluation from also passing through the
                // real-run branch below.
                this.Application.BroadcastRefreshIndexers();
                return;
            }

            // For any other previous state, such as Paused, Stopped or Error, nothing more happens
            // beyond the possible change to Stopped above.
            if (previousState == RunStateEnum.Running)
            {
                lock (instanceModel)
                {
                    // Setting to complete:
                    instanceModel.State.JobComplete = true;

                    // Registering Indexing Completion time
                    instanceModel.State.CompletionTime = DateTime.Now;
                }

                // Adding notifications
                this.AddMsg(instanceModel, MessageHelper.BuildDiscoveryCompletedMessage(instanceModel));

                // Refresh the object indexer so that the status shows in the indexer (if running with an object indexer)
                this.Application.BroadcastRefreshIndexers();
            }
        }

        /// <summary>
        /// Checks if indexing is finished.
        /// </summary>
        /// <param name="instanceModel">The instance-specific model of the job.</param>
        internal void FinishIndexing(DiscoveryInstanceModel instanceModel)
        {
            // Proceeds only while no indexer has cleanup triggered, which makes completion happen
            // once per run even though the timer calls this every tick. On an empty dictionary All
            // returns true, so an instance with no indexer entries passes both checks.
            if (instanceModel.State.IndexingCleanupTriggeredByIndexerId.Select(x => x.Value).All(triggered => !triggered))
            {
                string instanceId = instanceModel.InstanceId;

                InstanceState state = instanceModel.State as InstanceState;
                // Read before FinishIndexingWork, which may change the state to Stopped. The same
                // value then chooses the analytics event and the report type.
                bool evaluation = instanceModel.State.RunState == RunStateEnum.RunningEvaluation;

                // Every indexer must report completed. A single indexer still running postpones
                // the whole completion to a later tick.
                if (instanceModel.State.IndexingCompletedByIndexerId.Select(x => x.Value).All(completed => completed))
                {
                    lock (instanceModel)
                    {
                        // Flipping both flags per indexer stops later ticks from repeating this
                        // work and clears the completion marks. Example: indexers A and B both
                        // completed become cleanup true and completed false, so the next tick
                        // fails the first check and does nothing. FinishIndexingWork then updates
                        // the state, and the report is produced after it.
                        foreach (string indexerId in instanceModel.State.IndexerIds)
                        {
                            instanceModel.State.IndexingCleanupTriggeredByIndexerId[indexerId] = true;
                            instanceModel.State.IndexingCompletedByIndexerId[indexerId] = false;
                        }
                    }

                    if (evaluation)
                    {

                        // The evaluation event carries the time since DryRunStartTime and the
                        // number of ObjectIDs gathered.
                        AnalyticsService.CreateEvent(AnalyticsEvents.EvaluationComplete)
                            .WithMetric(AnalyticsMetrics.Duration, AnalyticsHelper.ToDurationMetric(state.DryRunStartTime, DateTime.Now))
                            .WithMetric(AnalyticsMetrics.Count, state.ObjectIDs.Count)
                            .Send();
                    }
                    else
                    {
                        // The scenario event carries the time since StartTime and the counts of
                        // scenario objects, changed objects, errors, properties added through
                        // intelligence services and filtered objects.
                        DiscoveryConfiguration discoveryConfiguration = instanceModel.Configuration as DiscoveryConfiguration;

                        AnalyticsService.CreateEvent(AnalyticsEvents.ScenarioComplete)
                            .WithProperty(AnalyticsProperties.ScenarioType, discoveryConfiguration.Scenario.ToString())
                            .WithMetric(AnalyticsMetrics.Duration, AnalyticsHelper.ToDurationMetric(state.StartTime, DateTime.Now))
                            .WithMetric(AnalyticsMetrics.Count, state.ScenarioObjectIDs.Count)
                            .WithMetric(AnalyticsMetrics.ObjectsModified, state.ObjectsChangedSinceRestart)
                            .WithMetric(AnalyticsMetrics.ErrorCount, state.ErrorsDuringScenario.Count)
                            .WithMetric(AnalyticsMetrics.PropertiesAddedViaIML, state.IntelligenceServicesPropertiesAdded)
                            .WithMetric(AnalyticsMetrics.ObjectsFiltered, state.FilteredObjectCount)
                            .Send();
                    }


                    // Normal completion handling
                    this.FinishIndexingWork(instanceModel);

                    // Create report
                    this.ComponentsByInstance[instanceId].Logger.ProduceReport(instanceModel, evaluation);
                }
            }
        }

        /// <summary>
        /// Connects each component.
        /// </summary>
        /// <param name="operationContext"></param>
        public void Connect(IOperationContext operationContext)
        {
            // Forwards to every registered component. The operation context is not passed on.
            foreach (var component in ComponentsByInstance.Values)
            {
                component.Connect();
            }
        }

        /// <summary>
        /// Disconnects each component.
        /// </summary>
        /// <param name="operationContext"></param>
        public void Disconnect(IOperationContext operationContext)
        {
            // Disconnects each registered component in turn. The operation context is not used.
            foreach (var component in ComponentsByInstance.Values)
            {
                component.Disconnect();
            }
        }

        /// <summary>
        /// Timer that determines intervals between execution of indexer status checker.
        /// </summary>
        /// <param name="operationContext"></param>
        public void Start(IOperationContext operationContext)
        {
            // A due time of 0 runs the first check immediately, then one every checkIntervalMs on
            // a thread-pool thread, each using the operation context given here. If a check takes
            // longer than the interval, System.Threading.Timer can start the next one while the
            // last is still running.
            this.indexingCheckTimer = new System.Threading.Timer(
           (state) =>
           {
               this.IndexerStatusCheck(operationContext);
           },
           null, 0, this.checkIntervalMs);
        }

        /// <summary>
        /// Creates an instance-specific component based on the configuration.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instanceId"></param>
        /// <param name="configuration"></param>
        protected override void OnConfigurationCreate(IOperationContext operationContext, string instanceId, DiscoveryConfiguration configuration)
        {
            // CreateIntelligenceComponent may return a component that is already registered. In
            // that case AddOrReplace removes the same object and adds it back under the same id.
            AddOrReplace(this.CreateIntelligenceComponent(instanceId, configuration) as Component);

        }

        /// <summary>
        /// Removes components that are removed.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instanceId"></param>
        protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
        {
            lock (this.ComponentsByInstance)
            {
                // The entry is removed only when it holds a non-null component, under the same
                // lock that AddOrReplace uses.
                if (this.ComponentsByInstance[instanceId] != null)
                {
                    this.ComponentsByInstance.Remove(instanceId);
                }
            }
        }

        /// <summary>
        /// A timed event that executes every N milliseconds (checkIntervalMs). Checks indexer status and monitors if all operations related to a certain run are finished.
        /// </summary>
        /// <param name="operationContext"></param>
        private void IndexerStatusCheck(IOperationContext operationContext)
        {
            // Copies the components under the lock, so additions or removals during a check cannot
            // break the loop. Each component is then checked without holding that lock.
            List<Component> components;
            lock (this.ComponentsByInstance)
            {
                components = ComponentsByInstance.Values.ToList();
            }
            foreach (var component in components)
            {
                // A component is skipped for this tick when its model is missing, is not a
                // DiscoveryInstanceModel, or has no state yet.
                if (!(this.InstanceModelManager.GetInstanceModel(component.InstanceId) is DiscoveryInstanceModel instanceModel) ||
                   instanceModel.State == null)
                {
                    continue;
                }
                //NOTE: To make the Extension model with multiple configurations work, you should fire refreshIndexers only on the instance with indexer node and indexingCompletedByIndexerId not empty...
                bool currentInstanceHasAnIndexerNode = false;
                // Only an instance with at least one indexer flagged as the indexer node can
                // finish a run here. StartIndexer clears this flag on the instance's running
                // indexers.
                foreach (ObjectIndexer indexer in component.ObjectIndexers)
                {
                    if (indexer.NodeIsIndexerNode)
                    {
                        currentInstanceHasAnIndexerNode = true;
                        break;
                    }
                }

                // The completion test also needs the component to have indexer ids, because All is
                // true on an empty dictionary. Without that check, an instance with no indexers
                // would call FinishIndexing on every tick.
                if (currentInstanceHasAnIndexerNode)
                {
                    // Checking if indexing is completed
                    if (instanceModel.State.IndexingCompletedByIndexerId.All(x => x.Value == true) && component.IndexerIds.Count > 0)
                    {
                        RunStateEnum oldState = instanceModel.State.RunState;
                        // Evaluations always finish through this path. Real runs do so only when
                        // the execution mode is not Single. Example: Single mode in Running is
                        // skipped, while Single mode in RunningEvaluation calls FinishIndexing.
                        if (oldState == RunStateEnum.RunningEvaluation ||
                            instanceModel.Configuration.ExecutionMode != ExecutionModeType.Single)
                        {
                            this.FinishIndexing(instanceModel);
                        }
                    }
                }
                // Resume is checked for every instance that has a model and state, whether or not
                // it has an indexer node.
                if (instanceModel.State.ResumeJob)
                {
                    this.ResumeDiscovery(instanceModel, operationContext);
                }

            }
        }

        /// <summary>
        /// Remove excess scenario information from poorly created json before saving.
        /// </summary>
        /// <param name="inputs"></param>
        private void CleanupDiscoveryConfigIfNecessary(Dictionary<string, object> inputs)
        {
            // With no inputs, no "text" key or an empty text, the inputs are left unchanged and
            // the save continues with them.
            if (inputs is null ||
                !inputs.ContainsKey("text") ||
                String.IsNullOrEmpty(inputs["text"] as string))
            {
                return;
            }

            var discoveryConfiguration = JObject.Parse(inputs["text"] as string);
            // The scenario value selects which scenario section survives. Example: with
            // "scenario": "PiiAnalysis", a property "scenarioPiiAnalysisConfiguration" stays and
            // "scenarioAutoClassificationConfiguration" is removed. The plain "scenario" key stays
            // because its length is not greater than the prefix length.
            var enumValue = discoveryConfiguration.Value<string>("scenario");
            var keysToRemove = new List<string>();

            // Names are collected first and removed in a second loop, because changing the JObject
            // while enumerating its Properties would break the enumeration.
            foreach (var property in discoveryConfiguration.Properties())
            {
                // A scenario property is named "scenarioX", where X is the name of the business scenario
                if (property.Name.Length > "scenario".Length &&
                    property.Name.StartsWith("scenario") &&
                    !property.Name.Contains(enumValue)) // Remember the enum does not match the property name directly
                {
                    keysToRemove.Add(property.Name);
                }
            }

            foreach (var key in keysToRemove)
            {
                discoveryConfiguration.Remove(key);
            }

            // Writes the cleaned JSON back into the same dictionary, so the base save later stores
            // the cleaned text rather than the original.
            inputs["text"] = discoveryConfiguration.ToString();
        }

        /// <summary>
        /// Save configuration
        /// </summary>
        /// <returns></returns>
        /// <param name="operationContext">Operation context</param>
        /// <param name="instanceId">Instance id</param>
        /// <param name="inputs">Input</param>
        public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, object> inputs)
        {
            // Cleanup has to run before the text is read, otherwise the removed scenario sections
            // would still be loaded and saved.
            this.CleanupDiscoveryConfigIfNecessary(inputs);

            var text = inputs["text"] as string;

            // The text is loaded into a temporary configuration that is checked before anything is
            // stored.
            var tempConfiguration = this.ConfigurationManager.LoadConfigurationFromData<DiscoveryConfiguration>(this, text);

            // Fetches the instance model for this id with the candidate configuration. Its state
            // is used below to record outdated vault apps.
            var instanceModel = this.InstanceModelManager.GetInstanceModel(instanceId, tempConfiguration) as DiscoveryInstanceModel;
            InstanceState state = instanceModel.State as InstanceState;

            IEnumerable<ValidationFinding> findings = this.GetValidationFindings(operationContext, instanceId, tempConfiguration);
            // If we have some errors / warnings, throw an exception so
            // that the user sees the message.
            foreach (var finding in findings)
            {
                // Warnings block the save just as errors do. The first such finding is thrown, and
                // its description is what the user sees.
                if (finding.Type == ValidationFindingType.Error ||
                    finding.Type == ValidationFindingType.Warning)
                {
                    throw new ApplicationException($"Configuration error: {finding.Description}");
                }
            }

            // Refreshes the state's list of outdated vault apps that the new scenario needs. Play,
            // Start and Restart check that list before running.
            state.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(tempConfiguration), false);

            // Throws from the scenario's generator when its settings are invalid, before the model
            // or stored configuration changes.
            ValidateBusinessScenarioConfiguration(tempConfiguration);

            // The in-memory instance model receives the new configuration before the base class
            // persists the text.
            InstanceModelManager.UpdateInstanceModel(instanceId, tempConfiguration);

            var result = base.SaveConfigurationExtensionMethodImpl(operationContext, instanceId, inputs);

            // Refreshes the server's object indexers once the base save has returned.
            this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();

            return result;
        }

        /// <summary>
        /// calculate validation errors for instance based on configuration
        /// </summary>
        /// <returns>
        /// validation errors, if any
        /// or empty assembly, if the configuration is valid
        /// </returns>
        /// <param name="operationContext">Operation context</param>
        /// <param name="instanceId">instanceId</param>
        /// <param name="configuration">configuration</param>
        public IEnumerable<ValidationFinding> GetValidationFindings(IOperationContext operationContext, string instanceId, DiscoveryConfiguration configuration)
        {
            // Standard validation.
            List<ValidationFinding> findings = this.ValidateConfiguration(operationContext, instanceId, configuration);

            // Also, try to automatically load a "RunCustomValidation" method from the classes
            // instead of having to overwrite the method in the configuration class.
            findings.AddRange(this.RunCustomValidation(operationContext, instanceId, configuration));
            // require display name for all configurations
            if (string.IsNullOrEmpty(configuration.DisplayName) || configuration.DisplayName.Equals("<New Configuration>"))
            {
                // The editor's placeholder name "<New Configuration>" counts as missing, just like
                // an empty display name.
                findings.Add(
                    new ValidationFinding(
                        ValidationFindingType.Error,
                        "Declaration",
                        "Instance Display Name",
                        "Configuration",
                        "Please specify value for display name.",
                        null));
            }

            // Report criteria are then validated by a static method. After that, the target,
            // discovery target and custom sections each validate themselves against the
            // application. All findings are collected, and none of these steps stops the others.
            findings.AddRange(ReportCriteria.RunCustomValidation(configuration.ReportCriteria));

            ITargetConfiguration targetConfiguration = configuration.TargetConfiguration;
            findings.AddRange(targetConfiguration.RunCustomValidation(this.Application, operationContext));

            var discoveryTargetConfiguration = configuration.DiscoveryTargetConfiguration;
            findings.AddRange(discoveryTargetConfiguration.RunCustomValidation(this.Application, operationContext));

            var customConfiguration = configuration.CustomConfiguration;
            findings.AddRange(customConfiguration.RunCustomValidation(this.Application, operationContext));

            return findings;
        }

        /// <summary>
        /// Validate scenario parameters. Throw exception if problems are found.
        /// </summary>
        /// <param name="configuration"></param>
        private void ValidateBusinessScenarioConfiguration(DiscoveryConfiguration configuration)
        {
            // Validate business scenario settings
            if (configuration.Scenario == DiscoveryConfiguration.ScenarioType.CategorizationByPhrases)
            {
                // Each of the four scenarios builds its generator from its own configuration
                // section and validates it against the application context, throwing on invalid
                // settings. Any other scenario is not checked here.
                var generator = new CategorizationByPhrasesExeConfigGenerator(configuration.ScenarioCategorizationByPhrasesConfiguration);
                generator.ValidateConfiguration(this.Application.ApplicationContext);
            }
            else if (configuration.Scenario == DiscoveryConfiguration.ScenarioType.PiiAnalysis)
            {
                var generator = new PiiAnalysisExeConfigGenerator(configuration.ScenarioPiiAnalysisConfiguration);
                generator.ValidateConfiguration(this.Application.ApplicationContext);
            }
            else if (configuration.Scenario == DiscoveryConfiguration.ScenarioType.AutoClassification)
            {
                var generator = new AutoClassificationExeConfigGenerator(configuration.ScenarioAutoClassificationConfiguration);
                generator.ValidateConfiguration(this.Application.ApplicationContext);
            }
            else if (configuration.Scenario == DiscoveryConfiguration.ScenarioType.ExtractMetadata)
            {
                var generator = new ExtractMetadataExeConfigGenerator(configuration.ScenarioExtractMetadataConfiguration);
                generator.ValidateConfiguration(this.Application.ApplicationContext);
            }
        }

        /// <summary>
        /// Adds one command per entry of DiscoveryConfiguredCommands, using the entry's key as the
        /// command name and its value as the confirm message.
        /// </summary>
        private void AddInstanceCommands(List<IConfigurationDomainCommand> subDomainCommands, string instanceId)
        {
            // Add the other commands.
            foreach (var command in CommandHelper.DiscoveryConfiguredCommands)
            {
                subDomainCommands.Add(AddNewCommand(command.Key, command.Value, instanceId));
            }
        }

        /// <summary>
        /// The command ID and the extension method call are both built from
        /// GetActionCommand(command). That is the same form ExecuteCustomExtensionMethod compares
        /// the incoming method against.
        /// </summary>
        private ConfigurationDomainCommand AddNewCommand(string command, string message, string instanceId)
        {
            var extendedVaultExtMethod = new ExtendedVaultExtensionMethodSource();
            extendedVaultExtMethod.Read = GetExtendedVaultExtensionMethodCall(instanceId, CommandHelper.GetActionCommand(command));

            var domainCommand = new ConfigurationDomainCommand()
            {
                ID = CommandHelper.GetActionCommand(command),
                ExtensionMethod = new MethodSourceDefinition(extendedVaultExtMethod),
                DisplayName = command,
                Locations = new List<ICommandLocation>()
            };

            // A null or empty message leaves the command without a confirmation prompt.
            if (!String.IsNullOrEmpty(message))
                domainCommand.ConfirmMessage = message;
            return domainCommand;
        }

        /// <summary>
        /// Attaches commands related to components to all instances.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns>Returns list of commands where command is a single command for executing the batch.</returns>
        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            // Commands supplied by the base class come first, and the discovery commands are
            // appended after them.
            var subDomainCommands = base.GetServiceSubDomainCommands(instance);

            AddInstanceCommands(subDomainCommands, instance);

            return subDomainCommands;
        }

        /// <summary>
        /// Pauses instance
        /// </summary>
        /// <param name="instanceId">The instance that needs to be paused.</param>
        /// <param name="currentInstanceModel">Current instance data.</param>
        /// <param name="msg">Notification message.</param>
        /// <param name="pauseDueToError">Pause due to an error or not.</param>
        public void Pause(string instanceId, IInstanceModel currentInstanceModel, string msg, bool pauseDueToError = false)
        {
            // The message is logged before the state changes. A pause caused by an error sets
            // Error instead of Paused. PauseOrigin is left untouched, so it still tells which kind
            // of run was interrupted.
            this.AddMsg(instanceId, msg);
            lock (this.InstanceModelManager.InstanceModels)
            {
                currentInstanceModel.State.RunState = pauseDueToError ? RunStateEnum.Error : RunStateEnum.Paused;
            }

            // Refresh indexers
            this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
        }

        /// <summary>
        /// Serves the Stop command in any run state. It logs the message, then under the model lock
        /// sets Stopped and clears dry-run data, instance state and batch counters together, and
        /// finally refreshes the indexers.
        /// </summary>
        internal void StopDryRun(string instanceId, IInstanceModel currentInstanceModel, string msg)
        {
            this.AddMsg(instanceId, msg);
            lock (this.InstanceModelManager.InstanceModels)
            {
                currentInstanceModel.State.RunState = RunStateEnum.Stopped;
                currentInstanceModel.ResetDryRun();
                currentInstanceModel.ResetInstanceState();
                currentInstanceModel.RestartBatchCounting();
            }

            // Refresh indexers
            this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
        }

        /// <summary>
        /// Resets ObjectsEvaluatedByIndexerId, AnalyzerObjects and JobsScheduled for indexerId strings in provided list
        /// </summary>
        /// <param name="indexersToReset">string list of indexer ids</param>
        private void ResetLists(List<string> indexersToReset)
        {
            // Applies the single-id overload to each id in turn. An empty list does nothing.
            foreach (var indexerId in indexersToReset)
            {
                this.ResetLists(indexerId);

            }
        }

        /// <summary>
        /// Resets ObjectsEvaluatedByIndexerId, AnalyzerObjects and JobsScheduled for indexerId
        /// </summary>
        /// <param name="indexerId"></param>
        private void ResetLists(string indexerId)
        {
            // Each of the three collections is cleared only when the application has an entry for
            // this indexer id. Absent ids are ignored rather than added.
            if (this.Application.JobsAlreadyScheduled.ContainsKey(indexerId))
            {
                this.Application.JobsAlreadyScheduled[indexerId].Clear();
            }

            if (this.Application.EvaluatedObjects.ContainsKey(indexerId))
            {
                this.Application.EvaluatedObjects[indexerId].Clear();
            }

            if (this.Application.AnalyzedObjects.ContainsKey(indexerId))
            {
                this.Application.AnalyzedObjects[indexerId].Clear();
            }
        }

        /// <summary>
        /// Executes custom extension methods from the instance.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instanceId"></param>
        /// <param name="method"></param>
        /// <param name="inputs"></param>
        /// <returns></returns>
        public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instanceId, string method, Dictionary<string, object> inputs)
        {
            // An instance with no model, or whose state is not an InstanceState, is handled
            // entirely by the base class.
            var currentInstanceModel = this.InstanceModelManager.GetInstanceModel(instanceId);
            if (currentInstanceModel == null)
            {
                return base.ExecuteCustomExtensionMethod(operationContext, instanceId, method, inputs);
            }

            InstanceState state = currentInstanceModel.State as InstanceState;

            if (state == null)
            {
                return base.ExecuteCustomExtensionMethod(operationContext, instanceId, method, inputs);
            }

            // The response is serialized before any command runs. It only asks the client to
            // refresh this instance's dashboard, and it is what every recognised discovery command
            // returns.
            ConfigurationDomainCommandResponse response = new ConfigurationDomainCommandResponse();
            response.Directives.Add(new RefreshDashboard() { DomainId = this.GetDomainId(instanceId) });
            string result = this.ConfigurationManager.SerializeObject(this, response);

            bool pause = false;
            bool refreshIndexers = false;
            bool dryRun = false;

            DiscoveryConfiguration instanceConfig = currentInstanceModel.Configuration as DiscoveryConfiguration;

            
            // Regenerates the outdated-app list here only when an earlier attempt did not succeed.
            // Start and Restart regenerate it again below in every case.
            if (!state.SuccessfullyRetrievedInstalledVaultApps)
            {
                state.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(instanceConfig), false);
            }

            // Play continues only when the installed apps were read and none of the required ones
            // is outdated. Otherwise nothing runs, but the prepared response is still returned.
            if (method == CommandHelper.GetActionCommand("Play") && state.OutdatedApplications.Count == 0 && state.SuccessfullyRetrievedInstalledVaultApps)
            {
                this.AddMsg(instanceId, "Continue");
                lock (this.InstanceModelManager.InstanceModels)
                {
                    // Play keeps the existing instance state and only restarts batch counting,
                    // unlike Start and Restart, which reset the whole state.
                    currentInstanceModel.RestartBatchCounting();

                    currentInstanceModel.State.RunState = RunStateEnum.Running;
                    currentInstanceModel.State.PauseOrigin = RunStateEnum.Running;

                    currentInstanceModel.State.StartTime = DateTime.Now;

                    // If StartedAfterDryRun is already set, the dry-run data is reset. Otherwise,
                    // when a previous evaluation left objects to evaluate, global counters
                    // restart, the flag is set and the evaluation report link is cleared. With no
                    // objects to evaluate, neither happens.
                    if (currentInstanceModel.State.StartedAfterDryRun)
                    {
                        currentInstanceModel.ResetDryRun();
                    }
                    else if (currentInstanceModel.State.ObjectsToEvaluateCount > 0)
                    {
                        currentInstanceModel.RestartGlobalCounting();

                        currentInstanceModel.State.StartedAfterDryRun = true;

                        ((InstanceState)currentInstanceModel.State).EvaluationReportLink = null;
                    }
                }

                RunDiscovery(operationContext, (DiscoveryInstanceModel)currentInstanceModel);

                refreshIndexers = true;
                // For Play, Start and Restart, the flag sent with the reset broadcast is true for
                // every execution mode except Single.
                dryRun = instanceConfig.ExecutionMode != ExecutionModeType.Single;

            }

            if (method == CommandHelper.GetActionCommand("Pause"))
            {
                // Pause also overwrites StartTime. Pause itself sets the run state before the
                // report call below reads it.
                currentInstanceModel.State.StartTime = DateTime.Now;
                this.Pause(instanceId, currentInstanceModel, "Pause");
                this.ComponentsByInstance[instanceId].Logger.ProduceReport(currentInstanceModel, currentInstanceModel.State.RunState == RunStateEnum.RunningEvaluation);
                pause = true;
            }

            if (method == CommandHelper.GetActionCommand("Restart") || method == CommandHelper.GetActionCommand("Start"))
            {
                // The app list is regenerated on every Start or Restart, so a vault app installed
                // since the last check is detected.
                state.GenerateOutdatedVaultAppList(this.ApplicationContext, this.GetConfiguredApplicationGuids(instanceConfig), false);

                if (state.OutdatedApplications.Count == 0 && state.SuccessfullyRetrievedInstalledVaultApps)
                {
                    this.AddMsg(instanceId, method == CommandHelper.GetActionCommand("Restart") ? "Restart" : "Start");
                    lock (this.InstanceModelManager.InstanceModels)
                    {
                        // Start and Restart reset the full instance state and batch counters
                        // before marking the instance Running, so the run begins from scratch.
                        currentInstanceModel.ResetInstanceState();
                        currentInstanceModel.RestartBatchCounting();
                        currentInstanceModel.State.RunState = RunStateEnum.Running;
                        currentInstanceModel.State.PauseOrigin = RunStateEnum.Running;
                        currentInstanceModel.State.StartTime = DateTime.Now;
                    }

                    //Restart discovery job
                    RunDiscovery(operationContext, (DiscoveryInstanceModel)currentInstanceModel);
                    // Reloads the components after the new run has been started.
                    this.ReloadComponents(operationContext);

                    refreshIndexers = true;
                    dryRun = instanceConfig.ExecutionMode != ExecutionModeType.Single;

                }
            }

            if (method == CommandHelper.GetActionCommand("DryRun"))
            {
                // DryRun skips the outdated-app check. RunEvaluation resets the state and runs in
                // evaluation mode with batches of up to 20 objects.
                this.RunEvaluation((DiscoveryInstanceModel)currentInstanceModel, operationContext);
                refreshIndexers = true;
                dryRun = true;
            }

            if (method == CommandHelper.GetActionCommand("Stop"))
            {
                // The report is produced before StopDryRun resets the state, so it is built from
                // the run as it stood when Stop arrived.
                this.ComponentsByInstance[instanceId].Logger.ProduceReport(currentInstanceModel, currentInstanceModel.State.RunState == RunStateEnum.RunningEvaluation);
                this.StopDryRun(instanceId, currentInstanceModel, "Stop");
                pause = true;
            }

            if (method == CommandHelper.GetActionCommand("Refresh"))
            {
                // Refresh changes nothing and only triggers the plain indexer refresh below.
                pause = true;
            }

            // Broadcasts happen only for targets that use indexers: external or objects types, or
            // enabled vault indexing. Pause, Stop and Refresh send a plain refresh. Play, Start,
            // Restart and DryRun send a reset and refresh.
            if (instanceConfig.TargetConfiguration.ObjectType == ObjectType.External ||
                instanceConfig.TargetConfiguration.ObjectType == ObjectType.Objects ||
                (instanceConfig.TargetConfiguration as TargetConfiguration).VaultIndexingConfiguration.Enabled)
            {
                if (pause)
                {
                    this.Application.BroadcastRefreshIndexers();
                }

                if (refreshIndexers)
                {
                    this.Application.BroadcastResetAndRefreshIndexers(instanceId, dryRun);
                }
            }

            // Any method string that contains one of the configured command names returns the
            // prepared response. Any other method goes to the base class.
            if (CommandHelper.DiscoveryConfiguredCommands.Keys.Any(x => method.Contains(x)))
            {
                return result;
            }
            else
            {
                return base.ExecuteCustomExtensionMethod(operationContext, instanceId, method, inputs);
            }


        }

        /// <summary>
        /// Runs evaluation - without actions
        /// </summary>
        /// <param name="currentInstanceModel"></param>
        /// <param name="operationContext"></param>
        internal void RunEvaluation(DiscoveryInstanceModel currentInstanceModel, IOperationContext operationContext)
        {
            // The message is logged first. Dry-run data, instance state and batch counters are
            // then reset under the model lock before the run begins.
            this.AddMsg(currentInstanceModel.InstanceId, "Content evaluation started.");
            lock (this.InstanceModelManager.InstanceModels)
            {
                currentInstanceModel.ResetDryRun();
                currentInstanceModel.ResetInstanceState();
                currentInstanceModel.RestartBatchCounting();

                currentInstanceModel.State.RunState = RunStateEnum.RunningEvaluation;
                currentInstanceModel.State.PauseOrigin = RunStateEnum.RunningEvaluation;
                currentInstanceModel.State.DryRunStartTime = DateTime.Now;
            }

            // An evaluation always reports empty object sets, passes true as the evaluation flag,
            // and lets each indexer batch hold up to 20 objects.
            Run(currentInstanceModel, operationContext, MessageHelper.BuildEvaluationCompletedMessage, true, true, 20);

        }

        /// <summary>
        /// Starts a real run. Empty object sets are reported only when the execution mode is not
        /// Single, and indexer batches keep Run's default size of 1.
        /// </summary>
        private void RunDiscovery(IOperationContext operationContext, DiscoveryInstanceModel currentInstanceModel)
        {
            DiscoveryConfiguration instanceConfig = currentInstanceModel.Configuration as DiscoveryConfiguration;

            lock (this.InstanceModelManager.InstanceModels)
            {
                currentInstanceModel.State.StartTime = DateTime.Now;
            }

            // The completion message function is used only when Run finishes the job itself, which
            // happens when indexing is disabled.
            Run(currentInstanceModel, operationContext, MessageHelper.BuildDiscoveryCompletedMessage, instanceConfig.ExecutionMode != ExecutionModeType.Single, false);
        }

        private void Run(DiscoveryInstanceModel currentInstanceModel, IOperationContext operationContext, Func<DiscoveryInstanceModel, string> logMessageFunction, bool notifyEmptyObjectSets, bool isEvaluation, uint maxObjectInBatch = 1)
        {
            // The logger is reset at the start of each run, so the report covers only this run.
            this.ComponentsByInstance[currentInstanceModel.InstanceId].Logger.Reset();
            InstanceState state = currentInstanceModel.State as InstanceState;

            TargetConfiguration targetConfig = (TargetConfiguration)currentInstanceModel.Configuration.TargetConfiguration;

            VaultIndexingConfiguration vaultIndexConfig = targetConfig.VaultIndexingConfiguration;

            DiscoveryConfiguration 
                config = (DiscoveryConfiguration)currentInstanceModel.Configuration;

            AnalyticsService.CreateEvent(AnalyticsEvents.ScenarioStart).WithProperty(AnalyticsProperties.ScenarioType, config.Scenario.ToString()).Send();
            // The && binds tighter than ||. Example: Document with vault indexing on is enabled
            // through the first half. External with an enabled repository is enabled through the
            // second. Document with vault indexing off stays disabled even with enabled
            // repositories.
            bool indexingEnabled = vaultIndexConfig.Enabled && targetConfig.ObjectType != ObjectType.External ||
                                    targetConfig.ObjectType != ObjectType.Document && targetConfig.ExternalRepositories.Any(a => a.Enabled);
            if (indexingEnabled)
            {
                // Only primes the indexers and the state. The indexing itself happens on the
                // server, and completion is detected later by IndexerStatusCheck.
                this.StartIndexer(currentInstanceModel, notifyEmptyObjectSets, maxObjectInBatch);
            }

            // Document and Objects targets also walk the managed objects directly, in addition to
            // any indexing.
            if (targetConfig.ObjectType == ObjectType.Document || targetConfig.ObjectType == ObjectType.Objects)
            {
                lock (this.InstanceModelManager.InstanceModels)
                {
                    currentInstanceModel.State.ManagedObjectsOperationStarted = true;
                }

                // Find object versions
                var ovaps = ObjectTypeUtilities.GetManagedObjects(
                        state.Vault,
                        this.ApplicationContext,
                        currentInstanceModel,
                        isEvaluation,
                        (ovap, configuration, instanceState, isEvaluating) => true,
                        true
                    );
                 
                // The query's filter callback accepts every version. Only a real run analyses and
                // acts on the results, while an evaluation just marks the managed pass complete.
                if(!isEvaluation)
                    DiscoveryManagedObjects(ovaps, operationContext, currentInstanceModel, this.ApplicationContext);

                lock (this.InstanceModelManager.InstanceModels)
                {
                    if (isEvaluation)
                    {
                        currentInstanceModel.State.DryRunManagedObjectsOperationComplete = true;
                    }
                    else
                    {
                        currentInstanceModel.State.ManagedObjectsOperationComplete = true;
                    }
                }
            }

            // With indexing disabled, no timer tick will finish this run, so it is completed here.
            // That happens when the managed pass never started, as for an External target, or has
            // completed. The nested lock on the same object re-enters, because Monitor locks are
            // reentrant for the owning thread.
            lock (this.InstanceModelManager.InstanceModels)
            {
                if (!indexingEnabled)
                {
                    if (!currentInstanceModel.State.ManagedObjectsOperationStarted ||
                        currentInstanceModel.State.ManagedObjectsOperationComplete ||
                        currentInstanceModel.State.DryRunManagedObjectsOperationComplete)
                    {
                        // The report is produced before the state is set to Stopped and complete,
                        // followed by the completion message from the function passed in.
                        this.ComponentsByInstance[currentInstanceModel.InstanceId].Logger.ProduceReport(currentInstanceModel, isEvaluation);

                        this.AddMsg(currentInstanceModel.State.InstanceId, logMessageFunction(currentInstanceModel));
                        lock (this.InstanceModelManager.InstanceModels)
                        {
                            currentInstanceModel.State.RunState = RunStateEnum.Stopped;

                            // Setting to complete:
                            currentInstanceModel.State.JobComplete = true;

                            // Registering Indexing Completion time
                            currentInstanceModel.State.CompletionTime = DateTime.Now;
                        }

                        if (isEvaluation)
                        {
                            AnalyticsService.CreateEvent(AnalyticsEvents.EvaluationComplete)
                                .WithMetric(AnalyticsMetrics.Duration, AnalyticsHelper.ToDurationMetric(state.DryRunStartTime, DateTime.Now))
                                .WithMetric(AnalyticsMetrics.Count, state.ObjectIDs.Count)
                                .Send();
                        }
                        else
                        {
                            AnalyticsService.CreateEvent(AnalyticsEvents.ScenarioComplete)
                                .WithProperty(AnalyticsProperties.ScenarioType, config.Scenario.ToString())
                                .WithMetric(AnalyticsMetrics.Duration, AnalyticsHelper.ToDurationMetric(state.StartTime, DateTime.Now))
                                .WithMetric(AnalyticsMetrics.Count, state.ScenarioObjectIDs.Count)
                                .WithMetric(AnalyticsMetrics.ObjectsModified, state.ObjectsChangedSinceRestart)
                                .WithMetric(AnalyticsMetrics.ErrorCount, state.ErrorsDuringScenario.Count)
                                .WithMetric(AnalyticsMetrics.PropertiesAddedViaIML, state.IntelligenceServicesPropertiesAdded)
                                .WithMetric(AnalyticsMetrics.ObjectsFiltered, state.FilteredObjectCount)
                                .Send();
                        }
                    }
                }
            }
        }

        private void DiscoveryManagedObjects(List<ObjectVersionAndProperties> ovaps, IOperationContext operationContext, DiscoveryInstanceModel currentInstanceModel, IApplicationContext applicationContext)
        {
            // An empty list does nothing and leaves the Actor field unchanged. Otherwise the
            // property and workflow caches are built once and shared by every object in this pass.
            if (ovaps.Count > 0)
            {
                var vault = currentInstanceModel.State.Vault;

                var cachedPropertyDefs = GetCacheWithPropertyDefs(vault);
                var cachedClassToWorkflowStates = GetCacheWithClassWorkflowIds(vault);
                Component currentComponent = ComponentsByInstance[currentInstanceModel.InstanceId];

                Analyzer analyzer = new Analyzer(null, Application, currentComponent, currentInstanceModel, currentComponent, cachedPropertyDefs);

                // The Actor is stored in the field and given the id "-1". SetMetadataTask uses
                // this stored Actor for directives carrying that id.
                this.Actor = new CyviRel.Discovery.BatchProcessor.Components.Actor(Application, currentComponent, currentInstanceModel, currentComponent, cachedPropertyDefs, cachedClassToWorkflowStates, "-1", currentInstanceModel.InstanceModelManager.GetHostService(), currentComponent.Configuration);

                string indexerId = "-1";
                var managedObjectsInstanceModel = this.InstanceModelManager.GetInstanceModel(indexerId, currentInstanceModel.Configuration);

                foreach (var ovap in ovaps)
                {
                    FullAnalysis(ovap, analyzer, this.Actor, applicationContext, vault, currentInstanceModel, operationContext);
                }
            }
        }

        /// <summary>
        /// Maps each class ID to a pair: its workflow ID, and the ID of the transition at index
        /// Count of the transition collection. Classes with no workflow (ID not above 0), or whose
        /// workflow has no transitions, are left out.
        /// </summary>
        private static Dictionary<int, int[]> GetCacheWithClassWorkflowIds(Vault vault)
        {
            var objectClasses = vault.ClassOperations.GetAllObjectClasses();
            Dictionary<int, int[]> classInitialWorkflowStateMap = new Dictionary<int, int[]>();
            foreach (ObjectClass objClass in objectClasses)
            {
                if (objClass.Workflow > 0)
                {
                    StateTransitionsForClient transitions = vault.WorkflowOperations.GetWorkflowStateTransitions(objClass.Workflow, new TypedValueClass());
                    if (transitions.Count > 0)
                    {
                        // Example: class 12 with workflow 104 and three transitions maps to [104,
                        // transitions[3].ID]. Dictionary.Add throws if a class ID repeats.
                        classInitialWorkflowStateMap.Add(objClass.ID, new int[2] { objClass.Workflow, transitions[transitions.Count].ID });
                    }
                }
            }

            return classInitialWorkflowStateMap;
        }

        private static Dictionary<int, PropertyDef> GetCacheWithPropertyDefs(Vault vault)
        {
            var propertyDefs = vault.PropertyDefOperations.GetPropertyDefs();
            // Sized to the number of definitions. Add throws ArgumentException if two definitions
            // share an ID.
            Dictionary<int, PropertyDef> idToPropertyDef = new Dictionary<int, PropertyDef>(propertyDefs.Count);
            foreach (PropertyDef propertyDef in propertyDefs)
            {
                idToPropertyDef.Add(propertyDef.ID, propertyDef);
            }

            return idToPropertyDef;
        }

        /// <summary>
        /// Analyses every file of the object separately and merges their suggestions. It acts once
        /// per object and records the object for statistics even when it has no files or no
        /// suggestions. Returns true if at least one file was actually analysed.
        /// </summary>
        private bool FullAnalysis(ObjectVersionAndProperties ovap, Analyzer analyzer, CyviRel.Discovery.BatchProcessor.Components.Actor actor, IApplicationContext applicationContext, Vault vault, DiscoveryInstanceModel currentInstanceModel,
            IOperationContext operationContext)
        {
            bool analyze = false;

            InstanceState state = currentInstanceModel.State as InstanceState;

            // Run the metadata suggesting engine on the managed object:
            MetadataResult objectLevelResult = new MetadataResult();
            foreach (ObjectFile objectFile in ovap.VersionData.Files)
            {
                VaultObjectFileAccessor objectFileAccessor = new VaultObjectFileAccessor(applicationContext, vault, ovap, objectFile, true);

                bool wasFiltered;
                var processes = new List<string>();
                bool fileWasAnalyzed;
                var fileLevelResult = analyzer.Analyze(objectFileAccessor, operationContext, ovap, out wasFiltered, out processes, out fileWasAnalyzed);

                // A file that was not analysed contributes nothing. An analysed file with a null
                // result still makes the method return true.
                if (fileWasAnalyzed)
                {
                    analyze = true;
                    if (fileLevelResult != null)
                    {
                        // Add the file-level results to the aggregated result object.
                        foreach (var suggestion in fileLevelResult.Suggestions)
                        {
                            objectLevelResult.Suggestions.Add(suggestion);
                        }
                    }
                }
            }

            // Check if we really have something to act
            if (objectLevelResult.Suggestions.Any())
            {
                // Act:
                actor.Act(operationContext, objectLevelResult, ovap);
                // Counts suggestions, not objects. Example: two files giving 2 and 3 suggestions
                // lead to one Act call and add 5.
                state.IntelligenceServicesPropertiesAdded += objectLevelResult.Suggestions.Count;
            }


            // Keep track of the object re. statistics.
            currentInstanceModel.AddScenarioObjID(ovap.ObjVer.ObjID);

            return analyze;
        }

        /// <summary>
        /// Collects the instance's indexer ids, writes the batch settings into them, resets the
        /// completion and resume flags, and clears the per-indexer tracking lists before indexing
        /// restarts.
        /// </summary>
        private void StartIndexer(DiscoveryInstanceModel currentInstanceModel, bool notifyEmptyObjectSets, uint maxObjectInBatch)
        {
           
            var instanceId = currentInstanceModel.InstanceId;


            List<string> indexerIds = this.GetIndexerIdsByInstanceId(instanceId, notifyEmptyObjectSets, maxObjectInBatch);

            
            lock (InstanceModelManager.InstanceModels)
            {
                // Indexing is marked incomplete and ResumeJob is cleared, so the next timer tick
                // does not resume this job again.
                currentInstanceModel.State.IsIndexingComplete = false;
                currentInstanceModel.State.ResumeJob = false;
                currentInstanceModel.State.AddIndexerIdsListToCollections(indexerIds, false, false);
            }

            // For each indexer, discovery lists will be filled/updated. Reset them first, because we reindex to process new files.
            ResetLists(indexerIds);


            // Loops over indexers of running instances only, matching ids that contain the
            // instance id anywhere. The id lookup above matches on the part before the first
            // underscore instead.
            foreach (ObjectIndexer objectIndexer in ObjectIndexers)
            {
                if (objectIndexer.Id.Contains(instanceId))
                {
                    objectIndexer.NodeIsIndexerNode = false;
                }
            }
        }

        internal void ResetAndRefreshIndexers(string instanceId, bool notifyEmptyObjectsSet)
        {
            // Primes the indexers with a batch size of 1. The cast and the InstanceModels indexer
            // both require a discovery model to exist for this id.
            StartIndexer((DiscoveryInstanceModel)this.InstanceModelManager.InstanceModels[instanceId], notifyEmptyObjectsSet, 1);

            Component component = this.ComponentsByInstance[instanceId];
            if (component != null)
            {
                // The list sent to the server begins with the instance id, followed by the
                // component's indexer ids.
                List<string> instanceAndIndexerIds = new List<string>();
                instanceAndIndexerIds.Add(instanceId);
                foreach (string indexerId in component.IndexerIds)
                {
                    instanceAndIndexerIds.Add(indexerId);
                }

                this.ApplicationContext.ServerAccess.ObjectIndexes.ResetAndRefreshObjectIndexers(instanceAndIndexerIds);
            }
        }

        internal void RefreshIndexers()
        {
            this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
        }

        /// <summary>
        /// Sets metadata.
        /// </summary>
        /// <param name="job"></param>
        public void SetMetadataTask(ITaskProcessingJob<SetMetadataDirective> job)
        {
            var directive = job.Directive;

            // The ObjVer is rebuilt from its string form. External repository fields, including
            // the full version data, are added only when the directive names a repository.
            ObjVer objVer = MFUtils.ParseObjVerString(directive.ObjVerString);
            if (!String.IsNullOrEmpty(directive.ExternalRepositoryName))
            {
                objVer.ExternalRepositoryName = directive.ExternalRepositoryName;
                objVer.ExternalRepositoryObjectID = directive.ExternalRepositoryObjectId;
                objVer.VersionEx = new ObjVerVersionClass()
                {
                    ExternalRepositoryVersionID = directive.VersionExExternalRepositoryVersionId,
                    ExternalRepositoryVersionSortKey = directive.VersionExExternalRepositoryVersionSortKey,
                    ExternalRepositoryVersionSortKeyAsString = directive.VersionExExternalRepositoryVersionSortKeyAsString,
                    Type = (MFObjVerVersionType)directive.VersionExType,
                    Version = directive.VersionExVersion
                };
            }
            var propertyValues = new List<PropertyValue>();
            var currentPropertyValues = new PropertyValues();
            foreach (var serializedPropertyValue in directive.ChangedPropertyValues)
            {
                propertyValues.Add(serializedPropertyValue.Deserialize());
            }

            foreach (var serializedPropertyValue in directive.CurrentPropertyValues)
            {
                currentPropertyValues.Add(-1, serializedPropertyValue.Deserialize());
            }

            // The id "-1" marks objects handled by DiscoveryManagedObjects, so these writes go
            // through the stored Actor. Any other id is routed to the first object indexer with
            // that id, whatever the state of its instance.
            if (directive.ObjectIndexerId == "-1")
            {
                var ovap = ActorHelper.SetMetadata(job.Vault, directive.IsPromotion, objVer, propertyValues, currentPropertyValues, this.Actor, this.Actor.ReportDiagnosticsMessage, directive.IsOverwrite);

                if (ovap != null)
                {
                    // Deleted, stub, conflict and shortcut versions are skipped with a diagnostic,
                    // and the reason is chosen in that order.
                    if (ovap.VersionData.Deleted ||
                        ovap.VersionData.IsStub ||
                        ovap.VersionData.IsObjectConflict ||
                        ovap.VersionData.IsObjectShortcut)
                    {
                        var reasons = ovap.VersionData.Deleted ? "object is deleted" :
                            ovap.VersionData.IsStub ? "object is stub" :
                            ovap.VersionData.IsObjectConflict ? "object is conflict" : "object is shortcut";
                        this.Actor.ReportDiagnosticsMessage($"Skipping object, reason: {reasons}", ovap.ObjVer.ObjID);
                    }
                    else
                    {
                        // Lets retry!
                        if (++directive.CountOfRetry <= 5)
                        {
                            // The count is incremented before the comparison, so a directive is
                            // rescheduled while the new count is at most 5. Example: counts 0 to 4
                            // become 1 to 5 and are rescheduled, while a directive arriving with 5
                            // becomes 6 and is reported as failed. Retries are logged through the
                            // first registered component.
                            Component component = ComponentsByInstance.Values.FirstOrDefault();
                            component?.LogRetryObject(objVer, propertyValues);

                            this.Application.ScheduleTask(directive);
                        }
                        else
                        {
                            var reasons = "Failed to set metadata for the managed object. " + $@"Count of retries = '{directive.CountOfRetry}'";
                            this.Actor.ReportDiagnosticsMessage($"Skipping object, reason: {reasons}", ovap.ObjVer.ObjID);
                        }
                    }
                }
            }
            else
            {
                foreach (ObjectIndexer indexer in AllObjectIndexers)
                {
                    if (indexer.Id == directive.ObjectIndexerId)
                    {
                        indexer.SetMetadata(job.Vault, directive.IsPromotion, objVer, propertyValues, currentPropertyValues, directive.IsOverwrite);
                        // Returning here skips the cancellation check at the end, which runs only
                        // for the "-1" path or when no indexer matched.
                        return;
                    }
                }
            }

            job.ThrowIfTaskCancellationRequested();
        }

        /// <summary>
        /// Appends message on provided notification collection.
        /// </summary>
        /// <param name="instanceModel">The notification object.</param>
        /// <param name="msg">The message.</param>
        private void AddMsg(IInstanceModel instanceModel, string msg)
        {
            lock (instanceModel)
            {
                // Both overloads lock the model itself. Run-state changes instead lock the
                // InstanceModels collection.
                instanceModel.DashboardData.AddMsg(msg, 50);
            }
        }

        /// <summary>
        /// Appends message on registered instance notifications.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <param name="msg">The message.</param>
        public void AddMsg(string instanceId, string msg)
        {
            IInstanceModel instanceModel = this.InstanceModelManager.GetInstanceModel(instanceId);
            // A message for an unknown instance id is dropped without error.
            if (instanceModel == null)
            {
                return;
            }
            lock (instanceModel)
            {
                instanceModel.DashboardData.AddMsg(msg, 50);
            }
        }

        /// <summary>
        /// Get instance indexers for given instance.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <returns></returns>
        private List<string> GetIndexerIdsByInstanceId(string instanceId, bool notifyEmptyObjectSets, uint? maxObjectInBatch = 1)
        {            
            // A null batch size falls back to 1 but leaves the indexer configurations untouched. A
            // non-null one is written into each matching indexer together with the empty-set flag.
            uint maxEvaluatableObjectsInBatch = (maxObjectInBatch??1);
            List<string> indexerIds = new List<string>();

            foreach (ObjectIndexer objectIndexer in AllObjectIndexers)
            {
                // Matches on the text before the first underscore. Example: "inst1_3" belongs to
                // "inst1", while "inst1x_3" does not.
                if (objectIndexer.Id.Split('_')[0] == instanceId)
                {                    
                    if (maxObjectInBatch != null)
                    {
                        objectIndexer.Configuration.MaxObjectsInBatch = maxEvaluatableObjectsInBatch;
                        objectIndexer.Configuration.NotifyEmptyObjectSets = notifyEmptyObjectSets;
                    }
                    indexerIds.Add(objectIndexer.Id);
                }
            }

            return indexerIds;
        }

        /// <summary>
        /// Gets Configured Application Guids that must be installed on the same CyviRel Server
        /// </summary>
        /// <param name="configuration">Configuration</param>
        /// <returns></returns>
        public List<Guid> GetConfiguredApplicationGuids(DiscoveryConfiguration configuration)
        {
            // A HashSet removes duplicates, so two selections naming the same vault app give one
            // GUID. A null configuration, or a scenario not handled below, gives an empty list.
            HashSet<Guid> configuredApplicationGuids = new HashSet<Guid>();
            if (configuration == null)
            {
                return configuredApplicationGuids.ToList();
            }

            switch (configuration.Scenario)
            {
                case DiscoveryConfiguration.ScenarioType.PiiAnalysis:
                    configuredApplicationGuids.Add(WellKnownVaultApps.TextAnalytics.Guid);
                    break;
                case DiscoveryConfiguration.ScenarioType.CategorizationByPhrases:
                    configuredApplicationGuids.Add(WellKnownVaultApps.Matcher.Guid);
                    break;
                case DiscoveryConfiguration.ScenarioType.AutoClassification:
                    configuredApplicationGuids.Add(WellKnownVaultApps.SmartClassifier.Guid);
                    break;

                case DiscoveryConfiguration.ScenarioType.ExtractMetadata:
                    ExtractMetadataScenario vaultAppOrProperty = configuration.ScenarioExtractMetadataConfiguration.VaultAppOrProperty;

                    // ExtractMetadata reads the app names from either the property selections or
                    // the app selections, depending on its mode. Any other mode adds nothing.
                    switch (vaultAppOrProperty)
                    {
                        case ExtractMetadataScenario.PropertyAndValues:
                            foreach (PropertySelection propertySelection in configuration.ScenarioExtractMetadataConfiguration.PropertySelectionScenario)
                            {
                                foreach (var vaultAppAndStrategySelection in propertySelection.VaultApps)
                                {
                                    configuredApplicationGuids.Add(WellKnownVaultApps.GetGuidByVaultAppIdentifier(vaultAppAndStrategySelection.VaultAppName));
                                }
                            }

                            break;
                        case ExtractMetadataScenario.VaultApp:
                            foreach (VaultAppSelection vaultAppSelection in configuration.ScenarioExtractMetadataConfiguration.VaultAppScenario)
                            {
                                configuredApplicationGuids.Add(WellKnownVaultApps.GetGuidByVaultAppIdentifier(vaultAppSelection.VaultAppName));
                            }

                            break;
                    }

                    break;
                default:

                    break;
            }

            return configuredApplicationGuids.ToList();
        }

        /// <summary>
        /// Option shown in a select editor of the configuration.
        /// </summary>
        private struct FriendlyDisplayInConfigEditor
        {
            /// <summary>
            /// Newtonsoft serializes these public fields under their own names, which gives the
            /// lowercase "label" and "value" keys the editor reads.
            /// </summary>
            public string label;
            public string value;
        }
    }
}
