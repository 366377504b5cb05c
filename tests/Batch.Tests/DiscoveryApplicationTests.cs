using System;
using System.IO;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Xunit;

namespace CyviRel.Tests.Batch
{
	/// <summary>The Discovery application loaded as the server loads it.</summary>
	[Collection( "Discovery application" )]
	public class DiscoveryApplicationTests : IDisposable
	{
		readonly Vault vault = HostVault.Create();
		readonly string root = Path.Combine( Path.GetTempPath(), "batch-" + Guid.NewGuid().ToString( "N" ) );

		/// <summary>
		/// The root is never created here, so check before deleting it.
		/// </summary>
		public void Dispose()
		{
			if( Directory.Exists( root ) )
				Directory.Delete( root, true );
		}

		/// <summary>
		/// Null, empty and a body that reads Valid are all refused.
		/// </summary>
		[Theory]
		[InlineData( null )]
		[InlineData( "" )]
		[InlineData( "{\"LicenseStatus\":\"Valid\",\"Features\":[\"Discovery\"]}" )]
		public void WithoutAValidLicenceTheApplicationStartsNoService( string licence )
		{
			var app = new CyviRel.Discovery.Application();
			var context = new HostApplicationContext( vault, CyviRel.Discovery.Application.AppGuid, "Discovery", licence, root );

			// Initialize throws instead of starting part of the application: no batch processor
			// and no DiscoveryService are left behind.
			var refusal = Assert.Throws<ApplicationException>( () => app.Initialize( new HostOperationContext( vault ), context ) );

			Assert.Contains( "cannot start", refusal.Message );
			Assert.NotEqual( MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, ( (ILicensedApplication)app ).GetApplicationLicenseStatus() );
			Assert.Null( app.BatchProcessor );
			Assert.All( app.Services, s => Assert.Null( s as CyviRel.Discovery.BatchProcessor.DiscoveryService ) );
		}
	}
}
