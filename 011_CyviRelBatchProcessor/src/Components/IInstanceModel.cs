using System;
using System.Linq;
using CyviRel.BatchProcessor.Configuration;
using MFilesAPI;
using CyviRel.BatchProcessor.Helpers;
using SolviVio.MultiserverMode;

namespace CyviRel.BatchProcessor.Components
{
    public interface IInstanceModel
    {
        /// <summary>
        /// Tells whether the instance is currently monitoring.
        /// </summary>
        Boolean IsMonitoring { get; }

        /// <summary>
        /// State may or may not change.  if a scheduled job is done, then no, it's not changing.  This is also seen by other servers so it's persistable.
        /// </summary>
        IInstanceState State { get; set; }

        InstanceDashboardData DashboardData { get; set; }

        BatchProcessor.Configuration.IBatchConfiguration Configuration { get; set; }

        IInstanceModelManager InstanceModelManager { get; set; }

        /// <summary>
        /// Called to restart the number of objects analyzed in the batch
        /// </summary>
        void RestartBatchCounting();

        /// <summary>
        /// Called to increment both the number of objects analyzed in the batch and the number of objects analyzed since restart - also increments the number of bytes for file indexing and extraction of the text from it
        /// </summary>
        void IncrementObjectsAnalyzedInCurrentBatch(Int64 fBytes);

        /// <summary>
        /// Resets the instance state for completely rerunning a job with no cache file.
        /// </summary>
        void ResetInstanceState();

        /// <summary>
        /// Called to restart the total number of objects analyzed since the job started
        /// </summary>
        void RestartGlobalCounting();

        /// <summary>
        /// Restart a dry run.  This might happen when the job is resuming from dry run but the scenario is changed, requiring a new evaluation to have valid data
        /// </summary>
        void ResetDryRun();

        /// <summary>
        /// Adds one object id to the instance's set of objects.
        /// </summary>
        void AddObjID(ObjID objId);

        bool IsJobCompleted();

        /// <summary>
        /// Returns true if there is data for the report, whether it has not been written yet or has been written
        /// </summary>
        /// <returns></returns>
        Boolean HasReportData(Boolean isEvaluation);

        /// <summary>
        /// returns the number of objects in the instance model's definition
        /// </summary>
        /// <returns></returns>
        int GetObjectCount();

        /// <summary>
        /// returns the number of objects from the instance model that VAF has visited
        /// </summary>
        /// <returns></returns>
        int GetCompletedObjectCount();

        /// <summary>
        /// The percentage is an int; its scale and rounding are left to the implementation.
        /// </summary>
        int GetCompletionPercentage();

    }
}
