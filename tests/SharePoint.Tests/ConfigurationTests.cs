using System;
using System.IO;
using System.Linq;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The connection configuration's application authorization (the app-only principal the
	/// connector uses for background work): its validation and the client certificate it loads.
	/// </summary>
	public class ConfigurationTests
	{
		static (string certificate, string key, string encryptedKey) MakeCertificate( string passphrase )
		{
			var random = new SecureRandom();
			var generator = new RsaKeyPairGenerator();
			// The key is a 2048-bit RSA key. The certificate became valid a day ago, so small
			// clock differences cannot make it not yet valid.
			generator.Init( new KeyGenerationParameters( random, 2048 ) );
			AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();
			var certificateGenerator = new X509V3CertificateGenerator();
			certificateGenerator.SetSerialNumber( BigInteger.One );
			// The issuer and subject are the same, so the certificate is self-signed with its own
			// key.
			certificateGenerator.SetIssuerDN( new X509Name( "CN=connector" ) );
			certificateGenerator.SetSubjectDN( new X509Name( "CN=connector" ) );
			certificateGenerator.SetNotBefore( DateTime.UtcNow.AddDays( -1 ) );
			certificateGenerator.SetNotAfter( DateTime.UtcNow.AddDays( 30 ) );
			certificateGenerator.SetPublicKey( keys.Public );
			var certificate = certificateGenerator.Generate( new Asn1SignatureFactory( "SHA256WITHRSA", keys.Private, random ) );
			string Pem( object item, string algorithm = null )
			{
				var text = new StringWriter();
				var writer = new PemWriter( text );
				if( algorithm == null )
					writer.WriteObject( item );
				else
					writer.WriteObject( item, algorithm, passphrase.ToCharArray(), random );
				return text.ToString();
			}
			// This returns the certificate, the unencrypted key, and the same key encrypted with
			// AES-256-CBC under the passphrase.
			return ( Pem( certificate ), Pem( keys.Private ), Pem( keys.Private, "AES-256-CBC" ) );
		}

		static ApplicationAuthorizationSettings Settings( string clientId ) => new ApplicationAuthorizationSettings { ClientId = clientId };

		[Fact]
		public void TheAppPrincipalIsValidatedAndItsCertificateLoaded()
		{
			var (certificate, key, encryptedKey) = MakeCertificate( "secret" );
			var plain = Settings( Guid.NewGuid().ToString() );
			plain.PublicCertificatePem = certificate;
			plain.PrivateKey = key;
			Assert.Empty( plain.ValidateConfiguration( true, null ) );

			var encrypted = Settings( Guid.NewGuid().ToString() );
			encrypted.PublicCertificatePem = certificate;
			encrypted.PrivateKey = encryptedKey;
			encrypted.Passphrase = "secret";
			Assert.Empty( encrypted.ValidateConfiguration( true, null ) );
			Assert.Equal( "CN=connector", Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers.CertificateLoader.LoadCertificate( encrypted ).Subject );

			// A wrong passphrase leaves no certificate: a warning and the final error.
			encrypted.Passphrase = "wrong";
			var findings = encrypted.ValidateConfiguration( true, null ).ToList();
			// The warning comes first, and the error follows it.
			Assert.Equal( new[] { "Warning", "Error" }, findings.Select( f => f.Type.ToString() ) );
		}

		[Fact]
		public void TheAppPrincipalMustBeSetWhereForcedAndCannotBeRemoved()
		{
			var forced = new ApplicationAuthorizationSettings { ForceAzureADAppPrincipalUsage = true };
			// When the app principal is forced and no client ID is set, exactly one finding is
			// reported.
			Assert.Contains( "required", forced.ValidateConfiguration( true, null ).Single().Description );

			var old = new Configuration();
			old.AppPrincipalSettings.ClientId = Guid.NewGuid().ToString();
			// The previous configuration had a client ID, so an empty one is refused.
			Assert.Contains( "cannot be removed", new ApplicationAuthorizationSettings().ValidateConfiguration( false, old ).Single().Description );

			var invalid = Settings( "not-a-guid" ).ValidateConfiguration( true, null ).Select( f => f.Description ).ToList();
			// A client ID that is not a GUID and no certificate give exactly these two errors, in
			// this order.
			Assert.Equal( new[] { "The client ID is invalid.", "The client private certificate is unavailable. It can't be found from the certificate manager nor loaded from the configuration." }, invalid );

			// Background work and indexing use the app principal once it is configured; common users only when enabled.
			var configured = Settings( Guid.NewGuid().ToString() );
			Assert.True( configured.ShallUseAppPrincipalForSessionAuthorization( CyviRel.Extensibility.ExternalRepositories.AuthenticationReason.Indexing ) );
			Assert.False( configured.ShallUseAppPrincipalForSessionAuthorization( CyviRel.Extensibility.ExternalRepositories.AuthenticationReason.UserCredentialsIsCommonUser ) );
			configured.AppOnlyPrincipalForCommonUser = true;
			Assert.True( configured.ShallUseAppPrincipalForSessionAuthorization( CyviRel.Extensibility.ExternalRepositories.AuthenticationReason.UserCredentialsIsCommonUser ) );
			// Without a client ID the app principal is not configured, so it is not used even for
			// indexing.
			Assert.False( Settings( null ).ShallUseAppPrincipalForSessionAuthorization( CyviRel.Extensibility.ExternalRepositories.AuthenticationReason.Indexing ) );
		}
	}
}
