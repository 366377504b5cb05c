namespace SolviVio.MultiserverMode
{
    /// <summary>
    /// State of a processing job.
    /// </summary>
    public enum ProcessingJobState
    {
        /// <summary>
        /// Created.
        /// </summary>
        Created = 0,
        /// <summary>
        /// Started.
        /// </summary>
        Started = 1,
        /// <summary>
        /// Completed.
        /// </summary>
        Completed = 2,
        /// <summary>
        /// Failed.
        /// </summary>
        Failed = 3,
        /// <summary>
        /// Cancelled.
        /// </summary>
        Cancelled = 4
    }
}
