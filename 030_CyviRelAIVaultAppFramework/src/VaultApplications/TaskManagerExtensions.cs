using MFilesAPI;
using SolviVio.AppTasks;
using System.Collections.Generic;

namespace CyviRel.AIVaultAppFramework.VaultApplications
{
    /// <summary>
    /// The task manager calls the task-managing base applications make when cancelling pending tasks.
    /// </summary>
    internal static class TaskManagerExtensions
    {
        /// <summary>
        /// Ids of the tasks that are waiting or in progress in the manager's registered queues.
        /// </summary>
        public static string[] GetActiveTaskIds(this TaskManager taskManager)
        {
            var states = new IDs();
            states.Add(-1, (int)MFTaskState.MFTaskStateWaiting);
            states.Add(-1, (int)MFTaskState.MFTaskStateInProgress);

            var ids = new List<string>();
            foreach (var queueId in taskManager.GetQueueIds())
                ids.AddRange(taskManager.Vault.ApplicationTaskOperations.GetTaskIDsFromQueue(queueId, states));
            return ids.ToArray();
        }

        /// <summary>
        /// Marks an active task cancelled so that it is not processed.
        /// </summary>
        public static void CancelActiveTask(this TaskManager taskManager, Vault vault, string taskId)
        {
            (vault ?? taskManager.Vault).ApplicationTaskOperations.UpdateTask(taskId, MFTaskState.MFTaskStateCanceled, "Cancelled");
        }
    }
}
