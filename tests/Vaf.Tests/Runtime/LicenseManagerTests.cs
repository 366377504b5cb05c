using CyviRel.Host.Vaf;
using MFilesAPI;
using SolviVio;
using SolviVio.Configuration;
using Xunit;

namespace Vaf.Tests.Runtime
{
	[Collection( "vault application" )]
	public class LicenseManagerTests
	{
		[Fact]
		public void MissingOrUndecodableLicencesKeepTheApplicationUnlicensed()
		{
			var vault = VafServer.CreateVault();

			// Each case uses a new manager, so no status carries over from the previous load.
			var missing = new LicenseManagerBase<LicenseContentBase>();
			missing.Load( "", vault, false );
			Assert.Equal( MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled, missing.LicenseStatus );

			// A plain licence text is not read without a decoder to verify it.
			var plain = new LicenseManagerBase<LicenseContentBase>();
			// A valid-looking status and the right application GUID are still not enough.
			plain.Load( "{\"LicenseStatus\":2,\"ApplicationGuid\":\"" + SolviVio.Common.ApplicationDefinition.Guid + "\"}", vault, false );
			Assert.Equal( MFApplicationLicenseStatus.MFApplicationLicenseStatusFormatError, plain.LicenseStatus );

			// A forged licence fails the decoder's signature check.
			var forged = new LicenseManagerBase<LicenseContentBase>( new LicenseDecoder() );
			forged.Load( "---- forged ----\nAAAA", vault, false );
			Assert.Equal( MFApplicationLicenseStatus.MFApplicationLicenseStatusFormatError, forged.LicenseStatus );
		}
	}
}
