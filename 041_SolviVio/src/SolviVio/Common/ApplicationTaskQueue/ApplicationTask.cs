using System;
using SolviVio.Configuration;
using SolviVio.MultiserverMode;

namespace SolviVio.Common.ApplicationTaskQueue
{
    /// <summary>
    /// Abstracts tasks and broadcast messages as 'tasks'.
    /// </summary>
    /// <seealso cref="SolviVio.MultiserverMode.IDeepCloneable" />
    public class ApplicationTask : IDeepCloneable
    {
        /// <summary>
        /// Exactly one of these two fields is set, depending on which constructor ran; the other
        /// stays null.
        /// </summary>
        private readonly MFilesAPI.ApplicationBroadcastMessage broadcastMessage;
        private readonly MFilesAPI.ApplicationTaskInfo taskInfo;

        /// <summary>
        /// Converts a <see cref="ApplicationTask" /> to a <see cref="MFilesAPI.ApplicationTaskInfo" />.
        /// </summary>
        /// <param name="appTask">The application task object.</param>
        /// <returns>An <see cref="MFilesAPI.ApplicationTaskInfo" /> object.</returns>
        public static MFilesAPI.ApplicationTaskInfo ToApplicationTaskInfo(ApplicationTask appTask) =>
            appTask.taskInfo;

        /// <summary>
        /// Converts the <see cref="ApplicationTask" /> to a <see cref="MFilesAPI.ApplicationTaskInfo" />.
        /// </summary>
        /// <returns>An <see cref="MFilesAPI.ApplicationTaskInfo" /> object.</returns>
        public MFilesAPI.ApplicationTaskInfo ToApplicationTaskInfo() =>
            taskInfo;

        /// <summary>
        /// Converts a <see cref="ApplicationTask" /> to a <see cref="MFilesAPI.ApplicationBroadcastMessage" />.
        /// </summary>
        /// <param name="appTask">The application task object.</param>
        /// <returns>An <see cref="MFilesAPI.ApplicationBroadcastMessage" /> object.</returns>
        public static MFilesAPI.ApplicationBroadcastMessage ToApplicationBroadcastMessage(ApplicationTask appTask) =>
            appTask.broadcastMessage;

        /// <summary>
        /// Converts the <see cref="ApplicationTask" /> to a <see cref="MFilesAPI.ApplicationBroadcastMessage" />.
        /// </summary>
        /// <returns>An <see cref="MFilesAPI.ApplicationBroadcastMessage" /> object.</returns>
        public MFilesAPI.ApplicationBroadcastMessage ToApplicationBroadcastMessage() =>
            broadcastMessage;

        /// <summary>
        /// Creates a deep clone of the object.
        /// </summary>
        /// <returns>The clone.</returns>
        public virtual object DeepClone() =>
            broadcastMessage == null ?
                new ApplicationTask(taskInfo.Clone()) as IDeepCloneable :
                new ApplicationTask(broadcastMessage.Clone()) as IDeepCloneable;

        /// <summary>
        /// Abstracts tasks and broadcast messages as 'tasks'.
        /// </summary>
        /// <param name="applicationBroadcastMessage">The application broadcast message object.</param>
        public ApplicationTask(MFilesAPI.ApplicationBroadcastMessage applicationBroadcastMessage)
        {
            // A null argument would leave both fields null, and every property would then throw
            // when it reads taskInfo.
            if (applicationBroadcastMessage == null)
                throw new ArgumentNullException(nameof(applicationBroadcastMessage));

            // taskInfo stays null, so every property branches on broadcastMessage being null and
            // never reads taskInfo for a message.
            broadcastMessage = applicationBroadcastMessage;
        }

        /// <summary>
        /// Abstracts tasks and broadcast messages as 'tasks'.
        /// </summary>
        /// <param name="applicationTaskInfo">The application task information object.</param>
        public ApplicationTask(MFilesAPI.ApplicationTaskInfo applicationTaskInfo)
        {
            // Without this check a null would make the object look like a task with no info,
            // failing later rather than here.
            if (applicationTaskInfo == null)
                throw new ArgumentNullException(nameof(applicationTaskInfo));

            // broadcastMessage stays null, which makes IsBroadcastMessage false and sends every
            // property to taskInfo.
            taskInfo = applicationTaskInfo;
        }

        /// <summary>
        /// Gets a value indicating whether this task is a broadcast message.
        /// </summary>
        /// <value><c>true</c> if this instance is a broadcast message, otherwise <c>false</c>.</value>
        public bool IsBroadcastMessage =>
            broadcastMessage != null;

        /// <summary>
        /// Gets the queue id.
        /// </summary>
        /// <value>The queue id.</value>
        public string QueueId =>
            broadcastMessage == null ?
                taskInfo.QueueID :
                broadcastMessage.QueueID;

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public string Id =>
            broadcastMessage == null ?
                taskInfo.TaskID :
                broadcastMessage.BroadcastMessageID;

        /// <summary>
        /// Gets the task data.
        /// </summary>
        /// <value>The task data.</value>
        public byte[] Data =>
            broadcastMessage == null ?
                taskInfo.TaskData :
                broadcastMessage.BroadcastData;

        /// <summary>
        /// Gets the progress.
        /// </summary>
        /// <value>The progress.</value>
        public string Progress =>
            broadcastMessage == null ?
                taskInfo.Progress :
                string.Empty;

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>The state.</value>
        public MFilesAPI.MFTaskState State =>
            broadcastMessage == null ?
                taskInfo.State :
                MFilesAPI.MFTaskState.MFTaskStateCanceled;

        /// <summary>
        /// Gets the task type.
        /// </summary>
        /// <value>The task type.</value>
        public string Type =>
            broadcastMessage == null ?
                taskInfo.TaskType :
                broadcastMessage.BroadcastType;

        /// <summary>
        /// Gets the activation timestamp.
        /// </summary>
        /// <value>The activation timestamp.</value>
        public MFilesAPI.Timestamp ActivationTimestamp =>
            broadcastMessage == null ?
                taskInfo.ActivationTimestamp :
                DateTime.MinValue.ToTimestamp(DateTimeKind.Utc);

        /// <summary>
        /// Gets the latest activity timestamp.
        /// </summary>
        /// <value>The latest activity timestamp.</value>
        public MFilesAPI.Timestamp LatestActivityTimestamp =>
            broadcastMessage == null ?
                taskInfo.LatestActivityTimestamp :
                DateTime.MinValue.ToTimestamp(DateTimeKind.Utc);
    }
}
