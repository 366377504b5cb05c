using MFilesAPI;
using System;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Settings for a task processor.
    /// </summary>
    public class TaskProcessorSettings
    {
        /// <summary>
        /// The maximum amount of retries for the processor.
        /// </summary>
        /// <remarks>
        /// Defaults to 3.
        /// </remarks>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// The maximum amount of requeues for the processor.
        /// </summary>
        /// <remarks>
        /// Defaults to 5.
        /// </remarks>
        public int MaxRequeues { get; set; } = 5;

        /// <summary>
        /// How often the task's state is updated in M-Files.
        /// </summary>
        /// <remarks>
        /// This call is made only once the M-Files task goes to the processing state.
        /// </remarks>
        /// <remarks>
        /// Defaults to 15 seconds.
        /// </remarks>
        public TimeSpan ProgressUpdateInterval { get; set; } = TimeSpan.FromSeconds( 15 );

        /// <summary>
        /// Amount of minutes before a task in "processing" state is restored to waiting state.
        /// </summary>
        /// <remarks>
        /// When the M-Files task is picked up from the pool, the task processing job can mark
        /// the time (<see cref="ITaskProcessingJob.ProcessingStartTimeUTC"/>) at which processing
        /// begins. However, this information may be lost if the server crashes. This setting defines
        /// how long the job must wait before it can tell if there's been a crash or simply a long delay.
        /// If the M-Files task processing state is changed to waiting, the M-Files server will automatically
        /// pick it up from the queue again. This is useful to prevent tasks from hanging on processing state
        /// indefinitely in case of a server crash or a similar event.
        /// </remarks>
        /// <remarks>
        /// Defaults to 2 minutes.
        /// </remarks>
        public int RestoreToWaitingTimeoutInMinutes { get; set; } = 2;

        /// <summary>
        /// The delay in between a retry or a requeue.
        /// </summary>
        /// <remarks>
        /// Defaults to 60 seconds.
        /// </remarks>
        public TimeSpan RequeueDelay { get; set; } = TimeSpan.FromSeconds( 60 );

        /// <summary>
        /// Common exception settings for the processor.
        /// </summary>
        public TaskExceptionSettings ExceptionSettings { get; set; } = new TaskExceptionSettings();

        /// <summary>
        /// Creates a new processor settings object.
        /// </summary>
        public TaskProcessorSettings()
        {}

        /// <summary>
        /// Clones this object.
        /// </summary>
        /// <returns>A new instance containing the same scalar values.</returns>
        public TaskProcessorSettings Clone()
        {
            // Scalars and TimeSpans are copied by value. ExceptionSettings is cloned, so a clone
            // can add exception behaviors without changing the source; a null ExceptionSettings
            // stays null.
            return new TaskProcessorSettings()
            { 
                MaxRetries = this.MaxRetries,
                MaxRequeues = this.MaxRequeues,
                ProgressUpdateInterval = this.ProgressUpdateInterval,
                RestoreToWaitingTimeoutInMinutes = this.RestoreToWaitingTimeoutInMinutes,
                RequeueDelay = this.RequeueDelay,
                ExceptionSettings = this.ExceptionSettings?.Clone()
            };
        }
    }
}
