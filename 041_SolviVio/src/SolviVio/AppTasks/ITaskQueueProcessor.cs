using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SolviVio.AppTasks
{
    using MFilesAPI;

    /// <summary>
    /// Defines a task queue processor.
    /// </summary>
    public interface ITaskQueueProcessor
    {
        /// <summary>
        /// Manager that is processing this task queue.
        /// </summary>
        TaskManager Manager { get; }

        /// <summary>
        /// Task queue identifier.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Get task queue settings.
        /// </summary>
        /// <returns>Settings.</returns>
        TaskQueueSettings GetSettings();

        /// <summary>
        /// Update task queue settings.
        /// </summary>
        /// <param name="newSettings">New settings.</param>
        void UpdateSettings(TaskQueueSettings newSettings);

        /// <summary>
        /// Get task queue behavior.
        /// </summary>
        MFTaskQueueProcessingBehavior Behavior { get; }

        /// <summary>
        /// Last task poll.
        /// </summary>
        DateTime LastTaskPoll { get; }

        /// <summary>
        /// Get task processor.
        /// </summary>
        /// <returns></returns>
        TaskProcessor[] GetTaskProcessors();

        /// <summary>
        /// Get task processor by task type.
        /// </summary>
        /// <param name="taskType">Task type.</param>
        /// <returns>Task processor.</returns>
        TaskProcessor GetTaskProcessor(string taskType);

        /// <summary>
        /// Get task identifier.
        /// </summary>
        /// <returns>Task identifiers.</returns>
        string[] GetActiveTaskIds();

        /// <summary>
        /// Last broadcast poll.
        /// </summary>
        DateTime LastBroadcastPoll { get; }

        /// <summary>
        /// Get list of broadcast processors.
        /// </summary>
        /// <returns>List of broadcast processors.</returns>
        BroadcastProcessor[] GetBroadcastProcessors();

        /// <summary>
        /// Get broadcast processor by broadcast type.
        /// </summary>
        /// <param name="broadcastType">Broadcast type.</param>
        /// <returns>Broadcast processor.</returns>
        BroadcastProcessor GetBroadcastProcessor(string broadcastType);
    }
}
