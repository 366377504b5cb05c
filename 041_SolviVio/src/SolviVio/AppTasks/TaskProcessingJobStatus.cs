using System;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Tracks the status and progress of a job.
    /// </summary>
    [DataContract]
    public class TaskProcessingJobStatus
    {
		/// <summary>
		/// Name of the server that processed or is processing the job.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string ServerName { get; set; }

		/// <summary>
		/// Guid of the server that processed or is processing the job.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string ServerGuid { get; set; }

		/// <summary>
		/// When the task was reserved.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public DateTime? ReservedAt { get; set; }

		/// <summary>
		/// Times the processor has updated these properties. Odd numbers indicate the processor is processing the job.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public int ProcessorUpdates { get; set; }

		/// <summary>
		/// Times the server has updated these properties. Used to determine progress.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public int ServerUpdates { get; set; }

		/// <summary>
		/// The last time when these properties were successfully synchronized.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public DateTime? LastSavedAt { get; set; }

		/// <summary>
		/// The last time when the server likely updated these properties.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public DateTime? LastUpdatedAt { get; set; }

		/// <summary>
		/// When a job ended.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public DateTime? EndedAt { get; set; }

		/// <summary>
		/// General progress.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public int? PercentComplete { get; set; }

		/// <summary>
		/// Processing detail.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string Details { get; set; }

		/// <summary>
		/// Additional data.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public JObject Data { get; set; }

		/// <summary>
		/// Last error message if processing failed.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Last stack trace if processing failed.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string StackTrace { get; set; }

		/// <summary>
		/// ID of the task to which this job was requeued into, if any.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public string RequeuedToTask { get; set; }

		/// <summary>
		/// How many times the processing of a job has been restarted.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public int? RetryCount { get; set; }
		
		/// <summary>
		/// The date/time when this task was last restarted.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public DateTime? LastRetryStarted { get; set; }

		/// <summary>
		/// Clones this status object.
		/// </summary>
		public TaskProcessingJobStatus Clone()
		{
			// Shallow copy: Data points to the same JObject, so changing it through the clone also
			// changes the original.
			return new TaskProcessingJobStatus
			{
				ServerName = this.ServerName,
				ServerGuid = this.ServerGuid,
				ReservedAt = this.ReservedAt,
				ProcessorUpdates = this.ProcessorUpdates,
				ServerUpdates = this.ServerUpdates,
				LastSavedAt = this.LastSavedAt,
				LastUpdatedAt = this.LastUpdatedAt,
				EndedAt = this.EndedAt,
				PercentComplete = this.PercentComplete,
				Details = this.Details,
				Data = this.Data,
				ErrorMessage = this.ErrorMessage,
				StackTrace = this.StackTrace,
				RequeuedToTask = this.RequeuedToTask,
				RetryCount = this.RetryCount,
				LastRetryStarted = this.LastRetryStarted
			};
		}
    }
}
