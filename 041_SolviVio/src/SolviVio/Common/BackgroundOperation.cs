using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SolviVio.Common
{
	/// <summary>
	/// Contains the current state of background operation.
	/// </summary>
	public class BackgroundOperationStatus
	{
		/// <summary>
		/// Current state of the operation
		/// </summary>
		public readonly BackgroundOperationState State;

		/// <summary>
		/// True if the operation has been canceled
		/// </summary>
		public readonly bool Cancelled;

		/// <summary>
		/// True if the operation runs periodically at specific intervals.
		/// </summary>
		public readonly bool Recurring;

		/// <summary>
		/// Interval between periodic checks
		/// </summary>
		public readonly TimeSpan? Interval;

		/// <summary>
		/// Timestamp (in milliseconds) when the previous check was run.
		/// </summary>
		public readonly long? PreviousRunStarted;

		/// <summary>
		/// Contains the amount of requested operations that have not been processed.
		/// </summary>
		public readonly int RunOnceRequestCount;

		/// <summary>
		/// Timestamp (in milliseconds) when the previous period was finished.
		/// </summary>
		public readonly long? PreviousRunFinished;

		/// <summary>
		/// Timestamp (in milliseconds) for the next scheduled check in the future.
		/// </summary>
		public readonly long? NextRunScheduled;

		/// <summary>
		/// Number of times when the operation has been executed.
		/// </summary>
		public long RunCount;

		/// <summary>
		/// Takes a snapshot out of a given operation.
		/// </summary>
		/// <param name="operation">The operation.</param>
		public BackgroundOperationStatus(BackgroundOperation operation)
		{
			State = operation.State;
			Cancelled = operation.Cancelled;
			Recurring = operation.Recurring;
			Interval = operation.Interval;
			PreviousRunStarted = operation.PreviousRunStarted;
			RunOnceRequestCount = operation.RunOnceRequestCount;
			PreviousRunFinished = operation.PreviousRunFinished;
			NextRunScheduled = operation.NextRunScheduled;
			RunCount = operation.RunCount;
		}
	}

	/// <summary>
	/// This class is used to perform checks based on implementation periodically and to handle single operation requests.
	/// </summary>
	[Obsolete("This class has been deprecated. Additional details can be found here: 'https://developer.m-files.com/Frameworks/Vault-Application-Framework/Multi-Server-Mode/'.")]
	public class BackgroundOperation
	{
		/// <summary>
		/// Called when the state of the operation has changed.
		/// </summary>
		/// <param name="operation">The operation that has been changed.</param>
		public delegate void OperationEventHandler(BackgroundOperation operation);
		/// <summary>
		/// Called when the state of the operation has changed.
		/// </summary>
		public event OperationEventHandler StatusChanged; 

		/// <summary>
		/// Diagnostic class to take time.
		/// </summary>
		private Stopwatch Timer { get; set; }

		/// <summary>
		/// Snapshot of the current operation.
		/// </summary>
		public BackgroundOperationStatus Status
		{
			get
			{
				// Taking the lock means the snapshot cannot catch the fields halfway through a
				// state change.
				lock (this)
					return new BackgroundOperationStatus(this);
			}
		}

		/// <summary>
		/// The user Method, which is invoked during checking
		/// </summary>
		private Action<BackgroundOperation> userMethod;
		/// <summary>
		/// Acts like a guard, which done during the next check.
		/// Used to interrupt a sleeping task.
		/// </summary>
		private CancellationTokenSource wakeupTokenSource;
		/// <summary>
		/// Token, which indicates the "big stop".
		/// </summary>
		private CancellationToken externalCancellationToken;
		/// <summary>
		/// Flag, that will be set when operator is cancelled.
		/// </summary>
		private bool cancelledInternal;
		/// <summary>
		/// Sleep Task
		/// </summary>
		private Task waitingTask;

		/// <summary>
		/// Name of the related vault.
		/// </summary>
		public string VaultName { get; private set; }
		/// <summary>
		/// Current state of the operation.
		/// </summary>
		public BackgroundOperationState State { get; private set; }
		/// <summary>
		/// Name of the operation.
		/// </summary>
		public string Name { get; private set; }
		/// <summary>
		/// True if the operation has been cancelled.
		/// Either with external or internal token.
		/// </summary>
		public bool Cancelled
		{
			get
			{
				return this.cancelledInternal || this.externalCancellationToken.IsCancellationRequested;
			}
		}
		/// <summary>
		/// True if the operation runs periodically at intervals.
		/// </summary>
		public bool Recurring { get; private set; }
		/// <summary>
		/// Interval between periodic checks.
		/// How long time will the operation wait until the next run.
		/// "Null" in "one-time" mode.
		/// </summary>
		public TimeSpan? Interval { get; private set; }
		/// <summary>
		/// Timestamp (in milliseconds) when the previous check was run.
		/// "Null" in "one-time" mode or when the processing hasn't started yet.
		/// </summary>
		public long? PreviousRunStarted { get; private set; }
		/// <summary>
		/// Contains how many operations have requested "one-time" run, but have not been processed yet.
		/// </summary>
		public int RunOnceRequestCount { get; private set; }
		/// <summary>
		/// Timestamp (in milliseconds) when the previous check was finished.
		/// "Null" when the processing hasn't finished yet.
		/// </summary>
		public long? PreviousRunFinished { get; private set; }
		/// <summary>
		/// Timestamp (in milliseconds) for the next periodic check in the future.
		/// "Null" in "one-time" mode or if the operation isn't waiting to the next check.
		/// </summary>
		public long? NextRunScheduled { get; private set; }

		/// <summary>
		/// Number of times when the operation has been executed.
		/// </summary>
		public long RunCount { get; private set; }

		/// <summary>
		/// Sets up a new background operation instance.
		/// </summary>
		/// <param name="vaultName">The name of the related vault.</param>
		/// <param name="name">The name of the operation.</param>
		/// <param name="cancellationToken">Token to stop the background operation.</param>
		/// <param name="method">The method that will be executed during background processing.</param>
		public BackgroundOperation(
			string vaultName,
			string name,
			CancellationToken cancellationToken,
			Action<BackgroundOperation> method)
		{
			if (name == null)
				throw new ArgumentNullException("name");

			if (method == null)
				throw new ArgumentNullException("method");

			this.VaultName = vaultName;

			this.userMethod = method;
			this.Name = name;
			this.externalCancellationToken = cancellationToken;
			// All timestamps are milliseconds on this stopwatch since construction, not wall-clock
			// time.
			this.Timer = new Stopwatch();
			this.Timer.Start();

			this.State = BackgroundOperationState.Idle;
			this.Recurring = false;
			this.Interval = null;
			this.PreviousRunStarted = null;
			this.PreviousRunFinished = null;
			this.NextRunScheduled = null;
			this.RunOnceRequestCount = 0;

			this.RunCount = 0;
		}

		/// <summary>
		/// Schedule a "one-time" run.
		/// If the operation hasn't finished the previous run, the new request will be queued.
		/// </summary>
		public void RunOnce()
		{
			// Int32.MaxValue means the request queue is, in effect, unlimited.
			this.RunOnce(Int32.MaxValue);
		}

		/// <summary>
		/// Schedule a "one-time" run with a manual limited amount of queue for the run requests.
		/// </summary>
		/// <param name="maximumRunOnceRequests">The maximum amount of pending requests.</param>
		public void RunOnce(int maximumRunOnceRequests)
		{
			if (maximumRunOnceRequests < 1)
				return;

			this.ChangeStatus(() =>
			{
				// With a limit of 1, repeated calls while a request is pending leave the count at
				// 1, so extra requests are dropped rather than queued.
				if (maximumRunOnceRequests > this.RunOnceRequestCount)
					this.RunOnceRequestCount++;
			});
		}

		/// <summary>
		/// Schedule a periodic run.
		/// </summary>
		/// <param name="interval">The interval of the runs.</param>
		public void RunAtIntervals(TimeSpan interval)
		{
			// A zero interval is allowed and means the operation runs again straight after each
			// run finishes.
			if (interval < TimeSpan.Zero)
				throw new ArgumentOutOfRangeException(
					"The timer interval cannot be less than zero.");

			this.ChangeStatus(() =>
			{
				this.Interval = interval;
				this.Recurring = true;
			});
		}

		/// <summary>
		/// Cancel periodic run.
		/// </summary>
		public void StopRunningAtIntervals()
		{
			this.ChangeStatus(() =>
			{
				this.Interval = null;
				this.Recurring = false;
			});
		}

		/// <summary>
		/// Mark current operation cancelled.
		/// </summary>
		/// <param name="waitUntilIdle">True if should wait until the operation really stops.</param>
		public void Cancel(bool waitUntilIdle = false)
		{
			this.ChangeStatus(() =>
			{
				this.cancelledInternal = true;
			});

			if (waitUntilIdle)
				this.WaitUntilIdle();
		}

		/// <summary>
		/// Sleep current thread until the operation has finished.
		/// </summary>
		/// <param name="maximumWaitingTime">The longest time that the thread can wait.</param>
		/// <returns>True if the operation was finished in the given wait time.</returns>
		public bool WaitUntilIdle(
			TimeSpan maximumWaitingTime = new TimeSpan())
		{
			// The default TimeSpan of zero means wait with no limit, since Timeout.Infinite is -1
			// ms.
			if (maximumWaitingTime == new TimeSpan())
				maximumWaitingTime = TimeSpan.FromMilliseconds(Timeout.Infinite);

			SemaphoreSlim sleepSemaphore = null;

			using (sleepSemaphore = new SemaphoreSlim(0))
			{
				OperationEventHandler handler = (BackgroundOperation operation) =>
				{
					if (operation.State == BackgroundOperationState.Idle)
						sleepSemaphore?.Release();
				};

				// The handler is subscribed before the Idle check, so a change to Idle between the
				// check and the wait still releases the semaphore.
				this.StatusChanged += handler;

				try
				{
					if (this.State == BackgroundOperationState.Idle)
						return true;

					return sleepSemaphore.Wait(maximumWaitingTime);
				}
				finally
				{
					this.StatusChanged -= handler;
				}
			}
		}

		/// <summary>
		/// Changes the status of the background operation.
		/// </summary>
		/// <param name="statusChangingAction">The method to change the status.</param>
		private void ChangeStatus(Action statusChangingAction)
		{
			// The task is started outside the lock, so the worker never starts while this thread
			// still holds it.
			bool requireOperationStart = false;

			// Modifications with the state must be thread-safe.
			lock (this)
			{
				// Modify something that can change the state.
				statusChangingAction();

				// If the operation is sleeping, we can cancel that.
				if (this.State == BackgroundOperationState.Waiting)
					this.wakeupTokenSource.Cancel();

				// Do the state changes only if the
				// operation is not running.
				// If the operation is running, we don't need to do anything
				// because as soon as the running operation finishes,
				// the handling finds the new settings.
				if (this.State != BackgroundOperationState.Running)
				{
					// This runs only when the operation is not Running; a running worker picks up
					// the new settings itself when its run ends.
					this.TryChangeStateAndScheduleNextRun();

					if (this.State == BackgroundOperationState.Running)
						requireOperationStart = true;
				}
			}

			// Notify about the status change.
			OnOperationEvent(this.StatusChanged, this);

			// If we are here because the operation
			// was sleeping while the user modified the settings,
			// we need to kick-start the operation.
			if (requireOperationStart)
				this.StartTask(this.WorkerMethod);
		}

		/// <summary>
		/// Main method for the task.
		/// </summary>
		private void WorkerMethod()
		{
			try
			{
				// After each run the state is worked out again, so pending one-time requests or a
				// zero interval loop here with no new task.
				bool repeat = false;
				// Use do-while loop to process possible "one-time"
				// requests by starting the operation again right away.
				do
				{
					// Run the user-operation.
					this.RunOperation();

					// Modify the state of the operation.
					lock (this)
					{
						// Plan the next run.
						this.TryChangeStateAndScheduleNextRun();

						// Should we do the loop again?
						repeat =
							this.State == BackgroundOperationState.Running;
					}

					// Notify about the status change.
					OnOperationEvent(this.StatusChanged, this);
				}
				while (repeat);
			}
			catch (Exception e)
			{
				// The error is only logged, which leaves State as Running with no worker, so later
				// calls never start it again.
				SysUtils.ReportErrorToEventLog(
					SysUtils.DefaultEventSourceIdentifier,
					string.Format(SolviVio.Resources.TextResources.ProblemInBackgroundOperation,this.Name,this.VaultName),
					e);
			}
		}

		/// <summary>
		/// Main method for the task continuations.
		/// </summary>
		/// <param name="task">The task on which this method is called</param>
		private void ContinueOperationAfterWaiting(Task task)
		{
			try
			{
				// Continuations are executed in a custom thread, so let's
				// rename the thread for proper tracking.
				Thread.CurrentThread.Name = this.Name;
				bool run = false;
				// Modifications with the state must be thread-safe.
				lock (this)
				{
					// This method is called whenever the operation
					// should handle something. This might happen
					// even when the operation is running for some
					// other reason. In that case the state shouldn't
					// be modified here.
					if (this.waitingTask == task)
					{
						// Plan the next run.
						this.TryChangeStateAndScheduleNextRun();

						run = this.State == BackgroundOperationState.Running;
					}
				}

				// Notify about the status change.
				OnOperationEvent(this.StatusChanged, this);

				if (run)
					this.WorkerMethod();
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog(
					SysUtils.DefaultEventSourceIdentifier,
					string.Format(SolviVio.Resources.TextResources.ProblemInContinuingBackgroundOperation, this.Name, this.VaultName),
					e);
			}
		}

		/// <summary>
		/// Tries to detect the next state and timer settings.
		/// </summary>
		private void TryChangeStateAndScheduleNextRun()
		{
			// Reaching this method with the state still Running means one run has just finished,
			// so it is counted here.
			if (this.State == BackgroundOperationState.Running)
				this.RunCount += 1;

			this.State = this.GetNextStateAndScheduleNextRun();

			if (this.State == BackgroundOperationState.Idle)
				this.DisposeWakeupTokenSource();
		}

		/// <summary>
		/// Determines the next state and timer settings.
		/// </summary>
		/// <returns>The next state.</returns>
		private BackgroundOperationState GetNextStateAndScheduleNextRun()
		{
			// Reset timing.
			this.NextRunScheduled = null;
			// Clearing waitingTask makes any delay already pending stale for
			// ContinueOperationAfterWaiting.
			this.waitingTask = null;

			// User-wants-us-to-stop? Then it's easy.
			if (this.Cancelled)
				return BackgroundOperationState.Idle;

			// Handle "one-time" requests.
			if (this.RunOnceRequestCount > 0)
			{
				// Handle a single request.
				this.RunOnceRequestCount--;
				// A one-time request counts as a run, so PreviousRunStarted moves and the next
				// interval is measured from it.
				return BackgroundOperationState.Running;
			}


			// Handle the timed cases.
			if (this.Recurring)
			{
				// No interval set? No wait needed.
				if (this.Interval == null ||
					this.Interval == TimeSpan.Zero)
					return BackgroundOperationState.Running;

				// The operation hasn't been run yet? No wait needed.
				if (this.PreviousRunStarted == null)
					return BackgroundOperationState.Running;

				// Calculate the next run time using plain numbers.
				this.NextRunScheduled =
					this.PreviousRunStarted +
					(long)(this.Interval.Value.TotalMilliseconds);

				// Calculate the remaining time.
				TimeSpan remaining = this.GetRemainingTime(this.NextRunScheduled.Value);

				// If the waiting time is zero, no need to wait anymore.
				if (remaining == TimeSpan.Zero)
					return BackgroundOperationState.Running;

				// Let's ensure that we have
				// a fresh token for cancellation.
				this.EnsureFreshWakeupTokenSource();

				// We must wait...
				this.waitingTask = Task.Delay(
					remaining,
					this.wakeupTokenSource.Token);

				// Continuation must be handled in a separate thread.
				this.waitingTask.ContinueWith(
					this.ContinueOperationAfterWaiting,
					TaskContinuationOptions.LongRunning);

				return BackgroundOperationState.Waiting;
			}

			// This time we don't have to wait anymore.
			return BackgroundOperationState.Idle;
		}

		/// <summary>
		/// Ensures that we have a valid cancellation token.
		/// </summary>
		private void EnsureFreshWakeupTokenSource()
		{
			// If the current wakeup token has been stale, we can remove it safely,
			// but not in here. It's used in this method and shouldn't be touched.
			if (this.wakeupTokenSource != null && this.wakeupTokenSource.IsCancellationRequested)
			{
				// A source that has already been cancelled cannot be reset, so a new linked one is
				// needed for the next delay.
				this.wakeupTokenSource.Dispose();
				this.wakeupTokenSource = null;
			}

			// Create an external wakeup cancellation token source if not done already.
			if (this.wakeupTokenSource == null)
			{
				// Linking to the external token means the "big stop" also ends a pending delay.
				this.wakeupTokenSource =
					CancellationTokenSource.CreateLinkedTokenSource(this.externalCancellationToken);
			}
		}

		/// <summary>
		/// Wrapper-method used to call a user method.
		/// </summary>
		private void RunOperation()
		{
			try
			{
				// The start is recorded before the user method runs, so the interval is measured
				// from start to start, not from the end of the previous run.
				this.PreviousRunStarted = this.Timer.ElapsedMilliseconds;
				try
				{
					// Exceptions from the user method are logged and swallowed, so a failing run
					// still goes on to schedule the next one.
					this.userMethod(this);
				}
				catch (Exception e)
				{
					SysUtils.ReportErrorToEventLog(
						SysUtils.DefaultEventSourceIdentifier,
						string.Format(SolviVio.Resources.TextResources.UnhandledExceptionInBackgroundOperation, this.Name, this.VaultName),
						e);
				}

				this.PreviousRunFinished = this.Timer.ElapsedMilliseconds;
			}
			catch (Exception e)
			{
				SysUtils.ReportErrorToEventLog(
					SysUtils.DefaultEventSourceIdentifier,
					string.Format(SolviVio.Resources.TextResources.ProblemInBackgroundOperation, this.Name, this.VaultName),
					e);
			}
		}

		/// <summary>
		/// Destruct the wakeup token source reference.
		/// </summary>
		private void DisposeWakeupTokenSource()
		{
			if (this.wakeupTokenSource != null)
			{
				this.wakeupTokenSource.Dispose();
				this.wakeupTokenSource = null;
			}
		}

		/// <summary>
		/// Calculate the remaining time till the next check.
		/// </summary>
		/// <param name="nextRunScheduled">The next scheduled check time.</param>
		/// <returns>The remaining time for the next check.</returns>
		private TimeSpan GetRemainingTime(long nextRunScheduled)
		{
			var remainingMilliseconds = TimeSpan.FromMilliseconds(
				nextRunScheduled - this.Timer.ElapsedMilliseconds);

			// Overdue times are clamped to zero because Task.Delay rejects negative delays other
			// than -1 ms.
			if (remainingMilliseconds <= TimeSpan.Zero)
				return TimeSpan.Zero;

			return remainingMilliseconds;
		}

		/// <summary>
		/// Starts the operation in a dedicated task.
		/// </summary>
		/// <param name="method">The method to run.</param>
		private void StartTask(Action method)
		{
			// LongRunning gives the work a dedicated thread, so long user methods do not hold up
			// the thread pool.
			var task = new Task(
				() =>
				{
					// Operation run should be executed in a separate thread,
					// so let's rename that thread a bit.
					Thread.CurrentThread.Name = this.Name;
					method();
				},
				TaskCreationOptions.LongRunning);
			task.Start();
		}

		/// <summary>
		/// Invokes a given operation event.
		/// </summary>
		/// <param name="eventHandler">The event handler.</param>
		/// <param name="operation">The operation that triggered the event.</param>
		private static void OnOperationEvent(
			OperationEventHandler eventHandler, 
			BackgroundOperation operation)
		{
			// The caller passes the event's current value, and the null check stops a raise with
			// no subscribers from throwing.
			if (eventHandler != null)
				eventHandler(operation);
		}
	}
}
