using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CyviRel.Host.Vaf;
using MFilesAPI;
using SolviVio.Common;
using SolviVio.Common.ApplicationTaskQueue;
using SolviVio.MultiserverMode;
using Xunit;

namespace Vaf.Tests.Runtime
{
	[Collection( "vault application" )]
	public class MultiServerModeTests
	{
		[Fact]
		public void SequentialProcessorHandlesQueuedTasksThroughTheTaskQueueManager()
		{
			var vault = VafServer.CreateVault();
			using( var manager = new TaskQueueManager( vault, 30, false ) )
			{
				var handled = new List<string>();
				var settings = new AppTaskProcessorSettings
				{
					PermanentVault = vault,
					TaskQueueManager = manager,
					QueueDef = new TaskQueueDef { Id = "Legacy.Queue", ProcessingBehavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential, TaskType = TaskQueueManager.TaskType.ApplicationTasks, MaximumPollingIntervalInSeconds = 10 },
				};
				settings.TaskHandlers[ "Legacy.Type" ] = job => { lock( handled ) handled.Add( job.AppTaskData.AsString() ); };
				var processor = new SequentialTaskProcessor( settings, CancellationToken.None );
				processor.RegisterTaskQueues();

				var taskId = processor.CreateApplicationTaskSafe( true, "Legacy.Queue", "Legacy.Type", Encoding.UTF8.GetBytes( "hello" ) );
				manager.TriggerPolling();

				Assert.True( SpinWait.SpinUntil( () => TaskQueueAdministrator.GetTask( vault, taskId ).State == MFTaskState.MFTaskStateCompleted, TimeSpan.FromSeconds( 10 ) ) );
				Assert.Equal( new[] { "hello" }, handled );
			}
		}

		[Fact]
		public void OneDisableStopsTheProcessorAcceptingNewTasks()
		{
			var vault = VafServer.CreateVault();
			using( var manager = new TaskQueueManager( vault, 30, false ) )
			{
				var settings = new AppTaskProcessorSettings
				{
					PermanentVault = vault,
					TaskQueueManager = manager,
					QueueDef = new TaskQueueDef { Id = "Legacy.Queue", ProcessingBehavior = MFTaskQueueProcessingBehavior.MFProcessingBehaviorSequential, TaskType = TaskQueueManager.TaskType.ApplicationTasks, MaximumPollingIntervalInSeconds = 10 },
				};
				var processor = new SequentialTaskProcessor( settings, CancellationToken.None );
				Assert.True( processor.CanAcceptNewTasks() );

				processor.AllowNewTaskRequests( false );
				Assert.False( processor.CanAcceptNewTasks() );
			}
		}
	}
}
