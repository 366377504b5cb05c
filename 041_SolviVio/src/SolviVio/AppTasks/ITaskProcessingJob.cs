namespace SolviVio.AppTasks
{
    using MFilesAPI;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Threading;

    /// <summary>
    /// Encapsulates a background task processing job.
    /// </summary>
    /// <typeparam name="TDirective">Type of the task processing directive.</typeparam>
    public interface ITaskProcessingJob<TDirective>
        where TDirective : TaskDirective
    {
        /// <summary>Reference to a vault associated with certain <see cref="ITaskProcessingJob{TDirective}"/>.</summary>
        Vault Vault { get; }

        /// <summary>Task transaction mode declaration.</summary>
        TransactionMode TransactionMode { get; }
        
        /// <summary>Certain task assignment.</summary>
        ApplicationTaskInfo TaskInfo { get; }
        
        /// <summary>Directive provision.</summary>
        TDirective Directive { get; }

        /// <summary>Returns current job status.</summary>
        TaskProcessingJobStatus GetStatus();

        /// <summary>
        /// Commit task inside the transaction context.
        /// </summary>
        /// <param name="vaultOperations">Vault operations.</param>
        void Commit(Action<Vault> vaultOperations);

        /// <summary>
        /// This will always run <paramref name="vaultOperations" /> inside transaction, wrapping
        /// it into callback or just opening new one if already not in callback.
        /// </summary>
        /// <param name="vaultOperations">Operations to execute inside transaction.</param>
        void Transaction(Action<Vault> vaultOperations);

        /// <summary>
        /// Update running task state.
        /// </summary>
        /// <param name="percentComplete">Percent complete.</param>
        /// <param name="details">Task details.</param>
        /// <param name="data">Task data.</param>
        /// <exception cref="TaskProcessingJobCanceledException">When status indicates cancellation or abort.</exception>
        void Update(int? percentComplete = null, string details = null, JObject data = null);
        
        /// <summary>
        /// Represents a task cancel message (provided by user).
        /// </summary>
        string CancellationMessage { get; }

        /// <summary>
        /// Task retries.
        /// </summary>
        int Retries { get; }

        /// <summary>
        /// Represents the way the vault should advance the task to some state if it commits.
        /// </summary>
        MFTaskState CommitTaskState { get; set; }

        /// <summary>
        /// Throw on update options mapped to current job instance.
        /// </summary>
        /// <value>Behavior flags.</value>
        JobThrowOnUpdateFlags ThrowOnUpdateBehavior { get; set; }

        /// <summary>
        /// Exception that has occurred in the process.
        /// </summary>
        Exception Exception { get; set; }

        /// <summary>
        /// Flag indicating if the job is aborted.
        /// </summary>
        bool IsJobAbortRequested { get; }

        /// <summary>
        /// Throws an exception if job is aborted.
        /// </summary>
        /// <exception cref="TaskProcessorJobAbortException">Exception that is thrown, if the job is aborted.</exception>
        void ThrowIfJobAbortRequested();

        /// <summary>
        /// Flag indicating if the task is canceled.
        /// </summary>
        bool IsTaskCancellationRequested { get; }

        /// <summary>
        /// Throws an exception if task was canceled.
        /// </summary>
        /// <exception cref="TaskProcessorTaskCancellationException">Exception that is thrown, if the task is canceled.</exception>
        void ThrowIfTaskCancellationRequested();

        /// <summary>
        /// Gets task job abort token that can be used to execute some heavy procedures, like waiting
        /// until task is complete and cancel this operation as soon as we abort the job
        /// processing is quit.
        /// </summary>
        CancellationToken AbortJobToken { get; }

        /// <summary>
        /// Gets the task cancellation token.
        /// </summary>
        CancellationToken CancelTaskToken { get; }

        /// <summary>
        /// Event that is raised as soon we trigger unsafe or hybrid modes causing task vault
        /// modifications.
        /// </summary>
        event EventHandler<TaskProcessingJobEventArgs> SaveTriggered;
        /// <summary>
        /// Event that is raised when task processing has failed.
        /// </summary>
        event EventHandler<TaskProcessingJobEventArgs> Failed;
        /// <summary>
        /// Event that is raised as soon as task processing has succeeded.
        /// </summary>
        event EventHandler<TaskProcessingJobEventArgs> Succeeded;
        /// <summary>
        /// Event that is raised as soon as task processing has completed.
        /// </summary>
        event EventHandler<TaskProcessingJobEventArgs> Completed;
    }
}
