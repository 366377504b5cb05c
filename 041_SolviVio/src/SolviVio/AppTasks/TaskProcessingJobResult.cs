namespace SolviVio.AppTasks
{
    /// <summary>
    /// Task processing job result.
    /// </summary>
    public enum TaskProcessingJobResult
    {
        /// <summary>
        /// Undefined.
        /// </summary>
        Undefined,
        /// <summary>
        /// Job abort was detected.
        /// </summary>
        Abort,
        /// <summary>
        /// Fatal re-throwable exception handled.
        /// </summary>
        Fatal,
        /// <summary>
        /// Task has failed.
        /// </summary>
        Fail,
        /// <summary>
        /// Task should be requeued immediately.
        /// </summary>
        Requeue,
        /// <summary>
        /// Task should be delayed for some time and retried for a number of times.
        /// </summary>
        Retry,
        /// <summary>
        /// Task is canceled.
        /// </summary>
        Cancel,
        /// <summary>
        /// Task is complete.
        /// </summary>
        Complete,
        // Other names callers use for the members above.
        None = Undefined
    }
}
