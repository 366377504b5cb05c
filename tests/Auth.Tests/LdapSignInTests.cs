using System;
using System.DirectoryServices.Protocols;
using CyviRel.AuthenticationProviders;
using Xunit;

namespace Auth.Tests
{
	/// <summary>The LDAP sign-in against the test directory (stubs/Ldap, slapd on 127.0.0.1:3389, entries in auth.ldif).</summary>
	public class LdapSignInTests
	{
		private const string Account = "http://schemas.microsoft.com/ws/2008/06/identity/claims/windowsaccountname";
		/// <summary>
		/// The patterns are separated by "; " and tried in turn, with &lt;USERNAME&gt; replaced by
		/// the escaped user name.
		/// </summary>
		private const string Patterns = "uid=<USERNAME>,ou=people,ou=auth,dc=example,dc=test; cn=<USERNAME>,ou=staff,ou=auth,dc=example,dc=test";

		public LdapSignInTests() { Support.StartLdap(); }

		private static StringDictionary Configuration(params string[] more)
		{
			var c = Support.Dict("LDAPServerAddress", "127.0.0.1", "LDAPServerPort", "3389", "UserDNPattern", Patterns, "LDAPServerConnectionTimeOut", "5");
			// Later pairs override the defaults, and a trailing key without a value is dropped.
			for (int i = 0; i + 1 < more.Length; i += 2)
				c[more[i]] = more[i + 1];
			return c;
		}

		[Fact]
		public void TheServerValidatesThePasswordByBindingWithEachPatternInTurn()
		{
			var bridge = Support.Load("CyviRel.AuthenticationProviders.LDAP");
			// The client role collects nothing for LDAP; the user name and password reach the
			// server role through the sign-in data.
			var client = bridge.ClientRole.Authenticate(Support.Dict(), Configuration(), out var cancelled);
			Assert.Equal(0, client.Count);

			var carol = bridge.ServerRole.Validate(Support.Dict("UserName", "carol", "Password", "carol-pass"), Configuration("Domain", "EXAMPLE"));
			Assert.Equal("EXAMPLE\\carol", carol[Account]);
			// dave is only under the second pattern; a domain in the sign-in data wins over the configured one.
			var dave = bridge.ServerRole.Validate(Support.Dict("UserName", "dave", "Password", "dave-pass", "Domain", "STAFF"), Configuration("Domain", "EXAMPLE"));
			Assert.Equal("STAFF\\dave", dave[Account]);
		}

		[Fact]
		public void AWrongPasswordFails()
		{
			var server = Support.Load("CyviRel.AuthenticationProviders.LDAP").ServerRole;
			var e = Assert.Throws<LdapException>(() => server.Validate(Support.Dict("UserName", "carol", "Password", "wrong"), Configuration()));
			// 49 is the LDAP result code for invalid credentials.
			Assert.Equal(49, e.ErrorCode);
		}

		[Fact]
		public void AnAnonymousBindWithTheUsersCredentialIsRefused()
		{
			var server = Support.Load("CyviRel.AuthenticationProviders.LDAP").ServerRole;
			// Type "0" is AuthType.Anonymous; such a bind would succeed whatever the password, so
			// the provider throws instead of binding.
			Assert.Throws<InvalidOperationException>(() => server.Validate(Support.Dict("UserName", "carol", "Password", "not-her-password"), Configuration("LDAPServerAuthenticationType", "0")));
		}

		[Fact]
		public void TheUserNameIsEscapedSoItCannotNameAnotherEntry()
		{
			// Escaping the commas keeps the whole input as one cn value, which matches no entry,
			// so the bind fails.
			var server = Support.Load("CyviRel.AuthenticationProviders.LDAP").ServerRole;
			// Unescaped, this would bind as cn=dave,ou=staff,...
			Assert.Throws<LdapException>(() => server.Validate(Support.Dict("UserName", "dave,ou=staff,ou=auth,dc=example,dc=test", "Password", "dave-pass"),
				Configuration("UserDNPattern", "cn=<USERNAME>")));
		}

		[Fact]
		public void SslBindsOverTlsAndChecksTheServerCertificateUnlessTurnedOff()
		{
			var server = Support.Load("CyviRel.AuthenticationProviders.LDAP").ServerRole;
			// The proxy presents the identity provider's self-signed certificate and passes the
			// bind through, since carol still signs in over it.
			using (var ldaps = new LdapsProxy(IdentityProvider.IdentityProviderServer.LoadCertificate()))
			{
				var port = ldaps.Port.ToString();
				// Turning verification off lets the self-signed certificate through, so only the
				// bind decides the outcome.
				var claims = server.Validate(Support.Dict("UserName", "carol", "Password", "carol-pass"),
					Configuration("UseSSL", "true", "LDAPServerPort", port, "VerifyServerCertificate", "false", "Domain", "EXAMPLE"));
				Assert.Equal("EXAMPLE\\carol", claims[Account]);

				// The proxy's certificate is self-signed, so the chain check refuses it.
				var e = Assert.ThrowsAny<Exception>(() => server.Validate(Support.Dict("UserName", "carol", "Password", "carol-pass"),
					Configuration("UseSSL", "true", "LDAPServerPort", port)));
				// The expected text may sit on an inner exception, so the whole chain is searched.
				var messages = "";
				for (var x = e; x != null; x = x.InnerException)
					messages += x.Message + "\n";
				Assert.Contains("The verification of the LDAP server certificate failed.", messages);
			}

			// TLS to the plain LDAP port cannot start.
			var plain = Assert.Throws<LdapException>(() => server.Validate(Support.Dict("UserName", "carol", "Password", "carol-pass"), Configuration("UseSSL", "true")));
			// 81 is the LDAP client code for a server that cannot be reached; TLS fails against a
			// port that speaks plain LDAP.
			Assert.Equal(81, plain.ErrorCode);
		}

		/// <summary>
		/// A pattern without &lt;USERNAME&gt; is refused as incorrectly formed; the empty message
		/// for a bad port only requires that some exception is thrown.
		/// </summary>
		[Theory]
		[InlineData("UserDNPattern", "uid=carol,ou=people,ou=auth,dc=example,dc=test", "incorrectly formed")]
		[InlineData("LDAPServerPort", "not-a-number", "")]
		public void BadSettingsAreRefused(string key, string value, string message)
		{
			var server = Support.Load("CyviRel.AuthenticationProviders.LDAP").ServerRole;
			var e = Assert.ThrowsAny<Exception>(() => server.Validate(Support.Dict("UserName", "carol", "Password", "carol-pass"), Configuration(key, value)));
			Assert.Contains(message, e.Message);
		}

		[Fact]
		public void MissingCredentialsAreRefusedBeforeAnyBind()
		{
			var server = Support.Load("CyviRel.AuthenticationProviders.LDAP").ServerRole;
			// An empty password is refused before binding, because an LDAP simple bind with an
			// empty password counts as unauthenticated.
			var e = Assert.Throws<Exception>(() => server.Validate(Support.Dict("UserName", "carol", "Password", ""), Configuration()));
			Assert.Equal("Authentication credentials not found.", e.Message);
		}

		[Fact]
		public void ServerSideSignInNeedsAnExternalEndpoint()
		{
			var client = Support.Load("CyviRel.AuthenticationProviders.LDAP").ClientRole;
			Assert.False(client.SupportsServerSideAuthentication(Configuration()));
			// Server-side sign-in is offered only when an ExternalEndpoint is configured.
			Assert.True(client.SupportsServerSideAuthentication(Configuration("ExternalEndpoint", "https://vault.example.test")));
		}
	}
}
