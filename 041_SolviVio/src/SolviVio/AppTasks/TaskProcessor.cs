using System;
using System.Linq;
using System.Threading.Tasks;
using MFilesAPI;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Processes application tasks.
	/// </summary>
	public abstract class TaskProcessor : Processor
	{
		/// <summary>
		/// Handles a single job.
		/// </summary>
		public delegate void Handler<TDirective>(ITaskProcessingJob<TDirective> job) where TDirective : TaskDirective;

		/// <summary>
		/// Every job this processor runs is created by the subclass here.
		/// </summary>
		internal abstract TaskProcessingJob CreateJob(TaskQueueProcessor queueProcessor, ApplicationTaskInfo taskInfo);

		private TaskProcessorSettings settings;

		/// <summary>
		/// Mode to use for transactions.
		/// </summary>
		public TransactionMode TransactionMode { get; }

		/// <summary>
		/// Number of times to retry a task if job processing fails.
		/// </summary>
		public int MaxRetries => this.settings.MaxRetries;

		/// <summary>
		/// Number of times that a task can be requeued before it's considered finished for future processing.
		/// </summary>
		public int MaxRequeues => this.settings.MaxRequeues;

		/// <summary>
		/// How often or how many items processed to update the progress of processing.
		/// 
		/// If set to zero, automatic updates are not done, and progress are not cached. ReportProgress always updates the server.
		/// </summary>
		public TimeSpan ProgressUpdateInterval => this.settings.ProgressUpdateInterval;

		/// <summary>
		/// Number of minutes before restoring tasks from In Progress to Waiting. If set to zero, restore to Waiting is not performed.
		/// </summary>
		public int RestoreToWaitingTimeoutInMinutes => this.settings.RestoreToWaitingTimeoutInMinutes;

		/// <summary>
		/// How long to wait before requeuing a task if a recoverable error occurs.
		/// </summary>
		public TimeSpan RequeueDelay => this.settings.RequeueDelay;

		internal TaskProcessor(
			string type,
			TransactionMode transactionMode,
			TaskProcessorSettings settings = null
		) : base(type)
		{
			this.TransactionMode = transactionMode;
			// Settings are cloned in UpdateSettings, so later changes to the caller's object have
			// no effect.
			this.UpdateSettings(settings);
		}

		/// <summary>
		/// Gets the current task processor settings.
		/// </summary>
		/// <returns>Cloned settings.</returns>
		public TaskProcessorSettings GetSettings()
		{
			// Returns a copy, so changing it does not alter the processor until it is passed to
			// UpdateSettings.
			return this.settings?.Clone();
		}

		/// <summary>
		/// Updates the task processor settings.
		/// </summary>
		/// <param name="newSettings">New settings to store.</param>
		public void UpdateSettings(TaskProcessorSettings newSettings)
		{
			// Null input falls back to default settings. ExceptionSettings is always filled in, so
			// ResolveExceptionBehavior never meets a null settings object.
			var toStore = newSettings?.Clone() ?? new TaskProcessorSettings();
			if (toStore.ExceptionSettings == null)
				toStore.ExceptionSettings = new TaskExceptionSettings();
			// The whole object is replaced in one reference assignment, so readers see either the
			// old or the new settings, never a mix.
			this.settings = toStore;
		}

		/// <summary>
		/// Determines how an error should be handled based on processor exception settings.
		/// </summary>
		public TaskProcessingJobResult ResolveExceptionBehavior(Exception exception)
		{
			return this.settings.ExceptionSettings.ResolveBehavior(exception);
		}

		/// <summary>
		/// Parses the directive from a task
		/// </summary>
		public TaskDirective ParseDirective(ApplicationTaskInfo taskInfo)
		{
			return this.ParseDirectiveImpl(taskInfo);
		}

		/// <summary>
		/// Gets a task info instance for the specified application task.
		/// </summary>
		public TaskInfo GetTaskInfo(ApplicationTaskInfo appTaskInfo)
		{
			return this.GetTaskInfoImpl(appTaskInfo);
		}

		#region Processor Overrides

		protected abstract TaskDirective ParseDirectiveImpl(ApplicationTaskInfo taskInfo);
		protected abstract TaskInfo GetTaskInfoImpl(ApplicationTaskInfo appTaskInfo);

		#endregion
	}

	/// <summary>
	/// Processes tasks of type <typeparamref name="TDirective"/>.
	/// </summary>
	public sealed class TaskProcessor<TDirective> : TaskProcessor where TDirective : TaskDirective
	{
		/// <summary>
		/// Handler for processing tasks.
		/// </summary>
		public Handler<TDirective> Handler { get; }

		/// <summary>
		/// Creates a processor for tasks.
		/// </summary>
		/// <param name="type">Task type.</param>
		/// <param name="handler">Event to handle for each retrieved task.</param>
		/// <param name="transactionMode">How transactions are used. Defaults to <see cref="TransactionMode.Hybrid"/>.</param>
		/// <param name="settings">Task processor settings. Can be omitted to use default values.</param>
		public TaskProcessor(string type, Handler<TDirective> handler, TransactionMode transactionMode = TransactionMode.Hybrid, TaskProcessorSettings settings = null)
			: base(type, transactionMode, settings)
		{
			// The handler is required; the other arguments have defaults.
			if (handler == null)
				throw new ArgumentNullException(nameof(handler));
			this.Handler = handler;
		}

		/// <summary>
		/// Parses the directive from a task
		/// </summary>
		public new TDirective ParseDirective(ApplicationTaskInfo taskInfo)
		{
			return ParseDirectiveGeneric(taskInfo);
		}

		protected override TaskDirective ParseDirectiveImpl(ApplicationTaskInfo taskInfo)
		{
			return ParseDirectiveGeneric(taskInfo);
		}

		/// <summary>
		/// Parses the directive from a task
		/// </summary>
		private TDirective ParseDirectiveGeneric(ApplicationTaskInfo taskInfo)
		{
			try
			{
				return TaskDirective.Parse<TDirective>(taskInfo.TaskData);
			}
			catch (Exception ex)
			{
				// A directive that cannot be parsed is wrapped as Fatal, so ResolveBehavior
				// returns Fatal and the task is not retried.
				throw new AppTaskException(
					TaskProcessingJobResult.Fatal,
					"Failed to parse directive.",
					ex
				);
			}
		}

		internal override TaskProcessingJob CreateJob(TaskQueueProcessor queueProcessor, ApplicationTaskInfo taskInfo)
		{
			// The generic job is created from this processor, so the handler receives the typed
			// directive.
			return new TaskProcessingJob<TDirective>(queueProcessor, this, taskInfo);
		}

		/// <summary>
		/// Gets a task info instance for the specified application task.
		/// </summary>
		public new TaskInfo<TDirective> GetTaskInfo(ApplicationTaskInfo appTaskInfo)
		{
			return GetTaskInfoGeneric(appTaskInfo);
		}

		/// <summary>
		/// Gets a task info instance for the specified application task.
		/// </summary>
		protected override TaskInfo GetTaskInfoImpl(ApplicationTaskInfo appTaskInfo)
		{
			return GetTaskInfoGeneric(appTaskInfo);
		}

		/// <summary>
		/// Gets a task info instance for the specified application task.
		/// </summary>
		private TaskInfo<TDirective> GetTaskInfoGeneric(ApplicationTaskInfo appTaskInfo)
		{
			return new TaskInfo<TDirective>(appTaskInfo);
		}

		/// <summary>
		/// The type of directive that this queue processor can handle.
		/// </summary>
		public override Type GetDirectiveType()
		{
			return typeof(TDirective);
		}
	}
}
