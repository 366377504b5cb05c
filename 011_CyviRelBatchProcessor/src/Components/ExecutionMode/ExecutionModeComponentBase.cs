/*
 * Runs the lifecycle of a batch-processing instance: starting an evaluation (dry run) or a
 * scenario, pausing, stopping, resuming and finishing. The start and resume methods reset or
 * adjust the instance state under instanceModel.LockObject, create a new cancellation token
 * source, set up a single "Vault" target, and mark the run as active on this node. They then call
 * RunVaultManagedObjects, which runs the vault search on a background task.
 * AnalyzeOrEstimateObjectVersions is the callback that search uses to pack object versions into
 * analyze directives on the instance's concurrent queue. Cancellation and processor registration
 * are repeated on the other cluster nodes through the application's Broadcast calls. Subclasses
 * decide in CompleteCycle when a run has ended and call FinishEvaluation or FinishScenario.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.BatchProcessor.Components.Interfaces;
using CyviRel.BatchProcessor.Components.State;
using CyviRel.BatchProcessor.Helpers.Directives;
using CyviRel.BatchProcessor.Models;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using SolviVio.Common;
using MFilesAPI;
using CyviRel.BatchProcessor.Helpers;
using Ex = System.Runtime.CompilerServices.ExtensionAttribute;
using NLog;
using SolviVio.AppTasks;

namespace CyviRel.BatchProcessor.Components.ExecutionMode
{
    /// <summary>
    /// Base class for all execution mode components, with default implementations provided
    /// on most methods.
    /// </summary>
    /// <typeparam name="TInstanceModel"></typeparam>
    /// <typeparam name="TConfig"></typeparam>
    public abstract class ExecutionModeComponentBase<TInstanceModel, TConfig>
        where TInstanceModel : class, IInstanceModel
        where TConfig : class, IIntelligenceComponentConfiguration, new()

    {
        /// <summary>
        /// A lock owned by the component itself; the methods in this class synchronize on each
        /// instance model's own LockObject instead.
        /// </summary>
        protected readonly object lockObject = new object();


        /// <summary>
        /// Each execution mode implements this to decide whether the current evaluation or scenario
        /// has ended and to run the matching finish step, handing logAndSendMetrics on to it.
        /// </summary>
        public abstract void CompleteCycle(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            IBatchProcessorComponent component,
            Action<TInstanceModel> logAndSendMetrics);

        /// <summary>
        /// Each execution mode implements this to continue a search that was interrupted, for
        /// example after a restart, using the segment and timestamps kept in the instance state.
        /// </summary>
        public abstract void ResumeSearch(TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            Func<string, bool> componentCheck,
            Func<TInstanceModel, string> logMessageFunction);

        /// <summary>
        /// Starts an evaluation cycle for this component
        /// </summary>
        public virtual void StartEvaluation(TInstanceModel instanceModel, IOperationContext operationContext,
             Action sendAnalytics,
            BatchProcessorApplication<TConfig> application,
            Func<string, bool> componentCheck,
             string msg,
            Func<TInstanceModel, string> logMessageFunction
            )
        {
            // With no usable configuration the evaluation is not started and the instance state is
            // left as it was, because this check comes before any reset.
            if(instanceModel.ConfigCanBeNull is not TConfig config )
            {
                return;
            }

            // clear scenario-related running state but
            // don't touch scenario-related finishing state
            lock (instanceModel.LockObject)
            {              
                // PauseOrigin records what kind of run is under way: DryRun here, NotSet in
                // StartScenario and Running in ResumeScenario.
                instanceModel.ResetInstanceState();
                instanceModel.State.PauseOrigin = RunStateEnum.DryRun;
                instanceModel.State.EvaluationState.StartTime = DateTime.UtcNow;
            }

            instanceModel.Logger?.Info($"Content evaluation started.");

            // A new token source is needed because PauseScenario, StopScenario and FinishScenario
            // cancel the previous one, and the search and batching code checks this token to stop
            // early.
            instanceModel.CancellationTokenSource = new CancellationTokenSource();
            var targets = new List<string>() { "Vault" };
            // Evaluation tracks exactly one target, named "Vault", in the evaluation state rather
            // than the scenario state.
            instanceModel.State.EvaluationState.PopulateTargetStates(targets);

            sendAnalytics();


            lock (instanceModel.LockObject)
            {
                // RunState DryRun is what marks the run as an evaluation;
                // FiniteModeComponent.CompleteCycle tests it to choose between FinishEvaluation
                // and FinishScenario.
                instanceModel.State.RunningOnThisNode = true;
                instanceModel.State.RunState = RunStateEnum.DryRun;
            }

            // evaluation
            var searchParams = new ManagedObjectsSearchParams()
            {
                CheckDuplicates = false,
                IsEvaluation = true,
                SkipAddingAnalyzed = false,
                ProcessEmptyFiles = false,
                SearchLastModified = false,
                StartFromBeginning = true
            };

            // IsEvaluation true makes AnalyzeOrEstimateObjectVersions queue nothing, and
            // StartFromBeginning resets CurrentSegment to 0; this call returns as soon as the
            // background search has been started.
            RunVaultManagedObjects(instanceModel, operationContext, application, searchParams, logMessageFunction);
        }

        /// <summary>
        /// Starts the content analysis scenario for this component
        /// </summary>
        public virtual void StartScenario(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
             Action sendAnalytics,
            BatchProcessorApplication<TConfig> application,
            Func<string, bool> componentCheck,
             string msg,
            Func<TInstanceModel,string> logMessageFunction,
            bool startFromBeginning = true)
        {
            instanceModel.Logger?.Info($"{msg}");

            // The concrete ScenarioState type is needed for Reset and PopulateTargetStates below.
            var scenarioState = instanceModel.State.ScenarioState as ScenarioState;

            lock (instanceModel.LockObject)
            {
                instanceModel.ResetScenario(); // this will reset state.RunningOnThisNode and state.RunState, jobComplete and scenarioState.StartTime
                instanceModel.State.PauseOrigin = RunStateEnum.NotSet;
                scenarioState.StartTime = DateTime.UtcNow;
                scenarioState.Reset();
            }

            // Unlike StartEvaluation, the scenario state has already been reset when this check
            // and the componentCheck below run, so returning here leaves a cleared scenario that
            // was never started.
            if (instanceModel.ConfigCanBeNull is not TConfig config)
            {
                return;
            }

            // componentCheck is given the instance id; false stops the start before any processors
            // are registered.
            if (!componentCheck(instanceModel.InstanceId))
            {
                return;
            }
            
            // Processors are registered here with 0 and again with -1 in RunVaultManagedObjects
            // once a scenario search has finished; the broadcast asks the other nodes to register
            // as well.
            instanceModel.RegisterConcurrentProcessors(((VaultApplication)application).ApplicationContext, 0);
            application.BroadcastRegisterProcessors(instanceModel.InstanceId);

            lock (instanceModel.LockObject)
            {
                // JobComplete is cleared and StartTime set again just before the run begins, after
                // the registration calls above.
                instanceModel.State.JobComplete = false;
                instanceModel.State.ScenarioState.StartTime = DateTime.UtcNow;
            }
            instanceModel.CancellationTokenSource = new CancellationTokenSource();
            var targets = new List<string>() { "Vault" };
            // As with evaluation, a single "Vault" target is set up, but here in the scenario
            // state.
            scenarioState.PopulateTargetStates(targets);
            sendAnalytics();

            lock (instanceModel.LockObject)
            {
                instanceModel.State.RunningOnThisNode = true;
                // RunState Running is what ResumeScenario checks to avoid starting a second run.
                instanceModel.State.RunState = RunStateEnum.Running;
            }

            //regular scenario run
            var searchParams = new ManagedObjectsSearchParams()
            {
                CheckDuplicates = false,
                IsEvaluation = false,
                SkipAddingAnalyzed = false,
                ProcessEmptyFiles = false,
                SearchLastModified = false,
                StartFromBeginning = startFromBeginning
            };

            // With startFromBeginning false, CurrentSegment is kept and the search continues from
            // the segment stored in state.
            RunVaultManagedObjects(instanceModel, operationContext, application, searchParams, logMessageFunction);
        }

        /// <summary>
        /// Pauses the content analysis scenario for this component.
        /// </summary>
        /// <param name="instanceModel"></param>
        /// <param name="operationContext"></param>
        /// <param name="application"></param>
        public virtual void PauseScenario(TInstanceModel instanceModel, IOperationContext operationContext, BatchProcessorApplication<TConfig> application)
        {
            instanceModel.Logger?.Info($"Pause");

            // the other nodes in the cluster should have been informed another way about the status change, and we don't want to do everything multiple times.

            lock (instanceModel.LockObject)
            {
                // Cancelling stops the background search and batch queuing at their next token
                // check; the token source is null-checked because no run may have created one yet.
                instanceModel.CancellationTokenSource?.Cancel();
            }

            application.BroadcastCancelToken(instanceModel.InstanceId);

            // unregister the processors on this node and on the other nodes
            instanceModel.UnregisterProcessorsAsync(false);
            // The local unregister is started without awaiting it, so RunState becomes Paused
            // below before unregistration has finished.
            application.BroadcastUnregisterProcessors(instanceModel.InstanceId);

            // just in case the process was initiated not via the API e.g. in the Batch Manager from Settings.
            lock (instanceModel.LockObject)
            {
                // Setting Paused is done on this node regardless of how the pause was requested,
                // so the state shows it even when no API call triggered it.
                instanceModel.State.RunState = RunStateEnum.Paused;
            }
        }

        /// <summary>
        /// Unlike PauseScenario, this resets the instance state, clears the scenario start time and
        /// JobComplete, sets RunState to NotSet, and unregisters with true rather than false before
        /// cancelling.
        /// </summary>
        public virtual void StopScenario(TInstanceModel instanceModel, BatchProcessorApplication<TConfig> application, string msg)
        {
            instanceModel.Logger?.Info($"{msg}");

            lock (instanceModel.LockObject)
            {
                instanceModel.State.JobComplete = false;
                instanceModel.State.ScenarioState.StartTime = DateTime.MinValue;
                instanceModel.ResetInstanceState();
                instanceModel.State.RunState = RunStateEnum.NotSet;
            }
            instanceModel.UnregisterProcessorsAsync(true);
            // The null check covers an instance whose run was never started on this node.
            instanceModel.CancellationTokenSource?.Cancel();
            application.BroadcastCancelToken(instanceModel.InstanceId);	
            application.BroadcastUnregisterProcessors(instanceModel.InstanceId);
        }

        /// <summary>
        /// This method updates the state object holding the number of items remaining to go in the task queue. 
        /// It is not indicative of scenario / evaluation progress, but is used only to evaluate
        /// whether there are no analyse tasks remaining in the queue (and processors can be unregistered - for other reasons as well).
        /// </summary>
        public uint UpdateTasksRemaining(TInstanceModel instanceModel, IApplicationContext applicationContext)
        {
            // Stays 0 if the queue query throws, so a failed query reads as "no tasks remaining"
            // to callers such as ResumeScenario.
            uint result = 0;
            // Update the view of processing
            try
            {
                int tasksRemainingVaultGlobal = 0;

                // Both the global and the local queue ids are included, so tasks in either one are
                // counted.
                var ids = new MFilesAPI.IDs();
                (ids).Add(-1, (int)MFApplicationTaskQueueID.MFTaskQueueGlobal);
                (ids).Add(-1, (int)MFApplicationTaskQueueID.MFTaskQueueLocal);

                // Counts the task ids in the instance's own concurrent queue; the count is only an
                // indicator of queued work, not of scenario progress.
                tasksRemainingVaultGlobal = 
                    (((IVault)applicationContext.PermanentVault).ApplicationTaskOperations as IVaultApplicationTaskOperations)
                    .GetTaskIDsFromQueue(instanceModel.ConcurrentQueueId, ids)
                    .Count;

                result = (uint)tasksRemainingVaultGlobal;
                // TasksRemaining in state is written only on success; after a failure it keeps its
                // previous value while 0 is returned.
                instanceModel.State.TasksRemaining = result;
            }
            catch (Exception)
            {
                // ignore the error
            }

            return result;
        }

        /// <summary>
        /// Setting CompletionTime is what stops FiniteModeComponent.CompleteCycle from calling this
        /// again, since it only calls it while that time is DateTime.MinValue; metrics are sent
        /// before that time is set.
        /// </summary>
        protected virtual void FinishEvaluation(TInstanceModel instanceModel, IBatchProcessorComponent component, IApplicationContext applicationContext, Action<TInstanceModel> logAndSendMetrics)
        {
            instanceModel.Logger?.Trace($"{nameof(FinishEvaluation)} started...");

            if (logAndSendMetrics is not null)
            {
                logAndSendMetrics(instanceModel);
            }

            lock (instanceModel.LockObject)
            {
                instanceModel.State.EvaluationState.CompletionTime = DateTime.UtcNow;
                instanceModel.State.RunState = RunStateEnum.NotSet;
            }

            // Index refresh is done only for components that have at least one indexer.
            if (component is IUseIndexersComponent indexerComponent && indexerComponent.Indexers is not null && indexerComponent.Indexers.Count > 0)
            {
                // only call this once all the queued work is done.
                applicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
            }
        }


        /// <summary>
        /// Marks the job complete and sets CompletionTime first, so CompleteCycle does not call
        /// this again. It then unregisters processors and cancels the token on all nodes before
        /// sending metrics.
        /// </summary>
        protected virtual void FinishScenario(TInstanceModel instanceModel, IBatchProcessorComponent component, IApplicationContext applicationContext,
            BatchProcessorApplication<TConfig> application, Action<TInstanceModel> logAndSendMetrics)
        { 
            instanceModel.Logger?.Trace($"{nameof(FinishScenario)} started...");

            // mark job as complete
            lock (instanceModel.LockObject)
            {
                instanceModel.State.JobComplete = true;
                instanceModel.State.ScenarioState.CompletionTime = DateTime.UtcNow; // to write component state	
            }

            instanceModel.UnregisterProcessorsAsync(true);
            application.BroadcastUnregisterProcessors(instanceModel.InstanceId);

            // No null check here; the token source is expected to have been created by
            // StartScenario or ResumeScenario.
            instanceModel.CancellationTokenSource.Cancel();
            application.BroadcastCancelToken(instanceModel.InstanceId);

            // If logAndSendMetrics throws, the finally block still clears the start time and run
            // state, but the exception then propagates and the index refresh below is skipped.
            try
            {
                if (logAndSendMetrics is not null)
                {
                    logAndSendMetrics(instanceModel);
                }
            }
            finally
            {
                lock (instanceModel.LockObject)
                {
                    instanceModel.State.ScenarioState.StartTime = DateTime.MinValue;
                    instanceModel.State.RunState = RunStateEnum.NotSet;
                }
            }

            // Runs only after the job has been marked complete and processors unregistered, so the
            // refresh follows the end of queued work.
            if (component is IUseIndexersComponent indexerComponent && indexerComponent.Indexers.Count > 0)
            {
                // only call this once all the queued work is done.
                applicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
            }
        }


        /// <summary>
        /// This is the method that starts the vault iteration in all cases - search evaluation, search scenario and autorefresh.
        /// </summary>
        /// <param name="instanceModel"></param>
        /// <param name="operationContext"></param>
        /// <param name="application"></param>
        /// <param name="searchParams"></param>
        /// <param name="logMessageFunction"></param>
        protected virtual void RunVaultManagedObjects(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            ManagedObjectsSearchParams searchParams,
            Func<TInstanceModel, string> logMessageFunction)
        {
            // Same configuration check as the start methods, so a caller can't start a search
            // without a usable configuration.
            if (instanceModel.ConfigCanBeNull is not TConfig config)
            {
                return;
            }

            // State objects are captured before the background task starts; the task then works on
            // these same objects.
            var state = instanceModel.State;
            var evaluationState = state.EvaluationState as EvaluationState;
            var scenarioState = state.ScenarioState as ScenarioState;

            // The task is not stored or awaited, so callers return before the search runs and do
            // not see its exceptions.
            Task.Run(async () =>
            {
                // A fresh search always starts at segment 0; otherwise CurrentSegment is kept so a
                // resumed search continues where it stopped.
                if (searchParams.StartFromBeginning)
                {
                    lock (instanceModel.LockObject)
                    {
                        state.CurrentSegment = 0;
                    }
                    instanceModel.Logger?.Debug($"Starting search from the beginning.");
                }
                else
                {
                    // At segment 0 a set ManagedRetrievalCompletionTime belongs to an earlier run,
                    // so the evaluation or scenario state is cleared to keep that old time from
                    // making the new run look complete.
                    if (state.CurrentSegment == 0)
                    {
                        // clear scenario state from the previous scenario run to ensure proper completion evaluation
                        if (searchParams.IsEvaluation)
                        {
                            // check if it's not a search resume
                            if (evaluationState.ManagedRetrievalCompletionTime > DateTime.MinValue)
                            {
                                instanceModel.Logger?.Debug($"Resetting state values, resume in progress.");
                                state.EvaluationState.ClearScenario();
                            }
                        }
                        else
                        {
                            // check if it's not a search resume
                            if (scenarioState.ManagedRetrievalCompletionTime > DateTime.MinValue)
                            {
                                instanceModel.Logger?.Debug($"Resetting state values, resume in progress.");
                                state.ScenarioState.ClearScenario();
                            }
                        }
                    }
                    else
                    {
                        instanceModel.Logger?.Debug($"Resuming search from segment {state.CurrentSegment}.");
                    }
                }


                // An explicit LastModifiedSinceUtc wins over the state timestamp, and
                // GetLastSearchTimestampUtc may still give null; the searches started in this file
                // all set SearchLastModified false, so they pass null.
                var lastSearchUtc = searchParams.SearchLastModified
                    ? searchParams.LastModifiedSinceUtc ?? GetLastSearchTimestampUtc(instanceModel)
                    : null;

                // MAIN CALL first overload
                ManagedObjectUtilities.GetVaultManagedObjectsObjectVersions2(
                    application,
                    operationContext,
                    instanceModel,
                    searchParams.IsEvaluation,
                    searchParams.SkipAddingAnalyzed,
                    searchParams.CheckDuplicates,
                    searchParams.ProcessEmptyFiles,
                    true,
                    ManagedObjectUtilities.ProcessObjectVersions,
                    AnalyzeOrEstimateObjectVersions,
                    lastSearchUtc);

                // A cancelled search returns without setting completion times or registering
                // processors again, leaving that to pause, stop or resume.
                if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    instanceModel.Logger?.Debug($"Managed operations were canceled.");
                    return;
                }
                else
                {
                    instanceModel.Logger?.Info($"All managed vault objects retrieved.");
                    if (searchParams.IsEvaluation)
                    {
                        // ManagedCompletionTime is set only if ManagedRetrievalCompletionTime is
                        // already set, so an evaluation whose retrieval did not finish is not
                        // marked complete.
                        if (evaluationState.ManagedRetrievalCompletionTime > DateTime.MinValue)
                        {
                            lock (instanceModel.LockObject)
                            {
                                evaluationState.ManagedCompletionTime = DateTime.UtcNow;
                            }
                        }

                    }
                    else
                    {
                        // After a finished scenario search, processors are unregistered and
                        // registered again with -1; if unregistering fails, the registered flag is
                        // cleared under the lock before the new registration.
                        if (!await instanceModel.UnregisterProcessorsAsync(false))
                        {
                            instanceModel.Logger?.Warn($"Failed to unregister processors, forcing re-registration.");
                            lock (instanceModel.LockObject)
                            {
                                instanceModel.AreConcurrentProcessorsRegistered = false;
                            }
                        }
                        instanceModel.RegisterConcurrentProcessors(((VaultApplication)application).ApplicationContext, -1);
                    }
                }
            });
        }

        /// <summary>
        /// Triggers a search for objects modified since the last successful run.
        /// </summary>
        public virtual void TriggerAutoRefreshSearch(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            DateTime lastSuccessfulRunUtc)
        {
        }

        /// <summary>
        /// Resumes a paused content analysis scenario for this component.
        /// </summary>
        public virtual void ResumeScenario(
            TInstanceModel instanceModel,
            IOperationContext operationContext,
            BatchProcessorApplication<TConfig> application,
            Func<TInstanceModel, string> logAndSendMetrics)
        {
            // RunState is read without the lock; an instance already marked Running is left alone,
            // avoiding a second registration and search.
            if (instanceModel.State.RunState == RunStateEnum.Running)
            {
                return;
            }

            instanceModel.Logger?.Info($"Resuming scenario.");

            lock (instanceModel.LockObject)
            {
                // The new token source is created under the lock together with PauseOrigin,
                // replacing the one cancelled by the pause.
                instanceModel.State.PauseOrigin = RunStateEnum.Running;
                instanceModel.CancellationTokenSource = new CancellationTokenSource();
            }

            var applicationContext = ((VaultApplication)application).ApplicationContext;
            // Registration with 0 and the broadcast happen before choosing a path, so both paths
            // below start with processors registered on all nodes.
            instanceModel.RegisterConcurrentProcessors(applicationContext, 0);
            application.BroadcastRegisterProcessors(instanceModel.InstanceId);

            // An unset ManagedRetrievalCompletionTime means the search stopped part-way, so it
            // continues from the stored CurrentSegment.
            if (instanceModel.State.ScenarioState.ManagedRetrievalCompletionTime == DateTime.MinValue)
            {
                // managed retrieval was not finished, continue the search
                lock (instanceModel.LockObject)
                {
                    instanceModel.State.RunState = RunStateEnum.Running;
                }

                var searchParams = new ManagedObjectsSearchParams()
                {
                    CheckDuplicates = false,
                    IsEvaluation = false,
                    SkipAddingAnalyzed = false,
                    ProcessEmptyFiles = false,
                    SearchLastModified = false,
                    StartFromBeginning = false
                };

                // logAndSendMetrics has the type expected for the log message function and is
                // passed in that role.
                RunVaultManagedObjects(instanceModel, operationContext, application, searchParams, logAndSendMetrics);
                return;
            }

            // the search is complete, only the queued tasks need to be processed
            if (UpdateTasksRemaining(instanceModel, applicationContext) > 0)
            {
                // Runs only when the search finished and tasks are still queued; with none queued,
                // RunState is left as it was.
                lock (instanceModel.LockObject)
                {
                    instanceModel.State.RunState = RunStateEnum.Running;
                }

                // Unlike RunVaultManagedObjects, a failed unregister here skips registering again
                // with -1.
                Task.Run(async () =>
                {
                    if (await instanceModel.UnregisterProcessorsAsync(false))
                    {
                        instanceModel.RegisterConcurrentProcessors(applicationContext, -1);
                    }
                });
            }
        }

        /// <summary>
        /// Gets the most recent operation timestamp for this instance, based
        /// on state. (Prefers to use LastModified, falls back to managed)
        /// </summary>
        protected DateTime? GetLastSearchTimestampUtc(TInstanceModel instanceModel)
        {
            // DateTime.MinValue marks an unset time; for example, with LastModified unset and
            // Managed set to a time T, T is returned, and with both unset the result is null.
            var state = instanceModel.State.ScenarioState;
            if (state.LastModifiedRetrievalCompletionTime != DateTime.MinValue)
            {
                return state.LastModifiedRetrievalCompletionTime;
            }
            else if (state.ManagedRetrievalCompletionTime != DateTime.MinValue)
            {
                return state.ManagedRetrievalCompletionTime;
            }
            return null;
        }


        /// <summary>
        /// Packs object versions into AnalyzeObjectsDirective batches of AnalyzeBatchSize. For
        /// example, with size 100 and 250 versions it queues 100, 100, then 50 after the loop, and
        /// adds 250 to TotalQueuedOperations. In evaluation nothing is queued and 0 is added. The
        /// same directive object is reused, and its list is cleared after each queue call.
        /// </summary>
        protected virtual void AnalyzeOrEstimateObjectVersions(
            List<ObjVer> objVers,
            IOperationContext operationContext,
            IInstanceModel instanceModel,
            IBatchProcessorApplication application,
            bool isEvaluation)
        {
            var task = new AnalyzeObjectsDirective();
            task.InstanceId = instanceModel.InstanceId;
            var globalCounter = 0;
            foreach (ObjVer objVer in objVers)
            {
                // The ObjectReference is used only for the trace message.
                var id = new ObjectReference(objVer.ObjID);
                task.ObjectsToAnalyze.Add(MFUtils.ObjVerString(objVer));
                instanceModel.Logger?.Trace($"Processing {id}");
                // The exact match fires only when the list reaches AnalyzeBatchSize; if that size
                // is 0 or below, it never matches and every version goes into the single batch
                // after the loop.
                if (task.ObjectsToAnalyze.Count == instanceModel.ConfigCanBeNull.AnalyzeBatchSize && !isEvaluation)
                {
                    // An early return here skips the TotalQueuedOperations update, so batches
                    // queued before it in this call are not counted.
                    if (!instanceModel.AreConcurrentProcessorsRegistered)
                    {
                        return;
                    }
                    if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return;
                    }
                    var batchSize = task.ObjectsToAnalyze.Count;
                    application.QueueAnalyzeObjects(instanceModel.ConcurrentQueueId, task);
                    instanceModel.Logger?.Debug($"Queuing analysis of {batchSize} objects.");
                    // globalCounter totals only batches actually handed to QueueAnalyzeObjects.
                    globalCounter += batchSize;
                    task.ObjectsToAnalyze.Clear();
                }
            }
            // out of cycle (last batch or too small to fill the max batch size)
            if (task.ObjectsToAnalyze.Count > 0 && !isEvaluation)
            {
                var batchSize = task.ObjectsToAnalyze.Count;
                if (!instanceModel.AreConcurrentProcessorsRegistered)
                {
                    return;
                }

                if (instanceModel.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    return;
                }
                application.QueueAnalyzeObjects(instanceModel.ConcurrentQueueId, task);
                instanceModel.Logger?.Debug($"Queuing analysis of {batchSize} objects.");
                globalCounter += batchSize;
            }

            lock (instanceModel.LockObject)
            {
                // The total is updated under the lock because several search callbacks and other
                // threads may add to it.
                instanceModel.State.TotalQueuedOperations += globalCounter;
            }
        }


        /// <summary>
        /// Builds the completion log text from the scenario counts; "item" is used only when Count
        /// is exactly 1, and "items" otherwise, including 0.
        /// </summary>
        protected static string BuildScenarioCompletedMessage(TInstanceModel instanceModel)
        {
            if (instanceModel.ConfigCanBeNull == null)
            {
                return ""; // should hopefully never happen.
            }
            return $"Content discovery completed." +
                $" In total, " +
                string.Format("{0} ", instanceModel.State.ScenarioState.Count) +
                string.Format("({0} - managed,", instanceModel.State.ScenarioState.ManagedCount) +
                string.Format(" {0} - unmanaged) ", instanceModel.State.ScenarioState.UnmanagedCount) +
                $" {(instanceModel.State.ScenarioState.Count == 1 ? "item " : "items ")} in the vault have been processed."; 
        }
    }
}
