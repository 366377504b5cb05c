using MFilesAPI;
using SolviVio.Core;
using SolviVio.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Tracker for a task queue.
    /// </summary>
	internal sealed class TaskQueueProcessor
		: Stoppable
		, ITaskQueueProcessor
	{
		#region Properties
		/// <summary>
		/// The ID of the queue.
		/// </summary>
		public string Id { get; }
		/// <summary>
		/// The task management information.
		/// </summary>
		public TaskManager Manager { get; }
		/// <summary>
		/// The vault the task queue is for.
		/// </summary>
		public MFilesAPI.Vault Vault => this.Manager.Vault;
		/// <summary>
		/// Transaction runner to use.
		/// </summary>
		public IVaultTransactionRunner TransactionRunner => this.Manager.TransactionRunner;

		/// <inheritdoc />
		public string ServerId => this.Manager.ServerId;

		/// <inheritdoc />
		public string ServerName => this.Manager.ServerName;
		#endregion Properties

		#region Constructor
		/// <summary>
		/// Creates a task queue tracker.
		/// </summary>
		/// <param name="manager">The task manager.</param>
		/// <param name="queueId">Queue ID.</param>
		/// <param name="processors">Task and broadcast processors.</param>
		/// <param name="behavior">Behavior.</param>
		/// <param name="settings">Processing settings.</param>
		/// <param name="maxLockWaitTime">Maximum lock wait time.</param>
		public TaskQueueProcessor
		(
			TaskManager manager,
			string queueId,
			IEnumerable<Processor> processors,
			MFTaskQueueProcessingBehavior behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent,
			TaskQueueSettings settings = null,
			TimeSpan? maxLockWaitTime = null
		) : base(null, maxLockWaitTime)
		{
			if (null == manager)
				throw new ArgumentNullException(nameof(manager));
			if (string.IsNullOrEmpty(queueId))
				throw new ArgumentNullException(nameof(queueId));
			// The limit is counted in UTF-16 chars, so a 257-character name throws even though a
			// 256-character one is accepted.
			if (queueId.Length > 256)
				throw new ArgumentOutOfRangeException(nameof(queueId), queueId, "Application Task queue names cannot exceed 256 characters.");

			if (null == processors)
				throw new ArgumentNullException(nameof(processors));

			var broadcastProcessors = new Dictionary<string, BroadcastProcessor>();
			var taskProcessors = new Dictionary<string, TaskProcessor>();
			foreach (var processor in processors)
			{
				if (processor is BroadcastProcessor broadcastProcessor)
					broadcastProcessors.Add(processor.Type, broadcastProcessor);
				else if (processor is TaskProcessor taskProcessor)
					taskProcessors.Add(processor.Type, taskProcessor);
				else
					throw new ArgumentException($"Unknown processor type: {processor.GetType()}");
			}
			// Processors are keyed by their Type; a duplicate type throws from Dictionary.Add, and
			// a list with neither kind of processor is rejected here.
			if (broadcastProcessors.Count == 0 && taskProcessors.Count == 0)
				throw new ArgumentException("No processors defined.");

			this.BroadcastProcessors = 
				new ReadOnlyDictionary<
					string,
					BroadcastProcessor
				>(broadcastProcessors);
			this.TaskProcessors = 
				new ReadOnlyDictionary<
					string,
					TaskProcessor
				>(taskProcessors);
			this.Id = queueId;
			this.Manager = manager;
			this.Behavior = behavior;
			// A null argument falls back to defaults here; unlike UpdateSettings, no sequential
			// clamp is applied, so a sequential queue keeps whatever MaxConcurrency it was given.
			this.settings = settings ?? new TaskQueueSettings();

			// Open the queue in the vault.
			this.Vault.ApplicationTaskOperations.OpenTaskQueue(this.Id, this.Behavior);
			// Set after OpenTaskQueue returns, so if opening the queue throws, no processor exists
			// and this value is never used.
			this.opened = DateTime.UtcNow;
		}
		#endregion Constructor

		#region Settings
		TaskQueueSettings settings = null;

		/// <summary>
		/// Returns a copy of the settings.
		/// </summary>
		/// <returns></returns>
		public TaskQueueSettings GetSettings() => this.settings?.Clone();

		/// <summary>
		/// Replaces the settings of this queue.
		/// </summary>
		/// <param name="newSettings"></param>
		public void UpdateSettings(TaskQueueSettings newSettings)
		{
			// The caller's object is cloned so later edits to it cannot change this queue's
			// settings; null means all defaults.
			var tmpSettings = newSettings?.Clone() ?? new TaskQueueSettings();

			// Ensure a default exception configuration is in place.
			if (null == tmpSettings.ExceptionSettings)
				tmpSettings.ExceptionSettings = new TaskExceptionSettings();

			// If the queue's behavior is sequential, ensure that the max concurrency is always at 1 or 0.
			if (this.Behavior == MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential)
			{
				// For a sequential queue, any value other than 0 or 1 (including -1, unlimited)
				// becomes 1; 0 stays and makes CanPollTasks always refuse.
				if (tmpSettings.MaxConcurrency != 0 && tmpSettings.MaxConcurrency != 1)
					tmpSettings.MaxConcurrency = 1;
			}
			// The field is swapped as a whole, so readers see either the old or the new settings,
			// never a half-built mix.
			this.settings = tmpSettings;
		}
		#endregion Settings

		#region Stoppable
		/// <summary>
		/// Handle the beginning of the shutdown.
		/// </summary>
		protected override Task BeginShutdownAsync()
		{
			this.EnterWriteLock();
			try
			{
				// Materialised lazily by WhenAll while still under the write lock, so no job can
				// be added or removed while the set is captured.
				IEnumerable<Task>
					taskWaiters = this.activeJobs.Values.Select(j => j.AsyncTask);
				// Includes an in-flight broadcast pass so shutdown also waits for
				// ProcessBroadcasts to finish its batches.
				if (null != this.broadcastTaskSource)
					taskWaiters = taskWaiters.Concat(new[] { this.broadcastTaskSource.Task });

				this.Manager.TriggerQueueEvent(TaskManagerEventType.QueueStopping, this.Id);

				return Task.WhenAll(taskWaiters);
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog(e);
				// On failure shutdown proceeds at once instead of waiting on jobs.
				return Task.FromResult(true);
			}
			finally
			{
				this.ExitWriteLock();
			}
		}
		#endregion Stoppable

		#region Tasks
		/// <summary>
		/// The last time tasks were polled for this queue.
		/// </summary>
		public DateTime LastTaskPoll
		{
			get
			{
				lock (this.taskPollLock)
					return this.lastTaskPoll;
			}
		}

		/// <inheritdoc />
		public TaskProcessor[] GetTaskProcessors()
			=> this.TaskProcessors.Values.ToArray();

		/// <inheritdoc />
		public TaskProcessor GetTaskProcessor(string taskType)
		{
			if (this.TaskProcessors.TryGetValue(taskType, out var processor))
				return processor;

			// Unknown types throw rather than returning null, so callers never get a missing
			// processor silently.
			throw new Exception($"Task processor \"{taskType}\" not defined for queue \"{this.Id}\".");
		}
		/// <summary>
		/// The queue behavior.
		/// </summary>
		public MFTaskQueueProcessingBehavior Behavior { get; }
		/// <summary>
		/// Task processor definition.
		/// </summary>
		public ReadOnlyDictionary<string, TaskProcessor> TaskProcessors { get; }
		/// <summary>
		/// The time that the queue was opened.
		/// </summary>
		readonly DateTime opened = DateTime.UtcNow;
		/// <summary>
		/// The tasks being processed currently.
		/// </summary>
		readonly Dictionary<string, TaskProcessingJob> activeJobs = new Dictionary<string, TaskProcessingJob>();
		/// <summary>
		/// The task ID for each active job.
		/// </summary>
		/// <returns></returns>
		public string[] GetActiveTaskIds()
		{
			this.EnterReadLock();
			try
			{
				return
					this.activeJobs.Values.Select(j => j.TaskInfo.TaskID).ToArray();
			}
			finally
			{
				this.ExitReadLock();
			}
		}
		private int GetActiveJobCount()
		{
			this.EnterReadLock();
			try
			{
				return this.activeJobs.Count;
			}
			finally
			{
				this.ExitReadLock();
			}
		}
		/// <summary>
		/// Checks if we can create a new task processing job.
		/// </summary>
		/// <param name="force">If true can poll regardless of next interval.</param>
		/// <returns>True if we can process another job.</returns>
		public bool CanPollTasks(bool force = false)
		{
			if (this.TaskProcessors.Count == 0)
				return false;
			if(this.IsShuttingDown)
				return false;

			// -1 means unlimited; 0 makes this always return false because the count is never
			// below 0.
			if (this.settings.MaxConcurrency != -1)
				if (this.GetActiveJobCount() >= this.settings.MaxConcurrency)
					return false;

			// Forcing skips only the interval checks; shutdown and the concurrency limit still
			// apply.
			if (force)
				return true;

			lock (this.taskPollLock)
			{
				if (this.taskReservedOnLastPoll)
					return true; // Try again straight after a reservation, so that we may have at most one reservation per poll.
				if (this.taskCompletedSinceLastPoll)
					return true; // Do an extra poll after we have completed a task to try to "steal" a new one.

				// lastTaskPoll starts at DateTime.MinValue, so the first call always polls; e.g.
				// with the 30s default, a poll at 12:00:00 allows the next from 12:00:30.
				if (DateTime.UtcNow >= this.lastTaskPoll + this.settings.TaskPollInterval)
					return true;
			}
			return false;
		}
		private readonly object taskPollLock = new object();
		private bool taskReservedOnLastPoll = false;
		private bool taskCompletedSinceLastPoll = false;
		private DateTime lastTaskPoll;
		/// <summary>
		/// Sets the task polling results (in case a task was reserved).
		/// </summary>
		/// <param name="taskInfo">Task info.</param>
		public void SetTaskPollResults(ApplicationTaskInfo taskInfo)
		{
			TaskProcessingJob job;
			lock (this.taskPollLock)
			{
				this.lastTaskPoll = DateTime.UtcNow;
				// A reservation makes the next CanPollTasks return true right away, so work is
				// drained one task per poll without waiting for the interval.
				this.taskReservedOnLastPoll = null != taskInfo;
				this.taskCompletedSinceLastPoll = false;
			}

			if (null == taskInfo)
				return;

			// A task with no registered processor still gets a plain job, so it is tracked and
			// finishes instead of staying reserved.
			if (this.TaskProcessors.TryGetValue(taskInfo.TaskType, out var processor))
				job = processor.CreateJob(this, taskInfo);
			else
				job = new TaskProcessingJob(this, taskInfo);

			// The continuation is attached before Start so a job that finishes at once still
			// reaches JobDone.
			job.AsyncTask.ContinueWith(t => this.JobDone(t, job));

			this.EnterWriteLock();
			try
			{
				// Added before Start, so JobDone always finds the job it removes.
				this.activeJobs[taskInfo.TaskID] = job;
			}
			finally
			{
				this.ExitWriteLock();
			}
			job.Start();
		}

		/// <summary>
		/// Handles a job finishing.
		/// </summary>
		/// <param name="job">Job</param>
		/// <param name="task">Job result task.</param>
		void JobDone(Task<TaskProcessingJobResult> task, TaskProcessingJob job)
		{
			this.EnterWriteLock();
			try
			{
				this.activeJobs.Remove(job.TaskInfo.TaskID);
			}
			finally
			{
				this.ExitWriteLock();
			}

			// Written outside taskPollLock, unlike the other poll flags.
			this.taskCompletedSinceLastPoll = true;
			this.Manager.TriggerTaskEvent(
				new TaskManagerEventArgs(
					TaskManagerEventType.TaskJobFinished,
					new[] { this.Id },
					tasks: new[] { job.TaskInfo },
					jobStatus: job.GetStatus(),
					jobResult: task.Result
				)
			);
		}

		/// <summary>
		/// Iterates through active jobs and saves their progress.
		/// </summary>
		public void SaveActiveTaskProgress()
		{
			TaskProcessingJob[] jobs;
			this.EnterReadLock();
			try
			{
				// Copied under the read lock so TrySaveProgress runs unlocked and cannot block job
				// start or completion.
				jobs = this.activeJobs.Values.ToArray();
			}
			finally
			{
				this.ExitReadLock();
			}
			foreach (var job in jobs)
				job.TrySaveProgress();
		}

		/// <summary>
		/// Tries to cancel an active task with a given ID.
		/// </summary>
		/// <param name="taskId">Task ID.</param>
		/// <param name="reason">Reason.</param>
		/// <returns></returns>
		public bool TryCancelActiveTask(string taskId, string reason = null)
		{
			this.EnterReadLock();
			try
			{
				if (this.activeJobs.TryGetValue(taskId, out var job))
				{
					// Only requests cancellation; the job stays in activeJobs until it finishes
					// and JobDone removes it.
					job.RequestTaskCancelation(reason);
					return true;
				}
			}
			finally
			{
				this.ExitReadLock();
			}
			return false;
		}
		#endregion Tasks
		#region Broadcasts
		readonly object broadcastPollLock = new object();
		readonly SortedDictionary<long, DateTime> processedBroadcasts =new SortedDictionary<long, DateTime>();
		long lastBroadcastId;
		DateTime lastBroadcastTime;
		/// <summary>
		/// The last time messages were polled for this queue.
		/// </summary>
		public DateTime LastBroadcastPoll
		{
			get
			{
				lock (this.broadcastPollLock)
					return this.lastBroadcastPoll;
			}
		}
		DateTime lastBroadcastPoll;
		TaskCompletionSource<bool> broadcastTaskSource;

		/// <inheritdoc />
		public BroadcastProcessor[] GetBroadcastProcessors()
			=> this.BroadcastProcessors.Values.ToArray();

		/// <inheritdoc />
		public BroadcastProcessor GetBroadcastProcessor(string broadcastType)
		{
			if (this.BroadcastProcessors.TryGetValue(broadcastType, out var processor))
				return processor;

			throw new Exception($"Broadcast processor \"{broadcastType}\" not defined for queue \"{this.Id}\".");
		}

		/// <summary>
		/// Message processor definition.
		/// </summary>
		public ReadOnlyDictionary<string, BroadcastProcessor> BroadcastProcessors { get; }

		/// <summary>
		/// Checks whether we should check for messages or not.
		/// </summary>
		/// <param name="lastBroadcastId">Last seen ID</param>
		/// <param name="force">Should force a poll.</param>
		/// <returns>True if we should check for messages.</returns>
		public bool CanPollBroadcasts(out long lastBroadcastId, bool force = false)
		{
			lastBroadcastId = 0;

			if (this.BroadcastProcessors.Count == 0)
				return false;
			if (this.IsShuttingDown)
				return false;
			// An interval of zero means poll on every call.
			if (!force && this.settings.BroadcastPollInterval != TimeSpan.Zero)
				lock (this.broadcastPollLock)
				{
					var nextPoll = this.lastBroadcastPoll.Add(this.settings.BroadcastPollInterval);
					if (!force && DateTime.UtcNow < nextPoll)
						return false;
				}

			// Wait at least two minutes until the next poll to make sure 
			// nothing was skipped because commit time was before start but read time was after.
			lock (this.broadcastPollLock)
			{
				// The dictionary is sorted by broadcast number, so the walk stops at the first
				// entry seen within the last 2 minutes; e.g. entries 5 (3 min ago) and 6 (1 min
				// ago) leave the resume point at 5.
				foreach (var kvp in this.processedBroadcasts)
				{
					if (kvp.Value >= DateTime.UtcNow.AddMinutes(-2))
						break;
					this.lastBroadcastId = kvp.Key;
				}
				// Zero until some broadcast is over 2 minutes old, so early polls ask for
				// everything from the start.
				lastBroadcastId = this.lastBroadcastId;
			}

			return true;
		}

		/// <summary>
		/// Sets the message polling results.
		/// </summary>
		/// <param name="messages">Messages.</param>
		public void ProcessBroadcasts(ApplicationBroadcastMessages messages)
		{
			lock (this.broadcastPollLock)
			{
				this.lastBroadcastPoll = DateTime.UtcNow;
				// Created before the shutdown check so BeginShutdownAsync always has a source that
				// gets completed in finally.
				this.broadcastTaskSource = new TaskCompletionSource<bool>();

				try
				{
					// Ignore messages if we are shut down.
					if (this.IsShuttingDown)
						return;

					foreach (ApplicationBroadcastMessage message in messages)
					{
						// Throws FormatException if the ID is not numeric, which skips the
						// remaining messages and batch processing.
						var sequentialBroadcastNumber = long.Parse(message.BroadcastMessageID);
						if (this.processedBroadcasts.ContainsKey(sequentialBroadcastNumber))
							continue; // Processed.
						if (this.BroadcastProcessors.TryGetValue(message.BroadcastType, out var processor))
						{
							// Add to processor next batch
							var time = processor.TryAddToNextBatch(this, message, this.opened);

							// Only recorded when the processor returns a time; otherwise the
							// message is offered again on the next poll.
							if (time.HasValue)
								this.processedBroadcasts.Add(sequentialBroadcastNumber, time.Value);
						}
					}
					// Process batches.
					foreach (var processor in this.BroadcastProcessors.Values)
						processor.ProcessBatch(this);

					// Cleanup.
					foreach (var kvp in this.processedBroadcasts.Keys.ToArray())
					{
						// Entries below the resume point are dropped; entries at or above it stay
						// so re-read messages are still skipped.
						if (kvp >= this.lastBroadcastId)
							break;
						this.processedBroadcasts.Remove(kvp);
					}
				}
				finally
				{
					this.broadcastTaskSource.SetResult(true);
				}
			}
		}
		#endregion Broadcasts

		/// <summary>
		/// Resolves the exception behavior.
		/// </summary>
		/// <param name="exception">Exception.</param>
		/// <returns>Processing result override.</returns>
		public TaskProcessingJobResult ResolveExceptionBehavior(Exception exception)
			=> this.settings.ExceptionSettings.ResolveBehavior(exception);
	}
}
