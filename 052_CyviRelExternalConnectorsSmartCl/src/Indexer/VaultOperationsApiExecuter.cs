/*
 * Runs vault API calls through one shared semaphore, so at most four run at once across all
 * callers; each call waits up to five minutes, then runs its delegate and frees its slot.
 */
using System;
using System.Threading;
using SolviVio.Configuration.Logging;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{
	internal static class VaultOperationsApiExecuter
	{
		private static readonly SemaphoreSlim vaultOperationsSemaphore = new SemaphoreSlim(4, 4);

		internal static T Execute<T>(
			Func<T> vaultOperationApiCall,
			ILoggingContext loggingContext,
			CancellationToken cancellationToken = default)
		{
			bool semaphoreGranted = false;
			try
			{
				if (vaultOperationsSemaphore.CurrentCount == 0)
				{
					loggingContext?.Trace($"Waiting to enter vault operation semaphore.");
				}

				// Wait returns false on timeout; a cancelled token throws before any slot is
				// taken, leaving semaphoreGranted false.
				if (vaultOperationsSemaphore.Wait(TimeSpan.FromMinutes(5), cancellationToken) == true)
				{
					semaphoreGranted = true;

					loggingContext?.Trace($"Entered vault operation semaphore.");

					return vaultOperationApiCall();
				}
				else
				{
					loggingContext?.Warn($"Waiting for semaphore timed out.");
					throw new TimeoutException("Waiting for semaphore timed out.");
				}
			}
			finally
			{
				loggingContext?.Trace($"Released vault operation semaphore.");

				// Releasing without a granted slot could push the count past its maximum of four
				// and throw.
				if (semaphoreGranted == true)
				{
					vaultOperationsSemaphore.Release();
				}
			}
		}

	}
}
