using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using SolviVio.MultiserverMode;
using MFilesAPI;

namespace SolviVio.Common.ApplicationTaskQueue
{
    /// <summary>
    /// Contains parts of SolviVio.MultiserverMode.TaskQueueAdministrator that are needed for appserver running in
    /// single-server mode. We do not include TaskQueueAdministrator from SolviVio.MultiserverMode library as it creates
    /// dependency to SolviVio.MultiserverMode.
    /// 
    /// Only some of the methods of SolviVio.MultiserverMode.TaskQueueAdministrator are copied and some have been modified
    /// to work in SolviVio.Core library. Changed code should also be changed to SolviVio.MultiserverMode's corresponding
    /// method so that both libraries work the same way.
    /// </summary>
    public static class TaskQueueAdministrator
    {
        /// <summary>
        /// Server core broadcast queue ID. FOR INTERNAL USE - messages cannot be sent to this queue programmatically.
        /// </summary>
        /// <remarks>
        /// We do not yet support single-server mode receiving core broadcast messages as it would cause backwards
        /// incompatibility with the API.
        /// </remarks>
        public const string ServerCoreBroadcastQueue = "m-files.server.core.broadcast";

        /// <summary>
        /// Gets the task queues of the specified vault.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="includeSystemQueue">
        /// Indicates whether system queue should be included in the result. Defaults to <c>false</c>.
        /// </param>
        /// <returns>Task queue ids.</returns>
        public static Strings GetTaskQueues(
            Vault vault,
            bool includeSystemQueue = false)
        {
            // The list comes from the server and includes the core broadcast queue, which is
            // removed below unless includeSystemQueue is set.
            var taskQueues = vault.ApplicationTaskOperations.GetTaskQueues();

            // When the system queue is included, the server's own collection is returned as is;
            // otherwise a new collection is built. Except also drops duplicate queue ids.
            return includeSystemQueue ?
                taskQueues :
                taskQueues
                    .Cast<string>()
                    .Except(new[] {ServerCoreBroadcastQueue})
                    .ToStrings();
        }

        /// <summary>
        /// Gets a task from the task queue or returns null if it doesn't exist.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="taskId">The task id.</param>
        /// <returns>The task.</returns>
        public static ApplicationTaskInfo GetTask(
            Vault vault,
            string taskId) =>
                GetTasks(vault, new StringsClass {{-1, taskId}})
                        .Cast<ApplicationTaskInfo>()
                        .FirstOrDefault();

        /// <summary>
        /// Gets task ids from the task queue.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="queueId">The queue id.</param>
        /// <param name="states">The states.</param>
        /// <returns>The task ids.</returns>
        public static Strings GetTaskIdsFromQueue(
            Vault vault,
            string queueId,
            MFTaskState[] states)
        {
            // The states are passed as integer ids; -1 appends each one at the end. An empty
            // states array gives an empty filter.
            var mfStates = new IDsClass();
            foreach (var state in states)
                mfStates.Add(-1, (int)state);

            // The default overload asks for completed, failed, in-progress and waiting tasks, so
            // canceled tasks are left out.
            return vault
                .ApplicationTaskOperations
                .GetTaskIDsFromQueue(queueId, mfStates);
        }

        /// <summary>
        /// Gets all task ids from the task queue.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="queueId">The queue ID.</param>
        /// <returns>The task ids.</returns>
        public static Strings GetTaskIdsFromQueue(
            Vault vault,
            string queueId) =>
                GetTaskIdsFromQueue(
                    vault,
                    queueId,
                    new[]
                    {
                        MFTaskState.MFTaskStateCompleted,
                        MFTaskState.MFTaskStateFailed,
                        MFTaskState.MFTaskStateInProgress,
                        MFTaskState.MFTaskStateWaiting
                    });

        /// <summary>
        /// Gets tasks from the queue.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="queueId">The queue id.</param>
        /// <param name="states">The states.</param>
        /// <returns>An <see cref="ApplicationTaskInfos" /> object.</returns>
        public static ApplicationTaskInfos GetTasksFromQueue(
            Vault vault,
            string queueId,
            MFTaskState[] states) =>
                GetTasks(vault, GetTaskIdsFromQueue(vault, queueId, states));

        /// <summary>
        /// Splits <see cref="T:T[]" /> into batches of <paramref name="size" />.
        /// </summary>
        /// <typeparam name="T">Type of enumerable.</typeparam>
        /// <param name="array">The array to be split.</param>
        /// <param name="size">The size of the batch.</param>
        /// <returns>An IEnumerable of batches.</returns>
        private static IEnumerable<IEnumerable<T>> Split<T>(
            this T[] array,
            int size)
        {
            // The batch count is rounded up: 1,001 ids with size 500 gives (1001+499)/500 = 3
            // batches of 500, 500 and 1. A size of zero or less would divide by zero or give a
            // wrong count.
            for (var i = 0; i < (array.Length + size - 1) / size; i++)
                yield return array.Skip(i * size).Take(size);
        }

