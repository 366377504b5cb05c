using MFilesAPI;
using System;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Attribute that declares task processors and their settings.
    /// </summary>
    /// <remarks>
    /// Any such declarations are automatically resolved at runtime.
    /// </remarks>
    [AttributeUsage(
        AttributeTargets.Method,
        AllowMultiple = false
    )]
    public class TaskProcessorAttribute : System.Attribute
    {
        /// <summary>
        /// The ID of a queue that this processor applies to.
        /// </summary>
        public string QueueId { get; }

        /// <summary>
        /// The type of task this processor handles.
        /// </summary>
        /// <remarks>
        /// Must equal to anything up to 64 characters.
        /// </remarks>
        public string Type { get; }

        /// <summary>
        /// Transaction mode of the job passed to the task processor.
        /// </summary>
        /// <remarks>
        /// Select "Manual" to allow per-job commits using <see cref="ITaskProcessingJob{TDirectiveContents}.Commit(Action{Vault})" />.
        /// </remarks>
        public TransactionMode TransactionMode { get; set; } = TransactionMode.Hybrid;

        /// <summary>
        /// Maximum amount of retries.
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Maximum amount of requeues.
        /// </summary>
        public int MaxRequeues { get; set; } = 5;

        /// <summary>
        /// How often the task's state is updated in M-Files.
        /// </summary>
        public int ProgressUpdateIntervalInSeconds { get; set; } = 15;

        /// <summary>
        /// Amount of minutes before a task in "processing" state is restored to waiting state.
        /// </summary>
        public int RestoreToWaitingTimeoutInMinutes { get; set; } = 2;

        /// <summary>
        /// How long to wait in between a retry (or a requeue).
        /// </summary>
        public int RequeueDelayInSeconds { get; set; } = 60;

        /// <summary>
        /// Initializes a new task processor attribute.
        /// </summary>
        /// <param name="queueId">The ID of a queue that this processor applies to.</param>
        /// <param name="type">The type of task this processor handles.</param>
        public TaskProcessorAttribute( string queueId, string type )
        {
            // Both values are stored as given; emptiness and the 64-character limit on the type
            // are checked only when the resolver finds this attribute on a method.
            this.QueueId = queueId;
            this.Type = type;
        }

        /// <summary>
        /// Returns a settings object based on the attribute.
        /// </summary>
        /// <returns>A settings object.</returns>
        public TaskProcessorSettings AsSettings()
        {
            // Seconds become TimeSpans here, e.g. the default 15 becomes a 15-second progress
            // interval. The restore timeout stays in whole minutes. TransactionMode is not part of
            // the settings; the resolver passes it to the processor separately.
            return new TaskProcessorSettings()
            {
                MaxRetries = this.MaxRetries,
                MaxRequeues = this.MaxRequeues,
                ProgressUpdateInterval = TimeSpan.FromSeconds( this.ProgressUpdateIntervalInSeconds ),
                RestoreToWaitingTimeoutInMinutes = this.RestoreToWaitingTimeoutInMinutes,
                RequeueDelay = TimeSpan.FromSeconds( this.RequeueDelayInSeconds )
            };
        }
    }
}
