using System.Runtime.Serialization;

namespace SolviVio.AppTasks
{
	/// <summary>
	/// Directive to execute when a task cancellation broadcast is found.
	/// </summary>
	[DataContract]
	public class TaskCancellationBroadcastDirective
		: BroadcastDirective
	{
        /// <summary>
        /// The ID of the task to cancel.
        /// </summary>
        [DataMember]
		public string TaskId { get; set; }
        /// <summary>
        /// Optional reason that job status will display when handling.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
		public string Reason { get; set; }
	}
}
