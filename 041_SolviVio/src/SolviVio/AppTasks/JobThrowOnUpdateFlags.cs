namespace SolviVio.AppTasks
{
    using System;

    /// <summary>
    /// Flags specifying behavior of job exceptions that can be thrown by the job processor
    /// when updating the status.
    /// </summary>
    [Flags]
    public enum JobThrowOnUpdateFlags
    {
        /// <summary>
        /// Throw nothing.
        /// </summary>
        None = 0,
        /// <summary>
        /// Throw job abort exception.
        /// </summary>
        JobAbort = 1,

        /// <summary>
        /// Throw task cancellation exception.
        /// </summary>
        TaskCancel = 2,
    }
}
