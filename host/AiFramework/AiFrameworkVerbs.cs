using System;
using System.Linq;
using System.Threading;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.Host.Extensibility;
using MFilesAPI;

namespace CyviRel.Host.AiFramework
{
	/// <summary>
	/// AI framework (030): an application on the task-managing base, loaded with ext-load, queues,
	/// broadcasts, cancels and processes tasks, runs work in a nested transaction and sends
	/// analytics events.
	/// </summary>
	static class AiFrameworkVerbs
	{
		/// <summary>
		/// The service routing is attached once per process.
		/// </summary>
		static bool attached;

		/// <summary>The application ext-load loaded; its own extension method calls reach its services.</summary>
		static T Application<T>() where T : class
		{
			if( !attached )
			{
				// The routing receives a function rather than the application. It therefore
				// reaches whichever application is loaded when the function is called.
				ServiceMethodRouting.Attach( ExtensibilityVerbs.Vault, () => ExtensibilityVerbs.Application );
				attached = true;
			}
			return ExtensibilityVerbs.Application as T ?? throw new InvalidOperationException( "load " + typeof( T ).FullName + " with ext-load first" );
		}

		[Verb( "ai-queue", "add a task to the loaded task application's queue" )]
		static void Queue( string[] args )
		{
			// The licensed application is checked first. It reports whether its task manager is
			// ready and does not count the waiting tasks.
			if( ExtensibilityVerbs.Application is SampleLicensedTaskApplication licensed )
			{
				licensed.Queue();
				Console.WriteLine( licensed.IsTaskManagerReady ? "queued" : "not queued: the task manager is not set up" );
				return;
			}
			var app = Application<SampleTaskApplication>();
			app.Queue();
			Console.WriteLine( "queued; waiting tasks: " + WaitingTasks() );
		}

		[Verb( "ai-broadcast", "broadcast to the loaded task application's queue" )]
		static void Broadcast( string[] args )
		{
			Application<SampleTaskApplication>().Broadcast();
			Console.WriteLine( "broadcast sent" );
		}

		[Verb( "ai-poll", "poll the task queues now and print what the processors did" )]
		static void Poll( string[] args )
		{
			var app = Application<SampleTaskApplication>();
			// The journal length before polling marks where this poll's lines start.
			var before = Journal().Length;
			app.TaskManager.Poll( true );
			// This waits at most 20 × 100 ms = 2 s. It stops early once a new line exists and no
			// task is waiting or in progress.
			for( var i = 0; i < 20 && ( Journal().Length == before || WaitingTasks() > 0 ); i++ )
				Thread.Sleep( 100 );
			foreach( var line in Journal().Skip( before ) )
				Console.WriteLine( line );
			if( Journal().Length == before )
				Console.WriteLine( "nothing processed" );
		}

		[Verb( "ai-cancel", "cancel the pending tasks of the loaded task application" )]
		static void Cancel( string[] args )
		{
			var app = Application<SampleTaskApplication>();
			Console.WriteLine( "cancelled: " + app.CancelPending() + "; waiting tasks: " + WaitingTasks() );
		}

		[Verb( "ai-transaction", "create an object in a nested transaction through the application's runner: TITLE" )]
		static void Transaction( string[] args )
		{
			var app = Application<SampleTaskApplication>();
			app.TransactionRunner.Run( v =>
			{
				var props = new PropertyValues();
				var name = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
				name.Value.SetValue( MFDataType.MFDatatypeText, Program.Rest );
				props.Add( -1, name );
				// The last argument checks the object in straight away, inside the runner's
				// transaction.
				var created = v.ObjectOperations.CreateNewObjectEx( 0, props, null, false, true );
				Console.WriteLine( $"created {created.ObjVer} \"{created.VersionData.Title}\" inside the transaction" );
			} );
		}

