using MFilesAPI;

namespace SolviVio.Common.ApplicationTaskQueue
{
    /// <summary>
    /// Extension methods for application tasks.
    /// </summary>
    public static class ApplicationTaskExtensions
    {
        /// <summary>
        /// Converts a <see cref="MFilesAPI.ApplicationTaskInfo" /> object to a  <see cref="ApplicationTask" />.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <returns>The generified task.</returns>
        public static ApplicationTask ToApplicationTask(this MFilesAPI.ApplicationTaskInfo task) =>
            new ApplicationTask(task);

        /// <summary>
        /// Converts a <see cref="MFilesAPI.ApplicationBroadcastMessage" /> object to a  <see cref="ApplicationTask" />.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The generified task.</returns>
        public static ApplicationTask ToApplicationTask(this ApplicationBroadcastMessage message) =>
            new ApplicationTask(message);
    }
}
