/*
 * Holds the run state of one batch-processing instance, identified by a vault and an instance ID.
 * Most scalar properties keep no value in the object: each get and set goes through
 * SharedSettingsHelper with the vault, the instance ID and a key string. The plain auto-properties
 * and collections live only in this object. The constructor stores the vault and ID and then calls
 * RestartTriggered, which zeroes counters, stamps times and rebuilds the in-memory collections
 * through InitiateCollections. GenerateOutdatedVaultAppList fills OutdatedApplications from a
 * cached list of installed apps, and the AddIndexerId methods keep the indexer list and its two
 * flag dictionaries in step.
 */
using CyviRel.BatchProcessor.Helpers;
using CyviRel.Extensibility.ObjectIndexer;
using SolviVio.MultiserverMode;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Utilities;

namespace CyviRel.BatchProcessor.Components
{
    [Serializable] 
    public class InstanceState : IInstanceState
    {
        /// <summary>
        /// XmlIgnore keeps the vault handle out of XML output; together with InstanceId it is the
        /// lookup key that every shared-setting property passes to SharedSettingsHelper.
        /// </summary>
        [XmlIgnore]
        public Vault Vault { get; }

        [XmlIgnore]
        public string InstanceId { get; }

        /// <summary>
        /// Here, as in every SharedSettingsHelper-backed property, the key string equals the
        /// property name. Changing a key makes reads look under a different name from values
        /// written earlier, and a typo in just one half of a Get/Set pair splits the two.
        /// </summary>
        public RunStateEnum RunState
        {
            get
            {
                return SharedSettingsHelper.Get<RunStateEnum>(Vault, InstanceId, "RunState");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "RunState", value);
            }
        }

