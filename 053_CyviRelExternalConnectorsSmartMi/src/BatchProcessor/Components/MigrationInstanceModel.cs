/*
 * Keeps a migration batch's per-instance counters and duplicate-tracking collections on
 * MigrationInstanceState and exposes them for progress and reporting. Every read and update below
 * runs under a lock on State.InstanceId; Monitor locks are reentrant, so methods that call each
 * other inside the lock do not block. An evaluation (dry run) fills ObjectIDs, CheckSums and
 * VaultCheckSums, and a migration fills MigratedObjectIDs, MigrationCheckSums and
 * VaultMigrationCheckSums. The CleanUp methods fold these collections into stored totals and clear
 * them. The count getters fall back to those totals when the collections are empty, so reports
 * still work after cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.ExternalConnectors.SmartMigration.Configuration;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
    public class MigrationInstanceModel : InstanceModel<MigrationInstanceState, MigrationInstanceStateFactory>
    {
        public MigrationInstanceModel(string instanceId, IInstanceModelManager instanceModelManager, IBatchConfiguration configuration, Vault vault) : base(instanceId, instanceModelManager, configuration, vault)
        {
        }

        /// <summary>
        /// Discards the dry-run checksum groups by replacing the dictionary and clears the
        /// evaluation configuration; unlike the other mutators it takes no lock.
        /// </summary>
        public override void ResetCounters()
        {
            InstanceState.EvaluationConfiguration = null;
            InstanceState.CheckSums = new Dictionary<Tuple<long, long>, HashSet<ObjID>>();
        }

        /// <summary>
        /// Zeroes both the normal and the monitored migrated-file counters, leaving error and
        /// duplicate counts as they are.
        /// </summary>
        public override void ResetFileCounts()
        {
            InstanceState.MigratedUnmanagedFileCount = 0;
            InstanceState.MigratedManagedFileCount = 0;
            InstanceState.MonitoredMigratedManagedFileCount = 0;
            InstanceState.MonitoredMigratedUnmanagedFileCount = 0;
        }

        /// <summary>
        /// Picks the coarsest unit that fits the elapsed time since LastBatchRestartTime: over 60
        /// seconds switches to minutes, and over 60 minutes switches to hours. For example, 30
        /// objects after 90 seconds gives 1.5 minutes, so units is "minute" and the rate is 20. The
        /// cast to int truncates, so 2.9 per second reports 2.
        /// </summary>
        public int MigrationRate(out string units)
        {
            double rate = 0;

            lock (State.InstanceId)
            {
                // compute seconds since batch start and then check to see how
                // the count compares to the number of seconds since batch start
                const int DuplicateCheckCutOff = 60;

                var secondsSinceBatchStart = (DateTime.UtcNow - InstanceState.LastBatchRestartTime).TotalSeconds;
                if (secondsSinceBatchStart > DuplicateCheckCutOff)
                {
                    var minutesSinceBatchStart = (DateTime.UtcNow - InstanceState.LastBatchRestartTime).TotalMinutes;
                    if (minutesSinceBatchStart > DuplicateCheckCutOff)
                    {
                        var hoursSinceBatchStart = (
                            DateTime.UtcNow - InstanceState.LastBatchRestartTime).TotalHours;
                        units = "hour";
                        rate = (InstanceState.ObjectsAnalyzedInCurrentBatch / hoursSinceBatchStart);
                    }
                    else
                    {
                        units = "minute";
                        rate = (InstanceState.ObjectsAnalyzedInCurrentBatch / minutesSinceBatchStart);
                    }
                }
                else
                {
                    units = "second";
                    rate = (InstanceState.ObjectsAnalyzedInCurrentBatch / secondsSinceBatchStart);
                }
            }

            return (int) rate;
        }

        /// <summary>
        /// The getters below read under the same lock, so they never see a counter while
        /// AddMigratedObjID is updating it.
        /// </summary>
        public int MigratedManagedFileCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.MigratedManagedFileCount;
            }
        }

        public int MigratedUnmanagedFileCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.MigratedUnmanagedFileCount;
            }
        }

        public int MonitoredMigratedManagedFileCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.MonitoredMigratedManagedFileCount;
            }
        }

        public int MonitoredMigratedUnmanagedFileCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.MonitoredMigratedUnmanagedFileCount;
            }
        }

        /// <summary>
        /// Records a migrated object and bumps the managed or unmanaged counter, using the
        /// Monitored variant while IsMonitoring is set. It then marks the object as migrated in its
        /// checksum group and stamps the last-analysis time.
        /// </summary>
        internal void AddMigratedObjID(ObjID objId, bool managed)
        {
            lock (State.InstanceId)
            {
                InstanceState.MigratedObjectIDs.Add(Tuple.Create(objId, managed));
                if (managed)
                {
                    if (!IsMonitoring)
                    {
                        InstanceState.MigratedManagedFileCount++;
                    }
                    else
                    {
                        InstanceState.MonitoredMigratedManagedFileCount++;
                    }
                }
                else
                {
                    if (!IsMonitoring)
                    {
                        InstanceState.MigratedUnmanagedFileCount++;
                    }
                    else
                    {
                        InstanceState.MonitoredMigratedUnmanagedFileCount++;
                    }
                }

                // Groups are matched on ID alone, so object type is not compared, and only the
                // first group holding that ID is updated.
                var checkSumKvp = InstanceState.MigrationCheckSums.FirstOrDefault(cs => cs.Value.Any(item => item.Item1.ID == objId.ID));

                // FirstOrDefault returns a default pair when no group holds the ID, and this
                // comparison detects that case.
                if (!checkSumKvp.Equals(default(KeyValuePair<Tuple<long, long>, HashSet<Tuple<ObjID, bool>>>)))
                {
                    // Tuples are immutable and a HashSet element cannot be changed in place. So
                    // the group is removed and rebuilt under the same key, with this object's
                    // entry replaced by (objId, true).
                    InstanceState.MigrationCheckSums.Remove(checkSumKvp.Key);
                    HashSet<Tuple<ObjID, bool>> tempHS = new HashSet<Tuple<ObjID, bool>>();
                    foreach (var item in checkSumKvp.Value)
                    {
                        if (item.Item1.ID == objId.ID)
                        {
                            tempHS.Add(Tuple.Create(objId, true));
                        }
                        else
                        {
                            tempHS.Add(item);
                        }
                    }

                    InstanceState.MigrationCheckSums.Add(Tuple.Create(checkSumKvp.Key.Item1, checkSumKvp.Key.Item2), tempHS);

                }

                State.ObjectAnalyzedLastTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Stores the exception against the object in ErrorsDuringScenario and counts it as a
        /// normal or monitored error, depending on IsMonitoring.
        /// </summary>
        public override void AddError(ObjID objId, System.Exception e)
        {
            lock (State.InstanceId)
            {
                InstanceState.ErrorsDuringScenario.Add(objId, e);
                if (!IsMonitoring)
                {
                    InstanceState.MigrationErrorCount++;
                }
                else
                {
                    InstanceState.MonitoredMigrationErrorCount++;
                }

                State.ObjectAnalyzedLastTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Integer arithmetic truncates: 37 migrated of 120 gives 3700 / 120 = 30. A zero object
        /// count returns 0 instead of dividing.
        /// </summary>
        internal int MigrationPercent()
        {
            lock (State.InstanceId)
            {
                if (GetObjectCount() == 0)
                {
                    return 0;
                }

                return GetMigratedObjectCount() * 100 / GetObjectCount();
            }

        }

        /// <summary>
        /// Uses the live ObjectIDs list while an evaluation is running, and the EvaluationCount
        /// saved by CleanUpEvaluation once that list has been cleared.
        /// </summary>
        public int GetObjectCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.ObjectIDs.Count > 0
                    ? InstanceState.ObjectIDs.Count
                    : InstanceState.EvaluationCount;
            }
        }

        /// <summary>
        /// Same fallback for migrations, using the MigratedCount saved by CleanUpMigration.
        /// </summary>
        internal int GetMigratedObjectCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.MigratedObjectIDs.Count > 0
                    ? InstanceState.MigratedObjectIDs.Count
                    : InstanceState.MigratedCount;
            }
        }

        internal int GetDuplicatesCount()
        {
            // Assumes Configuration is a SmartMigrationMultiConfiguration; any other type leaves
            // mc null.
            var mc = Configuration as SmartMigrationMultiConfiguration;
            lock (State.InstanceId)
            {
                // Returns 0 when duplicate skipping is off. Otherwise each checksum group of n
                // objects counts as n-1 duplicates, the first being taken as the original. For
                // example, groups of sizes 3, 1 and 2 give 2 + 0 + 1 = 3. In-run and vault groups
                // are summed separately and added together.
                if (mc.MigrationConfiguration.SkipDuplicates)
                {
                    // check if value contains anything (HashSet<ObjID>>.Count == 0 means empty)
                    if (InstanceState.CheckSums.Count > 0 || InstanceState.VaultCheckSums.Count > 0)
                    {
                        // checkSums: a <list of ObjIDs> grouped by unique CSs
                        int intra = InstanceState.CheckSums.Where(x => x.Value.Count > 1)
                            .Sum(hs => hs.Value.Count - 1);

                        int extra = InstanceState.VaultCheckSums.Where(x => x.Value.Count > 1)
                            .Sum(hs => hs.Value.Count - 1);

                        return intra + extra;
                    }
                    else
                    {
                        // After CleanUpEvaluation has cleared both dictionaries, the total it
                        // saved in DuplicatesCount is returned instead.
                        return InstanceState.DuplicatesCount;
                    }
                    
                }

                return 0;
            }
        }

        internal int GetMigrationDuplicatesCount()
        {
            var state = InstanceState;
            var mc = Configuration as SmartMigrationMultiConfiguration;
            lock (State.InstanceId)
            {
                // Migration counterpart of GetDuplicatesCount. It counts the MigrationCheckSums
                // and VaultMigrationCheckSums groups the same way and falls back to
                // MigrationDuplicatesCount after CleanUpMigration.
                if (mc.MigrationConfiguration.SkipDuplicates)
                {
                    // check if value contains anything (HashSet<ObjID>>.Count == 0 means empty)
                    if (state.MigrationCheckSums.Count > 0 || state.VaultMigrationCheckSums.Count > 0)
                    {
                        // checkSums: a <list of ObjIDs> grouped by unique CSs
                        int intra = state.MigrationCheckSums.Where(x => x.Value.Count > 1)
                            .Sum(hs => hs.Value.Count - 1);


                        int extra = state.VaultMigrationCheckSums.Where(x => x.Value.Count > 1)
                            .Sum(hs => hs.Value.Count - 1);


                        return intra + extra;
                    }
                    else
                    {
                        return state.MigrationDuplicatesCount;
                    }

                }

                return 0;
            }
        }

        internal int GetErrorCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.MigrationErrorCount;
            }
        }

        /// <summary>
        /// Evaluation data needs a non-empty live ObjectIDs list, not the saved EvaluationCount,
        /// and a set DryRunCompletionTime. Migration data needs at least one migrated object or
        /// error plus a set CompletionTime. DateTime.MinValue marks a time that is not set.
        /// </summary>
        public bool HasReportData(bool isEvaluation)
        {
            MigrationInstanceState state = InstanceState;
            lock (State.InstanceId)
            {
                if (isEvaluation)
                {
                    if (state.ObjectIDs.Count > 0 && state.DryRunCompletionTime != DateTime.MinValue)
                    {
                        return true;
                    }
                }
                else
                {
                    if (GetMigratedObjectCount() > 0 ||
                        state.ErrorsDuringScenario.Count > 0)
                    {
                        if (state.CompletionTime != DateTime.MinValue)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        internal int GetMonitorErrorCount()
        {
            lock (State.InstanceId)
            {
                return InstanceState.MonitoredMigrationErrorCount;
            }
        }

        /// <summary>
        /// Clears the evaluation report link and counters before a new dry run. The checksum
        /// dictionaries are cleared by CleanUpEvaluation and ResetCounters instead.
        /// </summary>
        public void PrepFreshEvaluation()
        {
            lock (State.InstanceId)
            {
                InstanceState.EvaluationReportLink = null;
                InstanceState.ManagedObjectCount = 0;
                InstanceState.UnmanagedObjectCount = 0;
                InstanceState.DuplicatesCount = 0;
            }
        }

        /// <summary>
        /// Does the same for a migration; the monitored counters are left untouched.
        /// </summary>
        public void PrepFreshMigration()
        {
            lock (State.InstanceId)
            {
                InstanceState.ScenarioReportLink = null;
                InstanceState.MigratedManagedFileCount = 0;
                InstanceState.MigratedUnmanagedFileCount = 0;
                InstanceState.MigrationDuplicatesCount = 0;
                InstanceState.MigrationErrorCount = 0;
            }
        }

        /// <summary>
        /// Order matters here. EvaluationCount is captured before ObjectIDs is cleared.
        /// DuplicatesCount is computed while the checksum groups still exist, because once they are
        /// cleared GetDuplicatesCount returns that saved value.
        /// </summary>
        public void CleanUpEvaluation()
        {
            lock (State.InstanceId)
            {
                InstanceState.EvaluationCount = InstanceState.ObjectIDs.Count;
                InstanceState.ObjectIDs.Clear();
                InstanceState.DuplicatesCount = GetDuplicatesCount();
                InstanceState.CheckSums.Clear();
                InstanceState.VaultCheckSums.Clear();
            }
        }
        /// <summary>
        /// Follows the same order as CleanUpEvaluation for the migration collections. It also
        /// clears the recorded errors and resets IntelligenceServicesPropertiesAdded.
        /// </summary>
        internal void CleanUpMigration()
        {
            lock (State.InstanceId)
            {
                InstanceState.MigratedCount = InstanceState.MigratedObjectIDs.Count;
                InstanceState.MigratedObjectIDs.Clear();
                InstanceState.MigrationDuplicatesCount = GetMigrationDuplicatesCount();
                InstanceState.MigrationCheckSums.Clear();
                InstanceState.VaultMigrationCheckSums.Clear();
                InstanceState.ErrorsDuringScenario.Clear();
                InstanceState.IntelligenceServicesPropertiesAdded = 0;
            }
        }
    }
}
