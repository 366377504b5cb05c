using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MFilesAPI;
using SolviVio.Resources;

namespace SolviVio.Common.ApplicationTaskQueue
{
	/// <summary>
	/// The older task queue manager of the multi-server mode: opens the vault's queues for task
	/// processors, adds tasks and broadcasts, and polls the queues, handing due tasks and new
	/// broadcast messages to the processor of each queue.
	/// </summary>
	public class TaskQueueManager : IDisposable
	{
		/// <summary>
		/// What a queue hands to its processor.
		/// </summary>
		[Flags]
		public enum TaskType
		{
			/// <summary> Tasks added to the queue. </summary>
			ApplicationTasks = 1,
			/// <summary> Messages broadcast to every server. </summary>
			BroadcastMessages = 2,
			/// <summary> Both. </summary>
			All = ApplicationTasks | BroadcastMessages
		}

		private class OpenQueue
		{
			public string Id;
			public TaskType TaskType;
			public IApplicationTaskProcessor Processor;
			public long LastBroadcastId;
		}

		private readonly Dictionary<string, OpenQueue> queues = new Dictionary<string, OpenQueue>();
		private readonly CancellationTokenSource cancel = new CancellationTokenSource();
		private readonly Timer timer;

		/// <summary>
		/// Creates the manager of the vault's queues.
		/// </summary>
		/// <param name="vault">The vault.</param>
		/// <param name="pollingIntervalInSeconds">How often the queues are polled.</param>
		/// <param name="startPolling">Starts polling at once.</param>
		public TaskQueueManager(Vault vault, int pollingIntervalInSeconds, bool startPolling = true)
		{
			this.Vault = vault ?? throw new ArgumentNullException(nameof(vault));
			this.PollingInterval = TimeSpan.FromSeconds(pollingIntervalInSeconds);
			this.timer = new Timer(_ => this.TriggerPolling(), null, Timeout.Infinite, Timeout.Infinite);
			if (startPolling)
				this.timer.Change(this.PollingInterval, this.PollingInterval);
		}

		/// <summary> The vault. </summary>
		public Vault Vault { get; }

		/// <summary> How often the queues are polled. </summary>
		public TimeSpan PollingInterval { get; }

		/// <summary>
		/// Opens a queue and hands what it holds to the processor.
		/// </summary>
		public void OpenTaskQueue(string queueId, MFTaskQueueProcessingBehavior processingBehavior, TaskType taskType, IApplicationTaskProcessor taskProcessor, int maximumPollingIntervalInSeconds, string lastBroadcastId = "", bool throwIfAlreadyOpen = false)
		{
			lock (this.queues)
			{
				if (this.queues.ContainsKey(queueId) && throwIfAlreadyOpen)
					throw new InvalidOperationException(string.Format(TextResources.TaskQueueManager_QueueAlreadyExists, queueId));
				this.Vault.ApplicationTaskOperations.OpenTaskQueue(queueId, processingBehavior);
				long.TryParse(lastBroadcastId, out var last);
				this.queues[queueId] = new OpenQueue { Id = queueId, TaskType = taskType, Processor = taskProcessor, LastBroadcastId = last };
			}
		}

		/// <summary>
		/// Stops handing the queue's contents to its processor.
		/// </summary>
		public void DetachTaskQueue(string queueId)
		{
			lock (this.queues)
				this.queues.Remove(queueId);
		}

		/// <summary>
		/// Adds a task that becomes due at the activation time; returns its ID.
		/// </summary>
		public string AddScheduledTask(string queueId, string taskType, DateTime activationTimestamp, int restoreToWaitingTimeoutInMinutes, byte[] taskData, Vault vault = null)
		{
			return (vault ?? this.Vault).ApplicationTaskOperations.AddTask(queueId, taskType, taskData, new Timestamp { UtcValue = activationTimestamp.ToUniversalTime() });
		}

		/// <summary>
		/// Sends a message to every server that reads the queue.
		/// </summary>
		public void SendBroadcastMessage(string queueId, string messageType, byte[] data, Vault vault = null)
		{
			(vault ?? this.Vault).ApplicationTaskOperations.SendBroadcastMessage(queueId, messageType, data);
		}

		/// <summary>
		/// Updates a task's state and progress.
		/// </summary>
		public void UpdateTask(string taskId, MFTaskState state, string progress)
		{
			this.Vault.ApplicationTaskOperations.UpdateTask(taskId, state, progress);
		}

		/// <summary>
		/// The ID of the newest broadcast message of the queue, or "0" when there is none.
		/// </summary>
		public string GetLatestBroadcastMessageIdentifier(string queueId)
		{
			// A queue that is not open yet has no messages.
			if (this.Vault.ApplicationTaskOperations.GetTaskQueues().IndexOf(queueId) == -1)
				return "0";
			var messages = this.Vault.ApplicationTaskOperations.ReceiveBroadcastMessages(queueId, 0);
			return messages.Cast<ApplicationBroadcastMessage>().Select(m => long.Parse(m.BroadcastMessageID)).DefaultIfEmpty(0).Max().ToString();
		}

		/// <summary>
		/// Starts or stops polling the open queues at the polling interval; polling and event
		/// handling share the one timer here either way.
		/// </summary>
		public void EnableTaskPolling(bool enable, bool segregatePollingFromEventHandling = false)
		{
			if (enable)
				this.timer.Change(this.PollingInterval, this.PollingInterval);
			else
				this.timer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Polls every open queue now; false when polling has stopped.
		/// </summary>
		public bool TriggerPolling()
		{
			if (this.cancel.IsCancellationRequested)
				return false;
			OpenQueue[] open;
			lock (this.queues)
				open = this.queues.Values.ToArray();
			foreach (var queue in open)
			{
				try
				{
					this.Poll(queue);
				}
				catch (Exception e)
				{
					SysUtils.ReportErrorToEventLog(SysUtils.DefaultEventSourceIdentifier, string.Format(TextResources.TaskQueueManager_FailedToReserveTasksForProcessing, queue.Id), e);
				}
			}
			return true;
		}

		private void Poll(OpenQueue queue)
		{
			var tasks = new List<ApplicationTask>();
			if ((queue.TaskType & TaskType.BroadcastMessages) != 0)
			{
				foreach (ApplicationBroadcastMessage message in this.Vault.ApplicationTaskOperations.ReceiveBroadcastMessages(queue.Id, queue.LastBroadcastId))
				{
					tasks.Add(new ApplicationTask(message));
					queue.LastBroadcastId = Math.Max(queue.LastBroadcastId, long.Parse(message.BroadcastMessageID));
				}
			}
			if ((queue.TaskType & TaskType.ApplicationTasks) != 0 && queue.Processor.CanAcceptNewTasks())
			{
				var task = this.Vault.ApplicationTaskOperations.ReserveNextTask(queue.Id);
				if (task != null)
					tasks.Add(new ApplicationTask(task));
			}
			if (tasks.Count > 0)
				queue.Processor.ProcessTasks(this.Vault, tasks, this.cancel.Token);
		}

		/// <summary>
		/// Stops polling.
		/// </summary>
		public void Dispose()
		{
			this.cancel.Cancel();
			this.timer.Dispose();
		}
	}
}
