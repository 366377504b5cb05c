using System;
using System.IO;
using System.Linq;
using System.Text;
using CyviRel.Common.Logging;
using CyviRel.ExternalMailSources;
using CyviRel.ExternalMailSources.Components;
using CyviRel.Native.LoggingHelper;
using Xunit;

namespace Mail.Tests
{
	public class NativeLogTests
	{
		internal static string[] LinesOf( string component )
		{
			var path = Path.Combine( MFNativeHelpers.LogWriter.LogDirectory, component + ".log" );
			return File.Exists( path ) ? File.ReadAllLines( path ) : new string[ 0 ];
		}

		[Fact]
		public void MessagesThroughTheNLogTargetReachTheLogWriterAtTheMappedLevels()
		{
			var component = "MailTests-" + Guid.NewGuid().ToString( "N" );
			using( var logger = NLogLoggers.CreateLogwLogger( component, "host\\user" ) )
			{
				// Default verbosity: only errors pass.
				logger.Error( "e1" );
				logger.Warn( "w1" );
				Assert.Equal( new[] { "e1" }, LinesOf( component ).Select( l => l.Split( '\t' )[ 4 ].Split( ' ' )[ 0 ] ) );

				// The settings change reaches the target, which opens its rule to every level.
				MFNativeHelpers.LogWriter.ChangeSettings( component, true, 110 );
				logger.Fatal( "f2" );
				logger.Error( "e2" );
				logger.Warn( "w2" );
				logger.Info( "i2" );
				logger.Debug( "d2" );
				logger.Trace( "t2" );
			}
			var lines = LinesOf( component ).Skip( 1 ).Select( l => l.Split( '\t' ) ).ToArray();
			Assert.Equal( new[] { "f2", "e2", "w2", "i2", "d2", "t2" }, lines.Select( l => l[ 4 ].Split( ' ' )[ 0 ] ) );
			Assert.Equal( new[] { "0", "0", "1", "2", "100", "110" }, lines.Select( l => l[ 2 ] ) );
			Assert.All( lines, l => Assert.Equal( "host\\user", l[ 3 ] ) );
		}

		[Fact]
		public void ADisabledComponentWritesNothing()
		{
			var component = "MailTests-" + Guid.NewGuid().ToString( "N" );
			MFNativeHelpers.LogWriter.ChangeSettings( component, false, 110 );
			using( var logger = NLogLoggers.CreateLogwLogger( component, null ) )
				logger.Fatal( "not written" );
			Assert.Empty( LinesOf( component ) );
		}
	}

	/// <summary>In the collection of the IMAP tests, whose sign-ins set up the module's logger too.</summary>
	[Collection( "mail sources" )]
	public class MailSourceLogTests
	{
		[Fact]
		public void TheMailSourceModuleLogsThroughTheTargetAtTheMappedLevels()
		{
			IExternalMailSourcesModule module = new ExternalMailSourcesModule();
			module.SetCommonConfiguration( new ExternalMailSourcesCommonConf { AuthenticationTimeout = 1000, MailServiceTimeout = 1000, MailServiceDownloadTimeout = 1000 } );
			module.InitLogging( "host" );
			MFNativeHelpers.LogWriter.ChangeSettings( "FenviLor", true, 2 );
			var marker = Guid.NewGuid().ToString( "N" );
			foreach( var level in new[] { VerbosityLevel.Default, VerbosityLevel.Details, VerbosityLevel.Higher, VerbosityLevel.SensitiveData, VerbosityLevel.VeryHigh } )
				ExternalMailSourceLogger.Log( level, marker + " " + level );
			var lines = NativeLogTests.LinesOf( "FenviLor" ).Where( l => l.Contains( marker ) ).Select( l => l.Split( '\t' ) ).ToArray();
			Assert.Equal( new[] { "Default", "Details", "Higher" }, lines.Select( l => l[ 4 ].Split( ' ' )[ 1 ] ) );
			Assert.Equal( new[] { "0", "1", "2" }, lines.Select( l => l[ 2 ] ) );
		}

		[Fact]
		public void AnUnreadableMicrosoftTokenCacheIsLoggedAsATokenCacheReadError()
		{
			const string entry = "<Type = TokenCacheDeserialization> Error while converting internal token cache to Microsoft tokens.";
			var json = MailSourceJson.Exchange( "someone@contoso.com/Inbox", "client", "tenant", Encoding.UTF8.GetBytes( "{ not a token cache" ) );
			var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			auth.Init( new ExternalMailSourcesCommonConf { AuthenticationTimeout = 30000, MailServiceTimeout = 1000, MailServiceDownloadTimeout = 1000 } );
			var before = NativeLogTests.LinesOf( "FenviLor" ).Count( l => l.Contains( entry ) );
			Assert.Equal( MailSourceError.AuthenticationFailed, Assert.Throws<MailSourceException>( () => auth.AuthenticateSilent( ref json ) ).ErrorType );
			Assert.Equal( before + 1, NativeLogTests.LinesOf( "FenviLor" ).Count( l => l.Contains( entry ) ) );
		}
	}
}
