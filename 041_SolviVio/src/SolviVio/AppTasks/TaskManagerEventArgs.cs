using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Arguments for <see cref="TaskQueueManager.EventHappened"/>.
	/// </summary>
	public class TaskManagerEventArgs : EventArgs
	{
		/// <summary>
		/// The type of event.
		/// </summary>
		public TaskManagerEventType EventType { get; }

		/// <summary>
		/// When the event happened.
		/// </summary>
		public DateTime Time { get; } = DateTime.UtcNow;

		/// <summary>
		/// Exception related to the event.
		/// </summary>
		public Exception Exception { get; }

		/// <summary>
		/// Whether this is an exceptional message to create an event log entry.
		/// </summary>
		public bool LogException { get; set; }

		/// <summary>
		/// Relevant queues.
		/// </summary>
		public IReadOnlyList<string> Queues { get; }

		/// <summary>
		/// Relevant task type.
		/// </summary>
		public string TaskType { get; }

		/// <summary>
		/// Relevant application tasks.
		/// </summary>
		public IReadOnlyList<ApplicationTaskInfo> Tasks { get; }

		/// <summary>
		/// Relevant broadcasts.
		/// </summary>
		public IReadOnlyList<ApplicationBroadcastMessage> Broadcasts { get; }

		/// <summary>
		/// Relevant status.
		/// </summary>
		public TaskProcessingJobStatus JobStatus { get; }

		/// <summary>
		/// Relevant completion.
		/// </summary>
		public TaskProcessingJobResult? JobResult { get; }

		/// <summary>
		/// Related ids.
		/// </summary>
		public IReadOnlyList<string> Ids { get; }

		/// <summary>
		/// Whether the related event is transactional.
		/// </summary>
		public bool? Transactional { get; }

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public TaskManagerEventArgs(
			TaskManagerEventType type,
			IEnumerable<string> queues = null,
			string taskType = null,
			IEnumerable<ApplicationTaskInfo> tasks = null,
			IEnumerable<ApplicationBroadcastMessage> broadcasts = null,
			TaskProcessingJobStatus jobStatus = null,
			TaskProcessingJobResult? jobResult = null,
			Exception exception = null,
			bool? logException = null,
			IEnumerable<string> ids = null,
			bool? transactional = null
		)
		{
			// Only the event type is required; every other argument may be omitted, leaving its
			// property null.
			this.EventType = type;

			// The sequence is copied into a list at once, so later changes to the caller's
			// collection or a lazy query are not seen by handlers. An omitted list stays null
			// rather than empty.
			if (queues != null)
				this.Queues = queues.ToList().AsReadOnly();

			this.TaskType = taskType;

			if (tasks != null)
				this.Tasks = tasks.ToList().AsReadOnly();

			if (broadcasts != null)
				this.Broadcasts = broadcasts.ToList().AsReadOnly();

			this.JobStatus = jobStatus;
			this.JobResult = jobResult;
			this.Exception = exception;
			// When not given, logging follows whether an exception is attached: an event with an
			// exception is logged by default, one without is not.
			this.LogException = logException ?? (exception != null);

			if (ids != null)
				this.Ids = ids.ToList().AsReadOnly();

			this.Transactional = transactional;
		}
	}
}
