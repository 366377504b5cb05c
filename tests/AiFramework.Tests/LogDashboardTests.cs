using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CyviRel.AIVaultAppFramework.Dashboards.Logging;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.Host.AiFramework;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.Tests.AiFramework
{
	/// <summary>The logging panel of an admin dashboard and the log commands behind its buttons.</summary>
	public class LogDashboardTests : IDisposable
	{
		readonly Vault vault = HostVault.Create();
		readonly string root = Path.Combine( Path.GetTempPath(), "ai-dashboard-" + Guid.NewGuid().ToString( "N" ) );
		readonly SampleTaskApplication app = new SampleTaskApplication();
		readonly HostApplicationContext context;
		readonly SampleLoggingService service;

		public LogDashboardTests()
		{
			this.context = new HostApplicationContext( vault, Guid.NewGuid(), "Sample", null, root );
			app.Initialize( new HostOperationContext( vault ), context );
			service = app.Services.OfType<SampleLoggingService>().Single();
		}

		public void Dispose()
		{
			// TaskManager may be null. The wait is capped at 10 seconds so that a shutdown that
			// hangs cannot stall the test run.
			app.TaskManager?.ShutdownAsync().Wait( TimeSpan.FromSeconds( 10 ) );
			if( Directory.Exists( root ) )
				Directory.Delete( root, true );
		}

		/// <summary>Calls the service's extension method as the dashboard button does and returns the first directive.</summary>
		JObject Command( string method, string input = "{}" )
		{
			var output = service.ExecuteExtensionMethod( new HostOperationContext( vault ), "", method, input );
			// Finds the "directives" property at any depth, ignoring case, and returns its first
			// element; First throws if the output has none.
			return (JObject)JObject.Parse( output ).Descendants().OfType<JProperty>().First( p => p.Name.Equals( "directives", StringComparison.OrdinalIgnoreCase ) ).Value.First;
		}

		void WriteLog( string name, params string[] lines )
		{
			var path = Path.Combine( context.LogPath, name );
			// The log name carries a subfolder, which must exist before writing.
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			File.WriteAllLines( path, lines );
		}

		[Fact]
		public void DownloadPacksTheLogFilesIntoAZip()
		{
			WriteLog( "alpha/current.log", "first line", "second line" );

			var directive = Command( "__DownloadSelectedLogs" );

			Assert.EndsWith( ".zip", (string)directive[ "name" ] );
			using( var zip = new ZipArchive( new MemoryStream( Convert.FromBase64String( (string)directive[ "content" ] ) ) ) )
			{
				var entry = Assert.Single( zip.Entries );
				// EndsWith allows a prefix before the relative log path inside the archive.
				Assert.EndsWith( "alpha/current.log", entry.FullName );
				using( var reader = new StreamReader( entry.Open() ) )
					Assert.Contains( "second line", reader.ReadToEnd() );
			}
		}

		[Fact]
		public void LatestEntriesDashboardRetrievesTheNewestLines()
		{
			// With no log file yet, the dashboard returns a message instead of content.
			Assert.Contains( "no log files", (string)Command( "__ShowLatestLogEntriesDashboard" )[ "message" ] );

			WriteLog( "alpha/current.log", "one", "two", "three" );

			var dashboard = (string)Command( "__ShowLatestLogEntriesDashboard" )[ "content" ];
			Assert.Contains( "__RetrieveLatestLogEntries", dashboard );
			Assert.Contains( "data:", dashboard );

			// A count of 2 must give only the newest two lines, so "one" is left out.
			var entries = (string)Command( "__RetrieveLatestLogEntries", "{\"count\":2}" )[ "content" ];
			Assert.Contains( "two", entries );
			Assert.Contains( "three", entries );
			Assert.DoesNotContain( "one", entries );
		}

		[Fact]
		public void LoggingPanelListsTargetsWithTheirCommands()
		{
			var configuration = new MultiInstanceNLogConfiguration { Enabled = true };
			configuration.DefaultTargetConfiguration.Enabled = true;
			configuration.DefaultTargetConfiguration.Name = "Default";

			var html = new LoggingDashboardRenderer().GetDashboardContentAsString( context, configuration );
			Assert.Contains( "Default (Default)", html );
			Assert.Contains( "__DownloadSelectedLogs", html );
			Assert.Contains( "Warn and higher", html );

			configuration.Enabled = false;
			// Disabled logging renders only this notice and none of the panel.
			Assert.Contains( "Logging is not enabled.", new LoggingDashboardRenderer().GetDashboardContentAsString( context, configuration ) );
		}
	}
}
