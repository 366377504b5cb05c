using System.Linq;
using System.Threading.Tasks;
using SolviVio.AppTasks;

namespace CyviRel.BatchProcessor.Components
{
    /// <summary>
    /// The task manager members the batch processor application uses, over the manager's queues.
    /// </summary>
    internal static class TaskManagerExtensions
    {
        extension(TaskManager taskManager)
        {
            /// <summary>
            /// The most tasks a queue runs at once (-1: no limit); setting it sets every registered queue.
            /// </summary>
            public int MaxConcurrency
            {
                get => taskManager.GetQueues().Select(q => q.GetSettings().MaxConcurrency).DefaultIfEmpty(1).Max();
                set
                {
                    foreach (var queue in taskManager.GetQueues())
                    {
                        var settings = queue.GetSettings();
                        settings.MaxConcurrency = value;
                        queue.UpdateSettings(settings);
                    }
                }
            }

            /// <summary>
            /// True while queues are registered and the manager is not shutting down.
            /// </summary>
            public bool IsProcessing() => !taskManager.IsShuttingDown && taskManager.GetQueues().Any();

            /// <summary>
            /// Ids of the tasks the registered queues are running.
            /// </summary>
            public string[] GetActiveTaskIds() => taskManager.GetQueues().SelectMany(q => q.GetActiveTaskIds()).ToArray();

            /// <summary>
            /// Stops processing the queue on this server and takes it out of the manager, so it can be
            /// registered again; its tasks stay in the vault.
            /// </summary>
            public async Task DetachQueueAsync(string queueId)
            {
                if (!taskManager.IsQueueRegistered(queueId))
                    return;
                await ((Stoppable)taskManager.GetQueue(queueId)).ShutdownAsync();
                taskManager.UnregisterQueue(queueId);
            }
        }
    }
}
