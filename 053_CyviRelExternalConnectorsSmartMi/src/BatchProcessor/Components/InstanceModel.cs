using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CyviRel.BatchProcessor.Components;
using CyviRel.BatchProcessor.Configuration;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartMigration.BatchProcessor.Components
{
    /// <summary>
    /// Model of one instance of the older batch processor generation: its persisted state
    /// (made by the state factory), its configuration and its dashboard data. The migration
    /// instance model is built on it.
    /// </summary>
    public abstract class InstanceModel<TState, TStateFactory> : IInstanceModel
        where TState : InstanceState
        where TStateFactory : IInstanceStateFactory<TState>, new()
    {
        protected InstanceModel(string instanceId, IInstanceModelManager instanceModelManager, IBatchConfiguration configuration, Vault vault)
        {
            this.InstanceId = instanceId;
            this.InstanceModelManager = instanceModelManager;
            this.Configuration = configuration;
            // A fresh factory is made per model through the new() constraint. Its result is the
            // state every other member reads.
            this.InstanceState = new TStateFactory().Create(vault, instanceId);
        }

        public string InstanceId { get; }

        public TState InstanceState { get; private set; }

        public IInstanceState State
        {
            get { return this.InstanceState; }
            // Any other IInstanceState implementation throws InvalidCastException here. Null is
            // stored as is.
            set { this.InstanceState = (TState)value; }
        }

        public InstanceDashboardData DashboardData { get; set; } = new InstanceDashboardData();

        public IBatchConfiguration Configuration { get; set; }

        public IInstanceModelManager InstanceModelManager { get; set; }

        /// <summary>
        /// An instance monitors once its first round is complete and it runs indefinitely.
        /// </summary>
        public bool IsMonitoring => this.Configuration != null &&
            this.Configuration.ExecutionMode == ExecutionModeType.RunIndefinitely &&
            this.State.CompletionTime != DateTime.MinValue;

        /// <summary>
        /// Reads a state saved as XML by an earlier version; null when there is none or it
        /// cannot be read.
        /// </summary>
        public static TState DeserializeState(string data)
        {
            // Null or empty text yields null without creating a serializer.
            if (string.IsNullOrEmpty(data))
                return null;
            try
            {
                using (var reader = new StringReader(data))
                    return (TState)new XmlSerializer(typeof(TState)).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public void SetState(TState state)
        {
            this.InstanceState = state;
        }

        public virtual void ResetCounters()
        {
        }

        public virtual void ResetFileCounts()
        {
        }

        public virtual void AddError(ObjID objId, Exception e)
        {
        }

        public virtual bool IsFinished(bool isTest)
        {
            // A dry run counts as finished once its completion time is set. A real run also needs
            // JobComplete.
            return isTest
                ? this.State.DryRunCompletionTime != DateTime.MinValue
                : this.State.CompletionTime != DateTime.MinValue && this.State.JobComplete;
        }

        public int ManagedFileCount()
        {
            return this.State.ManagedObjectCount;
        }

        public int UnmanagedFileCount()
        {
            return this.State.UnmanagedObjectCount;
        }

        public void RestartBatchCounting()
        {
            // All counter updates lock the same InstanceId object, so a reset and an increment
            // never interleave.
            lock (this.State.InstanceId)
            {
                this.State.LastBatchRestartTime = DateTime.UtcNow;
                this.State.ObjectsAnalyzedInCurrentBatch = 0;
                this.State.ObjectsMetadataChangedInCurrentBatch = 0;
                this.State.FirstAnalyzedObjectInfoInCurrentBatch = null;
                this.State.FirstChangedObjectInfoInCurrentBatch = null;
                this.State.LatestAnalyzedObjectInfoInCurrentBatch = null;
                this.State.LatestChangedObjectInfoInCurrentBatch = null;
            }
        }

        public void IncrementObjectsAnalyzedInCurrentBatch(long fBytes)
        {
            lock (this.State.InstanceId)
            {
                this.State.ObjectsAnalyzedInCurrentBatch++;
                this.State.ObjectsAnalyzedSinceRestart++;
                this.State.BytesOfFilesAnalyzedSinceRestart += fBytes;
                this.State.ObjectAnalyzedLastTime = DateTime.UtcNow;
            }
        }

        public void ResetInstanceState()
        {
            // The state is restarted first. The virtual counter resets below are empty here and
            // are filled in by subclasses.
            this.State.RestartTriggered();
            this.ResetCounters();
            this.ResetFileCounts();
        }

        public void RestartGlobalCounting()
        {
            lock (this.State.InstanceId)
            {
                this.State.LastAnalysisRestartTime = DateTime.UtcNow;
                this.State.ObjectsAnalyzedSinceRestart = 0;
                this.State.ObjectsChangedSinceRestart = 0;
                this.State.BytesOfFilesAnalyzedSinceRestart = 0;
            }
        }

        public void ResetDryRun()
        {
            lock (this.State.InstanceId)
            {
                this.State.DryRunStartTime = DateTime.MinValue;
                this.State.DryRunCompletionTime = DateTime.MinValue;
                this.State.DryRunManagedObjectsOperationComplete = false;
                // A null list is left as is.
                this.State.ObjectIDs?.Clear();
                // Overrides of ResetCounters run while the lock is held.
                this.ResetCounters();
            }
        }

        /// <summary>
        /// The flag tells whether the object comes from an unmanaged repository.
        /// </summary>
        public void AddObjID(ObjID objId)
        {
            lock (this.State.InstanceId)
            {
                // The flag is true for every object type except the built-in document type.
                this.State.ObjectIDs.Add(Tuple.Create(objId, objId.Type != (int)MFBuiltInObjectType.MFBuiltInObjectTypeDocument));
            }
        }

        public bool IsJobCompleted()
        {
            return this.State.JobComplete;
        }

        public virtual bool HasReportData(bool isEvaluation)
        {
            // An evaluation has data once any object ID was collected. Otherwise analysis must
            // have counted an object since the last restart.
            return isEvaluation ? this.State.ObjectIDs.Count > 0 : this.State.ObjectsAnalyzedSinceRestart > 0;
        }

        public virtual int GetObjectCount()
        {
            return this.State.ObjectIDs.Count;
        }

        public int GetCompletedObjectCount()
        {
            return (int)this.State.ObjectsAnalyzedSinceRestart;
        }

        public int GetCompletionPercentage()
        {
            int total = this.GetObjectCount();
            // Integer division floors and the result is capped, e.g. 250 of 1000 gives 25, 1200 of
            // 1000 gives 100. No objects gives 0.
            return total == 0 ? 0 : Math.Min(100, this.GetCompletedObjectCount() * 100 / total);
        }
    }
}
