/*
 * TaskProcessorJobArgs exposes the job as a typed TaskProcessorJob alongside the base arguments.
 * TaskQueueDef holds the queue-opening values that RegisterTaskQueues passes to the queue manager
 * and that each job copies.
 */
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;

namespace SolviVio.MultiserverMode
{
	public class TaskProcessorJobArgs : AsyncProcessingOperationArgs<ApplicationTask>
	{
		public TaskProcessorJob Operation { get; private set; }
		public TaskProcessorJobArgs(TaskProcessorJob job) : base (job)
		{
			this.Operation = job;
		}
	}

	public class TaskQueueDef
	{
		public string Id { get; set; }
		public MFilesAPI.MFTaskQueueProcessingBehavior ProcessingBehavior { get; set; }
		public TaskQueueManager.TaskType TaskType { get; set; }
		public int MaximumPollingIntervalInSeconds { get; set; }
		public string LastBroadcastId { get; set; }
	}
}
