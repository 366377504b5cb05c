using System;
using System.Collections.Generic;
using MFilesAPI;
using SolviVio.Common.ApplicationTaskQueue;

namespace SolviVio.MultiserverMode
{
	/// <summary>
	/// Settings of a task processor: its queue, the handlers per task type and how it processes.
	/// </summary>
	public class AppTaskProcessorSettings
	{
		/// <summary> The vault the processor serves. </summary>
		public Vault PermanentVault { get; set; }

		/// <summary> The queue the processor reads. </summary>
		public TaskQueueDef QueueDef { get; set; }

		/// <summary> The manager the queue is opened with. </summary>
		public TaskQueueManager TaskQueueManager { get; set; }

		/// <summary> The handler of each task type. </summary>
		public Dictionary<string, TaskProcessorJobHandler> TaskHandlers { get; set; } = new Dictionary<string, TaskProcessorJobHandler>();

		/// <summary> How many jobs run at the same time. </summary>
		public int MaxConcurrentJobs { get; set; } = 1;

		/// <summary> Polls the queue again as soon as a job completes. </summary>
		public bool PollTasksOnJobCompletion { get; set; } = true;

		/// <summary> Marks tasks in progress, completed and failed in the queue. </summary>
		public bool EnableAutomaticTaskUpdates { get; set; } = true;

		/// <summary> Turns off the periodic progress updates of tasks in progress. </summary>
		public bool DisableAutomaticProgressUpdates { get; set; }

		/// <summary> The vault extension method that broadcast method calls are replayed through. </summary>
		public string VaultExtensionMethodProxyId { get; set; }

		/// <summary> Status information written with a task's updates. </summary>
		public Func<ApplicationTask, object> GetStatusInfo { get; set; }

		/// <summary> Trace information written with a task's updates while tracing is on. </summary>
		public Func<ApplicationTask, object> GetTraceInfo { get; set; }

		/// <summary> Whether tracing is on. </summary>
		public Func<bool> IsTraceLogEnabled { get; set; }

		/// <summary>
		/// Throws when a required setting is missing.
		/// </summary>
		public virtual void Validate()
		{
			if (this.PermanentVault == null)
				throw new ArgumentException("The vault is required.", nameof(this.PermanentVault));
			if (this.QueueDef == null || string.IsNullOrEmpty(this.QueueDef.Id))
				throw new ArgumentException("The queue is required.", nameof(this.QueueDef));
			if (this.TaskQueueManager == null)
				throw new ArgumentException("The task queue manager is required.", nameof(this.TaskQueueManager));
			if (this.TaskHandlers == null)
				throw new ArgumentException("The task handlers are required.", nameof(this.TaskHandlers));
			if (this.MaxConcurrentJobs < 1)
				throw new ArgumentOutOfRangeException(nameof(this.MaxConcurrentJobs), this.MaxConcurrentJobs, "At least one job must be allowed.");
		}
	}
}
