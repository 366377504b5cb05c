namespace SolviVio.AppTasks
{
	/// <summary>
	/// Log context keys used in the logs when the application is processing task queues.
	/// </summary>
	public static class AppTaskLogContextKeys
	{
		/// <summary>
		/// The task queue the task processor we are currently logging for is handling.
		/// </summary>
		public const string TaskQueue = "mf-task-queue";

		/// <summary>
		/// The type of task we are currently logging for.
		/// </summary>
		public const string TaskType = "mf-task-type";

		/// <summary>
		/// The identifier of the task we are currently logging for.
		/// </summary>
		public const string TaskId = "mf-task-id";

		/// <summary>
		/// The identifier of the tasks we are currently logging for.
		/// </summary>
		public const string BroadcastIds = "mf-broadcast-ids";
	}
}
