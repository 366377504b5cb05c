/*
 * Starts the work for one application task without blocking the calling thread. Process first
 * checks the cancellation token and, if cancellation was requested, raises the cancellation hook
 * without starting anything. Otherwise it asks the subclass for the task through
 * AssignTaskForProcessing and stores it. A synchronous failure is logged and raised through the
 * failure and completion hooks.
 */
using SolviVio.Common.ApplicationTaskQueue;

using System;
using System.Threading;
using System.Threading.Tasks;

using SolviVio.Common;

namespace SolviVio.MultiserverMode
{
    public abstract class ApplicationTaskOperation
        : AsyncProcessingOperation<ApplicationTask>
    {
        protected abstract System.Threading.Tasks.Task AssignTaskForProcessing(AsyncProcessingOperationArgs<ApplicationTask> eventArgs);

        protected ApplicationTaskOperation(CancellationToken cancellationToken, ApplicationTask appTask)
            : base(cancellationToken, appTask)
        {
        }

        public void Process()
        {
            AsyncProcessingOperationArgs<ApplicationTask> eventArgs = new AsyncProcessingOperationArgs<ApplicationTask>(this);

            // If forced to stop we'll just return.
            if(this.Token.IsCancellationRequested == true)
            {
                OnCancellationRequested(eventArgs);
                return;
            }

            // We'll run the assigned operation in an async task so that we don't block any threads.
            try
            {
                // Only exceptions thrown before AssignTaskForProcessing returns reach the catch
                // below; an exception raised inside the returned task is held by that task
                // instead.
                Task = AssignTaskForProcessing(eventArgs);

            }
            catch (Exception e)
            {
                SysUtils.ReportErrorToEventLog(e);
                OnProcessingFailed(eventArgs, e);
                // Failure is raised before completion, so completion handlers run after the
                // failure has been reported.
                OnProcessingCompleted(eventArgs);
            }
        }
    }
}
