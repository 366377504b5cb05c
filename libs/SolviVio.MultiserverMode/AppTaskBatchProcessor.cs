using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using MFilesAPI;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// A task processor that starts the tasks of each batch it gets as concurrent jobs: broadcast
	/// messages first, one after another, then the application tasks side by side. At most
	/// <see cref="AppTaskBatchProcessorSettings.MaxConcurrentBatches"/> batches and
	/// <see cref="AppTaskProcessorSettings.MaxConcurrentJobs"/> jobs run at the same time.
	/// </summary>
	public class AppTaskBatchProcessor
		: TaskProcessorBase<AppTaskBatchProcessorSettings>
	{
		private readonly object activeJobsLock = new object();

		private readonly List<TaskProcessorJob> activeJobs = new List<TaskProcessorJob>();

		private int activeBatches;

		/// <summary>
		/// Builds the processor and opens its queue with the task queue manager, which hands it
		/// the queue's tasks from then on.
		/// </summary>
		public AppTaskBatchProcessor(AppTaskBatchProcessorSettings settings, CancellationToken token) : base(settings, token)
		{
			this.RegisterTaskQueues();
		}

		/// <summary>
		/// Starts the jobs of one batch and returns; the batch ends when all its jobs have ended.
		/// </summary>
		public override void ProcessTasks(Vault vault, IEnumerable<ApplicationTask> tasks, CancellationToken cancellationToken)
		{
			if (tasks == null)
				throw new ArgumentNullException(nameof(tasks));
			var appTasksArr = tasks as ApplicationTask[] ?? tasks.ToArray();
			if (!appTasksArr.Any())
				throw new Exception("No tasks were passed to the task processor.");

			var broadcastTasks = appTasksArr.Where(t => t.IsBroadcastMessage).OrderBy(t => long.Parse(t.Id)).ToList();
			var applicationTasks = appTasksArr.Where(t => !t.IsBroadcastMessage).OrderBy(t => long.Parse(t.Id)).ToList();

			if (applicationTasks.Count > this.Settings.MaxConcurrentJobs)
				throw new Exception($"App task batch processor max jobs per batch exceeded: {this.Settings.MaxConcurrentJobs}, {applicationTasks.Count - this.Settings.MaxConcurrentJobs}.");

			lock (this.activeJobsLock)
			{
				if (this.activeBatches >= this.Settings.MaxConcurrentBatches)
					throw new Exception("App task batch processor max batches already processing.");
				if (this.activeJobs.Count + applicationTasks.Count > this.Settings.MaxConcurrentJobs)
					throw new Exception("App task batch processor max tasks exceeded.");
				this.activeBatches++;
			}

			try
			{
				// Broadcast messages are handled in order before the tasks of the batch start.
				foreach (var broadcastMessage in broadcastTasks)
					this.StartJob(vault, broadcastMessage, cancellationToken)?.Wait();

				var jobTasks = applicationTasks
					.Select(t => this.StartJob(vault, t, cancellationToken))
					.Where(t => t != null)
					.ToArray();

				Task.WhenAll(jobTasks).ContinueWith(t => this.EndBatch());
			}
			catch
			{
				this.EndBatch();
				throw;
			}
		}

		private void EndBatch()
		{
			lock (this.activeJobsLock)
				this.activeBatches--;

			if (this.Settings.PollTasksOnJobCompletion)
				this.TriggerPolling();
		}

		/// <summary>
		/// Creates the task's job and starts it; returns the job's task, or null when no job could be made.
		/// </summary>
		private Task StartJob(Vault vault, ApplicationTask appTask, CancellationToken cancellationToken)
		{
			TaskProcessorJob job;
			try
			{
				if (!this.Settings.TaskHandlers.ContainsKey(appTask.Type))
					throw new Exception($"No task processor job handler for task {appTask.Id} of type {appTask.Type}.");
				var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.Token, cancellationToken);
				job = new TaskProcessorJob(this.Settings.TaskHandlers[appTask.Type], vault, cancellationTokenSource.Token, appTask, this.Settings.QueueDef);
			}
			catch (Exception e)
			{
				// A task without a job is written back as failed; the rest of the batch goes on.
				e.ReportErrorToEventLog();
				this.UpdateFailedJobInTaskQueue(appTask, string.Empty, e);
				return null;
			}

			this.OnJobCreated(new TaskProcessorJobArgs(job));

			if (this.Settings.EnableAutomaticTaskUpdates)
			{
				job.ProcessingCompleted += (sender, op) => this.UpdateCompletedJobInTaskQueue(job, string.Empty);
				job.CancellationRequested += (sender, op) => this.UpdateCancelledJobInTaskQueue(job, string.Empty);
				job.ProcessingFailed += (sender, args) => this.UpdateFailedJobInTaskQueue(job, string.Empty, args.Exception);
			}

			lock (this.activeJobsLock)
				this.activeJobs.Add(job);

			job.Process();

			var done = job.Task ?? Task.FromResult(0);
			return done.ContinueWith(t =>
			{
				lock (this.activeJobsLock)
					this.activeJobs.Remove(job);
			});
		}

		/// <summary>
		/// Reports whether another batch with at least one task may start.
		/// </summary>
		public override bool CanAcceptNewTasks()
		{
			if (!this.Settings.DisableAutomaticProgressUpdates)
				this.UpdateProgressForActiveTasks();
			if (!this.AllowNewTaskRequests())
				return false;
			lock (this.activeJobsLock)
				return this.activeBatches < this.Settings.MaxConcurrentBatches && this.activeJobs.Count < this.Settings.MaxConcurrentJobs;
		}

		/// <summary>
		/// Waits for all the jobs that are running to end.
		/// </summary>
		public override void WaitAll()
		{
			Task[] running;
			lock (this.activeJobsLock)
				running = this.activeJobs.Select(j => j.Task).Where(t => t != null).ToArray();
			Task.WaitAll(running, this.Token);
		}

		/// <summary>
		/// Writes the progress of the running jobs back to their tasks.
		/// </summary>
		private void UpdateProgressForActiveTasks()
		{
			lock (this.activeJobsLock)
			{
				if (this.activeJobs.Count == 0)
					return;
				try
				{
					var updated = this.UpdateTasksInProgress(this.activeJobs.Select(j => j.Data.Value).ToArray()).ToArray();
					for (var i = 0; i < updated.Length && i < this.activeJobs.Count; i++)
						this.activeJobs[i].Data.Value = updated[i];
				}
				catch (Exception e)
				{
					e.ReportErrorToEventLog();
				}
			}
		}
	}
}
