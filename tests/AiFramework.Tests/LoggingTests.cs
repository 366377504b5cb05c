using System;
using System.IO;
using System.Linq;
using CyviRel.AIVaultAppFramework.Logging;
using MFilesAPI;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using Xunit;

namespace CyviRel.Tests.AiFramework
{
	/// <summary>The process-wide log manager is set here, so these tests run alone.</summary>
	[CollectionDefinition( "Process-wide logging", DisableParallelization = true )]
	public class ProcessWideLogging { }

	/// <summary>Per-instance logging: each instance's messages reach only its own dashboard buffer and file.</summary>
	[Collection( "Process-wide logging" )]
	public class LoggingTests : IDisposable
	{
		readonly string folder = Path.Combine( Path.GetTempPath(), "ai-logs-" + Guid.NewGuid().ToString( "N" ) );
		readonly NLogLogManager manager = new NLogLogManager();

		public LoggingTests()
		{
			Environment.SetEnvironmentVariable( "MFAPPLOGDIR", folder );
			LogManager.Current = manager;
		}

		public void Dispose()
		{
			manager.Shutdown();
			LogManager.Current = null;
			Environment.SetEnvironmentVariable( "MFAPPLOGDIR", null );
			if( Directory.Exists( folder ) )
				Directory.Delete( folder, true );
		}

		[Fact]
		public void InstanceLoggersWriteToTheirOwnDashboardBufferAndFile()
		{
			var configuration = new MultiInstanceNLogConfiguration { Enabled = true };
			configuration.DefaultTargetConfiguration.Enabled = true;
			configuration.DefaultTargetConfiguration.InstanceId = "alpha";
			configuration.DefaultTargetConfiguration.MinimumLogLevel = SolviVio.Configuration.Logging.LogLevel.Info;
			configuration.DashboardTargetConfiguration.Enabled = true;
			configuration.DashboardTargetConfiguration.FilterString = "alpha";
			configuration.DashboardTargetConfiguration.MinimumLogLevel = SolviVio.Configuration.Logging.LogLevel.Info;
			LogManager.Initialize( new Vault(), configuration );

			InstanceLoggerFactory.CreateLogger<LoggingTests>( "alpha" ).Info( $"indexed 3 objects" );
			InstanceLoggerFactory.CreateLogger<LoggingTests>( "beta" ).Info( $"beta is not shown" );
			InstanceLoggerFactory.CreateLogger<LoggingTests>( "alpha" ).Debug( $"below the minimum level" );
			// The prefixed message also stands in the logger's name.
			InstanceLoggerFactory.CreateLogger<alphaReport>( "alpha" ).Info( $"Report" );
			NLog.LogManager.Flush();

			// The targets are written from a background writer.
			var dashboard = (FilteredMemoryTarget)configuration.DashboardTargetConfiguration.AsNLogTarget();
			var file = Path.Combine( folder, "alpha", "current.log" );
			for( var i = 0; i < 50 && ( dashboard.Logs.Count() < 2 || !File.Exists( file ) ); i++ )
				System.Threading.Thread.Sleep( 100 );
			NLog.LogManager.Flush();
			var entries = dashboard.GetDashboardLogs();
			Assert.Equal( new[] { "Report", "indexed 3 objects" }, entries.Select( e => e.Message ) );
			Assert.Equal( typeof( alphaReport ).FullName, entries[ 0 ].Class );
			Assert.Equal( NLog.LogLevel.Info, entries[ 1 ].Level );

			Assert.True( File.Exists( file ), string.Join( ", ", Directory.GetFiles( folder, "*", SearchOption.AllDirectories ) ) );
			var text = File.ReadAllText( file );
			Assert.Contains( "indexed 3 objects", text );
			Assert.DoesNotContain( "beta", text );
			Assert.DoesNotContain( "alphaindexed", text );
			Assert.Contains( typeof( alphaReport ).FullName + "\t\tInfo:\tReport", text );

			// An entry with an exception, written through a context, carries the context's message too.
			InstanceLoggerFactory.CreateLogger<LoggingTests>( "alpha" ).BeginLoggingContext( $"batch 7" ).Error( new Exception( "boom" ), $"failed" );
			NLog.LogManager.Flush();
			Assert.Contains( "batch 7", File.ReadAllText( file ) );
		}

		class alphaReport { }
	}
}
