using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVio.AppTasks
{
    /// <summary>
    /// Represents an object that can be asked to shut down.
    /// </summary>
    public abstract class Stoppable
        : IDisposable
    {
        /// <summary>
        /// Used for safe locking of the object's state.
        /// </summary>
        readonly ReaderWriterLockSlim stateLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The token that will be cancelled when the framework is shut down.
        /// </summary>
        readonly CancellationTokenSource cancelSource = new CancellationTokenSource();

        /// <summary>
        /// Provides a task that can be monitored in order to determine when the
        /// queue processor has been shut down.
        /// </summary>
        readonly TaskCompletionSource<bool> shutdownSource = new TaskCompletionSource<bool>();

        /// <summary>
        /// Flags whether we've already been disposed of, so we can safely 
        /// handle multiple dispose calls.
        /// </summary>
        bool isDisposed = false;

        /// <summary>
        /// Constructs the object.
        /// </summary>
        /// <param name="cancelToken">If present, an optional cancellation token to associate with shutdown.</param>
        /// <param name="maxLockWaitTime">If present, the maximum amount of time the lock will wait before throwing an exception.</param>
        internal Stoppable(CancellationToken? cancelToken = null, TimeSpan? maxLockWaitTime = null)
        {
            // Note that we're shutting down if it's asked for.
            if (cancelToken == null)
            {
                // Replacing the field initializer's source is harmless here, since nothing has
                // used that source yet.
                this.cancelSource = new CancellationTokenSource();
            }
            else
            {
                // A linked source cancels when the outer token does, which starts shutdown from
                // outside.
                this.cancelSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken.Value);
            }
            // Shutdown always begins through this registration, whether from ShutdownAsync or from
            // the linked token, so BeginShutdownImpl runs at most once.
            this.cancelSource.Token.Register(() => this.BeginShutdownImpl());

            // Assign the time to wait.
            this.MaxLockWaitTime = maxLockWaitTime ?? TimeSpan.FromSeconds(25);
        }

        /// <summary>
        /// Performs the actual shutdown process.
        /// </summary>
        protected abstract Task BeginShutdownAsync();

        /// <summary>
        /// The amount of time to wait to grab a lock.
        /// </summary>
        protected TimeSpan MaxLockWaitTime { get; }

        /// <summary>
        /// Enters the read lock, or throws a timeout exception.
        /// </summary>
        protected void EnterReadLock()
        {
            // A timed wait turns a lock deadlock into a TimeoutException; the default wait is 25
            // seconds.
            if (!this.stateLock.TryEnterReadLock(this.MaxLockWaitTime))
            {
                throw new TimeoutException("Read lock not entered in time.");
            }
        }

        /// <summary>
        /// Enters the write lock, or throws a timeout exception.
        /// </summary>
        protected void EnterWriteLock()
        {
            if (!this.stateLock.TryEnterWriteLock(this.MaxLockWaitTime))
            {
                throw new TimeoutException("Write lock not entered in time.");
            }
        }

        /// <summary>
        /// Just wraps, allows us to trace locking for testing.
        /// </summary>
        protected void ExitReadLock()
        {
            this.stateLock.ExitReadLock();
        }

        /// <summary>
        /// Just wraps, allows us to trace locking for testing.
        /// </summary>
        protected void ExitWriteLock()
        {
            this.stateLock.ExitWriteLock();
        }

        /// <summary>
        /// Hook for asserting that the read lock is held, allows us to trace locking for testing.
        /// </summary>
        protected void AssertLockHeld()
        {
        }

        /// <summary>
        /// Hook for asserting that the write lock is held, allows us to trace locking for testing.
        /// </summary>
        protected void AssertWriteLockHeld()
        {
        }

        /// <summary>
        /// The token that will be cancelled when the framework is shut down.
        /// </summary>
        public CancellationToken ShutdownToken => cancelSource.Token;

        /// <summary>
        /// Provides a task that can be monitored in order to determine when the
        /// queue processor has been shut down.
        /// </summary>
        public Task ShutdownTask => this.shutdownSource.Task;

        /// <summary>
        /// Whether we're proceeding with a shutdown or not.
        /// </summary>
        public bool IsShuttingDown => this.ShutdownToken.IsCancellationRequested;

        /// <summary>
        /// Indicates that we should shut down.
        /// </summary>
        /// <remarks>This returns the shutdown task.</remarks>
        public Task ShutdownAsync()
        {
            // Cancel our action.
            this.cancelSource.Cancel();

            // Return the shutdown task.
            return this.ShutdownTask;
        }

        /// <summary>
        /// Asserts that we're not shutting down, and it'll throw an error if we are.
        /// </summary>
        protected void AssertNotShuttingDown()
        {
            // We can't do this.
            if (this.IsShuttingDown)
            {
                // Callers use this to refuse new work once the shutdown token is cancelled.
                throw new InvalidOperationException("Shutting down.");
            }
        }

        /// <summary>
        /// Executed when the shutdown operation has been completed.
        /// </summary>
        protected virtual void OnShutdownCompleted()
        {
        }

        /// <summary>
        /// Starts the shutdown operations and completes the shutdown task when they're done.
        /// </summary>
        void BeginShutdownImpl()
        {
            var task = this.BeginShutdownAsync();

            // Whatever's going on, let it complete.
            if (task == null)
            {
                // A null shutdown task counts as an immediate, successful shutdown.
                this.ShutdownOperationsCompleted(null);
            }
            else
            {
                // The shutdown task finishes only after the derived class's async work ends,
                // carrying its error if it faulted.
                task.ContinueWith(this.ShutdownOperationsCompleted);
            }
        }

        /// <summary>
        /// Executed when the shutdown processes has completed.
        /// </summary>
        /// <param name="shutdownOperations">The task to monitor.</param>
        private void ShutdownOperationsCompleted(Task shutdownOperations)
        {
            // Pass in the exception if it went poorly, otherwise let it complete.
            if (shutdownOperations?.IsFaulted == true)
            {
                // A faulted shutdown passes its exception to anyone awaiting ShutdownTask.
                this.shutdownSource.SetException(shutdownOperations.Exception);
            }
            else
            {
                this.shutdownSource.SetResult(true);
            }

            // Trigger the event.
            this.OnShutdownCompleted();
        }

        /// <summary>
        /// Closes and disposes of the object.
        /// </summary>
        /// <remarks>This gets called via the IDisposable interface.</remarks>
        /// <param name="disposing">Called from dispose, if that's the case.</param>
        protected virtual void Dispose(bool disposing)
        {
            // We're already disposed.
            if (this.isDisposed)
            {
                return;
            }

            // Clean up the lock.
            if (disposing)
            {
                // Managed resources are released only on an explicit Dispose; the flag below makes
                // repeated calls do nothing.
                this.stateLock.Dispose();

                // Clean up our cancellation token source as well.
                this.cancelSource.Dispose();
            }

            this.isDisposed = true;
        }

        /// <summary>
        /// Closes and disposes of the object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }
}
