using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using SolviVio.Resources;
using MFilesAPI;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// A job processor base that processes jobs sequentially.
	/// </summary>
	public class SequentialTaskProcessor
		: TaskProcessorBase<AppTaskProcessorSettings>
	{
		private object activeJobLock { get; set; } = new object();

		/// <summary>
		/// Constructor for the job processor.
		/// </summary>
		/// <param name="settings">Settings for the processor.</param>
		/// <param name="token">Cancellation token for default cancellation.</param>
		public SequentialTaskProcessor(AppTaskProcessorSettings settings, CancellationToken token) : base(settings, token)
		{
			// Only one job may run at a time, so any other setting is rejected when the processor
			// is built.
			if (this.Settings.MaxConcurrentJobs != 1)
			{
				throw new ArgumentOutOfRangeException(nameof(this.Settings.MaxConcurrentJobs), TextResources.SequentialTaskProcessor_EnforceSingleJob);
			}
			this.ActiveJob = null;
		}
		
		/// <summary>
		/// The job that is currently active for this job processor.
		/// </summary>
		private TaskProcessorJob ActiveJob { get; set; }

		/// <summary>
		/// Processes a number of jobs. Depending on implementation this
		/// may be a sequential operation or parallel operation.
		/// </summary>
		/// <param name="vault"></param>
		/// <param name="tasks">Tasks to process.</param>
		/// <param name="cancellationToken">Cancellation token for cancellation during the processing.</param>
		public override void ProcessTasks(Vault vault, System.Collections.Generic.IEnumerable<ApplicationTask> tasks, CancellationToken cancellationToken)
		{
			// Check input.
			if (tasks == null)
			{
				throw new ArgumentNullException(nameof(tasks));
			}
			// The tasks are materialised once so that they are not enumerated several times below.
			var appTasksArr = tasks as ApplicationTask[] ?? tasks.ToArray();
			if (!appTasksArr.Any())
			{
				throw new Exception(TextResources.TaskProcessor_NoTasksPassed);
			}

			// Separate the tasks handling
			var broadcastTasks = appTasksArr
				.Where(bm => bm.IsBroadcastMessage)
				.OrderBy(bm => long.Parse(bm.Id));

			// Both queries are lazy and parse ids when enumerated, so a non-numeric id throws at
			// the first enumeration and not here.
			var applicationTasks = appTasksArr
				.Where(bm => !bm.IsBroadcastMessage)
				.OrderBy(bm => long.Parse(bm.Id));

			// Make sure we will not exceed the limit of enqueued tasks
			var applicationTasksCount = applicationTasks.Count();
			// With the limit of 1, a batch may hold only one ordinary task. Any number of
			// broadcast messages is allowed. For example, two ordinary tasks with a limit of 1
			// throw and report 1 as the excess.
			if (applicationTasksCount > this.Settings.MaxConcurrentJobs)
			{
				throw new Exception(
					string.Format(TextResources.AppTaskBatchProcessor_MaxJobsPerBatchExceeded,
					this.Settings.MaxConcurrentJobs, 
					applicationTasksCount - this.Settings.MaxConcurrentJobs));
			}


			// Process broadcast messages first
			foreach (var broadcastMessage in broadcastTasks)
			{
				// Each task runs to completion before the next one starts, because ProcessTask
				// waits on the job.
				this.ProcessTask(vault, broadcastMessage, cancellationToken);
			}

			// Proceed with the rest of the tasks
			foreach (var task in applicationTasks)
			{
				this.ProcessTask(vault, task, cancellationToken);
			}

			// Trigger polling to be sure the active job reference will not be lost
			if (this.Settings.PollTasksOnJobCompletion)
			{
				this.TriggerPolling();
			}
		}

		private TaskProcessorJob CreateTaskProcessorJob(Vault vault, ApplicationTask appTask, CancellationToken cancellationToken)
		{
			TaskProcessorJobHandler targetHandler = null;

			// Attempt to resolve the handler by task type if we have one in the settings.
			if (this.Settings.TaskHandlers.ContainsKey(appTask.Type))
			{
				// The handler is looked up again when the job is created, so both lookups must
				// return the same handler.
				targetHandler = this.Settings.TaskHandlers[appTask.Type];
			}

			// Fail if we did not resolve any.
			if (targetHandler == null)
			{
				throw new Exception(string.Format(TextResources.TaskProcessorFailedToResolveTaskProcessorJobHandler, appTask.Id, appTask.Type));
			}

			// Create a linked cancellation token that gets cancelled if either this token or the main
			// token gets cancelled.
			var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.Token, cancellationToken);

			// Create the job object.
			return new TaskProcessorJob(
				this.Settings.TaskHandlers[appTask.Type],
				vault,
				cancellationTokenSource.Token,
				appTask,
				this.Settings.QueueDef);
		}

		private void ProcessTask(Vault vault, ApplicationTask appTask, CancellationToken cancellationToken)
		{
			TaskProcessorJob job;

			// Attempt to create the job.
			try
			{
				job = this.CreateTaskProcessorJob(vault, appTask, cancellationToken);
			}
			catch (Exception e)
			{
				// In the case of failed job, report the error and update the task queue.
				e.ReportErrorToEventLog();
				// A task with no handler is written back as failed and does not stop the rest of
				// the batch.
				this.UpdateFailedJobInTaskQueue(appTask, string.Empty, e);
				return;
			}

			// Notify about the created job.
			this.OnJobCreated(new TaskProcessorJobArgs(job));


			// If auto-updates are enabled, update the task queue when the job state changes.
			// We're doing this already here to ensure that when the ProcessTasks method exits
			// the state has already been updated. This is due to the sequential nature of the
			// task processor and is not a typical use case (the flag defaults to off).
			if (this.Settings.EnableAutomaticTaskUpdates)
			{
				// The handlers are attached before ProcessJob starts the job, so no state change
				// can fire before they exist.
				job.ProcessingCompleted += (object sender, AsyncProcessingOperationArgs<ApplicationTask> op) =>
				{
					this.UpdateCompletedJobInTaskQueue(job, string.Empty);
				};
				job.CancellationRequested += (object sender, CancellableOperationArgs<ApplicationTask> op) =>
				{
					this.UpdateCancelledJobInTaskQueue(job, string.Empty);
				};
				job.ProcessingFailed += (object sender, FailedArgs<AsyncProcessingOperationArgs<ApplicationTask>> args) =>
				{
					this.UpdateFailedJobInTaskQueue(job, string.Empty, args.Exception);
				};
			}
			
			// Process the job while maintaining reference to the processing job.
			this.ProcessJob(job);
		}

		private void ProcessJob(TaskProcessorJob job)
		{
			// The job is published under the lock so that CanAcceptNewTasks, WaitAll and progress
			// updates see it.
			lock (this.activeJobLock)
			{
				// Mark the job as an active job.
				this.ActiveJob = job;
			}

			try
			{
				// Start processing the job.
				job.Process();

				// Wait for job to complete.
				if (job.Task != null)
				{
					// Blocking here is what makes the processing sequential. Wait wraps task
					// failures in an AggregateException, which is logged and rethrown.
					job.Task.Wait();
				}
			}
			// Report internal errors and throw.
			catch (Exception e)
			{
				e.ReportErrorToEventLog();
				throw;
			}
			// Remove from active job.
			finally
			{
				// The job is always cleared, even on failure, so that the processor can accept new
				// tasks again.
				lock (this.activeJobLock)
				{
					this.ActiveJob = null;
				}
			}
		}

		/// <summary>
		/// Provides a reference to active job handler and allows an update.
		/// </summary>
		/// <param name="activeJobHandler"></param>
		public void GetActiveJobReference(DataUpdater<TaskProcessorJob> activeJobHandler)
		{
			lock (this.activeJobLock)
			{
				// The handler may replace or clear the active job; it runs while the lock is held.
				this.ActiveJob = activeJobHandler(this.ActiveJob);
			}
		}
		
		/// <summary>
		/// Reports whether the job processor is ready for processing a new task.
		/// </summary>
		public override bool CanAcceptNewTasks()
		{
			if (!this.Settings.DisableAutomaticProgressUpdates)
			{
				// The progress refresh runs before the closed check, so it happens even when no
				// new tasks are allowed.
				this.UpdateProgressForActiveTasks();
			}
			// Return false right away if the job processor is closed.
			if (!this.AllowNewTaskRequests())
			{
				return false;
			}

			// In case we don't have active job then report the true.
			if (this.ActiveJob == null)
			{
				return true;
			}

			// Active job is present, do not report a new one.
			return false;
		}

		/// <summary>
		/// Waits for all the jobs to complete.
		/// </summary>
		public override void WaitAll()
		{
			// The task is captured under the lock but waited on outside it, so that ProcessJob can
			// still clear ActiveJob.
			Task activeTask = null;
			lock (this.activeJobLock)
			{
				if (this.ActiveJob != null)
				{
					activeTask = this.ActiveJob?.Task;
				}
			}
			// Wait throws OperationCanceledException if the processor token is cancelled first.
			activeTask?.Wait(this.Token);
		}

		public void UpdateProgressForActiveTasks()
		{
			lock (this.activeJobLock)
			{
				if (this.ActiveJob != null)
				{
					var updatedAppTask = new ApplicationTask[] { null };

					// Attempt to update progress.
					try
					{
						// Runs while the lock is held, so ProcessJob cannot clear the job partway
						// through the update.
						updatedAppTask = this.UpdateTasksInProgress(new ApplicationTask[] { this.ActiveJob.Data.Value }).ToArray();
					}
					catch
					{
						// In case of error, attempt to at least update progess of the task.
						updatedAppTask = new ApplicationTask[] { new ApplicationTask(TaskQueueAdministrator.GetTask(Settings.PermanentVault, this.ActiveJob.AppTaskId)) };
					}

					// If we did update, return the new value.
					if (updatedAppTask.Any())
					{
						// Update job with the new task info
						this.ActiveJob.Data.Value = updatedAppTask[0];
					}
				}
			}
		}
	}
}
