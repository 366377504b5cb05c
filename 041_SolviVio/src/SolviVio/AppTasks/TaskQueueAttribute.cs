using MFilesAPI;
using System;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Defines a queue as well as its processing behaviors and settings.
    /// </summary>
    /// <remarks>
    /// Can be applied to fields in classes.
    /// </remarks>
    [AttributeUsage(
        AttributeTargets.Field,
        AllowMultiple = false
    )]
    public class TaskQueueAttribute : System.Attribute
    {
        /// <summary>
        /// The behavior of the queue.
        /// </summary>
        /// <remarks>
        /// Defaults to concurrent processing.
        /// </remarks>
        public MFTaskQueueProcessingBehavior Behavior { get; set; } = MFTaskQueueProcessingBehavior.MFTaskQueueProcessingBehaviorConcurrent;

        /// <summary>
        /// The maximum amount of concurrent tasks processed for this queue.
        /// </summary>
        /// <remarks>
        /// Defaults to 1. Better to start off with a low number and ramp it up as needed.
        /// </remarks>
        public int MaxConcurrency { get; set; } = 1;

        /// <summary>
        /// The interval at which the queue is polled for broadcast tasks.
        /// </summary>
        /// <remarks>
        /// Defaults to 10 seconds.
        /// </remarks>
        public int BroadcastPollIntervalSeconds { get; set; } = 10;

        /// <summary>
        /// The interval at which the queue is polled for tasks.
        /// </summary>
        /// <remarks>
        /// Defaults to 30 seconds.
        /// </remarks>
        public int TaskPollIntervalSeconds { get; set; } = 30;

        /// <summary>
        /// Converts the attribute definitions to settings usable in task manager.
        /// </summary>
        /// <returns>Task queue settings.</returns>
        public TaskQueueSettings AsSettings()
        {
            // Behavior is not copied into the settings; RegisterQueue passes it separately.
            // Seconds become TimeSpans, e.g. the default 30 becomes a 30-second task poll.
            return new TaskQueueSettings()
            {
                MaxConcurrency = this.MaxConcurrency,
                BroadcastPollInterval = TimeSpan.FromSeconds( this.BroadcastPollIntervalSeconds ),
                TaskPollInterval = TimeSpan.FromSeconds( this.TaskPollIntervalSeconds )
            };
        }
    }
}
