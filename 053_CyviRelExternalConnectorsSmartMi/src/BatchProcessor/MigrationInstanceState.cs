using System;
using System.Collections.Generic;
using MFilesAPI;
using CyviRel.BatchProcessor.Components;
using SolviVio.MultiserverMode;
using CyviRel.Extensibility.Applications;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor
{
    /// <summary>
    /// The counters, times and evaluation configuration are not kept in fields; each get and set
    /// goes to shared settings in the vault keyed by instance id and property name, so every read
    /// and write costs a vault call and values are shared by all users of the same vault and
    /// instance.
    /// </summary>
    [Serializable]
    public class MigrationInstanceState : InstanceState
    {
        /// <summary>
        /// number of files migrated to unmanaged repository scenarios
        /// </summary>
        public int MigratedUnmanagedFileCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MigratedUnmanagedFileCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MigratedUnmanagedFileCount), value);
            }
        }

        /// <summary>
        /// number of files migrated to managed repository scenarios
        /// </summary>
        public int MigratedManagedFileCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MigratedManagedFileCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MigratedManagedFileCount), value);
            }
        }

        /// <summary>
        /// number of files for which the monitored version migrated to unmanaged repository
        /// </summary>
        public int MonitoredMigratedUnmanagedFileCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MonitoredMigratedUnmanagedFileCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MonitoredMigratedUnmanagedFileCount), value);
            }
        }

        /// <summary>
        /// number of files for which the monitored version migrated to managed repository
        /// </summary>
        public int MonitoredMigratedManagedFileCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MonitoredMigratedManagedFileCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MonitoredMigratedManagedFileCount), value);
            }
        }

        /// <summary>
        /// ObjectIDs, Boolean: true = unmanaged repository, false = managed repository
        /// </summary>
        public List<Tuple<ObjID, bool>> MigratedObjectIDs { get; set; }

        /// <summary>
        /// Number of migration errors (errors of migrating a particular file are counted only once)
        /// </summary>
        public int MigrationErrorCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MigrationErrorCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MigrationErrorCount), value);
            }
        }

        /// <summary>
        /// Number of migration errors (errors of migratin a particular file are counted only once) with respect to the monitored payload
        /// </summary>
        public int MonitoredMigrationErrorCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MonitoredMigrationErrorCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MonitoredMigrationErrorCount), value);
            }
        }


        /// <summary>
        /// CheckSum (Lenghth, CRC32) -> ObjectIDs 
        /// </summary>
        public Dictionary<Tuple<long, long>, HashSet<ObjID>> CheckSums { get; set; }
        /// <summary>
        /// CheckSum (Lenghth, CRC32) -> (ObjectIDs, Boolean: true - unmanaged repository, false - managed repository)
        /// </summary>
        public Dictionary<Tuple<long, long>, HashSet<Tuple<ObjID, bool>>> MigrationCheckSums { get; set; }

        /// <summary>
        /// CheckSum (Lenghth, CRC32) -> ObjectIDs in a vault
        /// </summary>
        public Dictionary<Tuple<long, long>, HashSet<ObjID>> VaultCheckSums { get; set; }
        /// <summary>
        /// CheckSum (Lenghth, CRC32) -> (ObjectIDs, Boolean: true - unmanaged repository, false - managed repository) in a vault
        /// </summary>
        public Dictionary<Tuple<long, long>, HashSet<Tuple<ObjID, bool>>> VaultMigrationCheckSums { get; set; }

        /// <summary>
        /// Time when the scenario was paused
        /// </summary>
        public DateTime PausedTime
        {
            get
            {
                return SharedSettingsHelper.Get<DateTime>(Vault, InstanceId, nameof(PausedTime));
            }
            set
            {
                SharedSettingsHelper.Set<DateTime>(Vault, InstanceId, nameof(PausedTime), value);
            }
        }

        /// <summary>
        /// Configuration according to which the evaluation and migration are performed
        /// </summary>
        public SmartMigrationMultiConfiguration EvaluationConfiguration
        {
            get
            {
                return SharedSettingsHelper.Get<SmartMigrationMultiConfiguration>(Vault, InstanceId, nameof(EvaluationConfiguration));
            }
            set
            {
                SharedSettingsHelper.Set<SmartMigrationMultiConfiguration>(Vault, InstanceId, nameof(EvaluationConfiguration), value);
            }
        }

        /// <summary>
        /// Number of different files,counted each file separately.
        /// </summary>
        public int EvaluationCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(EvaluationCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(EvaluationCount), value);
            }
        }


        /// <summary>
        /// Number of not unique files. I.e. on disk were (i) 3 same files, DuplicatesCount = 3.
        /// (ii) 2 same files + 1 file, same length and CRC32 but different contents, DuplicatesCount = 3
        /// </summary>
        public int DuplicatesCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(DuplicatesCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(DuplicatesCount), value);
            }
        }

        /// <summary>
        /// Number of different files,counted each file separately ignoring not monitored objects in the vault.
        /// </summary>
        public int MigratedCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MigratedCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MigratedCount), value);
            }
        }

        /// <summary>
        /// Number of not unique files, counted each file separately ignoring not monitored objects in the vault.
        /// </summary>
        public int MigrationDuplicatesCount
        {
            get
            {
                return SharedSettingsHelper.Get<int>(Vault, InstanceId, nameof(MigrationDuplicatesCount));
            }
            set
            {
                SharedSettingsHelper.Set<int>(Vault, InstanceId, nameof(MigrationDuplicatesCount), value);
            }
        }

        /// <summary>
        /// The vault and instance id passed here form the key for every shared-settings property,
        /// so two states built with the same pair read and write the same values.
        /// </summary>
        public MigrationInstanceState(MFilesAPI.Vault vault, string instanceId) : base(vault, instanceId)
        {
        }

        /// <summary>
        /// Resets the state for a new run: counters go to zero, collections are replaced by empty
        /// ones, report links are cleared and PausedTime becomes DateTime.MinValue. The monitored
        /// counters MonitoredMigratedUnmanagedFileCount, MonitoredMigratedManagedFileCount and
        /// MonitoredMigrationErrorCount are not reset here and keep their stored values.
        /// </summary>
        public void InitiateCollections()
        {
            JobComplete = false;
            // Each counter assignment below is a separate write to vault shared settings, not a
            // change to a local field.
            MigratedManagedFileCount = 0;
            MigratedUnmanagedFileCount = 0;
            MigrationErrorCount = 0;
            // The collections are plain properties, not shared settings, so they live only in this
            // object and start empty on each reset.
            MigratedObjectIDs = new List<Tuple<ObjID, bool>>();
            CheckSums = new Dictionary<Tuple<long, long>, HashSet<ObjID>>();
            VaultCheckSums = new Dictionary<Tuple<long, long>, HashSet<ObjID>>();
            MigrationCheckSums = new Dictionary<Tuple<long, long>, HashSet<Tuple<ObjID, bool>>>();
            ErrorsDuringScenario = new Dictionary<ObjID, Exception>();
            VaultMigrationCheckSums = new Dictionary<Tuple<long, long>, HashSet<Tuple<ObjID, bool>>>();
            ScenarioReportLink = null;
            EvaluationReportLink = null;
            ResumeJob = false;
            EvaluationCount = 0;
            DuplicatesCount = 0;
            MigratedCount = 0;
            MigrationDuplicatesCount = 0;
            ManagedObjectsOperationComplete = false;
            // DateTime.MinValue stands for "not paused".
            PausedTime = DateTime.MinValue;
            OutdatedApplications = new List<ApplicationInfo>();
        }
    }
}
