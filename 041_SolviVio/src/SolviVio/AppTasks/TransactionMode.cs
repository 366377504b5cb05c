namespace SolviVio.AppTasks
{
    /// <summary>
    /// Enumeration of available transaction modes that can be used while active task processing.
    /// </summary>
    public enum TransactionMode
    {
        /// <summary>
        /// Undefined mode.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Indicates that task will be processed without transaction. This is useful when
        /// you need to process error handling as this means the task will be processed outside
        /// of transaction and the job will decide to commit when the job post-processing phase
        /// when the job processing loop finishes.
        /// </summary>
        Unsafe = 1,

        /// <summary>
        /// Indicates that task will be processed with automatically opened transaction. When
        /// there are modifications made, it's the task that will be responsible to manage modifications
        /// inside the process loop body. All save operations triggered during the background thread
        /// execution will cause the commit event of the job. See <see cref="ITaskProcessingJob{TDirective}"/>
        /// for the job members involved.
        /// </summary>
        Hybrid = 2,

        /// <summary>
        /// Indicates that task will be processed with transaction that is always under control of the job runner.
        /// Task runner begins transaction, commits it on successful task processing loop execution and rolls back
        /// on error or normal abort along with the server cancel triggered as part of the cancel process.
        /// </summary>
        Full = 3,
    }
}
