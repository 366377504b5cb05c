using System;
using System.IO;
using MFilesAPI;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using SolviVio.Configuration.Logging.NLog.Configuration;
using SolviVio.Configuration.Logging.Targets;
using Xunit;

namespace Vaf.Tests.Runtime
{
	[Collection( "vault application" )]
	public class NLogLogManagerTests
	{
		[Fact]
		public void FileTargetFromConfigurationReceivesApplicationLogMessages()
		{
			// A fresh folder per run keeps files from earlier runs from satisfying the assertion.
			var folder = Path.Combine( Path.GetTempPath(), "vaf-log-" + Guid.NewGuid().ToString( "N" ) );
			var manager = new NLogLogManager();
			// LogManager.Current is global; it is reset to null in finally so other tests do not
			// log through this manager.
			LogManager.Current = manager;
			try
			{
				var vault = new Vault();
				var configuration = new NLogLoggingConfiguration { Enabled = true };
				configuration.FileTargetConfigurations.Add( new FileTargetConfiguration
				{
					Name = "app",
					Enabled = true,
					MinimumLogLevel = SolviVio.Configuration.Logging.LogLevel.Info,
					FolderName = folder,
					FileName = "app.log"
				} );
				LogManager.Initialize( vault, configuration );

				manager.GetLogger( typeof( NLogLogManagerTests ) ).Info( $"hello from the application" );
				// The manager is shut down before the log folder is read.
				manager.Shutdown();

				// Any file name under the folder is accepted, and only the first file found is
				// read. With no file the text is empty and the assertion fails.
				var text = string.Join( "\n", Directory.GetFiles( folder, "*", SearchOption.AllDirectories ) is var files && files.Length > 0 ? File.ReadAllText( files[ 0 ] ) : "" );
				Assert.Contains( "hello from the application", text );
			}
			finally
			{
				LogManager.Current = null;
				if( Directory.Exists( folder ) )
					Directory.Delete( folder, true );
			}
		}
	}
}
