using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Host.Extensibility;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.SimpleLog;
using MFilesAPI;
using Xunit;

namespace CyviRel.Tests.AiFramework
{
	/// <summary>The small libraries the connector applications share.</summary>
	public class LibraryTests
	{
		[Fact]
		public void FeaturesAreOffUnlessTheServerTurnsThemOnAndHideTheirConfiguration()
		{
			var vault = HostVault.Create();
			var root = Path.Combine( Path.GetTempPath(), "ai-flags-" + Guid.NewGuid().ToString( "N" ) );
			var context = new HostApplicationContext( vault, Guid.NewGuid(), "Flags", null, root );
			try
			{
				var features = new ApplicationFlaggedFeatures( context );
				// A fresh context has no flags turned on, so both features read false.
				Assert.False( features.V69710_CustomerKeyVaultInKnowledgeGraph );
				Assert.False( features.F46393_VaultAppDependencies );

				var request = new ConfigurableServiceConfigurationRequestContext( new HostOperationContext( vault ), context );
				// A flag that is off hides the member it marks in an admin request.
				Assert.False( new FeatureAttribute( "V69710_CustomerKeyVaultInKnowledgeGraph" ).CanGenerateMember( null, request ) );
			}
			finally
			{
				Directory.Delete( root, true );
			}
		}

		[Fact]
		public async Task AsyncLazyCreatesItsValueOnceWhenFirstAwaited()
		{
			var created = 0;
			var lazy = new AsyncLazy<string>( async () =>
			{
				Interlocked.Increment( ref created );
				await Task.Delay( 10 );
				return "client";
			} );
			// Constructing the lazy value must not run its factory.
			Assert.False( lazy.IsValueCreated );
			Assert.Equal( 0, created );

			// The delay keeps the first creation in flight while the second caller awaits, so a
			// single creation also shows that concurrent callers share it.
			var results = await Task.WhenAll( Task.Run( async () => await lazy ), Task.Run( async () => await lazy ) );

			Assert.Equal( new[] { "client", "client" }, results );
			Assert.Equal( 1, created );
			Assert.True( lazy.IsValueCreated );
		}
	
		[Fact]
		public void SimpleLogWritesTheMessagesAtOrAboveItsVerbosity()
		{
			var file = Path.GetTempFileName();
			try
			{
				// This earlier line must survive, which shows that Append keeps the existing
				// content.
				File.WriteAllText( file, "earlier run" + Environment.NewLine );
				var log = new Log( file, LogOptions.Append | LogOptions.Multithreaded, VerbosityOptions.Info ) { EnableLogRollover = true };
				log.AddMsg( "connected", VerbosityOptions.Info );
				// Debug is below the Info verbosity and is dropped, so three lines remain.
				log.AddMsg( "request body", VerbosityOptions.Debug );
				log.AddMsg( "service down", VerbosityOptions.Error );

				var lines = File.ReadAllLines( file );
				Assert.Equal( 3, lines.Length );
				Assert.Equal( "earlier run", lines[ 0 ] );
				Assert.EndsWith( "[Info] connected", lines[ 1 ] );
				Assert.EndsWith( "[Error] service down", lines[ 2 ] );

				// Without Append the file starts empty; a log without a file writes nowhere.
				new Log( file, LogOptions.Multithreaded, VerbosityOptions.Trace ).AddMsg( "fresh", VerbosityOptions.Trace );
				// The file was truncated and holds only "fresh".
				Assert.Single( File.ReadAllLines( file ) );
				new Log().AddMsg( "nowhere", VerbosityOptions.Error );
			}
			finally
			{
				File.Delete( file );
			}
		}
	}
}
