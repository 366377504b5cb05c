using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.AIVaultAppFramework.Models;
using CyviRel.ExternalConnectors.SmartClassifier;
using CyviRel.Host.Extensibility;
using CyviRel.SmartClassifier.PageRender;
using CyviRel.SmartClassifier.PageRender.Models;
using MFilesAPI;
using Xunit;

namespace Classifier.Tests
{
	public class LicenceTests
	{
		/// <summary>
		/// Null, empty and a licence whose own IsValid flag is true must all leave the application
		/// unlicensed.
		/// </summary>
		[Theory]
		[InlineData( null )]
		[InlineData( "" )]
		[InlineData( "{\"LicenseStatus\":2,\"IsValid\":true}" )]
		public void WithoutAValidLicenceTheApplicationRunsNoServices( string licence )
		{
			var vault = HostVault.Create();
			var root = Path.Combine( Path.GetTempPath(), "classifier-licence-" + Guid.NewGuid().ToString( "N" ) );
			var application = new Application();

			// Initialize may throw on a bad licence; the exception is swallowed so that the state
			// it leaves behind can be checked.
			Record.Exception( () => application.Initialize( new HostOperationContext( vault ), new HostApplicationContext( vault, Guid.NewGuid(), "SmartClassifier", licence, root ) ) );

			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, application.GetApplicationLicenseStatus() );
			Assert.Empty( application.Services );
		}
	}

	public class LogPanelTests
	{
		private static LogEntry Entry( string level, string message ) =>
			LogEntry.FromString( $"2026-12-14 01:02:03.0000|{level}|Trainer|[TrainAsync]|{message}|" );

		[Fact]
		public void TheLogPanelRendersEachEntryWithTheColourOfItsLevel()
		{
			var html = DashboardRender.RenderLogPanel( new LogPanelModel { Logs = new List<LogEntry> { Entry( "Error", "Upload failed & retried" ), Entry( "Info", "Training started" ) } } );

			Assert.Contains( "Log Messages (Sorted From Newest to Oldest)", html );
			// The message is HTML-encoded, so "&" must appear as "&amp;".
			Assert.Contains( "Upload failed &amp; retried", html );
			// The Error entry comes first, so its colour must appear before the Info colour; each
			// entry keeps its own level's colour.
			Assert.True( html.IndexOf( "rgb(255,42,4)", StringComparison.Ordinal ) < html.IndexOf( "rgb(0,226,0)", StringComparison.Ordinal ) );
		}

		[Fact]
		public void FatalSharesTheErrorColourAndOtherLevelsAreGrey()
		{
			// Fatal must give exactly the Error style.
			Assert.Equal( LogPanelModel.GetLevelIndicatorStyle( Entry( "Error", "x" ) ), LogPanelModel.GetLevelIndicatorStyle( Entry( "Fatal", "x" ) ) );
			// Trace falls back to grey, while Debug has a colour of its own.
			Assert.Contains( "rgb(123,129,138)", LogPanelModel.GetLevelIndicatorStyle( Entry( "Trace", "x" ) ) );
			Assert.Contains( "rgb(100,217,255)", LogPanelModel.GetLevelIndicatorStyle( Entry( "Debug", "x" ) ) );
		}
	}
}
