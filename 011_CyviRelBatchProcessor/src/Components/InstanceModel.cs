namespace CyviRel.BatchProcessor.Components
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CyviRel.AIVaultAppFramework.Logging;
    using CyviRel.AIVaultAppFramework.Models;
    using CyviRel.BatchProcessor.Components.ExecutionMode;
    using CyviRel.BatchProcessor.Components.Interfaces;
    using CyviRel.BatchProcessor.Components.State;
    using CyviRel.BatchProcessor.Configuration;
    using CyviRel.BatchProcessor.Configuration.Interfaces;
    using CyviRel.BatchProcessor.Helpers.Directives;
    using CyviRel.BatchProcessor.ObjectAnalyzer.Instructions;
    using CyviRel.Extensibility.Applications;
    using CyviRel.Extensibility.Framework;
    using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
    using SolviVio.AppTasks;
    using SolviVio.Configuration;
    using SolviVio.Configuration.Logging;
    using MFilesAPI;
    using NLog.Targets;

    /// <summary>
    /// This class models the state of an instance.
    /// </summary>
    /// <typeparam name="TState">State type.</typeparam>
    /// <typeparam name="TStateFactory">State factory type.</typeparam>
    public abstract class InstanceModel<TState, TStateFactory> : IInstanceModel, IDisposable
        where TState : CommonInstanceState
        where TStateFactory : IInstanceStateFactory<TState>, new()
    {
        /// <summary>
        /// Instance disposal flag.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// The configuration that can be null.
        /// </summary>
        public IBatchConfiguration ConfigCanBeNull { get; set; }

        /// <summary>
        /// Gets or sets the state of the instance.
        /// </summary>
        public virtual IInstanceState State
        {
            get
            {
                return this.InstanceState;
            }

            set
            {
                // Throws InvalidCastException when the value is not a TState.
                this.InstanceState = (TState)value;
            }
        }

        /// <summary>
        /// Gets or sets the state of the instance.
        /// </summary>
        public TState InstanceState { get; protected set; }

        /// <summary>
        /// Gets the instance model manager.
        /// </summary>
        public IInstanceModelManager InstanceModelManager { get; protected set; }

        /// <summary>
        /// Gets the instance id.
        /// </summary>
        public string InstanceId { get; protected set; }

        /// <summary>
        /// Gets or sets the task queue identifier.
        /// </summary>
        /// <value>The task queue identifier.</value>
        public string InternalConcurrentQueueId { get; private set; } = string.Empty;

        /// <summary>
        /// Gets or sets the task queue identifier.
        /// </summary>
        /// <value>The task queue identifier.</value>
        public string ConcurrentQueueId { get; protected set; } = string.Empty;

        /// <summary>
        /// Gets a flag for concurrent processors registration.
        /// </summary>
        public bool AreConcurrentProcessorsRegistered { get; set; } = false;

        /// <summary>
        /// Gets or sets the cancellation token source.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; } = new CancellationTokenSource();

        /// <summary>
        /// Gets or sets the set metadata task processor.
        /// </summary>
        public SolviVio.AppTasks.TaskProcessor SetMetadataTaskProcessor { get; set; }

        public object LockObject { get; } = new object();

        /// <summary>
        /// The log memory target.
        /// </summary>
        public MemoryTarget DashboardLogMemory { get; }
        

        public ILogger Logger { get; protected set; }

        /// <summary>
        /// Gets the file download procedure instruction.
        /// </summary>
        public Procedure ProcedureInstruction { get; set; }

        /// <summary>
        /// Creates the model of one instance: its saved state (through the state factory), its
        /// configuration and its task processors.
        /// </summary>
        protected InstanceModel(string instanceId, IInstanceModelManager instanceModelManager, IBatchConfiguration configuration, Vault vault)
        {
            this.InstanceId = instanceId;
            this.InstanceModelManager = instanceModelManager;
            this.ConfigCanBeNull = configuration;
            this.InstanceState = new TStateFactory().Create(vault, instanceId);
            this.DashboardLogMemory = new MemoryTarget(instanceId);
            this.SetupTaskProcessors(vault);
        }

        /// <summary>
        /// Creates the task processors of the instance; they are registered with its queues later.
        /// </summary>
        public abstract void SetupTaskProcessors(Vault vault);

        /// <summary>
        /// Schedules a set metadata directive for processing.
        /// </summary>
        /// <param name="job">Task processing job.</param>
        protected void SetMetadataTask(SolviVio.AppTasks.ITaskProcessingJob<SetMetadataDirective> job)
        {
            this.InstanceModelManager.GetHostService().SetMetadataTask(job);
        }

        /// <summary>
        /// Schedules a set metadata with metametadata directive for processing.
        /// </summary>
        /// <param name="job">Task processing job.</param>
        protected void SetMetadataWithMetametadataTask(SolviVio.AppTasks.ITaskProcessingJob<SetMetadataWithMetametadataDirective> job)
        {
            this.InstanceModelManager.GetHostService().SetMetadataWithMetametadataTask(job);
        }

        /// <summary>
        /// Asynchronously unregisters processors for the instance.
        /// </summary>
        /// <param name="destroy">Flag to destroy the processors.</param>
        /// <returns>Returns true if unregistered successfully, else false.</returns>
        public virtual async Task<bool> UnregisterProcessorsAsync(bool destroy = false)
        {
            // When nothing is registered this reports success without contacting the manager, so
            // repeated calls are harmless.
            if (!this.AreConcurrentProcessorsRegistered)
            {
                this.Logger?.Trace($"Processor is already unregistered.");
                return true;
            }
            if (await this.InstanceModelManager.UnregisterInstanceConcurrentQueueAsync(this.ConcurrentQueueId, destroy))
            {
                this.Logger?.Trace($"Processors have been unregistered.");
                // The flag is cleared only after the manager confirms the queue was unregistered;
                // on failure it stays true so a later call tries again.
                lock (this.LockObject)
                {
                    this.AreConcurrentProcessorsRegistered = false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the executable scenario.
        /// </summary>
        public CustomConfiguration ExecutableCustomConfigurationByScenario { get; set; } = null;

        public virtual void AddError(ObjID objId, Exception e)
        {
            this.State.ScenarioState.AddError(objId, e);
        }

        /// <summary>
        /// Checks job complete state.
        /// </summary>
        public bool IsJobCompleted()
        {
            return this.State.JobComplete;
        }

        public virtual bool IsFinished(bool isEvaluation)
        {
            // An instance with no configuration is never finished.
            if (this.ConfigCanBeNull == null)
            {
                return false;
            }

            switch (this.ConfigCanBeNull.TargetConfiguration.ObjectType)
            {
                // An evaluation is finished once its own completion time for the targeted object
                // type is set. A scenario also needs JobComplete to be true.
                case ObjectType.Both:
                    return isEvaluation ? this.State.EvaluationState.CompletionTime > DateTime.MinValue : (this.State.ScenarioState.CompletionTime > DateTime.MinValue) && this.State.JobComplete;
                case ObjectType.Managed:
                    return isEvaluation ? this.State.EvaluationState.ManagedCompletionTime > DateTime.MinValue : (this.State.ScenarioState.CompletionTime > DateTime.MinValue) && this.State.JobComplete;
                case ObjectType.Unmanaged:
                    return isEvaluation ? this.State.EvaluationState.UnmanagedCompletionTime > DateTime.MinValue : (this.State.ScenarioState.UnmanagedCompletionTime > DateTime.MinValue) && this.State.JobComplete;
                default:
                    return false;
            }
        }

        public virtual int GetRetrievalCompletionPercentage()
        {
            lock (this.LockObject)
            {
                // Returns 0 when no objects were evaluated, which avoids dividing by zero.
                // Otherwise the ratio is capped at 100; for example, 150 scenario objects over 100
                // evaluated gives 150, reported as 100.
                if (this.InstanceState.EvaluationState.Count == 0L)
                {
                    return 0;
                }

                return Math.Min(
                    (int)((this.InstanceState.ScenarioState.Count / (double)this.InstanceState.EvaluationState.Count) * 100),
                    100);
            }
        }

        /// <summary>
        /// Resets the scenario state.
        /// </summary>
        public void ResetScenario()
        {
            this.State.RunningOnThisNode = false;
            this.State.ScenarioState.Reset();
        }

        /// <summary>
        /// Resets the evaluation state.
        /// </summary>
        public void ResetEvaluation()
        {
            this.State.RunningOnThisNode = false;
            this.State.EvaluationState.Reset();
        }

        /// <summary>
        /// Resets the instance state.
        /// </summary>
        public virtual void ResetInstanceState()
        {
            this.ResetEvaluation();
            this.ResetScenario();
        }

        /// <summary>
        /// Figure out how many files were retrieved per time unit.
        /// </summary>
        /// <param name="units">The units.</param>
        /// <returns>Objects per unit.</returns>
        public int BatchProcessingObjectRetrieved(out string units)
        {
            double objPerUnit = 0;

            lock (this.LockObject)
            {
                // Uses the later of the two retrieval completion times. When neither is set, the
                // rate is measured up to now, which gives a live figure while retrieval is still
                // running.
                var retrievalCompleteTime = new[] { this.InstanceState.ScenarioState.UnmanagedRetrievalCompletionTime, this.InstanceState.ScenarioState.ManagedRetrievalCompletionTime }.Max();
                if (retrievalCompleteTime == DateTime.MinValue)
                {
                    retrievalCompleteTime = DateTime.UtcNow;
                }

                var elapsedInSeconds = (retrievalCompleteTime - this.InstanceState.ScenarioState.StartTime).TotalSeconds;
                // Filtered-out objects count as retrieved because they were still fetched.
                long retrievedObjects = this.InstanceState.ScenarioState.Count + this.InstanceState.ScenarioState.FilteredObjectCount;

                // The unit grows with the elapsed time so the integer result stays meaningful. For
                // example, 3,000 objects over 90 seconds is 1.5 minutes, giving 2,000 per minute.
                if (elapsedInSeconds > 60)
                {
                    var elapsedInMinutes = (retrievalCompleteTime - this.InstanceState.ScenarioState.StartTime).TotalMinutes;

                    if (elapsedInMinutes > 60)
                    {
                        var elapsedInHours = (retrievalCompleteTime - this.InstanceState.ScenarioState.StartTime).TotalHours;
                        units = "hour";
                        objPerUnit = retrievedObjects / elapsedInHours;
                    }
                    else
                    {
                        units = "minute";
                        objPerUnit = retrievedObjects / elapsedInMinutes;
                    }
                }
                else
                {
                    units = "second";
                    // With zero elapsed seconds this divides by zero, and the double result is
                    // then cast to int on return.
                    objPerUnit = retrievedObjects / elapsedInSeconds;
                }
            }

            return (int)objPerUnit;
        }

        /// <summary>
        /// Increment the bytes of the files retrieved.
        /// </summary>
        /// <param name="fBytes">Number of bytes.</param>
        public void IncrementDataAnalyzed(long fBytes)
        {
            lock (this.LockObject)
            {
                this.State.BytesOfFilesAnalyzedSinceRestart += fBytes;
            }
        }

        public IList<LogEntry> GetDashboardLogs()
        {
            // With no configuration there is no dashboard target to read from.
            if(this.ConfigCanBeNull == null)
            {
                return new List<LogEntry>();
            }

            var target = (this.ConfigCanBeNull?.InstanceLogConfig?.DashboardTargetConfiguration?.AsNLogTarget());
            if (target is FilteredMemoryTarget memtarget)
            {
                return memtarget.GetDashboardLogs();
            }

            return new List<LogEntry>();
        }

        /// <summary>
        /// Connects the applicationContext.
        /// </summary>
        /// <param name="applicationContext">ApplicationContext to connect</param>
        public void Connect(IApplicationContext applicationContext)
        {
            this.ProcedureInstruction?.Connect(applicationContext);
        }

        /// <summary>
        /// Disconnects the applicationContext.
        /// </summary>
        /// <param name="applicationContext">ApplicationContext to disconnect</param>
        public void Disconnect(IApplicationContext applicationContext)
        {
            this.ProcedureInstruction?.Disconnect(applicationContext);
        }

        public virtual bool CanFinish<TInstanceModel, TConfig>(BatchProcessorComponent<TConfig> component)
            where TConfig : class, IIntelligenceComponentConfiguration, new()
        {
            // TInstanceModel is used only for this type check, so a component can refuse to finish
            // a model of another type.
            if (!(this is TInstanceModel))
            {
                return false;
            }

            if (!(this.ConfigCanBeNull is TConfig))
            {
                return false;
            }

            if (this.InstanceState == null)
            {
                return false;
            }

            // Only running or dry-run instances can finish; every other run state returns false.
            switch (this.InstanceState.RunState)
            {
                case RunStateEnum.DryRun:
                case RunStateEnum.Running:
                    break;
                default:
                    return false;
            }

            if (this.CancellationTokenSource.Token.IsCancellationRequested)
            {
                return false;
            }

            // Checking if search and indexes are ready
            if (!this.CheckSearchAndIndexes(component))
            {
                return false;
            }

            // An instance cannot finish until retrieval has completed for its configured object
            // type.
            if (!this.GetRetrievalCompleteTimestamp(this.ConfigCanBeNull.TargetConfiguration.ObjectType).HasValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Are the search and indexes ready?
        /// </summary>
        /// <typeparam name="TConfig">Configuration type.</typeparam>
        /// <param name="component">Component.</param>
        /// <returns>True if ready to analyze objects, else false.</returns>
        protected abstract bool CheckSearchAndIndexes<TConfig>(BatchProcessorComponent<TConfig> component)
            where TConfig : class, IIntelligenceComponentConfiguration, new();

        /// <summary>
        /// Get the retrieval completion timestamp.
        /// </summary>
        /// <param name="objectType">Object type.</param>
        /// <returns>Timestamp for when retrieval completed.</returns>
        public virtual DateTime? GetRetrievalCompleteTimestamp(ObjectType objectType)
        {
            var completeTimestamp = DateTime.MinValue;

            switch (objectType)
            {
                case ObjectType.Managed:
                    completeTimestamp = this.ScenarioState.TargetStates.ManagedRetrievalCompletionTime;
                    break;
                case ObjectType.Unmanaged:
                    completeTimestamp = this.ScenarioState.TargetStates.UnmanagedRetrievalCompletionTime;
                    break;
                case ObjectType.Both:
                    // Both targets use the earlier of the two times. If either is still unset, the
                    // minimum is DateTime.MinValue and the result is null, meaning not complete.
                    completeTimestamp = new DateTime(Math.Min(this.ScenarioState.TargetStates.ManagedRetrievalCompletionTime.Ticks, this.ScenarioState.TargetStates.UnmanagedRetrievalCompletionTime.Ticks));
                    break;
            }

            if (completeTimestamp == DateTime.MinValue)
            {
                return null;
            }
            else
            {
                return completeTimestamp;
            }
        }

        protected IScenarioState ScenarioState
        {
            get
            {
                // A dry run reads the evaluation state; every other run state reads the scenario
                // state.
                return this.State.RunState != RunStateEnum.DryRun
                    ? (IScenarioState)this.State.ScenarioState
                    : this.State.EvaluationState;
            }
        }

        public abstract void RegisterConcurrentProcessors(IApplicationContext applicationContext, int maxConcurrency = -1);

        #region IDisposable Support

        /// <summary>
        /// Disposes the object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // The token source is cancelled before it is disposed so that work watching its
                // token stops. The disposed flag makes later calls do nothing.
                this.CancellationTokenSource?.Cancel();
                this.CancellationTokenSource?.Dispose();
            }

            this.disposed = true;
        }

        #endregion IDisposable Support
    }

}
