using System;
using MFilesAPI;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Arguments for event triggered before a task gets processed.
	/// </summary>
	public class TaskProcessingJobEventArgs
    {
		/// <summary>
		/// Info about the job.
		/// </summary>
		public ApplicationTaskInfo TaskInfo { get; set; }

		/// <summary>
		/// Processing result.
		/// </summary>
		public TaskProcessingJobResult? Result { get; set; }

		/// <summary>
		/// Processing status.
		/// </summary>
		public TaskProcessingJobStatus Status { get; set; }

		/// <summary>
		/// Any exception thrown when processing the task.
		/// </summary>
		public Exception Exception { get; set; }
    }
}
