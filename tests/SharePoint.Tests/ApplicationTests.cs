using System;
using System.IO;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The connector application (060) as the server loads it: a licensed application whose
	/// services run only behind a valid licence.
	/// </summary>
	public class ApplicationTests : IDisposable
	{
		readonly string root = Path.Combine( Path.GetTempPath(), "sp-tests-" + Guid.NewGuid().ToString( "N" ) );
		readonly Vault vault = HostVault.Create();

		public void Dispose()
		{
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		[Theory]
		[InlineData( null )]
		[InlineData( "" )]
		[InlineData( "{\"LicenseStatus\":2,\"IsValid\":true,\"Application\":\"00000000-0000-0000-0000-000000000000\"}" )]
		public void TheConnectorRunsNoServicesWithoutAValidLicence( string licence )
		{
			var app = new Mfiles.SharePoint.Connector.Online.Application();
			// Laid out as on the server: the application finds its log folder five levels above its temp folder.
			var context = new HostApplicationContext( this.vault, Guid.NewGuid(), "SharePoint", licence, Path.Combine( this.root, "Server", "Vaults", "Sample", "Apps" ) );
			app.Initialize( new HostOperationContext( this.vault ), context );

			Assert.Empty( app.Services );
			var status = app.GetApplicationLicenseStatus();
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, status );
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusTrial, status );
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod, status );
		}
	}
}
