namespace SolviVio.Common.ApplicationTaskQueue
{
    /// <summary>
    /// Allows registration of task queues.
    /// </summary>
    public interface IUsesTaskQueue
    {
        /// <summary>
        /// Register task queues that will be polled.
        /// </summary>
        void RegisterTaskQueues();
    }
}
