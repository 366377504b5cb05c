/*
 * Holds the state of one batch-job instance for a vault. Most properties have no backing field:
 * each get and set goes through NvsSettingsHelper to the vault, using the instance id as the
 * namespace and the property name as the key, so these values outlast this object. IsMainNode,
 * RunningOnThisNode, the byte counter, the outdated app list, the metrics and the two scenario
 * states are plain properties kept only in memory. GenerateOutdatedVaultAppList fills
 * OutdatedApplications from the app's declared dependencies and a cached list of installed apps.
 * Reset clears the counters and both scenario states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using CyviRel.AIVaultAppFramework;
using CyviRel.BatchProcessor.Components.Interfaces;
using MFilesAPI;

namespace CyviRel.BatchProcessor.Components.State
{
    [Serializable]
    public class CommonInstanceState : IInstanceState
    {
        [XmlIgnore]
        public Vault Vault { get; }

        [XmlIgnore]
        public string Namespace { get; }

        [XmlIgnore]
        public string ServerGuid { get; set; }

        /// <summary>
        /// Each access to these stored properties is a separate vault call, so reading a property
        /// twice performs two lookups.
        /// </summary>
        public RunStateEnum RunState
        {
            get => NvsSettingsHelper.Get<RunStateEnum>(Vault, Namespace, nameof(RunState));
            set => NvsSettingsHelper.Set<RunStateEnum>(Vault, Namespace, nameof(RunState), value);
        }

        public RunStateEnum RunStateBeforeAppRestart
        {
            get => NvsSettingsHelper.Get<RunStateEnum>(Vault, Namespace, nameof(RunStateBeforeAppRestart));
            set => NvsSettingsHelper.Set<RunStateEnum>(Vault, Namespace, nameof(RunStateBeforeAppRestart), value);
        }
        public bool JobComplete
        {
            get => NvsSettingsHelper.Get<bool>(Vault, Namespace, nameof(JobComplete));
            set => NvsSettingsHelper.Set<bool>(Vault, Namespace, nameof(JobComplete), value);
        }
        public bool ResumeJob
        {
            get => NvsSettingsHelper.Get<bool>(Vault, Namespace, nameof(ResumeJob));
            set => NvsSettingsHelper.Set<bool>(Vault, Namespace, nameof(ResumeJob), value);
        }
        public RunStateEnum PauseOrigin
        {
            get => NvsSettingsHelper.Get<RunStateEnum>(Vault, Namespace, nameof(PauseOrigin));
            set => NvsSettingsHelper.Set<RunStateEnum>(Vault, Namespace, nameof(PauseOrigin), value);
        }

        public bool IsInScheduledPause
        {
            get => NvsSettingsHelper.Get<bool>(Vault, Namespace, nameof(IsInScheduledPause));
            set => NvsSettingsHelper.Set<bool>(Vault, Namespace, nameof(IsInScheduledPause), value);
        }
        public bool SuccessfullyRetrievedInstalledVaultApps
        {
            get => NvsSettingsHelper.Get<bool>(Vault, Namespace, nameof(SuccessfullyRetrievedInstalledVaultApps));
            set => NvsSettingsHelper.Set<bool>(Vault, Namespace, nameof(SuccessfullyRetrievedInstalledVaultApps), value);
        }
        [XmlIgnore]
        public bool IsMainNode { get; set; }
        /// <summary>
        /// RunningOnThisNode, like the byte counter below, is a plain auto-property and is lost
        /// when the object is recreated.
        /// </summary>
        public bool RunningOnThisNode { get; set; }
        public int TotalQueuedOperations {
            get => NvsSettingsHelper.Get<int>(Vault, Namespace, nameof(TotalQueuedOperations));
            set => NvsSettingsHelper.Set<int>(Vault, Namespace, nameof(TotalQueuedOperations), value);
        }
        public uint CurrentSegment
        {
            get => NvsSettingsHelper.Get<uint>(Vault, Namespace, nameof(CurrentSegment));
            set => NvsSettingsHelper.Set<uint>(Vault, Namespace, nameof(CurrentSegment), value);
        }
        public uint TasksRemaining
        {
            get => NvsSettingsHelper.Get<uint>(Vault, Namespace, nameof(TasksRemaining));
            set => NvsSettingsHelper.Set<uint>(Vault, Namespace, nameof(TasksRemaining), value);
        }

        public int IndexerCount
        {
            get => NvsSettingsHelper.Get<int>(Vault, Namespace, nameof(IndexerCount));
            set => NvsSettingsHelper.Set<int>(Vault, Namespace, nameof(IndexerCount), value);
        }
        public long BytesOfFilesAnalyzedSinceRestart { get; set; }
        public List<Extensibility.Applications.ApplicationInfo> OutdatedApplications { get; set; }
        public MetricCollection Metrics { get; set; }
        /// <summary>
        /// The constructor assigns neither scenario state, so both must be set before Reset is
        /// called, because Reset calls into both.
        /// </summary>
        public virtual IScenarioState EvaluationState { get; set; }
        public virtual IScenarioState ScenarioState { get; set; }
        /// <summary>
        /// Holds the installed apps from the last server query. It starts empty, so the first
        /// GenerateOutdatedVaultAppList call always queries the server.
        /// </summary>
        private IEnumerable<Extensibility.Applications.ApplicationInfo> installedApps = [];

        /// <summary>
        /// Stores the vault and the instance id used as the storage namespace, then starts with new
        /// metrics and an empty outdated list.
        /// </summary>
        public CommonInstanceState(Vault vault, string instanceId)
        {
            Vault = vault;
            Namespace = instanceId;
            Metrics = new MetricCollection();
            RestartTriggered();
        }
        public void InitiateCollections()
        {
            OutdatedApplications = [];
        }

        /// <summary>
        /// Its only effect is to empty OutdatedApplications through InitiateCollections.
        /// </summary>
        public void RestartTriggered()
        {
            InitiateCollections();
        }
        /// <summary>
        /// A dependency counts as outdated when no installed app has its Guid, or when the
        /// installed version is lower. Only outdated dependencies whose Guid appears in
        /// configuredVaultApps are kept. If the installed list is still empty after the query,
        /// nothing changes, including the success flag.
        /// </summary>
        public void GenerateOutdatedVaultAppList(
            Extensibility.Applications.IApplicationContext applicationContext,
            List<Guid> configuredVaultApps, bool recheck = false)
        {
            var dependentApplications = applicationContext.ApplicationInfo.ApplicationDependencies;
            // Queries the server only when asked to, when no earlier lookup succeeded, or when nothing is cached.
            if (recheck || !SuccessfullyRetrievedInstalledVaultApps || !installedApps.Any())
            {
                installedApps = applicationContext.ServerAccess.ApplicationExtensions.GetInstalledApplicationInfo();
            }
            if (installedApps.Any())
            {
                // Once this is true and the cache is non-empty, later calls reuse the cache unless
                // recheck is passed.
                SuccessfullyRetrievedInstalledVaultApps = true;
                HashSet<Extensibility.Applications.ApplicationInfo> outOfDateApps = [];
                foreach (var dependency in dependentApplications)
                {
                    var found = false;
                    foreach (var installedApp in installedApps)
                    {
                        if (installedApp.Guid == dependency.Guid)
                        {
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        outOfDateApps.Add(dependency);
                    }
                }
                foreach (var (dependency, installedApp) in dependentApplications.SelectMany(
                             dependency => installedApps
                                 .Where(installedApp => installedApp.Guid == dependency.Guid)
                                 .Select(installedApp => (dependency, installedApp))))
                {
                    var installedVersion = new Version(installedApp.Version);
                    var dependencyVersion = new Version(dependency.Version);
                    if (installedVersion.CompareTo(dependencyVersion) < 0)
                    {
                        outOfDateApps.Add(dependency);
                    }
                }

                // Results follow the order of configuredVaultApps, and a Guid listed twice there
                // yields its entry twice. Outdated dependencies whose Guid is not listed are
                // dropped.
                OutdatedApplications = configuredVaultApps.SelectMany(installedGuid =>
                        outOfDateApps.Where(applicationInfo => applicationInfo.Guid == installedGuid))
                    .ToList();
            }
        }
        /// <summary>
        /// Zeroes the byte counter and the stored counters, resets both scenario states, then
        /// empties the outdated list. Run states, JobComplete, CurrentSegment and IndexerCount keep
        /// their stored values.
        /// </summary>
        public virtual void Reset()
        {
            BytesOfFilesAnalyzedSinceRestart = 0;
            TotalQueuedOperations = 0;
            TasksRemaining = 0;
            EvaluationState.Reset();
            ScenarioState.Reset();
            InitiateCollections();
        }
    }
}
