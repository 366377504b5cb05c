namespace SolviVio.AppTasks
{
    using System.Collections.Generic;

    /// <summary>
    /// Representation of the broadcast processing job.
    /// </summary>
    public interface IBroadcastProcessingJob
    {
        /// <summary>
        /// Received broadcasts in queue to process.
        /// </summary>
        IReadOnlyList<IReceivedBroadcast> Messages { get; }

        /// <summary>
        /// GUID of current server processing broadcasts in queue.
        /// </summary>
        string CurrentServerGuid { get; }
    }

    /// <summary>
    /// Representation of the job structure of a single broadcast directive.
    /// </summary>
    /// <typeparam name="TDirective">Type of the broadcast directive to process.</typeparam>
    public interface IBroadcastProcessingJob<TDirective> : IBroadcastProcessingJob
        where TDirective : BroadcastDirective
    {
        /// <summary>
        /// Messages to receive.
        /// </summary>
        new IReadOnlyList<IReceivedBroadcast<TDirective>> Messages { get; }
    }
}
