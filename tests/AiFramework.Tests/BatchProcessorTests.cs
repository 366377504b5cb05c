using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using SolviVio.Common.ApplicationTaskQueue;
using SolviVio.MultiserverMode;
using Xunit;

namespace CyviRel.Tests.AiFramework
{
	/// <summary>The older task queue helper: a batch processor on the task queue manager, as the applications set it up.</summary>
	public class BatchProcessorTests : IDisposable
	{
		const string Queue = "CyviRel.Tests.BatchQueue";
		readonly Vault vault = HostVault.Create();
		readonly TaskQueueManager manager;
		readonly ConcurrentQueue<string> handled = new ConcurrentQueue<string>();
		readonly AppTaskBatchProcessor processor;

		public BatchProcessorTests()
		{
			manager = new TaskQueueManager( vault, 30, false );
			var settings = new AppTaskBatchProcessorSettings
			{
				QueueDef = new TaskQueueDef
				{
					TaskType = TaskQueueManager.TaskType.All,
					Id = Queue,
					ProcessingBehavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorConcurrent,
					MaximumPollingIntervalInSeconds = 30,
					LastBroadcastId = string.Empty
				},
				PermanentVault = vault,
				MaxConcurrentBatches = 2,
				MaxConcurrentJobs = 2,
				TaskHandlers = new Dictionary<string, TaskProcessorJobHandler>
				{
					{ "Index", job => handled.Enqueue( "task " + Encoding.UTF8.GetString( job.AppTaskData ?? new byte[ 0 ] ) ) },
					{ "Refresh", job => handled.Enqueue( "broadcast" ) },
					{ "Broken", job => throw new InvalidOperationException( "handler failed" ) }
				},
				TaskQueueManager = manager,
				EnableAutomaticTaskUpdates = true,
				PollTasksOnJobCompletion = true
			};
			processor = new AppTaskBatchProcessor( settings, CancellationToken.None );
		}

		public void Dispose() => manager.Dispose();

		MFTaskState StateOf( string taskId ) =>
			vault.ApplicationTaskOperations.GetTasks( new Strings { { -1, taskId } } ).Single().State;

		/// <summary>
		/// Polls up to 200 times at 50 ms, about 10 seconds, then checks once more so the result
		/// reflects the state after the last sleep.
		/// </summary>
		static bool WaitFor( Func<bool> condition )
		{
			for( var i = 0; i < 200 && !condition(); i++ )
				Thread.Sleep( 50 );
			return condition();
		}

		[Fact]
		public void QueuedTasksAndBroadcastsAreProcessedAndMarkedDone()
		{
			var first = processor.CreateApplicationTaskSafe( true, Queue, "Index", Encoding.UTF8.GetBytes( "one" ) );
			var broken = processor.CreateApplicationTaskSafe( true, Queue, "Broken" );
			processor.SendBroadcastMessageSafe( true, Queue, "Refresh" );

			// The queue is polled now rather than after the 30-second polling interval set above.
			manager.TriggerPolling();

			// The throwing "Broken" handler must leave its own task Failed without keeping the
			// "Index" task from completing. On timeout the message shows both states.
			Assert.True( WaitFor( () => StateOf( first ) == MFTaskState.MFTaskStateCompleted && StateOf( broken ) == MFTaskState.MFTaskStateFailed ),
				StateOf( first ) + " " + StateOf( broken ) );
			Assert.Contains( "task one", handled );
			Assert.Contains( "broadcast", handled );
		}

		[Fact]
		public void ABatchLargerThanTheJobLimitIsRefused()
		{
			// Three tasks against MaxConcurrentJobs = 2, so the batch is one over the limit.
			var tasks = Enumerable.Range( 0, 3 ).Select( i => processor.CreateApplicationTaskSafe( true, Queue, "Index" ) ).ToList();
			var reserved = tasks.Select( t => new ApplicationTask( vault.ApplicationTaskOperations.ReserveNextTask( Queue ) ) ).ToList();

			var error = Assert.Throws<Exception>( () => processor.ProcessTasks( vault, reserved, CancellationToken.None ) );
			Assert.Contains( "max jobs per batch exceeded", error.Message );
			// The batch is refused as a whole before any handler runs.
			Assert.Empty( handled );
		}
	}
}
