/*
 * Wraps one application task as a cancellable job that runs a handler against a vault. Each time
 * the job's Data.Value is set, a handler copies the task's fields into read-only AppTask*
 * properties, so they match the current task. Processing runs the handler on a task started with
 * the job's token. Failures go to the event log and the failure hook, and completion is always
 * raised. On completion, a broadcast with a higher numeric ID advances the job's own copy of
 * LastBroadcastId.
 */
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using MFilesAPI;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVio.MultiserverMode
{
	public class TaskProcessorJob : ApplicationTaskOperation, IDeepCloneable
	{

		public Vault Vault
		{
			get;
			set;
		}

		protected TaskQueueDef QueueDef
		{
			get;
			set;
		}

		protected TaskProcessorJobHandler TaskHandler { get; set; }
		public TaskProcessorJob(TaskProcessorJobHandler taskHandler, Vault vault, CancellationToken cancellationToken, ApplicationTask appTask, TaskQueueDef queueDef)
			: base(cancellationToken, appTask)
		{
			ThrowIfNull(taskHandler, nameof(taskHandler));
			ThrowIfNull(vault, nameof(vault));
			ThrowIfNull(queueDef, nameof(queueDef));

			this.TaskHandler = taskHandler;
			Vault = vault;
			// The queue definition is copied field by field, so the LastBroadcastId update in
			// OnProcessingCompleted changes only this job's copy, not the caller's object.
			QueueDef = new TaskQueueDef()
			{
				Id = queueDef.Id,
				LastBroadcastId = queueDef.LastBroadcastId,
				MaximumPollingIntervalInSeconds = queueDef.MaximumPollingIntervalInSeconds,
				ProcessingBehavior = queueDef.ProcessingBehavior,
				TaskType = queueDef.TaskType,
			};

			// Subscribing before the assignment makes the first Data.Value set fill the AppTask*
			// properties.
			Data.DataSet += CopyImmutableValuesFromAppTask;
			Data.Value = appTask;

		}

		/// <summary>
		/// Ensures the copied code will only run when the implemented class values are updated.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void CopyImmutableValuesFromAppTask(object sender, CloneContainerArgs<ApplicationTask> args)
		{
			var appTask = args.Data;
			AppTaskIsNull = appTask == null;
			// A null task resets every cached field to an empty or unknown value, and
			// AppTaskIsBroadcastMessage becomes null. Callers use that null to mean no task.
			if (AppTaskIsNull)
			{
				AppTaskId = string.Empty;
				AppTaskQueueId = string.Empty;
				AppTaskData = null;
				AppTaskState = MFTaskState.MFTaskStateUnknown;
				AppTaskType = string.Empty;
				AppTaskIsBroadcastMessage = null;
				AppTaskActivationTimestamp = null;
				AppTaskLatestActivityTimestamp = null;
				return;
			}

			AppTaskId = appTask.Id;
			AppTaskQueueId = appTask.QueueId;
			AppTaskData = appTask.Data;
			AppTaskState = appTask.State;
			AppTaskType = appTask.Type;
			AppTaskIsBroadcastMessage = appTask.IsBroadcastMessage;
			AppTaskActivationTimestamp = appTask.ActivationTimestamp.Clone();
			AppTaskLatestActivityTimestamp = appTask.LatestActivityTimestamp.Clone();
		}

		protected override Task AssignTaskForProcessing(AsyncProcessingOperationArgs<ApplicationTask> eventArgs)
		{
			// Because the token is passed to StartNew, a token already cancelled when scheduling
			// stops the delegate from running, so none of the started, failed or completed hooks
			// fire.
			return Task.Factory.StartNew(() =>
			{
				try
				{
					this.OnProcessingStarted(eventArgs);

					///Call the handler...
					this.TaskHandler.Invoke(this);

				}
				catch (Exception ex)
				{
					SysUtils.ReportErrorToEventLog(ex);
					this.OnProcessingFailed(eventArgs, ex);
				}
				finally
				{
					OnProcessingCompleted(eventArgs);
				}
			}, Token);
		}

		public override void OnProcessingCompleted(AsyncProcessingOperationArgs<ApplicationTask> args)
		{
			if (AppTaskIsBroadcastMessage != null)
			{
				//If the broadcast ID is bigger than the QueueDef.LastBroadcastId, it must be updated.
				if ((bool)AppTaskIsBroadcastMessage && long.TryParse(QueueDef.LastBroadcastId, out long queueDefLastBroadcastIdLong) && queueDefLastBroadcastIdLong < long.Parse(AppTaskId))
				{
					QueueDef.LastBroadcastId = AppTaskId;
				}
			}
			base.OnProcessingCompleted(args);
		}

		/// <summary>
		/// The new job shares the handler, vault and current task. Its token is linked to this
		/// job's token, so cancelling this job also cancels the clone.
		/// </summary>
		public object DeepClone()
		{
			return
				new TaskProcessorJob(
					TaskHandler,
					Vault,
					CancellationTokenSource.CreateLinkedTokenSource(Token).Token,
					Data.Value,
					QueueDef);
		}
		public bool? AppTaskIsBroadcastMessage { get; private set; }
		public string AppTaskQueueId { get; private set; }
		public string AppTaskId { get; private set; }
		public bool AppTaskIsNull { get; private set; }
		public byte[] AppTaskData { get; private set; }
		public MFTaskState AppTaskState { get; private set; }
		public string AppTaskType { get; private set; }
		public Timestamp AppTaskActivationTimestamp { get; private set; }
		public Timestamp AppTaskLatestActivityTimestamp { get; private set; }
	}
}
