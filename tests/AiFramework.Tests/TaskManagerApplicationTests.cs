using System;
using System.IO;
using System.Linq;
using System.Threading;
using CyviRel.Host.AiFramework;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using SolviVio.Core;
using Xunit;

namespace CyviRel.Tests.AiFramework
{
	/// <summary>Applications on the task-managing bases, loaded as the server loads them.</summary>
	public class TaskManagerApplicationTests : IDisposable
	{
		readonly Vault vault = HostVault.Create();
		readonly string root = Path.Combine( Path.GetTempPath(), "ai-framework-" + Guid.NewGuid().ToString( "N" ) );
		readonly SampleTaskApplication app = new SampleTaskApplication();

		public TaskManagerApplicationTests()
		{
			// The journal is static and shared by every test instance. It is cleared under its own
			// lock, the same lock the readers take, because task threads may still be writing to
			// it.
			lock( SampleTaskApplication.Journal )
				SampleTaskApplication.Journal.Clear();
			// The vault's service method calls go to this test's application instance.
			ServiceMethodRouting.Attach( vault, () => app );
			app.Initialize( new HostOperationContext( vault ), new HostApplicationContext( vault, Guid.NewGuid(), "Sample", null, root ) );
		}

		public void Dispose()
		{
			// The wait for shutdown is capped at 10 seconds so that disposal cannot hang.
			// TaskManager is null when initialization made none.
			app.TaskManager?.ShutdownAsync().Wait( TimeSpan.FromSeconds( 10 ) );
			if( Directory.Exists( root ) )
				Directory.Delete( root, true );
		}

		/// <summary>
		/// This polls at most 100 times with 100 ms between polls, about 10 seconds in all. The
		/// condition is checked once more at the end so that a last-moment change still counts.
		/// </summary>
		static bool WaitFor( Func<bool> condition )
		{
			for( var i = 0; i < 100 && !condition(); i++ )
				Thread.Sleep( 100 );
			return condition();
		}

		static string[] Journal()
		{
			lock( SampleTaskApplication.Journal )
				return SampleTaskApplication.Journal.ToArray();
		}

		[Fact]
		public void InitializeStartsProcessingOfQueuedTasksAndBroadcasts()
		{
			Assert.True( app.IsTaskManagerReady );
			Assert.Contains( SampleTaskApplication.QueueId, app.TaskManager.GetQueueIds() );

			// Both a queued task and a broadcast go out before the forced poll, and the assertion
			// below waits for both to show in the journal.
			app.Queue();
			app.Broadcast();
			// Tasks are polled on the queue's interval; the server's next poll comes at once here.
			app.TaskManager.Poll( true );

			// On failure, the message lists the whole journal.
			Assert.True( WaitFor( () => Journal().Any( j => j.StartsWith( "task " ) ) && Journal().Contains( "broadcast received" ) ), string.Join( "; ", Journal() ) );
		}

		[Fact]
		public void CancelledTasksAreNotProcessed()
		{
			// The processing loop's first poll is taken here, so that the next comes only after the queue's interval.
			app.TaskManager.Poll();
			app.Queue();
			// True means a pending task was found and cancelled before any poll could run it.
			Assert.True( app.CancelPending() );

			app.TaskManager.Poll( true );
			// The absence of a journal entry cannot be waited for, so the test gives processing a
			// fixed second after the forced poll.
			Thread.Sleep( 1000 );
			Assert.DoesNotContain( Journal(), j => j.StartsWith( "task " ) );
			var tasks = vault.ApplicationTaskOperations.GetTaskIDsFromQueue( SampleTaskApplication.QueueId, null );
			var info = vault.ApplicationTaskOperations.GetTasks( tasks ).Single();
			// The task stays in the queue, in the cancelled state.
			Assert.Equal( MFTaskState.MFTaskStateCanceled, info.State );
		}

		[Fact]
		public void TransactionRunnerRunsTheCallbackThroughItsOwnExtensionMethod()
		{
			app.TransactionRunner.Run( v =>
			{
				var props = new PropertyValues();
				var name = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
				name.Value.SetValue( MFDataType.MFDatatypeText, "made in a transaction" );
				props.Add( -1, name );
				v.ObjectOperations.CreateNewObjectEx( 0, props, null, false, true );
			} );
			Assert.Equal( 1, vault.ObjectSearchOperations.GetObjectCountInSearch( new SearchConditions(), MFSearchFlags.MFSearchFlagNone ) );

			// What the callback throws comes back with the server's COM error.
			var error = Assert.Throws<RestoredComException>( () => app.TransactionRunner.Run( v => throw new InvalidOperationException( "callback failed" ) ) );
			Assert.Equal( "callback failed", error.OriginalException.Message );

			// Only the runner's own extension method may be called. Any other method name is
			// refused.
			Assert.False( app.TransactionRunner.CheckExtensionMethodAccess( new HostOperationContext( vault ), "", "otherMethod" ) );
		}
	}

	/// <summary>The licensed base stays behind its licence check.</summary>
	public class LicensedTaskManagerApplicationTests
	{
		/// <summary>
		/// No licence, an empty one, and a bare JSON text that merely claims a valid status must
		/// all leave the licence not valid.
		/// </summary>
		[Theory]
		[InlineData( null )]
		[InlineData( "" )]
		[InlineData( "{\"LicenseStatus\":\"Valid\"}" )]
		public void WithoutAValidLicenceNoServicesAndNoTaskProcessing( string licence )
		{
			var vault = HostVault.Create();
			var app = new SampleLicensedTaskApplication();
			var root = Path.Combine( Path.GetTempPath(), "ai-framework-" + Guid.NewGuid().ToString( "N" ) );
			app.Initialize( new HostOperationContext( vault ), new HostApplicationContext( vault, Guid.NewGuid(), "Licensed", licence, root ) );

			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, app.GetApplicationLicenseStatus() );
			Assert.False( app.ServicesCreated );
			Assert.False( app.IsTaskManagerReady );
			app.Queue();
			// Without a task manager, Queue creates no task queue in the vault.
			Assert.Empty( vault.ApplicationTaskOperations.GetTaskQueues() );
		}
	}
}
