/*
 * Runs one discovery batch-processing instance. The constructor wires the instance model, host
 * service and application together, then builds the scenario-specific executable configuration and
 * compiles it into an analysis procedure. It then creates the object indexers that feed objects to
 * that procedure. A timer moves the instance model's run state between Processing and Paused on a
 * schedule, swapping its own Elapsed handler each time and asking the application to refresh
 * indexers. Connect and Disconnect hand the application context to the compiled procedure, and
 * Decommission stops the timer. Errors, diagnostics, retried objects and per-object results go to
 * host messages, the instance state log, the report logger or the vault event log.
 */
using CyviRel.Discovery.BatchProcessor.Components;
using CyviRel.Discovery.BatchProcessor.Configuration;
using CyviRel.Discovery.BatchProcessor.Scenarios;
using CyviRel.Discovery.Helpers;
using CyviRel.BatchProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MFilesAPI;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Applications;
using System.Diagnostics;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.Extensibility;
using SolviVio.Common;
using System.Xml.Linq;
using CyviRel.BatchProcessor.Components;

namespace CyviRel.Discovery.BatchProcessor
{
    public class Component
        : ConfigurableIntelligenceComponent<DiscoveryConfiguration>, IMessageSink, IBatchProcessorComponent
    {
        /// <summary>
        /// Indexers owned by this component; CreateIndexers disposes and clears them before
        /// building new ones, and ObjectIndexers hands out a collection built from this list under
        /// its lock.
        /// </summary>
        private readonly List<ObjectIndexer> indexers = new List<ObjectIndexer>();
        /// <summary>
        /// Ids are appended in the order CreateIndexers builds indexers, one per enabled vault or
        /// external repository scan.
        /// </summary>
        public List<string> IndexerIds { get; set; } = new List<string>();
        /// <summary>
        /// Upper bound on the characters ParseDiscoveryScenarioName keeps from a scenario name.
        /// </summary>
        private int DiscoveryLogFilenameLength { get; } = 30;

        public Component(Application application, string instanceId, DiscoveryInstanceModel instanceModel, DiscoveryConfiguration configuration, Service hostService) : base(instanceId, configuration)
        {
            this.Name = $"M-Files Batch Processor Instance {instanceId}";

            this.instanceModel = instanceModel;
            // Marks the shared instance model as backed by a live component.
            instanceModel.HasComponent = true;
            this.hostService = hostService;
            this.application = application;
            this.ComponentConfiguration = configuration;

            this.EnableDiagnosticLogging = configuration.EnableDiagnosticLogging;

            this.DiscoveryScenarioName = configuration.DisplayName;

            this.Logger = new CyviRel.BatchProcessor.Helpers.ReportGeneration.DiscoveryLogger(instanceModel.State.Vault, configuration, application.ApplicationContext);

            instanceModel.State.GenerateOutdatedVaultAppList(application.ApplicationContext, this.hostService.GetConfiguredApplicationGuids(configuration), false);

            if (!String.IsNullOrEmpty(configuration.ScheduledPauseTriggerTime))
            {
                // A null result means the trigger time or duration could not be parsed; the
                // instance then runs with no timer and only a host message is added.
                this.ScheduledPauseInfo = ScheduledPauseHelper.ParseConfiguration(configuration.ScheduledPauseTriggerTime, configuration.ScheduledPauseTriggerDuration);

                if (!(this.ScheduledPauseInfo is null))
                {
                    // The flag passed is true when not already paused, so the first interval
                    // counts to the next pause start; if the persisted state says a scheduled
                    // pause is active, the interval counts to its end and the resume handler is
                    // attached instead.
                    this.ScheduledPauseTimer = new System.Timers.Timer(ScheduledPauseHelper.TimeInMsUntilNextTrigger(this.ScheduledPauseInfo.Value, !instanceModel.State.IsInScheduledPause));
                    if (instanceModel.State.IsInScheduledPause)
                    {
                        this.ScheduledPauseTimer.Elapsed += ResumeAfterScheduledPause;
                    }
                    else
                    {
                        this.ScheduledPauseTimer.Elapsed += ScheduledPause;
                    }
                    // Each handler stops the timer, swaps handlers and sets a new interval, so
                    // AutoReset only matters when a handler returns early; the timer then fires
                    // again after the same interval.
                    this.ScheduledPauseTimer.AutoReset = true;
                    this.ScheduledPauseTimer.Start();
                }
                else
                {
                    this.AddMsg(instanceId, "Unable to parse the scheduled pause settings.");
                }
            }

            // Must run before compiling, because it sets ExecutableCustomConfigurationByScenario,
            // which is read on the next statement.
            RecreateExecutableConfigurationByBusinessScenario(configuration);
            this.procedureInstruction = null;
            // ReportDiagnosticsMessage is handed in as the callback for compile-time diagnostics,
            // so these only appear when diagnostic logging is enabled.
            this.procedureInstruction = ObjectAnalyzer.InstructionCompiler.BuildFromParametrizedAnalysisItem(

                new ObjectAnalyzer.StaticEnvironment(application.ApplicationContext),
                instanceModel.ExecutableCustomConfigurationByScenario.ParametrizedAnalysisItem,
                this.ReportDiagnosticsMessage
                );

            // Runs last because each indexer receives this component and the instance model, which
            // are fully set up by this point.
            CreateIndexers();
        }

        /// <summary>
        /// Adds a retried object to the report.
        /// </summary>
        /// <param name="objVer">ObjVer of the object being retried.</param>
        /// <param name="changedPropertyValues">List of properties that will be changed if the retry succeeds.</param>
        public void LogRetryObject(ObjVer objVer, List<PropertyValue> changedPropertyValues)
        {
            // Pairs the object version with the property values the retry would write, as one
            // report item.
            var retryObjVer = new Tuple<ObjVer, List<PropertyValue>>(objVer, changedPropertyValues);

            Logger.AddDataToReport(this.instanceModel, CyviRel.BatchProcessor.Helpers.ReportGeneration.ReportType.RetriedObjects, retryObjVer);
        }

        /// <summary>
        /// Fires at the scheduled pause start; only an instance that is currently Processing is
        /// paused, so a stopped or manually paused instance is left alone and the handler stays
        /// attached for the next tick.
        /// </summary>
        private void ScheduledPause(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (this.instanceModel)
            {
                if (this.instanceModel.State.RunState != RunStateEnum.Processing)
                {
                    return;
                }

                this.instanceModel.State.IsInScheduledPause = true;
                this.instanceModel.State.RunState = RunStateEnum.Paused;
                this.AddMsg(this.InstanceId, "Starting scheduled pause.");

                // Switch event handling from pausing -> resuming
                this.ScheduledPauseTimer.Stop();
                // Swapping handlers makes the next tick resume instead of pausing again; the
                // interval passed false counts to the end of the pause window.
                this.ScheduledPauseTimer.Elapsed -= this.ScheduledPause;
                this.ScheduledPauseTimer.Elapsed += this.ResumeAfterScheduledPause;
                this.ScheduledPauseTimer.Interval = ScheduledPauseHelper.TimeInMsUntilNextTrigger(this.ScheduledPauseInfo.Value, false);
                this.ScheduledPauseTimer.Start();

                // Lets running indexers pick up the changed run state.
                this.application.BroadcastRefreshIndexers();
            }
        }

        /// <summary>
        /// Checks the scheduled-pause flag rather than the run state, so a pause set by other means
        /// (RunState Paused without the flag) is not ended here.
        /// </summary>
        private void ResumeAfterScheduledPause(object sender, System.Timers.ElapsedEventArgs e)
        {
            lock (this.instanceModel)
            {
                if (!this.instanceModel.State.IsInScheduledPause)
                {
                    return;
                }

                this.instanceModel.State.IsInScheduledPause = false;
                this.instanceModel.State.RunState = RunStateEnum.Processing;
                this.AddMsg(this.InstanceId, "Resuming after scheduled pause. Please give the indexer some time to resume.");

                // Switch event handling from resuming -> pausing
                this.ScheduledPauseTimer.Stop();
                this.ScheduledPauseTimer.Elapsed -= this.ResumeAfterScheduledPause;
                this.ScheduledPauseTimer.Elapsed += this.ScheduledPause;
                // Passing true counts the interval to the next pause start, restoring the cycle
                // begun in ScheduledPause.
                this.ScheduledPauseTimer.Interval = ScheduledPauseHelper.TimeInMsUntilNextTrigger(this.ScheduledPauseInfo.Value, true);
                this.ScheduledPauseTimer.Start();

                this.application.BroadcastRefreshIndexers();
            }
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, underscores and dots, then truncates to
        /// DiscoveryLogFilenameLength; for example "PII scan #1 (HR)" becomes "PIIscan1HR" (10
        /// characters, under the limit of 30).
        /// </summary>
        private string ParseDiscoveryScenarioName(string scenarioName)
        {
            var discoveryScenarioName = Regex.Replace(scenarioName, "[^a-zA-Z0-9_.]+", "", RegexOptions.None);
            int filenameLength = Math.Min(discoveryScenarioName.Length, this.DiscoveryLogFilenameLength);
            return discoveryScenarioName.Substring(0, filenameLength);
        }
        private void RecreateExecutableConfigurationByBusinessScenario(DiscoveryConfiguration configuration)
        {
            // The generic custom configuration is the default; the four scenario types below
            // replace it with a generated configuration, and any other scenario value keeps it.
            this.instanceModel.ExecutableCustomConfigurationByScenario = configuration.CustomConfiguration;
            switch (configuration.Scenario)
            {
                case DiscoveryConfiguration.ScenarioType.CategorizationByPhrases:
                    this.instanceModel.ExecutableCustomConfigurationByScenario = new CategorizationByPhrasesExeConfigGenerator(configuration.ScenarioCategorizationByPhrasesConfiguration).CreateExecutableConfiguration();
                    break;

                case DiscoveryConfiguration.ScenarioType.PiiAnalysis:
                    this.instanceModel.ExecutableCustomConfigurationByScenario = new PiiAnalysisExeConfigGenerator(configuration.ScenarioPiiAnalysisConfiguration).CreateExecutableConfiguration();
                    break;

                case DiscoveryConfiguration.ScenarioType.AutoClassification:
                    this.instanceModel.ExecutableCustomConfigurationByScenario = new AutoClassificationExeConfigGenerator(configuration.ScenarioAutoClassificationConfiguration).CreateExecutableConfiguration();
                    break;

                case DiscoveryConfiguration.ScenarioType.ExtractMetadata:
                    // Unlike the other generators, this one also needs the permanent vault.
                    this.instanceModel.ExecutableCustomConfigurationByScenario = new ExtractMetadataExeConfigGenerator(configuration.ScenarioExtractMetadataConfiguration).CreateExecutableConfiguration(this.application.ApplicationContext.PermanentVault);
                    break;
            }
        }

        public string Name { get; }
        public ObjectIndexerCollection ObjectIndexers
        {
            get
            {
                lock (this.indexers)
                {
                     // A new collection is built while the lock is held, so callers get a
                     // collection created from the list as it stood at that moment.
                     return new ObjectIndexerCollection(this.indexers);
                }
            }
        }

        /// <summary>
        /// Configuration of the component.
        /// </summary>
        public IBatchConfiguration ComponentConfiguration { get; set; }

        private bool EnableDiagnosticLogging { get; set; }
        internal string DiscoveryLogFilename { get; set; }
        private string DiscoveryScenarioName { get; set; }
        private System.Timers.Timer ScheduledPauseTimer { get; set; }
        private ScheduledPauseHelper.ScheduledPauseInfoStruct? ScheduledPauseInfo { get; set; }
        public CyviRel.BatchProcessor.Helpers.ReportGeneration.DiscoveryLogger Logger { get; set; }

        //////////////////// component lifetime/administrative management

        /// <summary>
        /// Analysis procedure.
        /// </summary>
        internal ObjectAnalyzer.Procedure procedureInstruction;

        /// <summary>
        /// This method is called after the component components are loaded and the configuration is set. At this point you can actually start the components functionality. 
        /// </summary>
        public void Connect()
        {
            // The procedure is null only if compilation returned nothing, in which case there is
            // nothing to connect.
            if (null != this.procedureInstruction)
                this.procedureInstruction.Connect(this.application.ApplicationContext);
        }
        public void Disconnect()
        {
            if (null != this.procedureInstruction)
                this.procedureInstruction.Disconnect(this.application.ApplicationContext);
        }

        /// <summary>
        /// This method is called before the application / component is disposed. At this point you can start closing the component functionality.
        /// </summary>
        protected override void Decommission()
        {
            // Taking the same lock as the timer handlers means the stop and dispose cannot
            // interleave with a pause or resume in progress; the null checks cover instances with
            // no scheduled pause.
            lock (this.instanceModel)
            {
                this.ScheduledPauseTimer?.Stop();
                this.ScheduledPauseTimer?.Dispose();
            }
            base.Decommission();
        }

        //////////////////////////// indexer management

        public void CreateIndexers()
        {
            // Locks the host's shared instance model collection because indexer ids are numbered
            // from the host-wide indexer count.
            lock (this.hostService.InstanceModelManager.InstanceModels)
            {
                // Old indexers are disposed before the list is cleared, so calling this again
                // releases the previous set.
                this.indexers.ForEach((ObjectIndexer indexer) =>
                {
                    indexer.Dispose();
                });
                this.indexers.Clear();
                int indexerCounter = 0;

                var targetConfig = (TargetConfiguration)base.Configuration.TargetConfiguration;

                // A vault indexer is built only when vault scanning is enabled and the target is
                // not external-repository-only.
                if (targetConfig.VaultIndexingConfiguration.VaultScanEnabled && targetConfig.ObjectType != CyviRel.BatchProcessor.Configuration.ObjectType.ExternalRepositoryObjectsOnly)
                {
                    // Id is instance id plus host count plus local counter; for instance "A" with
                    // a host count of 3, the first indexer gets "A_3" and the counter moves on so
                    // a second gets "A_4" if the count is unchanged.
                    string indexerId = this.InstanceId + "_" + (hostService.InstanceModelManager.NumberOfServicesComponentIndexers() + indexerCounter++).ToString();
                    // The second-to-last argument is false only for OneTime execution; the last is
                    // true here for the vault indexer and false for external repository indexers
                    // below.
                    this.indexers.Add(new ObjectIndexer(indexerId, targetConfig.VaultIndexingConfiguration, application, instanceModel, this, base.Configuration.ExecutionMode != CyviRel.BatchProcessor.Configuration.ExecutionModeType.OneTime, true));

                    this.IndexerIds.Add(indexerId);
                }
                // External repositories are scanned unless the target is vault-objects-only; null
                // or scan-disabled entries are skipped.
                if (targetConfig.ObjectType != CyviRel.BatchProcessor.Configuration.ObjectType.CyviRelObjectsOnly)
                {
                    foreach (ExternalRepositoryIndexingConfiguration configuration in targetConfig.ExternalRepositoryIndexingConfigurations)
                    {
                        if ((configuration != null) && configuration.ScanEnabled)
                        {
                            string indexerId = this.InstanceId + "_" + (hostService.InstanceModelManager.NumberOfServicesComponentIndexers() + indexerCounter++).ToString();
                            this.indexers.Add(new ObjectIndexer(indexerId, configuration, application, instanceModel, this, base.Configuration.ExecutionMode != CyviRel.BatchProcessor.Configuration.ExecutionModeType.OneTime, false));

                            this.IndexerIds.Add(indexerId);
                        }
                    }
                }
            }
        }

        /////////////////////////////////// messages/logging

        public void ReportException(Exception e, ObjID objid)
        {
            // The message format depends on the object: none, a vault object (ID and type), or an
            // external repository object (external ID and repository name).
            if (objid == null)
            {
                this.hostService.AddMsg(this.InstanceId, "Analyzer error: " + e.Message);
            }
            else if (objid.IsManaged())
            {
                this.hostService.AddMsg(this.InstanceId, "Analyzer error (with object ID " + objid.ID + ", type " + objid.Type + "):" + Environment.NewLine + e.Message);
            }
            else
            {
                this.hostService.AddMsg(this.InstanceId, "Analyzer error (with object ID " + objid.ExternalRepositoryObjectID + ", repository name " + objid.ExternalRepositoryName + "):" + Environment.NewLine + e.Message);

            }
            // Besides the host message, the exception is written to the server event log and
            // passed to the diagnostics log, which only records it when diagnostic logging is
            // enabled.
            this.application.ApplicationContext.ServerAccess.Log.WriteToEventLog("M-Files Discovery", e);
            this.ReportDiagnosticsMessage(e.Message, objid);
        }
        /// <summary>
        /// Builds an XML entry element with one child per key (Scenario, ObjectId, Result) and adds
        /// it as a custom vault event; objid must be non-null, as its ID is read directly.
        /// </summary>
        public void LogEvent(ObjID objid, string reason)
        {
            var eventEntryContent = new Dictionary<string, string>();
            eventEntryContent.Add("Scenario", this.DiscoveryScenarioName);
            eventEntryContent.Add("ObjectId", objid.ID.ToString());
            eventEntryContent.Add("Result", reason);

            var entryContent = new XElement("entry",
                eventEntryContent.Select(keyValue => new XElement(keyValue.Key, keyValue.Value)));
            this.application.ApplicationContext.PermanentVault.EventLogOperations.AddCustomEventEntry("M-Files Discovery", entryContent.ToString());
        }

        /// <summary>
        /// Same event format as the ObjID overload, plus an ObjectName child taken from the
        /// version's title.
        /// </summary>
        public void LogEvent(ObjectVersion objVer, string reason)
        {
            var eventEntryContent = new Dictionary<string, string>();
            eventEntryContent.Add("Scenario", this.DiscoveryScenarioName);
            eventEntryContent.Add("ObjectId", objVer.ObjVer.ID.ToString());
            eventEntryContent.Add("ObjectName", objVer.Title);
            eventEntryContent.Add("Result", reason);

            var entryContent = new XElement("entry",
                eventEntryContent.Select(keyValue => new XElement(keyValue.Key, keyValue.Value)));
            this.application.ApplicationContext.PermanentVault.EventLogOperations.AddCustomEventEntry("M-Files Discovery", entryContent.ToString());
        }

        internal void AddMsg(string instanceId, string message)
        {
            this.hostService.AddMsg(instanceId, message);
        }

        public void ReportDiagnosticsMessage(string message, ObjID objid)
        {
            // Diagnostics are dropped entirely unless enabled in the configuration read by the
            // constructor.
            if (false == this.EnableDiagnosticLogging)
            {
                return;
            }
            // Null characters in the JSON are replaced with spaces; this text is used only in the
            // fallback host message below.
            string objectIdString = ((objid == null) ? null : objid.ToJSON()?.Replace('\0', ' ')) ?? "<no object>";
            string logString = DateTime.Now.ToString() + " - object '" + objectIdString + "': " + message;
            try
            {
                // If the state is not an InstanceState, the cast yields null, the Add call throws,
                // and the catch block sends the message to the host instead.
                var log = this.instanceModel.State as CyviRel.BatchProcessor.Components.InstanceState;
                log.LogDataEntries.Add(new CyviRel.BatchProcessor.Helpers.LogData(message, objid));
            }
            catch
            {
                this.hostService.AddMsg(this.InstanceId, "Error writing to log. Message: " + logString);
                return;
            }
        }

        /// <summary>
        /// Set once in the constructor; the instance model also serves as the lock object for timer
        /// handling and Decommission.
        /// </summary>
        private readonly DiscoveryInstanceModel instanceModel;
        private readonly Service hostService;
        private readonly Application application;
    }
}
