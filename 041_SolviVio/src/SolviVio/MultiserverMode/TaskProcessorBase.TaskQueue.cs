/*
 * Connects a task processor to one vault task queue and keeps each task's record there in step
 * with work done on this server. The constructor validates the settings, records the current
 * server and opens the processor to new tasks. RegisterTaskQueues then opens the queue with this
 * object as processor. Task creation and broadcasts retry once after reopening the queue if it has
 * gone missing. The UpdateXxx methods check the task's live state in the vault, write the new
 * state with an update record tagged with this server's ID, then read the task back. The
 * TaskProcessorJob overloads also refresh the job's cached task.
 */
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using MFilesAPI;
using SolviVio.Resources;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolviVio.MultiserverMode
{
	public abstract partial class TaskProcessorBase<TSettings> : CancellableOperation<ApplicationTask>, IApplicationTaskProcessor
	where TSettings : AppTaskProcessorSettings
	{
		/// <summary>
		/// Compared with Exception.HResult in the Safe methods; a match is treated as the queue not
		/// existing and triggers one re-registration.
		/// </summary>
		public const int TaskQueueNotFound = unchecked((int)0x80040001);
		public abstract void ProcessTasks(Vault vault, IEnumerable<ApplicationTask> tasks, CancellationToken cancellationToken);
		public abstract bool CanAcceptNewTasks();
		public abstract void WaitAll();


		/// <summary>
		/// Information about the server associated with this node... mainly the Guid
		/// </summary>
		protected VaultServerAttachment CurrentServer { get; set; }

		/// <summary>
		/// Adds the built-in handler only when its ID is absent, so a handler already configured
		/// under that ID in the settings is kept.
		/// </summary>
		protected void InjectBuiltInHandlers()
		{
			//Built-in handler for internal vault extension calls on --other-- servers.
			if (!Settings.TaskHandlers.ContainsKey(BuiltInTaskHandlerIDs.VaultExtensionMethodCaller))
				Settings.TaskHandlers.Add(BuiltInTaskHandlerIDs.VaultExtensionMethodCaller, TaskHandler_VaultExtMethodCaller);
		}

		/// <summary>
		/// A counter, not a flag: each true adds one and each false takes one away. It starts at 0,
		/// and the constructor raises it to 1, so one false call stops new tasks.
		/// </summary>
		private int allowNewTaskRequestsCount = 0; //The constructor makes this true by default.
		/// <summary>
		/// Order matters: Settings must be set before InjectBuiltInHandlers reads
		/// Settings.TaskHandlers. AllowNewTaskRequests(true) raises the counter from 0 to 1, so the
		/// processor starts open to new tasks.
		/// </summary>
		protected TaskProcessorBase(TSettings settings, CancellationToken token)
			: base(token)
		{
			this.Settings = settings;
			settings.Validate();
			this.CurrentServer = settings.PermanentVault.GetVaultServerAttachments().GetCurrent();
			AllowNewTaskRequests(true);
			InjectBuiltInHandlers();
		}


		/// <summary>
		/// If true, this node is allowed to be assigned new tasks. If false, prevents any new tasks from being assigned. In-progress tasks will continue to run and complete.
		/// </summary>
		/// <returns></returns>
		public bool AllowNewTaskRequests() { return allowNewTaskRequestsCount > 0; }
		/// <summary>
		/// Sets whether this node is allowed to be assigned new tasks. If false, prevents any new tasks from being assigned. In-progress tasks will continue to run and complete.
		/// </summary>
		/// <returns></returns>
		public void AllowNewTaskRequests(bool allowNewRequests) { 
			// Interlocked keeps concurrent toggles from losing counts. Example: from 1, two false
			// calls give -1; a later single true gives 0, which still blocks new tasks until a
			// second true brings it back to 1.
			if (allowNewRequests) Interlocked.Increment(ref allowNewTaskRequestsCount); //Increments by one each time this is set to true
			else Interlocked.Decrement(ref allowNewTaskRequestsCount); //Decrements by one each time this is set to false.
		}

		protected internal TSettings Settings { get; private set; }

		/// <summary>
		/// When LastBroadcastId is null or empty, it is first set to the queue's latest broadcast
		/// identifier, so the opened queue starts from the newest broadcast rather than from none.
		/// The same QueueDef values are reused on each call, including the retries in the Safe
		/// methods.
		/// </summary>
		public void RegisterTaskQueues()
		{
			if (string.IsNullOrEmpty(this.Settings.QueueDef.LastBroadcastId))
			{
				this.Settings.QueueDef.LastBroadcastId = this.Settings.TaskQueueManager.GetLatestBroadcastMessageIdentifier(this.Settings.QueueDef.Id);
			}
			this.Settings.TaskQueueManager.OpenTaskQueue(this.Settings.QueueDef.Id,
														 this.Settings.QueueDef.ProcessingBehavior,
														 this.Settings.QueueDef.TaskType,
														 this,
														 this.Settings.QueueDef.MaximumPollingIntervalInSeconds,
														 this.Settings.QueueDef.LastBroadcastId);
		}

		/// <summary>
		/// TSettings is constrained to AppTaskProcessorSettings, so the cast only yields null when
		/// Settings is null; in that case nothing is detached.
		/// </summary>
		public void UnregisterTaskQueues()
		{
			(this.Settings as AppTaskProcessorSettings)?
				.TaskQueueManager.DetachTaskQueue(this.Settings.QueueDef.Id);
		}

		/// <summary>
		/// Rejects a vault with the same login session as the permanent vault, so the task is
		/// written through the caller's transaction and not outside it.
		/// </summary>
		public string CreateApplicationTaskSafeInTransaction(Vault transactionalVault, bool allowRetry, string taskQueue, string taskType, byte[] taskData = null, DateTime activationTimestamp = default, int restoreToWaitingTimeoutInMinutes = 1)
		{
			if(transactionalVault.LoginSessionID == this.Settings.PermanentVault.LoginSessionID)
			{
				throw new Exception(TextResources.TransactionalVaultReferenceRequired);
			}

			return CreateApplicationTaskSafe(allowRetry, taskQueue, taskType, taskData, activationTimestamp, restoreToWaitingTimeoutInMinutes, transactionalVault);
		}

		public string CreateApplicationTaskSafe(bool allowRetry, string taskQueue, string taskType, byte[] taskData = null, DateTime activationTimestamp = default, int restoreToWaitingTimeoutInMinutes = 1, Vault vault = null)
		{
			try
			{
				// A default activationTimestamp means "now": it is replaced with DateTime.UtcNow
				// before scheduling.
				return this.Settings.TaskQueueManager
					.AddScheduledTask(taskQueue, taskType, activationTimestamp == default ? DateTime.UtcNow : activationTimestamp, restoreToWaitingTimeoutInMinutes, taskData, vault);
			}
			catch (Exception ex)
			{
				// The recursive call passes allowRetry false, so there is at most one retry. A
				// second failure, or any other HResult, is rethrown unchanged.
				if (allowRetry && ex.HResult == TaskProcessorBase<TSettings>.TaskQueueNotFound)
				{
					//Try to recreate the missing task queue, the task queue
					RegisterTaskQueues();
					return CreateApplicationTaskSafe(false, taskQueue, taskType, taskData, activationTimestamp, restoreToWaitingTimeoutInMinutes, vault);
				}
				throw;
			}
		}
		/// <summary>
		/// Same session check as CreateApplicationTaskSafeInTransaction, so the broadcast is sent
		/// through the caller's transaction.
		/// </summary>
		public void SendBroadcastMessageSafeInTransaction(Vault transactionalVault, bool allowRetry, string taskQueue, string taskType, byte[] taskData = null)
		{
			if (transactionalVault.LoginSessionID == this.Settings.PermanentVault.LoginSessionID)
			{
				throw new Exception(TextResources.TransactionalVaultReferenceRequired);
			}

			SendBroadcastMessageSafe(allowRetry, taskQueue, taskType, taskData, transactionalVault);
		}

		public void SendBroadcastMessageSafe(bool allowRetry, string taskQueue, string taskType, byte[] taskData = null, Vault vault = null)
		{
			try
			{
				this.Settings.TaskQueueManager
					.SendBroadcastMessage(taskQueue, taskType, taskData, vault);
			}
			catch (Exception ex)
			{
				// Same single-retry rule as CreateApplicationTaskSafe: re-register the queue,
				// resend once with retries off, and return. Any other error is rethrown.
				if (allowRetry && ex.HResult == TaskProcessorBase<TSettings>.TaskQueueNotFound)
				{
					//Try to recreate the missing task queue, the task queue
					RegisterTaskQueues();
					SendBroadcastMessageSafe(false, taskQueue, taskType, taskData, vault);
					return;
				}
				throw;
			}
		}

		protected bool TriggerPolling()
		{
			return this.Settings.TaskQueueManager.TriggerPolling();
		}

		/// <summary>
		/// Each task is rewritten with its own current state and empty remarks, which refreshes its
		/// update record from this server. It is then re-read from the vault, so the result holds
		/// the stored versions, not the inputs.
		/// </summary>
		public IEnumerable<ApplicationTask> UpdateTasksInProgress(ApplicationTask[] tasks)
		{
			List<ApplicationTask> result = new List<ApplicationTask>();
			foreach (var appTask in tasks)
			{
				this.UpdateTaskInfo(appTask, appTask.State, string.Empty, true);

				var apptask = TaskQueueAdministrator.GetTask(this.Settings.PermanentVault, appTask.Id);

				result.Add(apptask.ToApplicationTask());
			}
			return result.ToArray();
		}

		protected object TryGetStatusInfo(ApplicationTask appTask)
		{
			object statusInfo = null;
			if (this.Settings.GetStatusInfo != null)
			{
				statusInfo = this.Settings.GetStatusInfo(appTask);
			}

			return statusInfo;
		}

		protected object TryGetTraceInfo(ApplicationTask appTask)
		{
			object traceInfo = null;
			// Trace info is gathered only when both delegates are set and IsTraceLogEnabled
			// returns true; otherwise null is stored in the update record.
			if (this.Settings.GetTraceInfo != null &&
				this.Settings.IsTraceLogEnabled != null &&
					this.Settings.IsTraceLogEnabled())
			{
				traceInfo = this.Settings.GetTraceInfo(appTask);
			}

			return traceInfo;
		}

		/// <summary>
		/// Progress, completion and failure updates are only written while the vault still holds
		/// the task as in progress. A task already finished or cancelled elsewhere is left alone.
		/// </summary>
		protected bool CanUpdateProgress(string appTaskId)
		{
			var appTask = TaskQueueAdministrator.GetTask(this.Settings.PermanentVault, appTaskId);
			return appTask != null && appTask.State == MFTaskState.MFTaskStateInProgress;
		}

		/// <summary>
		/// Cancellation is wider than progress updates: it is also allowed while the task is still
		/// waiting.
		/// </summary>
		public bool CanCancelTask(string appTaskId)
		{
			var appTask = TaskQueueAdministrator.GetTask(this.Settings.PermanentVault, appTaskId);
			return appTask != null &&
								(appTask.State == MFTaskState.MFTaskStateInProgress ||
								appTask.State == MFTaskState.MFTaskStateWaiting);
		}

		public ApplicationTask GetLatestTaskInfo(string id)
		{
			return TaskQueueAdministrator.GetTask(this.Settings.PermanentVault, id).ToApplicationTask();
		}

		public void UpdateTaskAsAssignedToProcessor(TaskProcessorJob job, bool appendRemarks = true)
		{
			// Cancellation is checked before any vault write. A null broadcast flag means the job
			// holds no task, so null tasks and broadcast messages are skipped alike.
			job.ThrowIfCancellationRequested();
			if (job.AppTaskIsBroadcastMessage == null || (bool)job.AppTaskIsBroadcastMessage == true)
				return;

			this.UpdateTaskInfo(job, MFTaskState.MFTaskStateInProgress, string.Format(TextResources.AppTaskInProgress, job.AppTaskId, this.CurrentServer.ServerID, DateTime.UtcNow.FormatDateTime()), appendRemarks);
		}

		public virtual ApplicationTask UpdateTaskInfo(ApplicationTask appTask, MFTaskState taskState, string remarks, bool appendRemarks)
		{
			if (appTask == null)
				return null;

			if (appTask.IsBroadcastMessage)
				return appTask;

			// When asked to mark a task in progress that the vault no longer holds as in progress,
			// nothing is written. The vault's current copy is returned, so the stored state is not
			// overwritten.
			if (taskState == MFTaskState.MFTaskStateInProgress && !this.CanUpdateProgress(appTask.Id))
				return TaskQueueAdministrator.GetTask(this.Settings.PermanentVault, appTask.Id).ToApplicationTask();

			// The update record is built from this server's ID and the task. Trace and status info
			// are attached before the remarks are set and the record is written as JSON.
			var updateInfo = AppTaskUpdateInfo.From(this.CurrentServer.ServerID, appTask, true);

			updateInfo.TraceInfo = this.TryGetTraceInfo(appTask);
			updateInfo.StatusInfo = this.TryGetStatusInfo(appTask); ;

			updateInfo.SetRemarks(remarks, appendRemarks);

			this.Settings.TaskQueueManager.UpdateTask(appTask.Id,
				taskState,
				updateInfo.ToJson());

			return TaskQueueAdministrator.GetTask(this.Settings.PermanentVault, appTask.Id).ToApplicationTask();
		}


		/// <summary>
		/// General method to update this server's job onto the appTask, using the <see cref="FailureInfo"/>.
		/// 
		/// </summary>
		/// <param name="appTask"></param>
		/// <param name="processingTargetIdentifiers"></param>
		/// <param name="ex"></param>
		/// <param name="remarks"></param>
		/// <param name="appendRemarks"></param>
		public void UpdateFailedJobInTaskQueue(ApplicationTask appTask, string processingTargetIdentifiers, Exception ex,
			string remarks = null, bool appendRemarks = true)
		{
			if (appTask == null)
				return;
			if (appTask.IsBroadcastMessage)
				return;
			if (!this.CanUpdateProgress(appTask.Id))
				return;

			// The failure record is built only when an exception is given; with ex null,
			// FailureInfo is stored as null. The end time reuses the record's last-updated time.
			var updateInfo = AppTaskUpdateInfo.From(this.CurrentServer.ServerID, appTask, true);

			FailureInfo failureInfo = null;
			if (ex != null)
				failureInfo = FailureInfo.From(ex, remarks);

			updateInfo.TraceInfo = this.TryGetTraceInfo(appTask);
			updateInfo.StatusInfo = this.TryGetStatusInfo(appTask);

			updateInfo.ProcessingTargets = processingTargetIdentifiers;

			updateInfo.TaskState = MFTaskState.MFTaskStateFailed;
			updateInfo.EndedAtUtc = updateInfo.LastUpdatedAtUtc;
			updateInfo.FailureInfo = failureInfo;
			// The standard failure remark, stamped with the last-updated time, uses the caller's
			// appendRemarks. The caller's own remarks, when not empty, are then always appended
			// after it.
			updateInfo.SetRemarks(string.Format(TextResources.TaskProcessor_UpdateTaskAsFailedInTaskQueue, updateInfo.LastUpdatedAtUtc.FormatDateTime()),
				appendRemarks);

			if (remarks != null && !string.IsNullOrEmpty(remarks))
			{
				updateInfo.SetRemarks(remarks, true);
			}


			this.Settings.TaskQueueManager.UpdateTask(appTask.Id,
				MFTaskState.MFTaskStateFailed,
				updateInfo.ToJson());
		}

		/// <summary>
		/// General method to update this server's job onto the appTask, registering it as completed.
		/// </summary>
		/// <param name="appTask"></param>
		/// <param name="processingTargetIdentifiers"></param>
		/// <param name="remarks"></param>
		/// <param name="appendRemarks"></param>
		public void UpdateCompletedJobInTaskQueue(ApplicationTask appTask, string processingTargetIdentifiers,
			string remarks = null, bool appendRemarks = true)
		{
			if (appTask == null)
				return;
			if (appTask.IsBroadcastMessage)
				return;
			if (!this.CanUpdateProgress(appTask.Id))
				return;

			var updateInfo = AppTaskUpdateInfo.From(this.CurrentServer.ServerID, appTask, true);

			updateInfo.TraceInfo = this.TryGetTraceInfo(appTask);
			updateInfo.StatusInfo = this.TryGetStatusInfo(appTask);

			updateInfo.ProcessingTargets = processingTargetIdentifiers;

			updateInfo.TaskState = MFTaskState.MFTaskStateCompleted;
			// Completion forces PercentComplete to 100 and stamps the end time with the
			// last-updated time. Remarks follow the same order as the failed case.
			updateInfo.PercentComplete = 100;
			updateInfo.EndedAtUtc = updateInfo.LastUpdatedAtUtc;
			updateInfo.SetRemarks(string.Format(TextResources.TaskProcessor_UpdateTaskAsCompletedInTaskQueue, updateInfo.LastUpdatedAtUtc.FormatDateTime()),
				appendRemarks);
			if (remarks != null && !string.IsNullOrEmpty(remarks))
			{
				updateInfo.SetRemarks(remarks, true);
			}

			this.Settings.TaskQueueManager.UpdateTask(appTask.Id,
				MFTaskState.MFTaskStateCompleted,
				updateInfo.ToJson());
		}

		public void UpdateCancelledJobInTaskQueue(ApplicationTask appTask, string processingTargetIdentifiers,
			string remarks = null, bool appendRemarks = true)
		{
			if (appTask == null)
				return;
			if (appTask.IsBroadcastMessage)
				return;
			// Uses CanCancelTask, so a task still waiting can be marked cancelled as well as one
			// in progress.
			if (!this.CanCancelTask(appTask.Id))
				return;

			var updateInfo = AppTaskUpdateInfo.From(this.CurrentServer.ServerID, appTask, true);

			updateInfo.TraceInfo = this.TryGetTraceInfo(appTask);
			updateInfo.StatusInfo = this.TryGetStatusInfo(appTask);

			updateInfo.ProcessingTargets = processingTargetIdentifiers;

			updateInfo.TaskState = MFTaskState.MFTaskStateCanceled;
			updateInfo.EndedAtUtc = updateInfo.LastUpdatedAtUtc;
			// Here the roles of appendRemarks are swapped against the failed and completed cases.
			// The standard cancel remark is always appended, and the caller's remarks use
			// appendRemarks.
			updateInfo.SetRemarks(string.Format(TextResources.TaskProcessor_UpdateTaskAsCanceledInTaskQueue, updateInfo.LastUpdatedAtUtc.FormatDateTime()),
				true);

			if (remarks != null && !string.IsNullOrEmpty(remarks))
			{
				updateInfo.SetRemarks(remarks, appendRemarks);
			}

			this.Settings.TaskQueueManager.UpdateTask(appTask.Id,
				MFTaskState.MFTaskStateCanceled,
				updateInfo.ToJson());
		}

		public void UpdateTaskInfo(TaskProcessorJob job, MFTaskState taskState, string remarks, bool appendRemarks)
		{
			var appTask = job.Data.Value;
			if (appTask == null)
				return;

			if (appTask.IsBroadcastMessage)
				return;

			// After the write, job.Data.Value is replaced with the vault's latest copy. In
			// TaskProcessorJob this assignment raises DataSet, which refreshes the job's AppTask*
			// properties.
			UpdateTaskInfo(job.Data.Value, taskState, remarks, appendRemarks);

			job.Data.Value = this.GetLatestTaskInfo(job.AppTaskId);
		}


		public void UpdateFailedJobInTaskQueue(TaskProcessorJob job, string processingTargetIdentifiers, Exception ex, string remarks = null, bool appendRemarks = true)
		{
			var appTask = job.Data.Value;
			if (appTask == null)
				return;

			if (appTask.IsBroadcastMessage)
				return;

			// Same pattern as the UpdateTaskInfo overload: skip null or broadcast tasks, write,
			// then reload job.Data.Value from the vault.
			UpdateFailedJobInTaskQueue(job.Data.Value, processingTargetIdentifiers, ex, remarks, appendRemarks);

			job.Data.Value = this.GetLatestTaskInfo(job.AppTaskId);
		}

		public void UpdateCompletedJobInTaskQueue(TaskProcessorJob job, string processingTargetIdentifiers,
			string remarks = null, bool appendRemarks = true)
		{
			var appTask = job.Data.Value;
			if (appTask == null)
				return;

			if (appTask.IsBroadcastMessage)
				return;

			UpdateCompletedJobInTaskQueue(job.Data.Value, processingTargetIdentifiers, remarks, appendRemarks);

			job.Data.Value = this.GetLatestTaskInfo(job.AppTaskId);
		}

		public void UpdateCancelledJobInTaskQueue(TaskProcessorJob job, string processingTargetIdentifiers, string remarks = null, bool appendRemarks = true)
		{
			var appTask = job.Data.Value;
			if (appTask == null)
				return;

			if (appTask.IsBroadcastMessage)
				return;

			UpdateCancelledJobInTaskQueue(job.Data.Value, processingTargetIdentifiers, remarks, appendRemarks);

			job.Data.Value = this.GetLatestTaskInfo(job.AppTaskId);
		}

		public event EventHandler<TaskProcessorJobArgs> JobCreated;

		/// <summary>
		/// The null-conditional invoke makes this a no-op when nothing is subscribed to JobCreated.
		/// </summary>
		protected virtual void OnJobCreated(TaskProcessorJobArgs args)
		{
			this.JobCreated?.Invoke(this, args);
		}
	}
}