		[Verb( "ai-analytics", "send an analytics event: NAME CATEGORY [metric=number|property=text ...]" )]
		static void Analytics( string[] args )
		{
			var service = new ExternalConnectorHostAnalyticsService( ExtensibilityVerbs.Context );
			var builder = AnalyticsEventBuilder.CreateBuilder( service, args[ 0 ], args[ 1 ], ( m, e ) => Console.WriteLine( m + ": " + e.Message ) );
			// Each argument is split at its first '=' only, so a value may contain '='. An
			// argument with no '=' makes pair[ 1 ] throw.
			foreach( var pair in args.Skip( 2 ).Select( a => a.Split( new[] { '=' }, 2 ) ) )
			{
				// The invariant culture makes "1.5" parse the same on every locale. Anything that
				// does not parse as a number is sent as a property.
				if( double.TryParse( pair[ 1 ], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number ) )
					builder.WithMetric( pair[ 0 ], number );
				else
					builder.WithProperty( pair[ 0 ], pair[ 1 ] );
			}
			builder.Send();
			foreach( var m in ExtensibilityVerbs.Context.Messages.Where( m => m.StartsWith( "analytics " ) ) )
				Console.WriteLine( m );
			// Printed analytics messages are removed, so the next call does not print them again.
			ExtensibilityVerbs.Context.Messages.RemoveAll( m => m.StartsWith( "analytics " ) );
		}

		static SolviVio.Configuration.Logging.NLog.NLogLogManager logManager;

		[Verb( "ai-log", "log a message through an instance's logger into the application's log folder: INSTANCE MESSAGE" )]
		static void Log( string[] args )
		{
			var context = ExtensibilityVerbs.Context;
			// The log manager is created once per process. The variable is set before the manager
			// is constructed, so that construction sees it.
			if( logManager == null )
			{
				// The default target writes under the log folder the server gives the application.
				Environment.SetEnvironmentVariable( "MFAPPLOGDIR", context.LogPath );
				logManager = new SolviVio.Configuration.Logging.NLog.NLogLogManager();
				SolviVio.Configuration.Logging.LogManager.Current = logManager;
			}
			var configuration = new MultiInstanceNLogConfiguration { Enabled = true };
			configuration.DefaultTargetConfiguration.Enabled = true;
			configuration.DefaultTargetConfiguration.InstanceId = args[ 0 ];
			configuration.DefaultTargetConfiguration.MinimumLogLevel = SolviVio.Configuration.Logging.LogLevel.Info;
			// Initialize runs on every call, so each call's instance id takes effect.
			SolviVio.Configuration.Logging.LogManager.Initialize( context.PermanentVault, configuration );
			// The message is everything after the instance id, so it may contain spaces.
			var message = Program.Rest.Substring( args[ 0 ].Length ).Trim();
			InstanceLoggerFactory.CreateLogger<SampleTaskApplication>( args[ 0 ] ).Info( $"{message}" );
			NLog.LogManager.Flush();
			var file = System.IO.Path.Combine( context.LogPath, args[ 0 ], "current.log" );
			// The file is waited for up to 50 × 100 ms = 5 s. The path is printed even if the file
			// never appears.
			for( var i = 0; i < 50 && !System.IO.File.Exists( file ); i++ )
				Thread.Sleep( 100 );
			Console.WriteLine( "logged to " + file.Substring( context.LogPathRoot.Length ).TrimStart( '/', '\\' ) );
		}

		static string[] Journal()
		{
			// A copy is returned, so callers can enumerate it without holding the lock.
			lock( SampleTaskApplication.Journal )
				return SampleTaskApplication.Journal.ToArray();
		}

		static int WaitingTasks()
		{
			var states = new IDs();
			// Both waiting and in-progress tasks count as waiting.
			states.Add( -1, (int)MFTaskState.MFTaskStateWaiting );
			states.Add( -1, (int)MFTaskState.MFTaskStateInProgress );
			return ExtensibilityVerbs.Vault.ApplicationTaskOperations.GetTaskIDsFromQueue( SampleTaskApplication.QueueId, states ).Count;
		}
	}
}
