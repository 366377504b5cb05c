using System.Collections.Generic;
using System.Threading;

namespace SolviVio.Common.ApplicationTaskQueue
{
    using MFilesAPI;

    /// <summary>
    /// Provides application task queue processing mechanism.
    /// </summary>
    public interface IApplicationTaskProcessor
    {
        /// <summary>
        /// Processes tasks for a queue.
        /// </summary>
        /// <param name="vault">Vault.</param>
        /// <param name="tasks">Tasks to process.</param>
        /// <param name="cancellationToken">Cancellation token for process abort scenario.</param>
        void ProcessTasks(Vault vault, IEnumerable<ApplicationTask> tasks, CancellationToken cancellationToken);

        /// <summary>
        /// Can the processor accept new tasks.
        /// </summary>
        /// <returns>True if can accept, false otherwise.</returns>
        bool CanAcceptNewTasks();

        /// <summary>
        /// Wait until all background threads are waited.
        /// </summary>
        void WaitAll();
    }
}
