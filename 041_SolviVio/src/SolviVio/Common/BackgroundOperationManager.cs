using SolviVio.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVio.Common
{
    /// <summary>
    /// Manages background operations in a vault.
    /// </summary>
    [Obsolete("This class has been deprecated. Additional details can be found here: 'https://developer.vendor.example/Frameworks/Vault-Application-Framework/Multi-Server-Mode/'.")]
    public class BackgroundOperationManager
        : IDisposable
    {
        /// <summary>
        /// Null when the manager was not created by a vault extension; the scheduling helpers then
        /// start work without waiting for a running status.
        /// </summary>
        private VaultApplicationBase vaultApp;

        /// <summary>
        /// Name of the vault in which this background operation has been defined.
        /// </summary>
        public string VaultName { get; private set; }

        /// <summary>
        /// Triggered when an operation is ready to be started.
        /// </summary>
        public event BackgroundOperation.OperationEventHandler OperationStarting;

        /// <summary>
        /// Triggered when an operation is about to stop or the operation has stopped.
        /// </summary>
        public event BackgroundOperation.OperationEventHandler OperationStopping;

        /// <summary>
        /// Cancellation token source used for background operation.
        /// </summary>
        private CancellationTokenSource cancellationTokenSourceForUnitialization = new CancellationTokenSource();

        /// <summary>
        /// List of active background operations
        /// </summary>
        private ConcurrentDictionary<BackgroundOperation, string> backgroundOperations
            = new ConcurrentDictionary<BackgroundOperation, string>();

        /// <summary>
        /// Standard constructor overload for the background operations manager
        /// </summary>
        /// <param name="vaultApp">
        /// Vault extension which created this instance.
        /// Null if this instance was not created by a vault extension.
        /// </param>
        public BackgroundOperationManager(string vaultName, VaultApplicationBase vaultApp = null)
        {
            // Only the vault name is passed on to each created operation.
            this.VaultName = vaultName;
            this.vaultApp = vaultApp;
        }

        /// <summary>
        /// A method for issuing a cancellation request for all the currently running operations.
        /// </summary>
        public void CancelAll()
        {
            // Every operation made by CreateBackgroundOperation shares this source's token, so one
            // Cancel reaches all of them.
            this.cancellationTokenSourceForUnitialization.Cancel();
        }

        /// <summary>
        /// Sends a cancel signal to all the operations and then waits for the defined max wait time.
        /// </summary>
        /// <param name="maximumWaitingTime">
        /// Maximum waiting time.
        /// </param>
        public void CancelAllAndWaitForFinish(TimeSpan maximumWaitingTime)
        {
            // NOTE:    We cannot use ManualResetEvents here, because the background operations are using the thread pool and this method is blocking the
            //          stack, so we will always hit the wait handle. Instead, we use a semaphore as a basic mutex indicator.
            using (SemaphoreSlim sleepSemaphore = new SemaphoreSlim(0))
            {
                // Start checking.
                const int diagnosticsReportIntervalSeconds = 5;
                // All times are UTC, so a local clock change cannot shorten or stretch the wait.
                DateTime startTime = DateTime.UtcNow;
                DateTime nextReportTime = startTime + TimeSpan.FromSeconds(diagnosticsReportIntervalSeconds);
                DateTime timeout = startTime + maximumWaitingTime;

                // Ensure that we can see that we're shutting down.
                BackgroundOperation.OperationEventHandler operationStoppingHandler = 
                    (operation) =>
                    {
                        // Each stopped operation wakes the waiting loop at once, so it need not
                        // sleep out the full report interval.
                        sleepSemaphore.Release();
                    };
                // Subscribe before cancelling so that stops raised by the cancel are not missed.
                OperationStopping += operationStoppingHandler;

                this.CancelAll();
                // Operations leave this set only when they report Stopped, so the loop ends once
                // every tracked operation has stopped.
                while (this.GetBackgroundOperations().Count() > 0)
                {
                    // Clamp the wake-up to the timeout so the last wait never sleeps past the
                    // deadline.
                    if (timeout < nextReportTime)
                        nextReportTime = timeout;
                    // A deadline already passed gives a negative span; it is clamped to zero so
                    // Wait returns at once.
                    sleepSemaphore.Wait(ZeroIfNegative(nextReportTime - DateTime.UtcNow));
                    if (DateTime.UtcNow > timeout)
                    {
                        // If we exceed our timeout, we completely stop.
                        SysUtils.ReportErrorToEventLog(string.Format(SolviVio.Resources.TextResources.BackgroundOperationsPreventedUninitialization, maximumWaitingTime.TotalSeconds) + string.Join("\n", this.GetBackgroundOperations().Select(op => op.Name)));
                        // On timeout the remaining operation names are logged as an error and the
                        // wait gives up.
                        OperationStopping -= operationStoppingHandler;
                        break;
                    }
                    // Every 5 seconds, e.g. at 5, 10 and 15 seconds, the still-running operations
                    // are logged as a warning.
                    if (DateTime.UtcNow > nextReportTime)
                    {
                        // Report the long-running operations as warnings.
                        var totalSeconds = Convert.ToInt32((DateTime.UtcNow - startTime).TotalSeconds);
                        SysUtils.ReportToEventLog(string.Format(SolviVio.Resources.TextResources.BackgroundOperationsPreventedOffline, totalSeconds) + string.Join("\n", this.GetBackgroundOperations().Select(op => op.Name)), EventLogEntryType.Warning);
                        nextReportTime += TimeSpan.FromSeconds(diagnosticsReportIntervalSeconds);
                    }
                }
                OperationStopping -= operationStoppingHandler;
            }
        }

        /// <summary>
        /// Method for getting a list of active background operations.
        /// </summary>
        /// <returns>Register of background operations</returns>
        public IEnumerable<BackgroundOperation> GetBackgroundOperations()
        {
            // A live view of the tracked keys; its contents change as operations start and stop.
            return this.backgroundOperations.Keys;
        }

        /// <summary>
        /// Create a background operation and run it once.
        /// Do not forget to dispose the operation.
        /// </summary>
        /// <param name="name">Name of the operation.</param>
        /// <param name="method">Method to run.</param>
        public Task RunOnce(string name, Action method)
        {
            // Wraps the parameterless action so it ignores the operation argument.
            return RunOnce(name, CastAction(method));
        }

        /// <summary>
        /// Create a background operation and run it once.
        /// Do not forget to dispose the operation.
        /// </summary>
        /// <param name="name">Name of the operation.</param>
        /// <param name="method">Method to run.</param>
        public Task RunOnce( string name, Action<BackgroundOperation> method )
        {
            // Runs on the thread pool because waiting for the app can block for up to 61 retries
            // of 5 seconds each.
            return Task.Factory.StartNew(() => AwaitAppReadyThenCreateRunOnceOperation(5, 60, name, method));
        }
        
        /// <summary>
        /// Create a background operation and run it at the given interval.
        /// Do not forget to dispose the operation.
        /// </summary>
        /// <param name="name">Name of the operation.</param>
        /// <param name="interval">Interval between runs.</param>
        /// <param name="method">Method to run.</param>
        public Task<BackgroundOperation> StartRecurringBackgroundOperation(string name, TimeSpan interval, Action method)
        {
            return StartRecurringBackgroundOperation(name, interval, CastAction(method));
        }

        /// <summary>
        /// Create a background operation and run it at the given interval.
        /// Do not forget to dispose the operation.
        /// </summary>
        /// <param name="name">Name of the operation.</param>
        /// <param name="interval">Interval between runs.</param>
        /// <param name="method">Method to run.</param>
        public Task<BackgroundOperation> StartRecurringBackgroundOperation( string name, TimeSpan interval, Action<BackgroundOperation> method )
        {
            // The task's result is null if scheduling was cancelled or the app never reached
            // Running.
            return Task.Factory.StartNew(() => AwaitAppReadyThenScheduleRecurringOperation(5, 60, name, interval, method));
        }
        
        /// <summary>
        /// Method for creating a new background operation which has the default cancellation method.
        /// </summary>
        /// <param name="method">Method to run.</param>
        /// <returns>Created background operation.</returns>
        public BackgroundOperation CreateBackgroundOperation(string name, Action method)
        {
            return CreateBackgroundOperation(name, CastAction(method));
        }

        /// <summary>
        /// Method for creating a new background operation which has the default cancellation method.
        /// </summary>
        /// <param name="method">Method to run.</param>
        /// <returns>Created background operation.</returns>
        public BackgroundOperation CreateBackgroundOperation(string name, Action<BackgroundOperation> method)
        {
            // The operation is tracked only after its first status change, not when it is created
            // here.
            BackgroundOperation operation = new BackgroundOperation(this.VaultName, name, this.GetCancellationTokenForUninitialization(), method);
            operation.StatusChanged += OperationStatusChanged;
            return operation;
        }

        /// <summary>
        /// Method for listening for background operations status changes.
        /// </summary>
        /// <param name="operation">Background operation.</param>
        private void OperationStatusChanged(BackgroundOperation operation)
        {
            // Stopped removes the operation and any other state adds it; TryRemove and TryAdd make
            // sure each event fires only once per operation.
            if (operation.State == BackgroundOperationState.Stopped)
            {
                string temp;
                if (this.backgroundOperations.TryRemove(operation, out temp))
                    OnOperationEvent(OperationStopping, operation);
            }
            else
            {
                if (this.backgroundOperations.TryAdd(operation, operation.Name))
                    OnOperationEvent(this.OperationStarting, operation);
            }
        }

        /// <summary>
        /// Gets the cancellationtoken for the background operations.
        /// </summary>
        /// <returns>Cancellation token.</returns>
        public CancellationToken GetCancellationTokenForUninitialization()
        {
            // After Dispose the source is null, so the catch returns a token that is already
            // cancelled.
            try
            {
                return this.cancellationTokenSourceForUnitialization.Token;
            }
            catch
            {
                return new CancellationToken(true);
            }
        }

        /// <summary>
        /// Null when no handler is subscribed.
        /// </summary>
        private static void OnOperationEvent( BackgroundOperation.OperationEventHandler eventHandler, BackgroundOperation operation)
        {
            if (null != eventHandler)
                eventHandler(operation);
        }

        private static Action<BackgroundOperation> CastAction(Action method)
        {
            return op => method();
        }

        private static TimeSpan ZeroIfNegative(TimeSpan timeSpan)
        {
            if (timeSpan < TimeSpan.Zero)
                return TimeSpan.Zero;
            return timeSpan;
        }

        /// <summary>
        /// Retries every delayInSeconds until the app is Running; with 5 and 60 that is at most 61
        /// checks, about five minutes.
        /// </summary>
        private BackgroundOperation AwaitAppReadyThenScheduleRecurringOperation(int delayInSeconds, int retryAttemptsRemaining, string actionName, TimeSpan interval, Action<BackgroundOperation> action)
        {
            // Once shutdown has begun, no new operations are scheduled.
            if (cancellationTokenSourceForUnitialization.IsCancellationRequested)
                return null;
            
            bool vaultNotSet = vaultApp == null;
            bool vaultAvailable = vaultNotSet || vaultApp.ApplicationRunningStatus == ApplicationRunningStatus.Running;
            if (vaultAvailable)
            {
                var operation = this.CreateBackgroundOperation(actionName, action);
                operation.RunAtIntervals(interval);
                return operation;
            }
            
            // Not initialized yet. Sleep and try again.
            Thread.Sleep(delayInSeconds * 1000);
            if (retryAttemptsRemaining == 0)
                SysUtils.ReportErrorToEventLog("Retry attempts exceeded while attempting to schedule background operation:" + actionName);
            else
                return AwaitAppReadyThenScheduleRecurringOperation(delayInSeconds, retryAttemptsRemaining -= 1, actionName, interval, action);

            // Reached only after the retries run out.
            return null;
        }

        /// <summary>
        /// Same waiting rule as the recurring variant, but the operation runs once.
        /// </summary>
        private void AwaitAppReadyThenCreateRunOnceOperation(int delayInSeconds, int retryAttemptsRemaining, string actionName, Action<BackgroundOperation> action)
        {
            if (cancellationTokenSourceForUnitialization.IsCancellationRequested)
                return;

            bool vaultNotSet = vaultApp == null;
            bool vaultAvailable = vaultNotSet || vaultApp.ApplicationRunningStatus == ApplicationRunningStatus.Running;
            if (vaultAvailable)
            {
                this.CreateBackgroundOperation(actionName, action).RunOnce();
                return;
            }
            

            // Not initialized yet. Sleep and try again.
            Thread.Sleep(delayInSeconds * 1000);
            if (retryAttemptsRemaining == 0)
                SysUtils.ReportErrorToEventLog("Retry attempts exceeded while attempting to schedule background operation:" + actionName);
            else
                AwaitAppReadyThenCreateRunOnceOperation(delayInSeconds, retryAttemptsRemaining -= 1, actionName, action);
        }

        /// <summary>
        /// Cancels all operations.
        /// </summary>
        public void Dispose()
        {
            // Cancels before disposing so running operations still receive the signal.
            this.cancellationTokenSourceForUnitialization.Cancel();
            this.cancellationTokenSourceForUnitialization.Dispose();
            this.cancellationTokenSourceForUnitialization = null;
        }
    }
}
