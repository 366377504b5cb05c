using System;

namespace SolviVio.AppTasks
{
	public class TaskQueueSettings
	{
		/// <summary>
		/// A deep copy of ExceptionSettings, so a clone can be edited without touching the source.
		/// </summary>
		public TaskQueueSettings Clone()
		{ 
			return new TaskQueueSettings()
			{
				MaxConcurrency = this.MaxConcurrency,
				BroadcastPollInterval = this.BroadcastPollInterval,
				TaskPollInterval = this.TaskPollInterval,
				ExceptionSettings = this.ExceptionSettings?.Clone()
			};
		}

		/// <summary>
		/// Max number of concurrent processing jobs.
		/// </summary>
		public int MaxConcurrency { get; set; } = 1;

		/// <summary>
		/// Interval to poll for new broadcasts to process.
		/// </summary>
		public TimeSpan BroadcastPollInterval { get; set; } = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Interval to poll at most for new tasks to process.
		/// </summary>
		public TimeSpan TaskPollInterval { get; set; } = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Settings for exception handling defaults.
		/// </summary>
		public TaskExceptionSettings ExceptionSettings { get; set; } = new TaskExceptionSettings();
	}

}
