using MFilesAPI;
using System;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Helper extension methods for <see cref="ITaskProcessingJob{TDirective}"/>.
    /// </summary>
    public static class TaskProcessorJobExtensionMethods
    {
        /// <summary>
        /// Commits the job as failed.
        /// </summary>
        /// <param name="job">The job associated with the call.</param>
        /// <param name="cleanUpOperations">An optional cleanup operation.</param>
        /// <seealso cref="ITaskProcessingJob{TDirectiveContents}.Fail(Exception, Action{Vault})"/>
        public static void CommitFailure<TDirective>( this ITaskProcessingJob<TDirective> job, Action<Vault> cleanUpOperations ) 
            where TDirective : TaskDirective
        {
            // A null exception is passed, so the job is committed as failed with no exception
            // recorded.
            job.CommitFailure( null, cleanUpOperations );
        }

        /// <summary>
        /// Commits the job as failed.
        /// </summary>
        /// <param name="job">The job associated with the call.</param>
        /// <param name="ex">An optional exception.</param>
        /// <param name="cleanUpOperations">An optional cleanup operation.</param>
        /// <seealso cref="ITaskProcessingJob{TDirectiveContents}.Fail(Exception, Action{Vault})"/>
        public static void CommitFailure<TDirective>( this ITaskProcessingJob<TDirective> job, Exception ex, Action<Vault> cleanUpOperations ) 
            where TDirective : TaskDirective
        {
            // The state and the exception are set before Commit so that the commit writes them
            // together with any cleanup operations.
            job.CommitTaskState = MFTaskState.MFTaskStateFailed;
            job.Exception = ex;
            job.Commit( cleanUpOperations );
        }

        /// <summary>
        /// Commits the job as cancelled.
        /// </summary>
        /// <param name="job">The job associated with the call.</param>
        /// <param name="cleanUpOperations">An optional cleanup operation.</param>
        /// <seealso cref="ITaskProcessingJob{TDirectiveContents}.Cancel(Action{Vault})"/>
        public static void CommitCancellation<TDirective>( this ITaskProcessingJob<TDirective> job, Action<Vault> cleanUpOperations ) 
            where TDirective : TaskDirective
        {
            // A null exception is passed, so the job is committed as cancelled with no exception
            // recorded.
            job.CommitCancellation( null, cleanUpOperations );
        }

        /// <summary>
        /// Commits the job as cancelled.
        /// </summary>
        /// <param name="job">The job associated with the call.</param>
        /// <param name="ex">An optional exception.</param>
        /// <param name="cleanUpOperations">An optional cleanup operation.</param>
        /// <seealso cref="ITaskProcessingJob{TDirectiveContents}.Cancel(Action{Vault})"/>
        public static void CommitCancellation<TDirective>( this ITaskProcessingJob<TDirective> job, Exception ex, Action<Vault> cleanUpOperations ) 
            where TDirective : TaskDirective
        {
            // The state and the exception are set before Commit, matching the failure path, so the
            // commit sees the cancelled state.
            job.CommitTaskState = MFTaskState.MFTaskStateCanceled;
            job.Exception = ex;
            job.Commit( cleanUpOperations );
        }
    }
}