        /// <summary>
        /// RestartTriggered sets this to DateTime.MaxValue rather than to the current time, unlike
        /// LastBatchRestartTime and ObjectAnalyzedLastTime, which get DateTime.UtcNow.
        /// </summary>
        public DateTime LastAnalysisRestartTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, "LastAnalysisRestartTime");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "LastAnalysisRestartTime", value);
            }
        }

        public bool JobComplete
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "JobComplete");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "JobComplete", value);
            }
        }

        /// <summary>
        /// Counters are not cached, so an update such as ObjectsAnalyzedSinceRestart += 1 is one
        /// Get followed by one Set through SharedSettingsHelper.
        /// </summary>
        public long ObjectsAnalyzedSinceRestart
        {
            get
            {
                return SharedSettingsHelper.Get<long>(Vault, InstanceId, "ObjectsAnalyzedSinceRestart");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ObjectsAnalyzedSinceRestart", value);
            }
        }

        public long ObjectsChangedSinceRestart
        {
            get
            {
                return SharedSettingsHelper.Get<long>(Vault, InstanceId, "ObjectsChangedSinceRestart");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ObjectsChangedSinceRestart", value);
            }
        }

        /// <summary>
        /// Held as long, like the other counters, so totals beyond int.MaxValue (2,147,483,647)
        /// still fit.
        /// </summary>
        public long BytesOfFilesAnalyzedSinceRestart
        {
            
            get
            {
                return SharedSettingsHelper.Get<long>(Vault, InstanceId, "BytesOfFilesAnalyzedSinceRestart");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "BytesOfFilesAnalyzedSinceRestart", value);
            }
        }

        /// <summary>
        /// RestartTriggered stamps this with DateTime.UtcNow, so compare it with UTC times, not
        /// local ones.
        /// </summary>
        public DateTime LastBatchRestartTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, "LastBatchRestartTime");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "LastBatchRestartTime", value);
            }
        }

        public DateTime ObjectAnalyzedLastTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, "ObjectAnalyzedLastTime");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ObjectAnalyzedLastTime", value);
            }
        }

        public long ObjectsAnalyzedInCurrentBatch
        {
            get
            {
                return SharedSettingsHelper.Get<long>(Vault, InstanceId, "ObjectsAnalyzedInCurrentBatch");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ObjectsAnalyzedInCurrentBatch", value);
            }
        }

        public long ObjectsMetadataChangedInCurrentBatch 
        {
            get
            {
                return SharedSettingsHelper.Get<long>(Vault, InstanceId, "ObjectsMetadataChangedInCurrentBatch");
            } 
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ObjectsMetadataChangedInCurrentBatch", value);
            }
        }

        /// <summary>
        /// The four ObjectInfoInCurrentBatch strings are not touched by RestartTriggered, so they
        /// keep whatever was last stored across a restart.
        /// </summary>
        public string FirstChangedObjectInfoInCurrentBatch
        {
            get
            {
                return SharedSettingsHelper.Get<string>(Vault, InstanceId, "FirstChangedObjectInfoInCurrentBatch");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "FirstChangedObjectInfoInCurrentBatch", value);
            }
        }

        public string LatestChangedObjectInfoInCurrentBatch
        {
            get
            {
                return SharedSettingsHelper.Get<string>(Vault, InstanceId, "LatestChangedObjectInfoInCurrentBatch");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "LatestChangedObjectInfoInCurrentBatch", value);
            }
        }

        public string FirstAnalyzedObjectInfoInCurrentBatch
        {
            get
            {
                return SharedSettingsHelper.Get<string>(Vault, InstanceId, "FirstAnalyzedObjectInfoInCurrentBatch");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "FirstAnalyzedObjectInfoInCurrentBatch", value);
            }
        }

        public string LatestAnalyzedObjectInfoInCurrentBatch
        {
            get
            {
                return SharedSettingsHelper.Get<string>(Vault, InstanceId, "LatestAnalyzedObjectInfoInCurrentBatch");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "LatestAnalyzedObjectInfoInCurrentBatch", value);
            }
        }

        /// <summary>
        /// Read-only and computed from the in-memory ObjectIDs list rather than from shared
        /// settings. It counts every tuple whatever its bool, and drops to 0 whenever
        /// InitiateCollections replaces the list.
        /// </summary>
        public long ObjectsToEvaluateCount
        {
            get
            {
                return ObjectIDs.Count;
            }
        }

        public bool StartedAfterDryRun
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "StartedAfterDryRun");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "StartedAfterDryRun", value);
            }
        }

        public bool IsIndexingComplete
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "IsIndexingComplete");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "IsIndexingComplete", value);
            }
        }

        public bool ResumeJob
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "ResumeJob");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ResumeJob", value);
            }
        }

        /// <summary>
        /// This flag and ManagedObjectsOperationComplete are both set back to false by
        /// RestartTriggered.
        /// </summary>
        public bool ManagedObjectsOperationStarted
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "ManagedObjectsOperationStarted");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ManagedObjectsOperationStarted", value);
            }
        }

        public bool ManagedObjectsOperationComplete
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "ManagedObjectsOperationComplete");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ManagedObjectsOperationComplete", value);
            }
        }

        /// <summary>
        /// Unlike ManagedObjectsOperationComplete, this dry-run flag is not cleared by
        /// RestartTriggered.
        /// </summary>
        public bool DryRunManagedObjectsOperationComplete
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "DryRunManagedObjectsOperationComplete");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "DryRunManagedObjectsOperationComplete", value);
            }
        }

        /// <summary>
        /// ManagedObjectCount and UnmanagedObjectCount are int, not long like the analysis
        /// counters, and RestartTriggered leaves both as stored.
        /// </summary>
        public int ManagedObjectCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, "ManagedObjectCount");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ManagedObjectCount", value);
            }
        }

        public int UnmanagedObjectCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, "UnmanagedObjectCount");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "UnmanagedObjectCount", value);
            }
        }

        public int RetryCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, "RetryCount");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "RetryCount", value);
            }
        }

        /// <summary>
        /// Uses the same enum as RunState; RestartTriggered resets neither of them.
        /// </summary>
        public RunStateEnum PauseOrigin
        {
            get
            {
                return SharedSettingsHelper.Get<RunStateEnum>(Vault, InstanceId, "PauseOrigin");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "PauseOrigin", value);
            }
        }

        public bool IndexingCleanupTriggered
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "IndexingCleanupTriggered");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "IndexingCleanupTriggered", value);
            }
        }

        /// <summary>
        /// The dry-run times survive RestartTriggered, whereas StartTime and CompletionTime are set
        /// back to DateTime.MinValue.
        /// </summary>
        public DateTime DryRunStartTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, "DryRunStartTime");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "DryRunStartTime", value);
            }
        }

        public DateTime DryRunCompletionTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, "DryRunCompletionTime");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "DryRunCompletionTime", value);
            }
        }

        public DateTime StartTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, "StartTime");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "StartTime", value);
            }
        }

        public DateTime CompletionTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, "CompletionTime");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "CompletionTime", value);
            }
        }

        public bool IsInScheduledPause
        {
            get
            {
                return SharedSettingsHelper.Get<bool>(Vault, InstanceId, "IsInScheduledPause");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "IsInScheduledPause", value);
            }
        }

        public string ScenarioReportLink
        {
            get
            {
                return SharedSettingsHelper.Get<string>(Vault, InstanceId, "ScenarioReportLink");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ScenarioReportLink", value);
            }
        }

        public string EvaluationReportLink
        {
            get
            {
                return SharedSettingsHelper.Get<string>(Vault, InstanceId, "EvaluationReportLink");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "EvaluationReportLink", value);
            }
        }

        public int ScenarioCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, "ScenarioCount");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "ScenarioCount", value);
            }
        }

        public int IntelligenceServicesPropertiesAdded { 
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, "IntelligenceServicesPropertiesAdded");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "IntelligenceServicesPropertiesAdded", value);
            }
        }

        public int FilteredObjectCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, "FilteredObjectCount");
            }
            set
            {
                SharedSettingsHelper.Set(Vault, InstanceId, "FilteredObjectCount", value);
            }
        }

        /// <summary>
        /// From here on the properties are plain auto-properties held only in this object's memory,
        /// so another InstanceState built for the same vault and ID does not share them.
        /// EvaluationCompleted and EvaluationCount are not reset by RestartTriggered.
        /// </summary>
        public bool EvaluationCompleted { get; set; }
       

        public int EvaluationCount { get; set; }

        public List<string> IndexerIds { get; set; }

        public Dictionary<string, bool> IndexingCompletedByIndexerId { get; set; }

        public Dictionary<string, bool> IndexingCleanupTriggeredByIndexerId { get; set; }

        /// <summary>
        /// Each entry pairs an ObjID with a flag; ObjectsToEvaluateCount reports how many entries
        /// there are.
        /// </summary>
        public List<Tuple<ObjID, bool>> ObjectIDs { get; set; }

        public List<Tuple<ObjID, bool>> ScenarioObjectIDs { get; set; }

        public Dictionary<ObjID, Exception> ErrorsDuringScenario { get; set; }

        public List<ApplicationInfo> OutdatedApplications { get; set; }

        /// <summary>
        /// Cache of the installed-app lookup used by GenerateOutdatedVaultAppList. It is a private
        /// field outside InitiateCollections, so it survives RestartTriggered and starts as an
        /// empty list.
        /// </summary>
        private IEnumerable<ApplicationInfo> InstalledApps = new List<ApplicationInfo>();

        public List<LogData> LogDataEntries { get; set; }

        /// <summary>
        /// Starts false and is only ever set to true: after a non-empty fetch of installed apps, or
        /// when the vault-app dependency feature is off.
        /// </summary>
        public bool SuccessfullyRetrievedInstalledVaultApps { get; set; }

        /// <summary>
        /// Memory-only, yet RestartTriggered still resets it to false.
        /// </summary>
        public bool MainNodeHasBeenFound { get; set; }

        /// <summary>
        /// Vault and InstanceId must be assigned before RestartTriggered, because every setter it
        /// calls passes them to SharedSettingsHelper.
        /// </summary>
        public InstanceState(Vault vault, string instanceId)
        {
            this.Vault = vault;
            InstanceId = instanceId;
            RestartTriggered();
        }

        /// <summary>
        /// Replaces all eight collections with new empty ones, discarding any existing contents.
        /// InstalledApps is not among them.
        /// </summary>
        public void InitiateCollections()
        {
            this.ObjectIDs = new List<Tuple<ObjID, bool>>();
            this.ScenarioObjectIDs = new List<Tuple<ObjID, bool>>();
            this.ErrorsDuringScenario = new Dictionary<ObjID, Exception>();
            this.OutdatedApplications = new List<ApplicationInfo>();
            this.LogDataEntries = new List<LogData>();
            this.IndexerIds = new List<string>();
            this.IndexingCompletedByIndexerId = new Dictionary<string, bool>();
            this.IndexingCleanupTriggeredByIndexerId = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Restart basically everything.  When the restart timer goes off or the Application is started, call this to reset the state
        /// </summary>
        public void RestartTriggered()
        {
            // Resets the counters, restart and activity times, operation flags, retry count and
            // scenario counters. RunState, PauseOrigin, ResumeJob, StartedAfterDryRun, the dry-run
            // times and flag, IsInScheduledPause, the report links and the managed and unmanaged
            // counts keep their stored values.
            this.ObjectsChangedSinceRestart = 0;
            this.ObjectsAnalyzedSinceRestart = 0;
            this.ObjectsAnalyzedInCurrentBatch = 0;
            this.BytesOfFilesAnalyzedSinceRestart = 0; 
            this.ObjectsMetadataChangedInCurrentBatch = 0;
            // MaxValue here and MinValue for StartTime and CompletionTime below are the values a
            // restart leaves behind.
            this.LastAnalysisRestartTime = DateTime.MaxValue;
            this.LastBatchRestartTime = DateTime.UtcNow;
            this.ObjectAnalyzedLastTime = DateTime.UtcNow;
            this.ManagedObjectsOperationStarted = false;
            this.ManagedObjectsOperationComplete = false;
            this.RetryCount = 0;
            this.IndexingCleanupTriggered = false;
            this.JobComplete = false;
            this.StartTime = DateTime.MinValue;
            this.CompletionTime = DateTime.MinValue;
            this.IsIndexingComplete = false;
            this.MainNodeHasBeenFound = false;
            this.IntelligenceServicesPropertiesAdded = 0;
            this.FilteredObjectCount = 0;
            this.ScenarioCount = 0;

            // Runs last, so after a restart the in-memory lists are empty as well, and
            // ObjectsToEvaluateCount becomes 0.
            this.InitiateCollections();
        }

        /// <summary>
        /// Finds dependencies that are missing from the vault or installed at an older version,
        /// then keeps those whose GUID appears in configuredVaultApps. Passing recheck = true
        /// forces a fresh lookup even when a cached list exists.
        /// </summary>
        public void GenerateOutdatedVaultAppList(IApplicationContext applicationContext, List<Guid> configuredVaultApps, bool recheck = false)
        {
            var flaggedFeature = new CyviRel.ExternalConnectors.Libs.FlaggedFeatures.ApplicationFlaggedFeatures(applicationContext);
            // With the feature off, no lookup happens: the retrieval flag is simply set to true
            // and OutdatedApplications keeps its current contents.
            if (flaggedFeature.F46393_VaultAppDependencies)
            {
                var dependencies = applicationContext.ApplicationInfo.ApplicationDependencies; // This is the list of app dependencies defined in our .manifest.json

                // The installed-app list is fetched again on an explicit recheck, while no earlier
                // lookup has returned any apps, or while nothing is cached.
                if (recheck || !SuccessfullyRetrievedInstalledVaultApps || !InstalledApps.Any())
                {
                    InstalledApps = applicationContext.ServerAccess.ApplicationExtensions.GetInstalledApplicationInfo();
                }

                // If the lookup returns nothing, the method ends without changes; the retrieval
                // flag and OutdatedApplications stay as they were, and the next call fetches
                // again.
                if (InstalledApps.Any())
                {
                    SuccessfullyRetrievedInstalledVaultApps = true;
                    HashSet<ApplicationInfo> outOfDateApps = new HashSet<ApplicationInfo>();
                    // A dependency whose GUID matches no installed app counts as out of date.
                    foreach (var dependency in dependencies)
                    {
                        var dependencyInList = false;
                        foreach (var installedApp in InstalledApps)
                        {
                            if (installedApp.Guid == dependency.Guid)
                            {
                                dependencyInList = true;
                            }
                        }
                        if (!dependencyInList)
                        {
                            outOfDateApps.Add(dependency);
                        }
                    }

                    // Pairs each dependency with every installed app of the same GUID. Versions
                    // are compared numerically part by part: installed 1.2.0 against required
                    // 1.10.0 gives 2 < 10, so the dependency is out of date, even though a plain
                    // string comparison would rank "1.2.0" higher.
                    foreach (var (dependency, installedApp) in dependencies.SelectMany(dependency => InstalledApps.Where(installedApp => installedApp.Guid == dependency.Guid).Select(installedApp => (dependency, installedApp))))
                    {
                        // new Version throws if either string is not a dotted numeric version, and
                        // that exception escapes before OutdatedApplications is assigned.
                        Version epicVersion = new Version(installedApp.Version);
                        Version requiredVersion = new Version(dependency.Version);
                        if (epicVersion.CompareTo(requiredVersion) < 0)
                        {
                            outOfDateApps.Add(dependency);
                        }
                    }
                    // The result follows the order of configuredVaultApps. Out-of-date
                    // dependencies not listed there are dropped, and a GUID listed twice yields
                    // its entry twice.
                    OutdatedApplications = configuredVaultApps.SelectMany(installedGuid => outOfDateApps.Where(applicationInfo => applicationInfo.Guid == installedGuid)).ToList();
                }
            } else
            {
                this.SuccessfullyRetrievedInstalledVaultApps = true;
            }

        }

        /// <summary>
        /// IndexerIds acts as the guard for all three collections. Because both dictionaries
        /// receive the key in the same step, an ID that is already listed is skipped before
        /// Dictionary.Add could throw on a duplicate key, and its first flag values are kept.
        /// </summary>
        public void AddIndexerIdToCollections(string indexerId, bool indexingCompleted, bool cleanupTriggered)
        {
            if (!this.IndexerIds.Contains(indexerId))
            {
                this.IndexerIds.Add(indexerId);
                this.IndexingCompletedByIndexerId.Add(indexerId, indexingCompleted);
                this.IndexingCleanupTriggeredByIndexerId.Add(indexerId, cleanupTriggered);
            }
        }

        /// <summary>
        /// Applies the same two flags to every ID; a repeated ID in the list is added only once.
        /// </summary>
        public void AddIndexerIdsListToCollections(List<string> indexerIds, bool indexingCompleted, bool cleanupTriggered)
        {
            foreach (var indexerId in indexerIds)
            {
                this.AddIndexerIdToCollections(indexerId, indexingCompleted, cleanupTriggered);
            }
        }
    }
}