        /// <summary>
        /// Gets high quantities of tasks in batches. Hard-coded limit in the API is 1,500.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="taskIds">The task ids.</param>
        /// <param name="batchSize">Size of the batch.</param>
        /// <returns>The tasks if any were found, or an empty collection.</returns>
        private static ApplicationTaskInfos GetTasksInBatches(
            Vault vault,
            Strings taskIds,
            int batchSize = 500)
        {
            // Batches must stay under the API's per-call limit, so 1,500 or more is rejected. The
            // message text is passed as the parameter name argument.
            if (batchSize >= 1500)
                throw new ArgumentOutOfRangeException(
                    $"The value for '{nameof(batchSize)}' must be less than 1,500.");

            // An empty id list returns an empty collection without calling the server.
            if (taskIds.Count == 0)
                return new ApplicationTaskInfosClass();

            // Only lists larger than one batch are split; a smaller list goes to the server in one
            // call.
            if (taskIds.Count > batchSize)
            {
                // Results are appended batch by batch, so they keep the order of the ids.
                var tasks = new ApplicationTaskInfosClass();
                // Each batch is turned back into a Strings collection because the API call only
                // accepts that type.
                foreach (var taskidSet in taskIds.Cast<string>().ToArray().Split(batchSize))
                    foreach(ApplicationTaskInfo task in vault.ApplicationTaskOperations.GetTasks(taskidSet.ToStrings()))
                        tasks.Add(-1, task);

                return tasks;
            }

            // Here the count is between 1 and batchSize, so a single call stays within the limit.
            return vault.ApplicationTaskOperations.GetTasks(taskIds);
        }

        /// <summary>
        /// Gets <see cref="ApplicationTaskInfos" /> by id.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="taskIds">The task ids.</param>
        /// <returns>An <see cref="ApplicationTaskInfos" /> object.</returns>
        public static ApplicationTaskInfos GetTasks(
            Vault vault,
            Strings taskIds) =>
                taskIds.Count > 0 ?
                    GetTasksInBatches(vault, taskIds) :
                    new ApplicationTaskInfosClass();

        /// <summary>
        /// A filter for finding tasks.
        /// </summary>
        /// <param name="appTask">The application task.</param>
        /// <returns><c>true</c> if it matches the filter, otherwise <c>false</c></returns>
        public delegate bool TaskFilter(ApplicationTask appTask);

        /// <summary>
        /// Finds tasks in a queue. For finding scheduled tasks, you must submit the <paramref name="taskIds" /> parameter.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="taskQueueIdentifier">The task queue identifier.</param>
        /// <param name="whereFilter">The filter.</param>
        /// <param name="states">The states.</param>
        /// <param name="taskIds">The task ids.</param>
        /// <returns>The tasks.</returns>
        public static ApplicationTaskInfos FindTasks(
            Vault vault,
            string taskQueueIdentifier,
            TaskFilter whereFilter,
            MFTaskState[] states = null,
            Strings taskIds = null)
        {
            // A null states argument means every MFTaskState value, canceled included, unlike the
            // default of GetTaskIdsFromQueue.
            states = states ?? (MFTaskState[])Enum.GetValues(typeof(MFTaskState));

            // When taskIds is given, the queue id and states are ignored and only those ids are
            // fetched. This is the only way to find scheduled tasks.
            ApplicationTaskInfos unfiltered =
                taskIds != null ?
                    GetTasks(vault, taskIds) :
                    GetTasksFromQueue(vault, taskQueueIdentifier, states);

            // Each task is wrapped in an ApplicationTask for the filter, but the original task
            // info is what gets returned.
            var filtered = new ApplicationTaskInfosClass();
            // A null whereFilter throws when the first task is checked; with no tasks it is never
            // called.
            foreach (ApplicationTaskInfo task in unfiltered)
                if (whereFilter(new ApplicationTask(task)))
                    filtered.Add(-1, task);

            // Tasks keep their fetched order. An empty result means nothing matched or nothing was
            // found.
            return filtered;
        }

        /// <summary>
        /// Clears and destroys a task queue.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="queueId">The queue id.</param>
        public static void ClearAndDestroyTaskQueue(
            Vault vault,
            string queueId) =>
                vault.ApplicationTaskOperations.ClearAndDestroyTaskQueue(queueId);

        /// <summary>
        /// Clears and destroys multiple task queues.
        /// </summary>
        /// <param name="vault">The vault.</param>
        /// <param name="queueIds">The queue ids.</param>
        public static void ClearAndDestroyTaskQueues(
            Vault vault,
            Strings queueIds) =>
                queueIds
                    .Cast<string>()
                    .ToList()
                    .ForEach(q => ClearAndDestroyTaskQueue(vault, q));
    }

    /// <summary>
    /// Transactional version of the broadcast creation directive to be used within the task queue / process logic.
    /// </summary>
    internal class TransactionalBroadcastCreationDirective : TaskQueueDirective
    {
        /// <summary>
        /// ID of the queue to send the broadcast-message to.
        /// </summary>
        /// <value>The queue identifier.</value>
        public string QueueId { get; set; }

        /// <summary>
        /// Type of the broadcast message to send.
        /// </summary>
        /// <value>The type of the task.</value>
        public string TaskType { get; set; }

        /// <summary>
        /// Data of the broadcast message to send.
        /// </summary>
        /// <value>The message data.</value>
        public byte[] MessageData { get; set; }
    }
}
