using System;
using System.Collections.Generic;
using CyviRel.Crypto;
using MFilesAPI;
using SolviVio.Configuration;
using Xunit;

namespace Vaf.Tests.Configuration
{
	public class LicenceTests
	{
		// A public key of the right shape that no licence issuer holds.
		private const string UnknownIssuerKey = "<RSAKeyValue><Modulus>AQAB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		// Licence-looking text that nobody signed: magic, version and lengths but no valid signature.
		private static readonly string Forged = Convert.ToBase64String( new byte[] { 0x52, 0x30, 1, 4, 0, 0, 0, 1, 2, 3, 4, 4, 0, 0, 0, 9, 9, 9, 9, 7, 7, 7, 7, 7, 7, 7, 7 } );

		[Fact]
		public void ForgedOrKeylessLicencesAreNotDecoded()
		{
			// With no keys set, decoding fails with ArgumentNullException before the text is read.
			Assert.Throws<ArgumentNullException>( () => new LicenseDecoder( LicenseDecoder.EncMode.SharedSecret ).Decode( Forged ) );

			var decoder = new LicenseDecoder( LicenseDecoder.EncMode.SharedSecret ) { MainKey = UnknownIssuerKey, SharedSecret = "secret" };
			// With keys set, any failure gives the same "License decoding failed." message.
			var refused = Assert.ThrowsAny<Exception>( () => decoder.Decode( Forged ) );
			Assert.Equal( "License decoding failed.", refused.Message );

			// TwoKey mode takes MainKey and AltKey and fails with the same generic message.
			var twoKeys = new LicenseDecoder( LicenseDecoder.EncMode.TwoKey ) { MainKey = UnknownIssuerKey, AltKey = UnknownIssuerKey };
			Assert.Equal( "License decoding failed.", Assert.ThrowsAny<Exception>( () => twoKeys.Decode( Forged ) ).Message );

			// The helper returns false with a reason instead of throwing, both for unsigned text
			// and for text that is not a licence at all.
			Assert.False( LicenseHelper.ReadLicenseSharedSecret( Forged, UnknownIssuerKey, "secret", out var reason ) );
			Assert.StartsWith( "Could not read license.", reason );
			Assert.False( LicenseHelper.ReadLicenseSharedSecret( "not a licence at all", UnknownIssuerKey, "secret", out reason ) );
			Assert.StartsWith( "Could not read license.", reason );
		}

		[Fact]
		public void AnEmptyLicenceIsNotValid()
		{
			// A new LicenseContentBase counts as empty, so the check fails with status
			// NotInstalled.
			var licence = new LicenseContentBase();
			List<string> errors = new List<string>(), infos = new List<string>();

			Assert.False( licence.IsConditionsOK( new Vault(), null, DateTime.Today, ref errors, ref infos ) );
			Assert.Equal( MFApplicationLicenseStatus.MFApplicationLicenseStatusNotInstalled, licence.LicenseStatus );
		}

		[Fact]
		public void ExpiryGraceAndVaultRestrictionsDecideTheStatus()
		{
			var vault = new Vault();
			List<string> errors = new List<string>(), infos = new List<string>();
			// Expiry dates are "d.M.yyyy" text. Ten days past expiry with 5 grace days is beyond
			// the grace period, so the status is Invalid.
			var expired = new LicenseContentBase { IsEmpty = false, LicenseExpireDate = DateTime.Today.AddDays( -10 ).ToString( "d.M.yyyy" ), GraceDays = 5 };
			Assert.False( expired.IsConditionsOK( vault, null, DateTime.Today, ref errors, ref infos ) );
			Assert.Contains( "License has expired.", errors );
			Assert.Equal( MFApplicationLicenseStatus.MFApplicationLicenseStatusInvalid, expired.LicenseStatus );

			// The lists are passed by ref, so each case starts with fresh ones.
			errors = new List<string>(); infos = new List<string>();
			// Two days past expiry is within the 5 grace days: the check passes with status
			// GracePeriod.
			var inGrace = new LicenseContentBase { IsEmpty = false, LicenseExpireDate = DateTime.Today.AddDays( -2 ).ToString( "d.M.yyyy" ), GraceDays = 5 };
			Assert.True( inGrace.IsConditionsOK( vault, null, DateTime.Today, ref errors, ref infos ) );
			Assert.Equal( MFApplicationLicenseStatus.MFApplicationLicenseStatusGracePeriod, inGrace.LicenseStatus );

			errors = new List<string>(); infos = new List<string>();
			// A vault list that does not contain this vault's GUID refuses the licence.
			var elsewhere = new LicenseContentBase { IsEmpty = false, Vaults = new List<string> { Guid.NewGuid().ToString( "B" ) } };
			Assert.False( elsewhere.IsConditionsOK( vault, null, DateTime.Today, ref errors, ref infos ) );
			Assert.Contains( "License not allowed for this vault.", errors );

			errors = new List<string>(); infos = new List<string>();
			// A lowercased copy of this vault's GUID still matches.
			var here = new LicenseContentBase { IsEmpty = false, Vaults = new List<string> { vault.GetGUID().ToLowerInvariant() } };
			Assert.True( here.IsConditionsOK( vault, null, DateTime.Today, ref errors, ref infos ) );
			Assert.Equal( MFApplicationLicenseStatus.MFApplicationLicenseStatusValid, here.LicenseStatus );
		}
	}
}
