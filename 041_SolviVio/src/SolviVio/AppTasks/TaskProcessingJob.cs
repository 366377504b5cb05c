using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviVio.Common;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolviVio.Configuration.Logging;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Represents the results of a job processing a batch of tasks.
	/// </summary>
	internal class TaskProcessingJob
	{
		// The source of our task, which various external objects could await.
		private TaskCompletionSource<TaskProcessingJobResult> taskSource;

		// The token which indicates that we're shutting down.
		private CancellationTokenSource abortSource;

		// The token which indicates that tell the task to cancel.
		private CancellationTokenSource cancelSource = new CancellationTokenSource();

		// Information about the latest status of the task being processed.
		private TaskProcessingJobStatus status;

		// The lock object for status updates.
		private readonly object statusLock = new object();

		// Set to false while the job is processing, and true once
		// we're done with the processing.
		// NOTE: The callee sets this to true in CommitTaskCompletion.
		private bool processingComplete = false;

		// LastProgressUpdate.
		private DateTime lastProgressUpdate;

		// Set to true while a transaction is running.
		private bool transactionActive = false;

		// Object that can be used to set this object to 'processingComplete'.
		private readonly object transLock = new object();

		// This is set if the task state was changed externally.
		private ApplicationTaskInfo externallyCompletedTask;
		
		/// <summary> What should it do if an exception is thrown?</summary>
		public JobThrowOnUpdateFlags ThrowOnUpdateBehavior { get; set; } = JobThrowOnUpdateFlags.JobAbort | JobThrowOnUpdateFlags.TaskCancel;

		/// <summary> Which is the state we want when we commit the task state? </summary>
		public MFTaskState CommitTaskState { get; set; } = MFTaskState.MFTaskStateCompleted;

		/// <summary>
		/// The queue processor owning this task.
		/// </summary>
		public TaskQueueProcessor QueueProcessor { get; }

		/// <summary>
		/// The task processor in charge of this task.
		/// </summary>
		public TaskProcessor TaskProcessor { get; }

		/// <summary>
		/// Information about the task being processed.
		/// </summary>
		public ApplicationTaskInfo TaskInfo { get; }
		
		/// <summary>
		/// A token indicating when the job should abort.
		/// </summary>
		public CancellationToken AbortJobToken => abortSource.Token;

		/// <summary>
		/// A token indicating when the task should be cancelled.
		/// </summary>
		public CancellationToken CancelTaskToken => cancelSource.Token;
		
		/// <summary>
		/// The task which will complete when the job is completed.
		/// </summary>
		public Task<TaskProcessingJobResult> AsyncTask => taskSource.Task;

		/// <summary>
		/// The number of retries performed so far.
		/// </summary>
		public int Retries { get; private set; }

		/// <summary>
		/// The exception that caused the job to fail, if any.
		/// </summary>
		public Exception Exception { get; set; }


		/// <summary>
		/// Constructs the processor.
		/// </summary>
		public TaskProcessingJob(TaskQueueProcessor queueProcessor, ApplicationTaskInfo taskInfo)
			: this(queueProcessor, null, taskInfo)
		{
        }

        /// <summary>
        /// Constructs the processor.
        /// </summary>
        protected TaskProcessingJob(TaskQueueProcessor queueProcessor, TaskProcessor taskProcessor, ApplicationTaskInfo taskInfo)
		{
			// Validate arguments.
			if (queueProcessor == null) { throw new ArgumentNullException(nameof(queueProcessor)); }
			// TaskProcessor may be null here; only the queue processor and task info are required,
			// and RunJobImpl turns a missing processor into a Fatal result.
			if (taskInfo == null) { throw new ArgumentNullException(nameof(taskInfo)); }

			this.QueueProcessor = queueProcessor;
			this.TaskProcessor = taskProcessor;
			this.TaskInfo = taskInfo;

			this.taskSource = new TaskCompletionSource<TaskProcessingJobResult>();
			// Linking to the queue processor's shutdown token means a shutdown aborts this job as
			// well as an explicit Cancel call.
			this.abortSource = CancellationTokenSource.CreateLinkedTokenSource(queueProcessor.ShutdownToken);

			this.status = new TaskProcessingJobStatus
			{
				ServerGuid = this.QueueProcessor.ServerId,
				ServerName = this.QueueProcessor.ServerName,
				ReservedAt = DateTime.UtcNow
			};
		}

		/// <summary>
		/// Cancels the processor's operations.
		/// </summary>
		public void Cancel()
		{
			// Cancel our action.
			this.abortSource.Cancel();
        }

        /// <summary>
        /// Starts processing asynchronously.
        /// </summary>
        public void Start()
        {
            // Run the task to prepare our job to run.
            Task.Run(() => this.RunJob(), this.AbortJobToken)
                // When it's done, let our internal logic deal with it.
                .ContinueWith(this.TaskDone);
        }

        /// <summary>
        /// A null lastTryException marks a first run; a non-null one marks a retry started by
        /// TryRetry and picks the TaskRetrying event.
        /// </summary>
        private void RunJob(Exception lastTryException = null)
        {
            // The log context keys apply only for the duration of this run; if no log manager is
            // current, the using block gets null and does nothing.
            using (LogManager.Current?.ThreadContext?.Set(new Dictionary<string, object>
            {
                { "mf-task-queue", this.TaskInfo.QueueID },
                { "mf-task-type", this.TaskInfo.TaskType },
                { "mf-task-id", this.TaskInfo.TaskID }
            }))
            {
                // The event goes out before the handler runs, so listeners see TaskRunning or
                // TaskRetrying even if the run then throws.
                this.QueueProcessor.Manager.TriggerTaskEvent(new TaskManagerEventArgs(
                    lastTryException == null ? TaskManagerEventType.TaskRunning : TaskManagerEventType.TaskRetrying,
                    new[] { this.TaskInfo.QueueID },
                    this.TaskInfo.TaskType,
                    new[] { this.TaskInfo },
                    null,
                    this.GetStatus(),
                    null,
                    lastTryException,
                    false,
                    null,
                    null));

                this.RunJobImpl();
            }
        }

        /// <summary>
		/// Starts the tasks (implementation) inside an MFServerApplication thread, 
		/// and completes the associated Task once finished.
		/// </summary>
		protected virtual void RunJobImpl()
		{
			// If we don't have a handler here, we're not equipped for this type of task.
			if (this.TaskProcessor == null)
			{
				// This exception reaches TaskDone through the faulted task, where
				// ResolveExceptionBehavior maps it, so a job with no processor ends through the
				// same failure path as any other error.
				throw new AppTaskException(TaskProcessingJobResult.Fatal, "Task processor not found.");
			}
		}

		/// <summary>
		/// Completes the task.
		/// </summary>
		protected void TaskDone(Task task)
		{
			// Set only when finalizing itself threw; it stops the "never finalized" error report
			// from piling onto the warning already logged.
			bool sourceCanceled = false;

            // Clear state.
            this.Exception = null;

            // Initialize.
            bool retryTriggered = false;

            // Every path below must complete taskSource exactly once, except a triggered retry,
            // which leaves it open for the next run's TaskDone.
            try
			{
				// If we have exception from the task, we need to consider that to be a failure.
				if (task.IsCanceled)
				{
					// Cancelled through the abort token, mostly before the run started: like an abort,
					// this reports Abort and leaves the task pending.
					if (!this.TryToCompleteJobWithExternallyCompletedTask())
					{
						this.taskSource.SetResult(TaskProcessingJobResult.Abort);
					}
				}
				else if (task.Exception == null)
				{
					// Set the task to complete.
					var result = TaskProcessingJobResult.Undefined;

					// Report on the operation's specific result.
					if (this.CommitTaskState == MFTaskState.MFTaskStateCompleted)
					{
						// Each branch maps the state the handler asked to commit onto the job
						// result; any other state leaves the result Undefined.
						result = TaskProcessingJobResult.Complete;
					}
					else if (this.CommitTaskState == MFTaskState.MFTaskStateFailed)
					{
						result = TaskProcessingJobResult.Fatal;
					}
					else if (this.CommitTaskState == MFTaskState.MFTaskStateCancelled)
					{
						result = TaskProcessingJobResult.Cancel;
					}
					else if (this.CommitTaskState == MFTaskState.MFTaskStatePending || this.CommitTaskState == MFTaskState.MFTaskStateUnknown)
					{
						// A pending or unknown commit state means the task was not finalized, so
						// the job reports Abort rather than success or failure.
						result = TaskProcessingJobResult.Abort;
					}

					// Pass the result back.
					this.taskSource.SetResult(result);
				}
				else
				{
					// Keeping the unwrapped exception on the job lets the completion events and
					// the "never finalized" report include it.
					this.Exception = task.Exception;
					// Unwind aggregate errors for rewinding purposes.
					while (this.Exception is AggregateException && this.Exception.InnerException != null)
					{
						// Task.Run wraps handler errors in AggregateException; unwrapping lets
						// exception-behavior rules match the real exception type.
						this.Exception = this.Exception.InnerException;
					}

					// Persist the error information.
					var failedStatus = this.SetStatusFailed(this.Exception);

					// What do we do with the exception?
					switch (this.ResolveExceptionBehavior(this.Exception))
					{
						// Abort leaves the vault task untouched, so it stays pending and can be
						// picked up again.
						case TaskProcessingJobResult.Abort:
							// Pass the result back and don't change the current task state.
							this.taskSource.SetResult(TaskProcessingJobResult.Abort);
							break;

						// Even a Complete resolution stores the failed status, so the error
						// message and stack trace stay on the task.
						case TaskProcessingJobResult.Complete:
							
							// Record the failed state, in case it's necessary at any point.
							this.UpdateTaskState(MFTaskState.MFTaskStateCompleted, failedStatus);

							// Pass the result back.
							this.taskSource.SetResult(TaskProcessingJobResult.Complete);
							break;

						case TaskProcessingJobResult.Fatal:

							// Record the failed state, in case it's necessary at any point.
							this.UpdateTaskState(MFTaskState.MFTaskStateFailed, failedStatus);

							// Pass the result back.
							this.taskSource.SetResult(TaskProcessingJobResult.Fatal);
							break;

						case TaskProcessingJobResult.Cancel:

							// Record the failed state, in case it's necessary at any point.
							this.UpdateTaskState(MFTaskState.MFTaskStateCancelled, failedStatus);

							// Pass the result back.
							this.taskSource.SetResult(TaskProcessingJobResult.Cancel);
							break;

						// A retry restarts the run on this same job object; nothing else may
						// complete the task source in that case.
						case TaskProcessingJobResult.Retry:
							// Try to retry anything they want to.
							// If we manage, do it here to avoid performing the logic at the end of the function entirely.
							retryTriggered = TryRetry(failedStatus, this.Exception);
							break;
						// Requeue skips the MaxRequeues check that TryRequeue applies.
						case TaskProcessingJobResult.Requeue:

							// Requeue.
							Requeue(failedStatus);

							// Ignore the code at the end of the function.
							break;

						// Fail and any other unmapped result go through TryRequeue, which either
						// requeues or marks the task failed.
						default:
							TryRequeue(failedStatus);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Something went really badly wrong, so report it.
				SysUtils.ReportWarningToEventLog(SysUtils.DefaultEventSourceIdentifier, $"Failed to complete application task {this.TaskInfo.TaskID}.", ex);

				// We can't pass along the results.
				sourceCanceled = true;
			}
			finally
			{
				// Cancel our source, in case something wants to see this (else it'll hang around forever).
				if (retryTriggered == false
					&& !this.taskSource.Task.IsCompleted)
				{
                    // When UpdateTaskState found the task changed elsewhere, the job takes the
                    // outside state as its result instead of Abort.
                    if(!this.TryToCompleteJobWithExternallyCompletedTask())
                    {
                        // The source must finish on every path, or anything awaiting AsyncTask
                        // would wait forever.
                        this.taskSource.SetResult(TaskProcessingJobResult.Abort);
                    }

					// Report this to ensure no-one's overlooking it.
					if (sourceCanceled == false)
					{
						// Reaching here means no branch completed the source, which points to a
						// gap in the result handling.
						var warningMessage = $"The job for application task \"{this.TaskInfo.TaskID}\" was never finalized.";
						if (this.Exception != null)
						{
							SysUtils.ReportErrorToEventLog(warningMessage, this.Exception);
						}
						else
						{
                            SysUtils.ReportErrorToEventLog(warningMessage);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Checks whether the task was completed externally.
		/// </summary>
		/// <returns>True, if the task is marked as having been completed.</returns>
		public bool WasCompletedExternally()
		{
			// Set only by CheckIfTaskCompletedExternally when a reload finds the task no longer
			// pending.
			return this.externallyCompletedTask != null;
		}

        /// <summary>
		/// Checks whether the task was already marked as completed, and if so,
		/// completes the job.
		/// </summary>
		/// <returns>true if the job completed.</returns>
		private bool TryToCompleteJobWithExternallyCompletedTask()
		{
			// Null means no outside state change was seen, so the caller falls back to Abort.
			if (this.externallyCompletedTask == null)
			{
				return false;
			}

			// Map the task state.
			TaskProcessingJobResult resultState;
			if (this.externallyCompletedTask.State == MFTaskState.MFTaskStateCancelled)
			{
				resultState = TaskProcessingJobResult.Cancel;
			}
			else if (this.externallyCompletedTask.State == MFTaskState.MFTaskStateCompleted)
			{
				resultState = TaskProcessingJobResult.Complete;
			}
			else if (this.externallyCompletedTask.State == MFTaskState.MFTaskStateFailed)
			{
				// An outside failure maps to Fail here, while a handler-requested failed state
				// maps to Fatal in TaskDone.
				resultState = TaskProcessingJobResult.Fail;
			}
			else if (this.externallyCompletedTask.State == MFTaskState.MFTaskStateUnknown)
			{
				resultState = TaskProcessingJobResult.Abort;
			}
			else
			{
				// A pending task is never stored as externally completed, so any other state here
				// is unexpected.
				throw new InvalidOperationException();
			}

			// Finalize the task.
			this.taskSource.SetResult(resultState);
			return true;
		}

		/// <summary>
		/// Tries to requeue the task if possible.
		/// </summary>
		/// <param name="failedStatus">The status that needs to be saved to the host task.</param>
		private void TryRequeue(TaskProcessingJobStatus failedStatus)
		{
			// Assign our own throw state.
			var requeueRequested = true;

			// Do we not even have a processor?
			if (this.TaskProcessor == null)
			{
				// Without a processor there is no requeue policy or delay, so the task is failed
				// instead.
				requeueRequested = false;
			}
			else
			{
				// If we're not allowed to requeue at all, don't do so.
				if (this.TaskProcessor.MaxRequeues >= 0 &&
					this.TaskProcessor.ParseDirective(this.TaskInfo).RequeueCount >= this.TaskProcessor.MaxRequeues)
				{
					// A negative MaxRequeues means no limit. For example, with MaxRequeues 3 a
					// task whose directive shows RequeueCount 3 is failed rather than requeued.
					requeueRequested = false;
				}
			}

			// If we're still to requeue, then do so.
			if (requeueRequested)
			{
				// The task is requeued while the directive's count is below the limit; Requeue
				// raises the count on the new task.
				this.Requeue(failedStatus);
			}
			else
			{
				// Record the failed state, in case it's necessary at any point.
				this.UpdateTaskState(MFTaskState.MFTaskStateFailed, failedStatus);

				// Pass the result back.
				this.taskSource.SetResult(TaskProcessingJobResult.Fail);
			}
		}

		/// <summary>
		/// Attempts to requeue the task.
		/// </summary>
		/// <param name="failedStatus">The status to use for the wrapper task.</param>
		private void Requeue(TaskProcessingJobStatus failedStatus)
		{
			// Got a directive to re-queue.
			var dir = this.TaskProcessor.ParseDirective(this.TaskInfo);

			// Update the requeue information.
			dir.RequeueCount++;
			// The new task carries a higher count and a link back, so the limit holds across the
			// whole chain of requeues.
			dir.RequeuedFrom = this.TaskInfo.TaskID;

			// Re-queue the task.
			this.QueueProcessor.TransactionRunner.Run(vault =>
			{
				// Add the display on the task in a delayed manner.
				var newTaskId = this.QueueProcessor.Manager.AddTask(vault, this.TaskInfo.QueueID, this.TaskInfo.TaskType, dir, DateTime.UtcNow.Add(this.TaskProcessor.RequeueDelay));

				// Record the failed state, in case it's necessary at any point.
				failedStatus.RequeuedToTask = newTaskId;
				// Adding the new task and failing the old one share one transaction, so a requeue
				// never leaves both pending or neither.
				this.UpdateTaskState(MFTaskState.MFTaskStateFailed, failedStatus, vault);

				// Pass the result back.
				this.taskSource.SetResult(TaskProcessingJobResult.Requeue);
			});
		}

		/// <summary>
		/// Attempts to retry the task.
		/// </summary>
		/// <param name="failedStatus">The status to use for the wrapper task.</param>
		/// <param name="ex">The exception that has caused the failure.</param>
		private bool TryRetry(TaskProcessingJobStatus failedStatus, Exception ex)
		{
			// Assign our own throw state.
			var retryPossible = true;

			// Do we not even have a processor?
			if (this.TaskProcessor == null)
			{
				// Without a processor there is no retry policy, so the job falls through to
				// TryRequeue.
				retryPossible = false;
			}
			else
			{
				// If we're not allowed to requeue at all, don't do so.
				if (this.TaskProcessor.MaxRetries >= 0)
				{
					// Check if we got a directive to retry.
					var dir = this.TaskProcessor.ParseDirective(this.TaskInfo);
					// Retries counts the in-process reruns of this job object. For example, with
					// MaxRetries 2 the third failure goes to TryRequeue; a negative MaxRetries
					// means no limit.
					if (this.Retries >= this.TaskProcessor.MaxRetries)
					{
						retryPossible = false;
					}
				}
			}

			// If we're still to retry, then do so.
			if (retryPossible)
			{
				// Save information about the last time we retried, if anything has gone on.
				failedStatus.RetryCount = ++this.Retries;
				// The failed status becomes the live status for the rerun, so it keeps the error
				// details while EndedAt is cleared to show the task is running again.
				failedStatus.LastRetryStarted = DateTime.UtcNow;
				failedStatus.EndedAt = null;

				// Get ready to restart the status.
				lock (this.statusLock)
				{
					// Let this thread run without updating the status for the time being.
					this.status = failedStatus;
				}

				// Reset the "processing complete" flag.
				lock (transLock)
				{
					// Let this thread run.
					this.processingComplete = false;
				}

				// Run the task to prepare our job to run.
				Task.Run(() => this.RunJob(ex), this.AbortJobToken)
					// When it's done, let our internal logic deal with it.
					.ContinueWith(this.TaskDone);

				// Returning true tells TaskDone that the next run's TaskDone will complete the
				// source.
				return true;
			}
			else
			{
				// Once retries are used up, the requeue policy decides between requeueing and
				// failing.
				this.TryRequeue(failedStatus);
				return false;
			}
		}

		/// <summary>
		/// Determines the job result to use for a given exception.
		/// </summary>
		/// <param name="exception">The exception to resolve behavior for.</param>
		public TaskProcessingJobResult ResolveExceptionBehavior(Exception exception)
		{
			// Check params.
			if (exception == null)
			{
				// TaskDone passes only unwrapped, non-null exceptions.
				throw new ArgumentNullException(nameof(exception));
			}

			// Our general behavior will be that we will fail gracefully.
			var defaultAction = TaskProcessingJobResult.Undefined;

			// Try the handler first.
			if (this.TaskProcessor != null)
			{
				// The most specific rule wins: task processor, then queue, then manager, with each
				// later one asked only while the result is still Undefined.
				defaultAction = this.TaskProcessor.ResolveExceptionBehavior(exception);
			}

			// If we don't have an action set, check with the queue.
			if (defaultAction == TaskProcessingJobResult.Undefined)
			{
				defaultAction = this.QueueProcessor.ResolveExceptionBehavior(exception);
			}

			// If we don't have an action set, check with the manager.
			if (defaultAction == TaskProcessingJobResult.Undefined)
			{
				defaultAction = this.QueueProcessor.Manager.ResolveExceptionBehavior(exception);
			}

			// Set to simply fail by default.
			if (defaultAction == TaskProcessingJobResult.Undefined)
			{
				// When nothing claims the exception, Fail sends it through TryRequeue in TaskDone.
				defaultAction = TaskProcessingJobResult.Fail;
			}

			return defaultAction;
		}

		/// <summary>
		/// Sets the status to failed.
		/// </summary>
		/// <param name="exception">The exception to set the status based on.</param>
		/// <returns>The status object we're to return.</returns>
		protected TaskProcessingJobStatus SetStatusFailed(Exception exception)
		{
			// Record that we're done.
			lock (this.transLock)
			{
				// Complain if there's been a problem.
				if (this.processingComplete)
				{
					// Completion is one-way; a second failure after commit or an earlier failure
					// is an error.
					throw new InvalidOperationException("Already completed.");
				}

				// Flag that we're done and we can no longer update the status.
				this.processingComplete = true;
			}

			// Lock down the status.
			lock (this.statusLock)
			{
				// Update the status stats.
				this.status.EndedAt = DateTime.UtcNow;
				this.status.ErrorMessage = exception.Message;
				this.status.StackTrace = exception.StackTrace;

				// Return the clone of the status.
				return this.status.Clone();
			}
		}

		/// <summary>
		/// Updates the task's state (error).
		/// </summary>
		/// <param name="state">The state.</param>
		/// <param name="status">The status.</param>
		/// <param name="vault">The vault to use, or null to default to the queue processor.</param>
		protected void UpdateTaskState(MFTaskState state, TaskProcessingJobStatus status, Vault vault = null)
		{
			// By default, use the queue processor.
			if (vault == null)
			{
				// Outside a transaction the queue processor's vault is used; Requeue passes its
				// transaction vault so both writes commit together.
				vault = this.QueueProcessor.Vault;
			}

			// Try to update the task.
			try
			{
				vault.ApplicationTaskOperations.UpdateTask(TaskInfo.TaskID, state, JsonConvert.SerializeObject(status));
			}
			catch (Exception ex)
			{
				// If we have a lock access error, then check if the task was completed.
				if (MFUtils.IsMFilesError(ex, "0x80070057"))
				{
					// Given this error, if the reload finds the task no longer pending, the job
					// aborts and a clearer exception is thrown before the rethrow.
					CheckIfTaskCompletedExternally();
				}

				// Re-throw the exception.
				throw;
			}
		}

		/// <summary>
		/// Checks if the task was completed externally.
		/// </summary>
		public void CheckIfTaskCompletedExternally()
		{
			// Reload the task to see if it's finished.
			var task = this.externallyCompletedTask ?? TaskHelper.GetTask(this.QueueProcessor.Vault, this.TaskInfo.TaskID);

			// If the task state was changed, we won't be able to finish this task, and we'd like to finish the job gracefully.
			if (task.State != MFTaskState.MFTaskStatePending)
			{
				// Store the externally updated task reference.
				this.externallyCompletedTask = task;

				// Initiate the abort of the job.
				this.abortSource.Cancel();

				// Then bail-out with an exception.
				throw new Exception("The task cannot be updated. " + string.Format(" Its state was externally changed to {0}.", task.State));
			}
		}

		/// <summary>
		/// Updates the job's status.
		/// </summary>
		protected void UpdateStatusImpl(int? percentComplete = null, string details = null, JObject data = null)
		{
			// Update the status.
			lock (this.statusLock)
			{
				// Each update replaces all three values; passing null clears a value instead of
				// keeping the previous one.
				this.status.PercentComplete = percentComplete;
				this.status.Details = details;
				this.status.Data = data;
				this.status.LastUpdatedAt = DateTime.UtcNow;
				this.status.ProcessorUpdates++;
			}
		}

		/// <summary>
		/// Gets the status of the job.
		/// </summary>
		public TaskProcessingJobStatus GetStatus()
		{
			// Callers get a copy so they never read the status while another thread is changing
			// it.
			lock (this.statusLock)
			{
				return this.status.Clone();
			}
		}

		/// <summary>
		/// If needed, saves progress to the application task.
		/// </summary>
		/// <returns>true if a save was triggered.</returns>
		public bool TrySaveProgress()
		{
			// Don't save progress if we're already complete or shutting down.
			TaskProcessingJobStatus status;
			Exception ex = null;
			bool success = false;

			// Holding transLock here means a progress save cannot overlap the start of a commit
			// transaction or a change to processingComplete.
			lock (this.transLock)
			{
				// If we're complete, don't bother with saving progress.
				if (this.processingComplete)
				{
					return false;
				}

				// Don't save if we're not saving progress.
				var updateInterval = this.TaskProcessor.ProgressUpdateInterval;
				// A zero interval turns progress saving off; otherwise saves are throttled. For
				// example, with a 10-second interval and the last save at 12:00:00, calls before
				// 12:00:10 return false.
				if (updateInterval == TimeSpan.Zero || DateTime.UtcNow < this.lastProgressUpdate + updateInterval)
				{
					return false;
				}

				// Grab hold of the latest status.
				lock (this.statusLock)
				{
					status = this.status.Clone();
				}

				// Unless our transaction is active, update the tas.
				if (this.transactionActive == false)
				{
					status.ServerUpdates++;
					status.LastSavedAt = DateTime.UtcNow;

					try
					{
						// Progress is written with the pending state so the task stays reserved
						// while it reports progress.
						this.UpdateTaskState(MFTaskState.MFTaskStatePending, status);
						success = true;
					}
					catch (Exception e)
					{
						// A failed save is reported through the TaskUpdateFailed event instead of
						// stopping the job.
						ex = e;
					}
				}

				// We've successfully shared our status, so this is the last time we'll trigger an event based on this information.
				this.lastProgressUpdate = DateTime.UtcNow;
			}

			// If we've updated it, record the save on our status.
			if (success)
			{
				lock (this.statusLock)
				{
					// The counters go onto the live status only after a save succeeds; the copy
					// changed above was used only for the saved payload.
					this.status.ServerUpdates++;
					this.status.LastSavedAt = DateTime.UtcNow;
				}
			}
			else
			{
				lock (this.statusLock)
				{
					// Without a save, the event carries a fresh copy so it reflects the latest
					// status.
					status = this.status.Clone();
				}
			}

			// Trigger an event when we've finished the save operations.
			this.OnProgressSaveTriggered(status);

			// Emit an event if appropriate.
			this.QueueProcessor.Manager.TriggerTaskEvent(new TaskManagerEventArgs(
				success ? TaskManagerEventType.TaskUpdated : (ex == null ? TaskManagerEventType.TaskUpdateSkipped : TaskManagerEventType.TaskUpdateFailed),
				new[] { this.TaskInfo.QueueID },
				this.TaskInfo.TaskType,
				new[] { this.TaskInfo.Clone() },
				null,
				status,
				null,
				ex,
				null,
				null,
				null));

			// Return whether we were successful.
			return success;
		}

		/// <summary>
		/// Triggers the reporting of an intermediate save.
		/// </summary>
		/// <param name="status">The current status.</param>
		protected virtual void OnProgressSaveTriggered(TaskProcessingJobStatus status)
		{
		}

		/// <summary>
		/// Commits the operations for marking the task completed inside a transaction, ensuring future calls to TrySaveProgress will fail.
		/// </summary>
		/// <param name="callback">An optional action to execute immediately before we update the status.</param>
		protected void CommitTaskCompletion(Action<Vault> callback)
		{
            // Raising this flag makes TrySaveProgress skip its vault write, so a pending-state
            // progress save cannot land during the final commit.
            lock (this.transLock)
            {
                this.transactionActive = true;
            }

            try
            {
                // Let the transaction die and complete the job.
                this.QueueProcessor.TransactionRunner.Run(transVault =>
                {
                    // Trigger the callback if needed
                    if (callback != null)
                    {
                        callback(transVault);
                    }

                    string finalStatus;
                    lock (this.statusLock)
                    {
                        // Update the status stats.
                        this.status.EndedAt = DateTime.UtcNow;
                        // Exception is null on a normal finish, which clears any error kept from
                        // an earlier failed try.
                        this.status.ErrorMessage = Exception?.Message;
                        this.status.StackTrace = Exception?.StackTrace;

                        finalStatus = JsonConvert.SerializeObject(this.status);
                    }

                    // The final state is written inside the same transaction as the callback's
                    // vault changes, so both commit or neither does.
                    transVault.ApplicationTaskOperations.UpdateTask(this.TaskInfo.TaskID, this.CommitTaskState, finalStatus);
                });

                // Nothing should call TrySaveProgress again.
                lock (this.transLock)
                {
                    // Let the thread run.
                    this.processingComplete = true;
                }
            }
            finally
            {
                // The flag is cleared even when the transaction throws, so the failure path can
                // still save.
                lock (this.transLock)
                {
                    // Let the thread run.
                    this.transactionActive = false;
                }
            }
        }
        #region Abort/Cancel tokens

		/// <summary>
		/// Whether we're shutting down.
		/// </summary>
		public bool IsJobAbortRequested => AbortJobToken.IsCancellationRequested;

		/// <summary>
		/// Checks if we need to shut down, and if so, throws an OperationCancelledException.
		/// </summary>
		public void ThrowIfJobAbortRequested()
		{
			if (this.IsJobAbortRequested)
			{
				// Handlers use this to stop early; TaskDone then resolves Abort and leaves the
				// task pending.
				throw new AppTaskException(TaskProcessingJobResult.Abort);
			}
		}

        /// <summary> Human-readable description of why we've got a cancellation request.</summary>
        public string CancellationMessage { get; private set; }
        
		/// <summary>
		/// Whether we've been asked to cancel the operation.
		/// </summary>
		public bool IsTaskCancellationRequested => CancelTaskToken.IsCancellationRequested;
		
		/// <summary>
		/// Checks if we need to shut down, and if so, throws a cancellation exception exception.
		/// </summary>
		public void ThrowIfTaskCancellationRequested()
		{
			if (this.IsTaskCancellationRequested)
			{
				// The cancellation reason passed to RequestTaskCancelation becomes the exception
				// message.
				throw new AppTaskException(TaskProcessingJobResult.Cancel, this.CancellationMessage);
			}
		}

		/// <summary>
		/// Sends a cancellation request for the job.
		/// </summary>
		/// <param name="reason">The reason for why this request is being issued.</param>
		public void RequestTaskCancelation(string reason = null)
		{
			// Do nothing if it's too late.
			if (this.processingComplete || this.cancelSource.IsCancellationRequested)
			{
				// Once processing is done or a cancel is already requested, further requests are
				// ignored and the first reason is kept.
				return;
			}

			// Set the reason.
			this.CancellationMessage = reason;

			// Cancel the task.
			this.cancelSource.Cancel();
		}

		#endregion
	}

	/// <summary>
	/// Represents the results of a job processing a batch of tasks.
	/// </summary>
	internal class TaskProcessingJob<TDirective> : TaskProcessingJob, ITaskProcessingJob<TDirective>
		where TDirective : TaskDirective
	{
		// The vault to use.
		private Vault userVault;

		// True if the client code has flagged the task as complete.
		private bool commitCalled = false;

		/// <summary>
		/// The processor in charge of this task.
		/// </summary>
		public new TaskProcessor<TDirective> TaskProcessor { get; }

		/// <summary>
		/// Constructs the processor.
		/// </summary>
		public TaskProcessingJob(TaskQueueProcessor queueProcessor, TaskProcessor<TDirective> taskProcessor, ApplicationTaskInfo taskInfo)
            : base(queueProcessor, taskProcessor, taskInfo)
		{
			// Validate arguments.
			if (taskProcessor == null) { throw new ArgumentNullException(nameof(taskProcessor)); }

			// This typed property hides the base one; both refer to the same processor passed to
			// the base constructor.
			this.TaskProcessor = taskProcessor;

			// Emit an event when we've completed running the client code.
			this.AsyncTask.ContinueWith(t => this.EmitJobCompletionEvents(t));
        }

        /// <summary>
        /// Starts the tasks inside an MFServerApplication thread, and completes the associated
        /// TaskCompletionSource once finished.
        /// </summary>
        protected override void RunJobImpl()
        {
            // Grab the vault so we can lock up in the meantime.
            var runVault = this.QueueProcessor.Vault;

            // Create our private fields for the task info and directive.
            this.userTaskInfo = this.TaskInfo.Clone();
            // A fresh clone and directive on each run, including retries, keeps handler edits from
            // one try out of the next.
            this.userDirective = TaskDirective.Parse<TDirective>(this.TaskInfo.TaskData);
            this.commitCalled = false;

            // Save the status to report the task as running.
            this.TrySaveProgress();

            // If we should be cancelling, break out immediately.
            this.ThrowIfJobAbortRequested();

            // What kind of transaction mode is allowed?
            if (this.TaskProcessor.TransactionMode == TransactionMode.Unsafe)
            {
                // Set the 'user' vault and run the process immediately.
                this.userVault = runVault;
                // In Unsafe mode the handler works on the plain vault with no surrounding
                // transaction, and completion is committed afterwards.
                this.TaskProcessor.Handler(this);

                // Commit will never be called since the user should have done it.
                this.CommitTaskCompletion(null);
            }
            else if (this.TaskProcessor.TransactionMode == TransactionMode.Hybrid)
            {
                // Set the 'user' vault and run the process immediately.
                this.userVault = runVault;
                // In Hybrid mode the handler must call Commit itself; returning without doing so
                // fails the task.
                this.TaskProcessor.Handler(this);

                // Make sure commit was called.
                this.AssertCommitWasCalled();
            }
            else
            {
                // In the default mode the handler runs inside the completion transaction, so its
                // vault changes and the final state commit together.
                this.CommitTaskCompletion(transVault =>
                {
                    // Set the 'user' vault and then process the handler.
                    this.userVault = transVault;
                    this.TaskProcessor.Handler(this);
                });
            }
        }

        /// <summary>
        /// Checks if commit was called before our job finished.
        /// </summary>
        private void AssertCommitWasCalled()
        {
            // If we don't have commit, then we're not hybrid enough, and need to bail out.
            if (this.commitCalled == false)
            {
                // Fatal marks the task failed with no retry or requeue.
                throw new AppTaskException(TaskProcessingJobResult.Fatal, "The task processor never called job.Commit().");
            }
        }

        /// <summary>
        /// Evaluates the result of the task job and triggers events followup if they're associated.
        /// </summary>
        /// <param name="task">The task created that would contain the final state of the job.</param>
        private void EmitJobCompletionEvents(Task<TaskProcessingJobResult> task)
		{
			// Create an event args instance if we're to emit events.
			var args = new TaskProcessingJobEventArgs
			{
				TaskInfo = this.TaskInfo.Clone(),
				Result = task.Result,
				Status = this.GetStatus()
			};

			// Pick an event ahead of time.
			if (task.Result == TaskProcessingJobResult.Complete)
			{
				// Trigger the event.
				Succeeded?.Invoke(this, args);

			}
			else
			{
				// Set the error if we need to, and trigger the event.
				args.Exception = Exception;
				// Every non-Complete result, including Abort and Requeue, raises Failed; Completed
				// always follows.
				Failed?.Invoke(this, args);
			}

			// Trigger the event.
			Completed?.Invoke(this, args);
		}
		
		/// <summary>
		/// Triggers the reporting of an intermediate save.
		/// </summary>
		/// <param name="status">The current status.</param>
		protected override void OnProgressSaveTriggered(TaskProcessingJobStatus status)
		{
			// Create an event args instance if we're to emit events.
			var args = new TaskProcessingJobEventArgs
			{
				TaskInfo = this.TaskInfo.Clone(),
				Status = status
			};

			// Trigger the event.
			this.SaveTriggered?.Invoke(this, args);
		}

		/// <summary>
		/// Occurs when the processor is about to try to commit, but before it does it.
		/// </summary>
		public event EventHandler<TaskProcessingJobEventArgs> SaveTriggered;

		/// <summary>
		/// Occurs when the processor has failed to complete the task.
		/// </summary>
		public event EventHandler<TaskProcessingJobEventArgs> Failed;

		/// <summary>
		/// Occurs when the processor has successfully completed the task.
		/// </summary>
		public event EventHandler<TaskProcessingJobEventArgs> Succeeded;

		/// <summary>
		/// Occurs when the processor has has completed its operations.
		/// </summary>
		public event EventHandler<TaskProcessingJobEventArgs> Completed;

		#region ITaskProcessingJob

		/// <summary>
		/// The user's desired task information.
		/// </summary>
		private ApplicationTaskInfo userTaskInfo;

		/// <summary>
		/// The user's directive.
		/// </summary>
		private TDirective userDirective;

		/// <summary>
		/// The vault.
		/// </summary>
		Vault ITaskProcessingJob<TDirective>.Vault => this.userVault;

		/// <summary>
		/// The transaction mode of this task.
		/// </summary>
		TransactionMode ITaskProcessingJob<TDirective>.TransactionMode => this.TaskProcessor.TransactionMode;

		/// <summary>
		/// The information about the task.
		/// </summary>
		ApplicationTaskInfo ITaskProcessingJob<TDirective>.TaskInfo => this.userTaskInfo;

		/// <summary>
		/// The directive for this task, which allows for further control.
		/// </summary>
		TDirective ITaskProcessingJob<TDirective>.Directive => this.userDirective;

		/// <summary>
		/// Updates the progress of the job.
		/// </summary>
		/// <param name="vaultOperations">The vault operations.</param>
		void ITaskProcessingJob<TDirective>.Commit(Action<Vault> vaultOperations)
		{
			// Did the user call this while in hybrid transaction mode?
			if (this.TaskProcessor.TransactionMode != TransactionMode.Hybrid)
			{
				// Other modes commit for the handler, so calling Commit there would commit twice.
				throw new AppTaskException(TaskProcessingJobResult.Fatal, 
					$"Commit can only be called for task handlers using {TransactionMode.Hybrid}.");
			}

			// Did we get valid vault operations?
			if (vaultOperations == null)
			{
				throw new AppTaskException(TaskProcessingJobResult.Fatal, 
					new ArgumentNullException(nameof(vaultOperations)));
			}

			// Did the user call this twice?
			if (this.commitCalled)
			{
				// The flag is set only after the checks pass, so a rejected call does not count as
				// a commit.
				throw new AppTaskException(TaskProcessingJobResult.Fatal,
					"Commit has already been called.");
			}
			this.commitCalled = true;

			// Perform commit
			this.CommitTaskCompletion(vaultOperations);
		}


		/// <summary>
		/// Executes a transaction for modifying information in the vault.
		/// </summary>
		/// <param name="vaultOperations">The vault operations we should run.</param>
		void ITaskProcessingJob<TDirective>.Transaction(System.Action<Vault> vaultOperations)
		{
			// Throw out if no dice.
			this.ThrowOnAbortOrCancelIfAllowed();

			// Run the code immediately.
			this.QueueProcessor.TransactionRunner.RunNested(this.userVault, vaultOperations);
		}

		/// <summary>
		/// Updates the progress of the job.
		/// </summary>
		/// <param name="percentComplete">The percent complete, or null.</param>
		/// <param name="details">Details of the status, or null.</param>
		/// <param name="data">Additional data to be reported, or null.</param>
		void ITaskProcessingJob<TDirective>.Update(int? percentComplete, string details, JObject data)
		{
			// Throw if we're in a bad way.
			this.ThrowOnAbortOrCancelIfAllowed();
			
			// Shoot off the update call itself.
			this.UpdateStatusImpl(percentComplete, details, data);
		}

		/// <summary>
		/// The flags in ThrowOnUpdateBehavior decide whether Update and Transaction calls stop on
		/// cancellation or abort; both are checked by default.
		/// </summary>
		private void ThrowOnAbortOrCancelIfAllowed()
		{
			// Check for a task cancellation.
			if (this.ThrowOnUpdateBehavior.HasFlag(JobThrowOnUpdateFlags.TaskCancel))
			{
				this.ThrowIfTaskCancellationRequested();
			}

			// Check for a job abort.
			if (this.ThrowOnUpdateBehavior.HasFlag(JobThrowOnUpdateFlags.JobAbort))
			{
				this.ThrowIfJobAbortRequested();
			}
		}

		#endregion
	}
}
