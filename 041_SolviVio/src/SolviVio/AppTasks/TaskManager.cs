using MFilesAPI;
using SolviVio.Common;
using SolviVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Keeps the application's task queues: registers them, adds tasks, sends broadcasts and
	/// polls the vault's queues for due tasks and new broadcasts, handing them to the queue processors.
	/// </summary>
	public class TaskManager
		: Stoppable
	{
		/// <summary>
		/// The ID of the manager (the application's namespace).
		/// </summary>
		public string Id { get; }

		/// <summary>
		/// The vault the queues are in.
		/// </summary>
		public Vault Vault { get; }

		/// <summary>
		/// The transaction runner that task completions are committed with.
		/// </summary>
		public IVaultTransactionRunner TransactionRunner { get; }

		/// <summary>
		/// The ID of this server.
		/// </summary>
		public string ServerId { get; }

		/// <summary>
		/// The name of this server.
		/// </summary>
		public string ServerName { get; }

		/// <summary>
		/// How often the queues are polled. Zero turns processing off.
		/// </summary>
		public TimeSpan ProcessingInterval { get; set; } = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Raised for every task, broadcast and queue event.
		/// </summary>
		public event EventHandler<TaskManagerEventArgs> TaskEvent;

		private readonly Dictionary<string, TaskQueueProcessor> queues = new Dictionary<string, TaskQueueProcessor>();
		private Task processingLoop;

		/// <summary>
		/// Creates a task manager.
		/// </summary>
		/// <param name="id">The manager's ID.</param>
		/// <param name="vault">The vault.</param>
		/// <param name="transactionRunner">The transaction runner.</param>
		public TaskManager(string id, Vault vault, IVaultTransactionRunner transactionRunner)
			: base(null, null)
		{
			this.Id = id;
			this.Vault = vault ?? throw new ArgumentNullException(nameof(vault));
			this.TransactionRunner = transactionRunner;
			var server = vault.GetVaultServerAttachments().GetCurrent();
			this.ServerId = server?.ServerID ?? Environment.MachineName;
			this.ServerName = server?.ServerName ?? Environment.MachineName;
		}

		/// <summary>
		/// True when the server supports application task queues (20.4.8954 or later).
		/// </summary>
		public static bool IsSupported(Vault vault)
		{
			return MFUtils.IsAtleast(vault.GetServerVersionOfVault(), 20, 4, 8954, 0);
		}

		#region Queues
		/// <summary>
		/// Registers a queue and opens it in the vault.
		/// </summary>
		public ITaskQueueProcessor RegisterQueue(string queueId, IEnumerable<Processor> processors, MFTaskQueueProcessingBehavior behavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent, TaskQueueSettings settings = null)
		{
			this.AssertNotShuttingDown();
			var queue = new TaskQueueProcessor(this, queueId, processors, behavior, settings);
			queue.UpdateSettings(settings);
			lock (this.queues)
			{
				if (this.queues.ContainsKey(queueId))
					throw new InvalidOperationException($"Task queue \"{queueId}\" is already registered.");
				this.queues.Add(queueId, queue);
			}
			this.TriggerQueueEvent(TaskManagerEventType.QueueRegistered, queueId);
			return queue;
		}

		/// <summary>
		/// The registered queue.
		/// </summary>
		public ITaskQueueProcessor GetQueue(string queueId)
		{
			lock (this.queues)
			{
				if (this.queues.TryGetValue(queueId, out var queue))
					return queue;
			}
			throw new KeyNotFoundException($"Task queue \"{queueId}\" is not registered.");
		}

		/// <summary>
		/// All registered queues.
		/// </summary>
		public ITaskQueueProcessor[] GetQueues()
		{
			lock (this.queues)
				return this.queues.Values.ToArray<ITaskQueueProcessor>();
		}

		/// <summary>
		/// The IDs of all registered queues.
		/// </summary>
		public string[] GetQueueIds()
		{
			lock (this.queues)
				return this.queues.Keys.ToArray();
		}

		/// <summary>
		/// True when the queue is registered.
		/// </summary>
		public bool IsQueueRegistered(string queueId)
		{
			lock (this.queues)
				return this.queues.ContainsKey(queueId);
		}

		/// <summary>
		/// Takes a queue out of the manager, so it is no longer polled here and can be registered
		/// again; its tasks stay in the vault. False when it was not registered.
		/// </summary>
		public bool UnregisterQueue(string queueId)
		{
			lock (this.queues)
			{
				if (!this.queues.Remove(queueId))
					return false;
			}
			this.TriggerQueueEvent(TaskManagerEventType.QueueDetached, queueId);
			return true;
		}

		/// <summary>
		/// The queue that broadcast processors use when they name none.
		/// </summary>
		public string GetDefaultBroadcastQueueId()
		{
			return new BroadcastProcessorAttribute("").QueueId;
		}
		#endregion Queues

		#region Tasks and broadcasts
		/// <summary>
		/// Adds a task to a queue; returns the task's ID.
		/// </summary>
		public string AddTask(Vault vault, string queueId, string taskType, TaskDirective directive = null, DateTime? activationTime = null)
		{
			directive = directive ?? new TaskDirective();
			if (string.IsNullOrEmpty(directive.GeneratedFromGuid))
				directive.GeneratedFromGuid = this.ServerId;
			if (string.IsNullOrEmpty(directive.GeneratedFromMachineName))
				directive.GeneratedFromMachineName = this.ServerName;
			var activation = (activationTime ?? DateTime.UtcNow).ToUniversalTime();
			var taskId = (vault ?? this.Vault).ApplicationTaskOperations.AddTask(queueId, taskType, directive.ToBytes(), new Timestamp { UtcValue = activation });
			this.TriggerTaskEvent(new TaskManagerEventArgs(TaskManagerEventType.TaskAdded, new[] { queueId }, taskType, ids: new[] { taskId }));
			return taskId;
		}

		/// <summary>
		/// Sends a broadcast to every server through the default broadcast queue.
		/// </summary>
		public void SendBroadcast(Vault vault, string broadcastType, BroadcastDirective directive = null)
		{
			this.SendBroadcast(vault, this.GetDefaultBroadcastQueueId(), broadcastType, directive);
		}

		/// <summary>
		/// Sends a broadcast to every server through a queue.
		/// </summary>
		public void SendBroadcast(Vault vault, string queueId, string broadcastType, BroadcastDirective directive = null)
		{
			directive = directive ?? new BroadcastDirective();
			if (string.IsNullOrEmpty(directive.GeneratedFromGuid))
				directive.GeneratedFromGuid = this.ServerId;
			if (string.IsNullOrEmpty(directive.GeneratedFromMachineName))
				directive.GeneratedFromMachineName = this.ServerName;
			var id = (vault ?? this.Vault).ApplicationTaskOperations.SendBroadcastMessage(queueId, broadcastType, directive.ToBytes());
			this.TriggerBroadcastEvent(new TaskManagerEventArgs(TaskManagerEventType.BroadcastSent, new[] { queueId }, broadcastType, ids: new[] { id }));
		}

		/// <summary>
		/// How the manager treats exceptions that neither the task processor nor the queue resolved.
		/// </summary>
		public TaskExceptionSettings ExceptionSettings { get; set; } = new TaskExceptionSettings();

		/// <summary>
		/// The manager-level exception behavior for an exception no processor or queue resolved.
		/// </summary>
		public TaskProcessingJobResult ResolveExceptionBehavior(Exception exception)
		{
			return this.ExceptionSettings?.ResolveBehavior(exception) ?? TaskProcessingJobResult.Undefined;
		}
		#endregion Tasks and broadcasts

		#region Processing
		/// <summary>
		/// Starts polling the queues every <see cref="ProcessingInterval"/>.
		/// </summary>
		public void StartProcessing()
		{
			this.AssertNotShuttingDown();
			if (this.processingLoop != null)
				return;
			this.TriggerQueueEvent(TaskManagerEventType.ProcessingStarted, null);
			this.processingLoop = Task.Run(async () =>
			{
				this.TriggerQueueEvent(TaskManagerEventType.ProcessLoopStarting, null);
				while (!this.IsShuttingDown)
				{
					try
					{
						this.Poll();
					}
					catch (Exception e)
					{
						// The loop goes on; the next round polls again.
						this.TriggerTaskEvent(new TaskManagerEventArgs(TaskManagerEventType.ProcessLoopFailed, exception: e));
					}
					try
					{
						await Task.Delay(this.ProcessingInterval, this.ShutdownToken);
					}
					catch (TaskCanceledException)
					{
						break;
					}
				}
				this.TriggerQueueEvent(TaskManagerEventType.ProcessingStopped, null);
			});
		}

		/// <summary>
		/// Polls every queue once: new broadcasts are processed and due tasks are handed to jobs.
		/// </summary>
		/// <param name="force">Poll regardless of the queues' poll intervals.</param>
		public void Poll(bool force = false)
		{
			foreach (TaskQueueProcessor queue in this.GetQueues())
			{
				if (queue.CanPollBroadcasts(out long lastBroadcastId, force))
				{
					try
					{
						var messages = this.Vault.ApplicationTaskOperations.ReceiveBroadcastMessages(queue.Id, lastBroadcastId);
						this.TriggerBroadcastEvent(new TaskManagerEventArgs(TaskManagerEventType.BroadcastsPolled, new[] { queue.Id }, broadcasts: messages));
						queue.ProcessBroadcasts(messages);
					}
					catch (Exception e)
					{
						this.TriggerBroadcastEvent(new TaskManagerEventArgs(TaskManagerEventType.BroadcastPollFailed, new[] { queue.Id }, exception: e));
					}
				}
				while (queue.CanPollTasks(force))
				{
					ApplicationTaskInfo task;
					try
					{
						task = this.Vault.ApplicationTaskOperations.ReserveNextTask(queue.Id);
					}
					catch (Exception e)
					{
						this.TriggerTaskEvent(new TaskManagerEventArgs(TaskManagerEventType.TaskPollFailed, new[] { queue.Id }, exception: e));
						break;
					}
					if (task != null)
						this.TriggerTaskEvent(new TaskManagerEventArgs(TaskManagerEventType.TasksPolled, new[] { queue.Id }, task.TaskType, new[] { task }));
					queue.SetTaskPollResults(task);
					if (task == null)
						break;
				}
			}
		}

		/// <summary>
		/// Stops the queues and waits for their jobs.
		/// </summary>
		protected override Task BeginShutdownAsync()
		{
			this.TriggerQueueEvent(TaskManagerEventType.Stopping, null);
			var waits = this.GetQueues().Cast<TaskQueueProcessor>().Select(q => q.ShutdownAsync()).ToList();
			if (this.processingLoop != null)
				waits.Add(this.processingLoop);
			return Task.WhenAll(waits).ContinueWith(t => this.TriggerQueueEvent(TaskManagerEventType.Shutdown, null));
		}
		#endregion Processing

		#region Events
		/// <summary>
		/// Raises a task event.
		/// </summary>
		public void TriggerTaskEvent(TaskManagerEventArgs args)
		{
			this.TaskEvent?.Invoke(this, args);
		}

		/// <summary>
		/// Raises a broadcast event.
		/// </summary>
		public void TriggerBroadcastEvent(TaskManagerEventArgs args)
		{
			this.TaskEvent?.Invoke(this, args);
		}

		/// <summary>
		/// Raises a queue event.
		/// </summary>
		public void TriggerQueueEvent(TaskManagerEventType type, string queueId)
		{
			this.TaskEvent?.Invoke(this, new TaskManagerEventArgs(type, queueId == null ? null : new[] { queueId }));
		}
		#endregion Events
	}
}
