/*
 * Defines the run states a batch or migration instance can be in, and the contract for the state
 * one instance keeps while it runs. That state covers its vault and id, the current run state,
 * timings for dry and real runs, and progress counters and object info for analysis. It also holds
 * indexing flags per indexer id and the vault applications found outdated. The interface only
 * declares members; how they are set and in what order is left to implementers and callers.
 */
using CyviRel.BatchProcessor.Scenarios;
using CyviRel.Extensibility.Applications;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// Members without explicit values are numbered from 0 upward in declaration order, so NotSet
    /// is 0 and is the default of an unset field; inserting a member shifts the number of every
    /// later one.
    /// </summary>
    [Serializable]
    public enum RunStateEnum
    {
        NotSet,
        Running,
        Paused,
        PausedDueToError,
        DryRun,
        // The run states the smart migration application (053) keeps: requests (Run, Stop,
        // Pause), the phase being run and its end states.
        Undefined,
        Default,
        Idle,
        Run,
        Stop,
        Stopped,
        Pause,
        PauseError,
        Error,
        InvalidState,
        RunningDryRun,
        RunningTest,
        RunningMigration,
        RunningMigrationDeletion,
        // The smart migration's object indexer names the evaluation and migration runs by these
        // names; they are the DryRun and Run states the service sets.
        Evaluating = DryRun,
        Migrating = Run
    }
    public interface IInstanceState
    {
        Vault Vault { get; }
        string InstanceId { get; }
        RunStateEnum RunState { get;set; }
        DateTime LastAnalysisRestartTime { get; set; }
        bool JobComplete { get; set; }
        bool ManagedObjectsOperationStarted { get; set; }
        bool ManagedObjectsOperationComplete { get; set; }
        bool DryRunManagedObjectsOperationComplete { get; set; }
        int RetryCount { get; set; }
        RunStateEnum PauseOrigin { get; set; }
        bool IndexingCleanupTriggered { get; set; }
        DateTime DryRunStartTime { get; set; }
        DateTime DryRunCompletionTime { get; set; }
        DateTime StartTime { get;set; }


        void RestartTriggered();
        DateTime CompletionTime { get; set; }

        List<Tuple<ObjID, bool>> ObjectIDs { get; set; }

        /// <summary>
        /// Progress is kept in two scopes, counts since the last restart and counts plus first and
        /// latest object info for the current batch, each scope with its own restart time.
        /// </summary>
        long ObjectsAnalyzedSinceRestart { get; set; }

        long ObjectsChangedSinceRestart { get; set; } 

        long BytesOfFilesAnalyzedSinceRestart { get; set; }

        DateTime LastBatchRestartTime { get; set; }

        DateTime ObjectAnalyzedLastTime { get; set; }

        long ObjectsAnalyzedInCurrentBatch { get; set; }

        long ObjectsMetadataChangedInCurrentBatch { get; set; }

        string FirstChangedObjectInfoInCurrentBatch { get; set; }

        string FirstAnalyzedObjectInfoInCurrentBatch { get; set; }

        string LatestChangedObjectInfoInCurrentBatch { get; set; }

        string LatestAnalyzedObjectInfoInCurrentBatch { get; set; }

        long ObjectsToEvaluateCount { get; }

        bool StartedAfterDryRun { get; set; }

        void InitiateCollections();

        bool IsIndexingComplete { get; set; }

        bool ResumeJob { get; set; }

        bool IsInScheduledPause { get; set; }

        List<ApplicationInfo> OutdatedApplications { get; set; }

        void GenerateOutdatedVaultAppList(IApplicationContext applicationContext, List<Guid> configuredVaultApps, bool recheck = false);

        string EvaluationReportLink { get; set; }

        int ScenarioCount { get; set; }

        bool EvaluationCompleted { get; set; }
        int EvaluationCount { get; set; }

        List<string> IndexerIds { get; set; }

        Dictionary<string,bool> IndexingCompletedByIndexerId { get; set; }

        Dictionary<string, bool> IndexingCleanupTriggeredByIndexerId { get; set; }

        /// <summary>
        /// The list variant applies one indexingCompleted value and one cleanupTriggered value to
        /// every id given.
        /// </summary>
        void AddIndexerIdToCollections(string indexerId, bool indexingCompleted, bool cleanupTriggered);

        void AddIndexerIdsListToCollections(List<string> indexerIds, bool indexingCompleted, bool cleanupTriggered);

        bool SuccessfullyRetrievedInstalledVaultApps { get; set; }
        
        int ManagedObjectCount { get; set; }

        int UnmanagedObjectCount { get; set; }

        bool MainNodeHasBeenFound { get; set; }

    }
}
