using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CyviRel.AuthenticationProviders.Common;
using IdentityProvider;
using Xunit;

namespace Auth.Tests
{
	/// <summary>The shared helper (008): certificates from configuration, the store or a file, and claims checks.</summary>
	public class HelperTests : IClassFixture<IdentityProviderFixture>
	{
		private readonly X509Certificate2 certificate;

		public HelperTests(IdentityProviderFixture fixture)
		{
			// The DER export holds only the public certificate, so the copy added to the store has
			// no private key, which is all these lookups need.
			certificate = new X509Certificate2(fixture.Idp.Certificate.Export(X509ContentType.Cert));
		}

		[Fact]
		public void CertificatesAreFoundInTheMachineStoreBySerialThumbprintOrSubject()
		{
			// The helper opens the machine store by its default name, "MY" (Mono keeps store folders case-sensitive).
			var store = new X509Store("MY", StoreLocation.LocalMachine);
			// ReadWrite is needed because the test adds the certificate here and removes it again
			// in the finally block.
			store.Open(OpenFlags.ReadWrite);
			store.Add(certificate);
			try
			{
				Assert.Equal(certificate.Thumbprint, Helper.GetCertificate("test", null, null, certificate.SerialNumber, null, null).Thumbprint);
				// As pasted from a certificate dialog: with an invisible mark in front.
				Assert.Equal(certificate.Thumbprint, Helper.GetCertificate("test", null, null, null, "\u200e" + certificate.Thumbprint, null).Thumbprint);
				Assert.Equal(certificate.Thumbprint, Helper.GetCertificate("test", null, null, null, null, "idp.example.test").Thumbprint);
				// A serial that matches nothing makes the helper throw rather than return null.
				var e = Assert.Throws<ApplicationException>(() => Helper.GetCertificate("test", null, null, "0BADF00D", null, null));
				Assert.Contains("was not found from the Local Machine certificate store", e.Message);
			}
			finally
			{
				// Removing the certificate keeps the machine store as it was, so a later run does
				// not find a leftover match.
				store.Remove(certificate);
				store.Close();
			}
		}

		[Fact]
		public void ConfiguredTextOrAFileWinsOverTheStoreAndAListHoldsOnePerLine()
		{
			var base64 = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));
			var file = Path.GetTempFileName();
			File.WriteAllBytes(file, certificate.Export(X509ContentType.Cert));
			try
			{
				// The serial matches nothing in the store, so getting the certificate back shows
				// the file is read before the store is searched.
				Assert.Equal(certificate.Thumbprint, Helper.GetCertificate("test", null, file, "0BADF00D", null, null).Thumbprint);
				// One certificate comes from the configured text and one from the file, so both
				// sources count: two in all.
				var both = Helper.GetCertificates("test", null, base64, null, null, null, null, null, file, null, null, null);
				Assert.Equal(2, both.Count);
				// A multi-line value holds one base64 certificate per line; the count stays 2, so
				// the "ignored" text is never added as a third.
				Assert.Equal(2, Helper.GetCertificates("test", base64 + "\n" + base64, "ignored", null, null, null, null, null, null, null, null, null).Count);
				Assert.Equal("The certificate string is invalid.", Assert.Throws<ApplicationException>(() => Helper.GetCertificate("test", "not base64!", null, null, null, null)).Message);
				Assert.Equal("The certificate for test has not been configured.", Assert.Throws<ApplicationException>(() => Helper.GetCertificate("test", null, null, null, null, null)).Message);
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void AccountNamesAreJoinedFromDomainClaimsOrTakenFromTheSecondClaim()
		{
			// "bad-line" has no colon, yet the other mappings still apply around it.
			var configuration = Support.Dict("AccountClaim", "account", "DomainMapping", "corp.example.test:CORP\nbad-line\nfed:CORP");
			var claims = Support.Dict("account", "jdoe", "domain", "corp.example.test");
			// The domain claim "corp.example.test" maps to CORP, so the account claim becomes
			// "CORP\jdoe".
			Helper.ProcessAccountName(configuration, false, claims, "account", "domain");
			Assert.Equal("CORP\\jdoe", claims["account"]);

			var second = Support.Dict("email", "jane@fed");
			Helper.ProcessAccountName(configuration, false, second, "account", null, "email");
			// ForceDownLevelAccountName2 is off by default: the second claim stays as it is.
			Assert.Equal("jane@fed", second["account"]);
		}
	}
}
