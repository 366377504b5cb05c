/*
 * Receives batches of vault objects from the indexing framework, filters them, and either records
 * them for a content evaluation or hands them to MigrationUtilities.MigrateQueue for migration.
 * The constructor builds the indexer configuration from the migration target settings and starts a
 * repeating timer; while the instance is paused, each tick checks the external repository
 * connection and either resumes the run or gives up after ten failed checks. All run progress
 * lives in the MigrationInstanceState of the shared instance model, guarded by locks on the model
 * or on the manager's model list. Per-indexer sets on Application, keyed by Id, keep an object
 * from being scheduled or evaluated twice. FinishIndexingWork closes an evaluation or migration
 * run: it sets Idle, records completion, produces reports, sends analytics and cleans up.
 */
using CyviRel.BatchProcessor.Configuration;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Helpers;
using CyviRel.BatchProcessor.Helpers.ReportGeneration;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Common;
using CyviRel.Extensibility.ObjectIndexer;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.ExternalConnectors.SmartMigration.Analytics;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach this
    /// instance by reference rather than through a serialized copy.
    /// </summary>
    public class ObjectIndexer : MarshalByRefObject, IObjectIndexer, IDisposable
    {
        private readonly MigrationInstanceModel instanceModel;
        private readonly SmartMigrationComponent hostComponent;
        /// <summary>
        /// Number of failed connection checks tolerated while paused; with the 10-second timer,
        /// giving up takes about ten ticks, roughly 100 seconds.
        /// </summary>
        private const int MaximumRetryAttempts = 10;
        /// <summary>
        /// Compared with the lookup ID in the Last Modified By property to recognise versions
        /// written by the server account.
        /// </summary>
        private const int ServerUserLookupId = -102;

        private readonly AnalyticsService AnalyticsService;

        public ObjectIndexerConfiguration Configuration { get; }
        public string Id { get; }

        private Application Application { get; }
        private IIndexingConfiguration IndexingConfiguration { get; }

        private Timer RetryTimer { get; set; } = null;
        private double TimerIntervalInMs { get; } = 10000;
        /// <summary>
        /// Objects carried into the next IndexObjects call, where they are appended after the
        /// incoming batch; the list is cleared before that batch is processed.
        /// </summary>
        private List<ObjectVersionAndProperties> RetryObjects { get; set; } = new List<ObjectVersionAndProperties>();

        /// <summary>
        /// Passed straight to MigrateQueue for every staged batch.
        /// </summary>
        private bool AllowIncompleteMetadata { get; } = false;

        /// <summary>
        /// Casts application to Application and, in the configuration helpers, targetConfiguration
        /// to MigrationConfiguration; other implementations throw InvalidCastException here.
        /// </summary>
        public ObjectIndexer(string id, ITargetConfiguration targetConfiguration, IIndexingConfiguration indexingConfiguration,
            CyviRel.BatchProcessor.IBatchProcessorApplication application, MigrationInstanceModel instanceModel, SmartMigrationComponent hostComponent,
            uint changeCheckIntervalInHours, uint fullReEvaluationIntervalInHours, bool notifyEmptyObjectSets, bool allowIncompleteMetadata)
        {
            this.Id = id;
            this.Application = (Application)application;
            this.instanceModel = instanceModel;
            this.hostComponent = hostComponent;
            IndexingConfiguration = indexingConfiguration;
            AllowIncompleteMetadata = allowIncompleteMetadata;

            AnalyticsService = new AnalyticsService(application.ApplicationContext);

            var filterCriteria = ((MigrationConfiguration)targetConfiguration).ExternalRepository.ObjectFilterCriteria;
            this.Configuration = new ObjectIndexerConfiguration()
            {
                IndexDocumentVault = indexingConfiguration.IndexDocumentVault,
                ExternalRepositoryFolders = indexingConfiguration.IndexedRepositoryIds.Select(p => new Extensibility.ExternalRepositories.FolderInExternalRepository(p, new Extensibility.ExternalRepositories.FolderIdentity(""))).ToList(),
                ObjectTypeFilter = GetObjectTypeFiltersFromConfiguration(targetConfiguration),
                RequiredFileExtensions = FilterCriteria.ParseFileExtensions(filterCriteria.AcceptedFileExtensions).ToList(),
                IgnoredFileExtensions = FilterCriteria.ParseFileExtensions(filterCriteria.IgnoredFileExtensions).ToList(),
                IndexObjectsWithNoFiles = false,
                IndexUnmanagedObjects = true,
                IndexManagedObjects = false,
                ReindexAfterObjectDestroyed = false,
                IndexAllVersions = false,
                IndexFolderObjects = false,
                QuickReindexIntervalInHours = changeCheckIntervalInHours,
                FullReindexIntervalInHours = fullReEvaluationIntervalInHours,
                RequireDatabaseTransaction = true,
                MaxObjectsInBatch = 20,
                NotifyEmptyObjectSets = notifyEmptyObjectSets,

            };

            if (RetryTimer == null)
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so AutoAttemptResume
                // can run at the same time as IndexObjects; AutoReset keeps it firing every 10
                // seconds until stopped.
                this.RetryTimer = new Timer(TimerIntervalInMs);
                this.RetryTimer.Elapsed += this.AutoAttemptResume;
                this.RetryTimer.AutoReset = true;
            }
            this.RetryTimer.Start();
        }

        /// <summary>
        /// Returns the object type IDs from the external repository's ObjectFilterCriteria when the
        /// repository is enabled, otherwise an empty list.
        /// </summary>
        private List<int> GetObjectTypeFiltersFromConfiguration(ITargetConfiguration targetConfiguration)
        {
            var filterObjectTypes = new List<int>();
            var repoObjectTypes = new List<int>();
            var migrationConfiguration = (MigrationConfiguration)targetConfiguration;

            if (migrationConfiguration.ExternalRepository.Enabled)
            {
                repoObjectTypes.AddRange(migrationConfiguration
                    .ExternalRepository
                    .ObjectFilterCriteria
                    .ObjectTypeFilterIdentifiers
                    .Select(p => p.ID)
                    .ToList());
            }

            var objectFilterOptions = new List<int>();
            objectFilterOptions.AddRange(filterObjectTypes);
            objectFilterOptions.AddRange(repoObjectTypes);
            return objectFilterOptions;
        }

        internal void FinishIndexingWork()
        {
            var state = (MigrationInstanceState)instanceModel.State;
            // Captured before the run state may be reset to Idle below, so the branch taken
            // reflects the state on entry.
            var runState = state.RunState;

            // Outside monitoring the instance goes Idle at once; while monitoring, only the
            // evaluation and migration branches set Idle.
            if (instanceModel.IsMonitoring == false)
            {
                lock (instanceModel)
                    state.RunState = RunStateEnum.Idle;
            }

            if (runState == RunStateEnum.Evaluating)
            {
                lock (instanceModel)
                {
                    state.DryRunCompletionTime = DateTime.Now;
                    state.EvaluationConfiguration = (SmartMigrationMultiConfiguration)instanceModel.Configuration;
                }
                // The count printed comes from GetObjectCount, but the wording depends on
                // state.ObjectIDs.Count: 1 gives "item ... matches", while 0 or 3 give "items ...
                // match".
                var resultString = "Content evaluation completed. In total, " + instanceModel.GetObjectCount();
                if (state.ObjectIDs.Count == 1)
                {
                    resultString += " item in the repository matches the filter.";
                }
                else
                {
                    resultString += " items in the repository match the filter.";
                }

                AddMsg(instanceModel, resultString);

                // Refresh the server indexing queue.
                Application.BroadcastRefreshIndexers();

                // Produce another report (based on the dry run)
                hostComponent.Logger.ProduceReport(instanceModel, true);


                // Duration is measured in seconds from DryRunStartTime to the DryRunCompletionTime
                // just recorded above.
                AnalyticsService.CreateEvent(AnalyticsEvents.EvaluationComplete)
                    .WithMetric(AnalyticsMetrics.Duration, (state.DryRunCompletionTime - state.DryRunStartTime).TotalSeconds)
                    .WithMetric(AnalyticsMetrics.ManagedCount, state.ManagedObjectCount)
                    .WithMetric(AnalyticsMetrics.UnmanagedCount, state.ManagedObjectCount)
                    .WithMetric(AnalyticsMetrics.DuplicateCount, state.DuplicatesCount)
                    .Send();

                // Idle is set before CleanUpEvaluation runs.
                lock (instanceModel)
                {
                    state.RunState = RunStateEnum.Idle;
                }
                instanceModel.CleanUpEvaluation();
            }
            else if (runState == RunStateEnum.Migrating)
            {
                AddMsg(instanceModel, "Migration complete.");
                // Completion flags, the report, the Idle state and the cleanup are all done under
                // one lock, so no other thread sees a half-finished migration.
                lock (instanceModel)
                {
                    state.JobComplete = true;
                    state.CompletionTime = DateTime.Now;
                    hostComponent.Logger.ProduceReport(instanceModel);

                    state.RunState = RunStateEnum.Idle;
                    instanceModel.CleanUpMigration();
                }
                // Refresh the server indexing queue.
                Application.BroadcastRefreshIndexers();

                // Produce another report (based on the actual migration)
                hostComponent.Logger.ProduceReport(instanceModel);

                AnalyticsService.CreateEvent(AnalyticsEvents.MigrationComplete)
                    .WithMetric(AnalyticsMetrics.Duration, (state.DryRunCompletionTime - state.DryRunStartTime).TotalSeconds)
                    .WithMetric(AnalyticsMetrics.ManagedCount, state.ManagedObjectCount)
                    .WithMetric(AnalyticsMetrics.UnmanagedCount, state.ManagedObjectCount)
                    .WithMetric(AnalyticsMetrics.DuplicateCount, state.DuplicatesCount)
                    .WithMetric(AnalyticsMetrics.PropertiesAddedViaIML, state.IntelligenceServicesPropertiesAdded)
                    .WithMetric(AnalyticsMetrics.ObjectsFiltered, state.FilteredObjectCount)
                    .Send();

                instanceModel.CleanUpMigration();
            }
            else
            {
                // Refresh the server indexing queue.
                Application.BroadcastRefreshIndexers();
            }
        }

        /// <summary>
        /// Handles the Elapsed event of the RetryTimer control, making repeat attempts to access the repository that the connector is connected to, after the previous access failed
        /// </summary>
        private void AutoAttemptResume(object sender, ElapsedEventArgs e)
        {
            // Any state other than Paused makes the tick do nothing; the timer keeps firing.
            if (instanceModel.State.RunState != RunStateEnum.Paused)
                return;

            // Takes the application's first service; an empty list gives null here.
            var service = (SmartMigrationMultiService)Application.Services.FirstOrDefault();

            var state = (MigrationInstanceState)instanceModel.State;

            string repoId = ((MigrationConfiguration)instanceModel.Configuration.TargetConfiguration).ExternalRepository.RepositoryConnectionId;

            // Each tick that finds the repository disconnected adds one to RetryCount; after ten
            // such ticks RetryCount is 10 and the next tick goes to the else branch.
            if (state.RetryCount < MaximumRetryAttempts)
            {
                if (!IsRepositoryInWorkingOrder(repoId))
                {
                    state.RetryCount++;
                    return;
                }
                else
                {
                    // A paused evaluation is restarted directly through the service; a paused
                    // migration is only flagged with ResumeJob.
                    if (state.PauseOrigin == RunStateEnum.Evaluating)
                        service.RunEvaluation(instanceModel, state);
                    else
                        state.ResumeJob = true;

                    // The timer is restarted after a resume, so a later pause is retried on a
                    // fresh interval.
                    state.RetryCount = 0;
                    this.RetryTimer.Stop();
                    this.RetryTimer.Start();
                }
            }
            else
            {
                // Once the threshold is reached the run stops for good: the state goes Idle and
                // the timer stops.
                state.RunState = RunStateEnum.Idle;
                this.RetryTimer.Stop();

                var resultString = "Retry threshold has been exceeded - stopping.";
                AddMsg(instanceModel, resultString);
            }
        }

        /// <summary>
        /// Treats only the Connected state as working; any other connection state counts as a
        /// failed check.
        /// </summary>
        private bool IsRepositoryInWorkingOrder(string repoId)
        {
            var connectionStatus = Application.ApplicationContext.ServerAccess.RepositoryConnectors.GetConnectionStatus(repoId);
            return connectionStatus.State == Extensibility.ExternalRepositories.ConnectionState.Connected;
        }

        /// <summary>
        /// An indexer with no entry in JobsAlreadyScheduled is treated as having nothing scheduled.
        /// </summary>
        private bool IsJobAlreadyScheduled(ObjectVersionAndProperties ovap)
        {
            if (Application.JobsAlreadyScheduled.TryGetValue(Id, out var objIdStrings))
            {
                var objIdString = Application.GetObjIdAsString(ovap.ObjVer.ObjID);

                return objIdStrings.Contains(objIdString);
            }
            return false;
        }

        /// <summary>
        /// Creates this indexer's set on first use. The first call for an object returns false and
        /// records it, and every later call for the same ID returns true.
        /// </summary>
        private bool IsObjectAlreadyEvaluated(ObjectVersionAndProperties ovap)
        {
            if (!Application.EvaluatedObjects.TryGetValue(Id, out var objIdStrings))
            {
                objIdStrings = new HashSet<string>();
                Application.EvaluatedObjects[Id] = objIdStrings;
            }

            var objIdString = Application.GetObjIdAsString(ovap.ObjVer.ObjID);

            // If this object has already been evaluated, return true.
            if (objIdStrings.Contains(objIdString))
            {
                return true;
            }

            // Memorize the object so we can skip evaluating it again if it gets queued again.
            objIdStrings.Add(objIdString);

            return false;
        }


        /// <summary>
        /// Filters the incoming batch together with RetryObjects. An evaluation run records each
        /// passing object once; a migration run stages passing objects and migrates them together.
        /// Afterwards it checks whether a report batch is complete.
        /// </summary>
        public void IndexObjects(IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectsToIndex)
        {
            var state = (MigrationInstanceState)instanceModel.State;

            // Once cleanup has been triggered, every batch is ignored.
            if (state.IndexingCleanupTriggered)
            {
                return;
            }
            // An empty batch marks indexing complete, so this call and every later call return at
            // the next check while IsIndexingComplete stays true.
            if (this.Configuration.NotifyEmptyObjectSets && objectsToIndex.Count == 0)
            {
                lock (instanceModel)
                {
                    state.IsIndexingComplete = true;
                    state.IndexingCleanupTriggered = false;
                }
            }
            if (state.IsIndexingComplete)
            {
                return;
            }

            // Wraps the batch so the finally block can release it even if filtering throws.
            var objects = new RemoteRef<ObjectVersionAndPropertiesOfMultipleObjects>(objectsToIndex);

            var stagingGround = new List<ObjectVersionAndProperties>();

            try
            {
                var workId = new List<ObjectVersionAndProperties>();
                // The batch is copied into a list before the retry objects are added, so all
                // entries go through the same filter.
                foreach (ObjectVersionAndProperties objectVersionAndProperties in objects.Target)
                {
                    workId.Add(objectVersionAndProperties);
                }
                foreach (var objectVersionAndProperties in RetryObjects)
                {
                    workId.Add(objectVersionAndProperties);
                }
                RetryObjects.Clear();

                foreach (var ovap in workId)
                {
                    //Ignore conflict, shortcut, stub, and deleted objects:
                    if (!ovap.VersionData.Deleted &&
                        !ovap.VersionData.IsStub &&
                        !ovap.VersionData.IsObjectConflict &&
                        !ovap.VersionData.IsObjectShortcut &&
                        !IsJobAlreadyScheduled(ovap))
                    {
                        // Example: if the analysis restarted at 10:00 and the server wrote a
                        // version at 10:05, CompareTo gives a negative result and the object is
                        // skipped; a server version from 09:50 is still processed.
                        if (IndexingConfiguration.SkipObjectVersionsCreatedByServer)
                        {
                            var createdByPV = ovap.Properties.SearchForPropertyEx((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, true);
                            DateTime lastModifiedUtc = ovap.VersionData.LastModifiedUtc;
                            if (createdByPV != null)
                            {
                                lock (instanceModel.InstanceModelManager.InstanceModels)
                                {
                                    // Versions written by the server itself after the analysis restarted are not re-evaluated.
                                    if (createdByPV.TypedValue.GetLookupID() == ServerUserLookupId)
                                    {
                                        if (state.LastAnalysisRestartTime.CompareTo(lastModifiedUtc) < 0)
                                        {
                                            continue; // Skip migration of this object
                                        }
                                    }
                                }
                            }
                        }

                        var objID = ovap.ObjVer.ObjID;
                        SmartMigrationMultiConfiguration smc = (SmartMigrationMultiConfiguration)instanceModel.Configuration;
                        var filterCriteria = smc.MigrationConfiguration.ExternalRepository.RepositoryFilterCriteria;
                        // Only objects for which WillBeFiltered returns false continue.
                        if (!ObjectTypeUtilities.WillBeFiltered(ovap, filterCriteria, Application.ApplicationContext, operationContext.TransactionVault))
                        {
                            {
                                // This counter goes up for every object that reaches this point,
                                // in both evaluation and migration runs.
                                state.FilteredObjectCount++; // Keeps track of the total number of objects that would be filtered

                                // In an evaluation run we not only want to count filtered objects, but also upload files and verify duplicates
                                if (state.RunState == RunStateEnum.Evaluating)
                                {
                                    // Ensure we only include an object once per content evaluation run
                                    if (!IsObjectAlreadyEvaluated(ovap) && DuplicateUtilities.PassesDuplicateCheck(ovap, smc.MigrationConfiguration, state, true))
                                    {
                                        instanceModel.AddObjID(objID);
                                        // Track the first per-file limit filtered file size if applicable
                                        ObjectTypeUtilities.TrackFileSize((SmartMigrationMultiConfiguration)instanceModel.Configuration, instanceModel, ovap);
                                    }
                                }
                                else // This is a migration run (not an evaluation)
                                {
                                    // Even in a migration run we want to account for possible duplicates
                                    if (DuplicateUtilities.PassesDuplicateCheck(ovap, smc.MigrationConfiguration, state, false))
                                    {
                                        // Staged objects are migrated together after the batch is
                                        // released.
                                        stagingGround.Add(ovap);
                                    }

                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                objects.Release();
            }

            if (stagingGround.Count > 0)
            {
                // Runs after the batch has been released, using the object references collected in
                // stagingGround.
                MigrationUtilities.MigrateQueue(Application, stagingGround, instanceModel, hostComponent, Application.ApplicationContext, operationContext, AllowIncompleteMetadata);
            }

            // Batch reporting applies only outside evaluation runs.
            lock (instanceModel.InstanceModelManager.InstanceModels)
            {

                if (state.RunState != RunStateEnum.Evaluating)
                {
                    if (state.StartedAfterDryRun)
                    {
                        // Wait until all objects are analyzed
                        if (state.ObjectsAnalyzedInCurrentBatch + state.ErrorsDuringScenario.Keys.Count >= state.ObjectsToEvaluateCount)
                        {
                            //Repeated execution needed to complete remaining batch
                            if (instanceModel.Configuration.ExecutionMode == ExecutionModeType.RunIndefinitely)
                            {
                                return;
                            }

                            // Export may throw an error if we missed the last generation
                            if (state.CompletionTime == DateTime.MinValue)
                            {
                                return;
                            }

                            instanceModel.RestartBatchCounting();
                            hostComponent.Logger.ProduceReport(instanceModel);
                        }
                    }
                    else
                    {
                        // Track batching                    
                        if (state.ObjectsAnalyzedInCurrentBatch >= instanceModel.Configuration.BatchSize)
                        {
                            // Export may throw an error if we missed the last generation
                            if (state.CompletionTime == DateTime.MinValue) return;

                            // Repeated execution will complete remaining batch - not needed
                            if (instanceModel.Configuration.ExecutionMode == ExecutionModeType.RunIndefinitely)
                            {
                                return;
                            }
                            instanceModel.RestartBatchCounting();
                            hostComponent.Logger.ProduceReport(instanceModel);
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Destroyed objects get no handling; the body is empty.
        /// </summary>
        public void IndexDestroyedObjects(IOperationContext operationContext, ObjIDs objectIds)
        {

        }
        /// <summary>
        /// Adds the message under a lock on the given model, so dashboard writes from the timer
        /// thread and from indexing threads do not interleave.
        /// </summary>
        internal void AddMsg(IInstanceModel instanceModel, string msg)
        {
            lock (instanceModel)
                instanceModel.DashboardData.AddMsg(msg, 50);
        }

        private bool disposed = false;

        /// <summary>
        /// Repeated calls return early; only the disposing path releases the timer, which also
        /// stops retry ticks.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            if (disposing)
            {
                this.disposed = true;

                this.RetryTimer?.Dispose();
            }
            this.disposed = true;
        }

        #region IDisposable Members
        public void Dispose()
        {
            this.Dispose(true);
            // Stops a finalizer from running again for an object that has already been disposed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
