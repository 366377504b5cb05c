using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using CyviRel.AuthenticationProviders;
using CyviRel.Host.Auth;
using IdentityProvider;
using Xunit;

namespace Auth.Tests
{
	/// <summary>
	/// One identity provider runs for each test class and is disposed after its last test.
	/// </summary>
	public class IdentityProviderFixture : IDisposable
	{
		public IdentityProviderServer Idp { get; } = IdentityProviderServer.Start();
		public void Dispose() => Idp.Dispose();
	}

	/// <summary>The default provider (027) with SAML 2.0, against the identity provider stand-in.</summary>
	public class SamlTests : IClassFixture<IdentityProviderFixture>
	{
		private const string Upn = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn";
		private const string Department = "http://schemas.example.test/claims/department";
		private const string Sp = "urn:vault:sp";
		private readonly IdentityProviderServer idp;

		public SamlTests(IdentityProviderFixture fixture)
		{
			idp = fixture.Idp;
			idp.SignedInUser = "carol@example.test";
			idp.Claims.Clear();
			// A newline separates the values of a multi-valued claim.
			idp.Claims[Department] = "Sales\nSupport";
		}

		private StringDictionary Configuration(params string[] more)
		{
			var c = Support.Dict("AuthenticationService", "SAML", "ServiceProviderEntityID", Sp, "IdentityProviderEntityID", idp.SamlEntityId,
				"IdentityProviderCertificate", idp.CertificateBase64, "AccountClaim", Upn, "SingleSignOnServiceUrl", idp.SamlSsoUrl, "IdPInitiatedSloUrl", idp.SamlSloUrl);
			for (int i = 0; i + 1 < more.Length; i += 2)
				c[more[i]] = more[i + 1];
			return c;
		}

		/// <summary>
		/// By default the response is valid from a minute ago until five minutes from now.
		/// </summary>
		private string Response(string audience = Sp, int fromMinutes = -1, int toMinutes = 5, bool sign = true) =>
			idp.CreateSamlResponse("https://vault.example.test/auth/sso", audience, null, DateTime.UtcNow.AddMinutes(fromMinutes), DateTime.UtcNow.AddMinutes(toMinutes), sign);

		private IStringDictionary Validate(string token, StringDictionary configuration) =>
			Support.Load("").ServerRole.Validate(Support.Dict("Token", token), configuration);

		[Fact]
		public void TheServerValidatesASignedResponseAndMapsTheAccountName()
		{
			var claims = Validate(Response(), Configuration("DomainMapping", "example.test:EXAMPLE"));
			Assert.Equal("EXAMPLE\\carol", claims[Upn]);
			Assert.Equal("Sales\nSupport", claims[Department]);
			Assert.Equal("carol@example.test", claims["M-Files::LoginHint"]);

			// With ForceDownLevelAccountName off, the UPN stays in its "@" form.
			var unmapped = Validate(Response(), Configuration("ForceDownLevelAccountName", "false"));
			Assert.Equal("carol@example.test", unmapped[Upn]);
		}

		public static TheoryData<string, string> Rejected => new TheoryData<string, string>
		{
			{ "audience", "is not included in the allowed audiences" },
			{ "expired", "not within the \"not before\" and \"not on or after\" period" },
			{ "not yet valid", "not within the \"not before\" and \"not on or after\" period" },
			{ "unsigned", "not a valid digitally signed assertion" },
			{ "tampered", "could not be verified" },
			{ "other issuer", "does not match the entity ID" },
			{ "required claim", "The required claims are not satisfied." },
		};

		[Theory]
		[MemberData(nameof(Rejected))]
		public void ResponsesThatFailACheckAreRefused(string fault, string message)
		{
			var configuration = Configuration();
			string token = Response();
			switch (fault)
			{
				case "audience": token = Response(audience: "urn:other:sp"); break;
				case "expired": token = Response(fromMinutes: -10, toMinutes: -1); break;
				// Unlike the JWT check with its five minutes of skew, a start two minutes ahead is
				// refused here.
				case "not yet valid": token = Response(fromMinutes: 2, toMinutes: 10); break;
				case "unsigned": token = Response(sign: false); break;
				case "tampered":
					// The value is changed after signing, so the signature no longer matches the
					// content.
					token = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(token)).Replace(">Sales<", ">Admins<")));
					break;
				case "other issuer": configuration["IdentityProviderEntityID"] = "https://other.example.test/saml"; break;
				// The department values are Sales and Support, so department=Finance cannot match.
				case "required claim": configuration["RequiredClaims"] = Department + "\nFinance"; break;
			}
			var e = Assert.ThrowsAny<Exception>(() => Validate(token, configuration));
			Assert.Contains(message, e.Message);
		}

		[Fact]
		public void RequiredClaimsPassOnAnyListedPairAndPinOnFirstUse()
		{
			// Lines form claim/value pairs and any single match passes; Support matches here, so
			// nothing is reported for pinning.
			var alternatives = Validate(Response(), Configuration("RequiredClaims", Department + "\nFinance\n" + Department + "\nSupport"));
			Assert.False(alternatives.Contains("SetRequiredClaim"));

			// <set-on-first-use> reports the claim and the values seen so they can be pinned:
			// "department\nSales\nSupport".
			var pinned = Validate(Response(), Configuration("RequiredClaims", Department + "\n<set-on-first-use>"));
			Assert.Equal(Department + "\nSales\nSupport", pinned["SetRequiredClaim"]);

			// A claim to pin that the response lacks fails the sign-in.
			Assert.Throws<Exception>(() => Validate(Response(), Configuration("RequiredClaims", "http://schemas.example.test/claims/missing\n<set-on-first-use>")));
		}

		[Fact]
		public void TheServerImportsSignedMetadataAndValidatesWithItsCertificates()
		{
			var server = Support.Load("").ServerRole;
			// The single certificate is cleared, so validation below depends only on the imported
			// certificates.
			var configuration = Configuration("IdentityProviderCertificate", "", "IdentityProviderMetadata", idp.SamlMetadataUrl,
				"VerifyIdentityProviderMetadataSignature", "true", "IdentityProviderMetadataSignatureCertificate", idp.CertificateBase64);
			server.UpdateConfigurationFromMetadata(configuration, out var common, out var client, out var serverSettings);
			Assert.Null(client);
			Assert.Equal(idp.CertificateBase64, common["IdentityProviderCertificates"]);
			// The import records when the metadata was last checked.
			Assert.True(serverSettings.Contains("LatestMetadataCheck"));

			var imported = Configuration("IdentityProviderCertificate", "", "IdentityProviderCertificates", common["IdentityProviderCertificates"]);
			Assert.Equal("example.test\\carol", server.Validate(Support.Dict("Token", Response()), imported)[Upn]);
		}

		[Fact]
		public void MetadataWhoseSignatureDoesNotVerifyIsRefused()
		{
			var file = Path.GetTempFileName();
			try
			{
				// Changing the SLO address after signing makes the metadata signature fail.
				File.WriteAllText(file, idp.CreateMetadata().Replace(idp.SamlSloUrl, "https://attacker.example.test/slo"));
				var configuration = Configuration("IdentityProviderMetadata", file, "VerifyIdentityProviderMetadataSignature", "true",
					"IdentityProviderMetadataSignatureCertificate", idp.CertificateBase64);
				var e = Assert.Throws<ApplicationException>(() => Support.Load("").ServerRole.UpdateConfigurationFromMetadata(configuration, out _, out _, out _));
				Assert.Equal("The metadata signature is invalid.", e.Message);
			}
			finally { File.Delete(file); }
		}

		private static IWebAuthentication WebRole() => new CyviRel.AuthenticationProviders.Core.WebAuthenticationCore();

		[Fact]
		public void TheWebHandlerSignsInThroughTheIdentityProvider()
		{
			var bridge = Support.Load("");
			// The Redirect binding sends the request in the Location header rather than in a
			// posted form.
			var configuration = Configuration("DomainMapping", "example.test:EXAMPLE", "SingleSignOnServiceBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect");
			var server = new RecordingServer(bridge.ServerRole, configuration);
			var endpoint = "https://vault.example.test/auth";

			var method = WebRole().GetAuthenticationMethods(configuration, endpoint).Single();
			Assert.Equal(AuthenticationMethodType.Trusted, method.Type);
			Assert.Equal(endpoint + "/sso", method.LoginEndpoint);

			// The attempt id travels through RelayState and must come back on the result.
			var start = new HostWorkerRequest("GET", endpoint + "/sso?attempt=a1");
			start.Process(WebRole().CreateHandler("vault", configuration, endpoint, server));
			var location = start.ResponseHeaders["Location"];
			Assert.StartsWith(idp.SamlSsoUrl + "?SAMLRequest=", location);

			string page;
			using (var browser = new HttpClient())
				page = browser.GetStringAsync(location).Result;
			// The provider answers with an auto-post form whose values are HTML-encoded.
			var response = HttpUtility.HtmlDecode(Regex.Match(page, "name=\"SAMLResponse\" value=\"([^\"]*)\"").Groups[1].Value);
			var relay = HttpUtility.HtmlDecode(Regex.Match(page, "name=\"RelayState\" value=\"([^\"]*)\"").Groups[1].Value);
			Assert.Contains("action=\"" + endpoint + "/sso\"", page);

			var back = new HostWorkerRequest("POST", endpoint + "/sso", "SAMLResponse=" + HttpUtility.UrlEncode(response) + "&RelayState=" + HttpUtility.UrlEncode(relay));
			back.Process(WebRole().CreateHandler("vault", configuration, endpoint, server));
			var result = server.Results.Single();
			Assert.Equal("a1", result.Attempt);
			Assert.Equal("EXAMPLE\\carol", result.Data[Upn]);
		}

		[Fact]
		public void TheWebHandlerPostsASignedRequestAndRefusesToSignWithoutACertificate()
		{
			var endpoint = "https://vault.example.test/auth";
			var refused = new HostWorkerRequest("GET", endpoint + "/sso?attempt=a1");
			// SignAuthnRequest without ServiceProviderCertificate cannot sign, so the handler
			// throws.
			Assert.Throws<ApplicationException>(() => refused.Process(WebRole().CreateHandler("vault", Configuration("SignAuthnRequest", "true"), endpoint, null)));

			// A PFX export carries the private key the handler needs to sign the request.
			var key = Convert.ToBase64String(IdentityProviderServer.LoadCertificate().Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx, ""));
			var start = new HostWorkerRequest("GET", endpoint + "/sso?attempt=a1");
			start.Process(WebRole().CreateHandler("vault", Configuration("SignAuthnRequest", "true", "ServiceProviderCertificate", key), endpoint, null));
			Assert.Contains("action=\"" + idp.SamlSsoUrl + "\"", start.ResponseBody);
			var request = new System.Xml.XmlDocument();
			request.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(HttpUtility.HtmlDecode(Regex.Match(start.ResponseBody, "name=\"SAMLRequest\" value=\"([^\"]*)\"").Groups[1].Value))));
			// The same certificate backs the test provider, so its public certificate verifies the
			// request's signature.
			Assert.True(ComponentSpace.SAML2.Protocols.SAMLMessageSignature.Verify(request.DocumentElement, idp.Certificate));
		}

		[Fact]
		public void TheWebMethodsAndLogoutFollowTheService()
		{
			var endpoint = "https://vault.example.test/auth";
			var adfs = Support.Dict("AuthenticationService", "ADFS", "ShowSpecificUserOption", "true", "DisplayName", "Company");
			var methods = WebRole().GetAuthenticationMethods(adfs, endpoint).ToList();
			// ShowSpecificUserOption adds a user name and password method after the trusted one.
			Assert.Equal(new[] { AuthenticationMethodType.Trusted, AuthenticationMethodType.UserAndPass }, methods.Select(m => m.Type).ToArray());
			Assert.Equal(endpoint + "/username", methods[1].LoginEndpoint);
			// ADFS offers no web logout endpoint.
			Assert.Null(WebRole().GetLogoutEndpoint(adfs, endpoint));
			Assert.Equal(endpoint + "/logout", WebRole().GetLogoutEndpoint(Configuration(), endpoint));

			var logout = new HostWorkerRequest("GET", endpoint + "/logout");
			logout.Process(WebRole().CreateHandler("vault", Configuration(), endpoint, null));
			Assert.Equal(idp.SamlSloUrl, logout.ResponseHeaders["Location"]);

			// The methods are produced lazily, so ToList is needed for the missing
			// AuthenticationService to throw.
			Assert.Throws<InvalidDataException>(() => WebRole().GetAuthenticationMethods(Support.Dict(), endpoint).ToList());
		}

		[Fact]
		public void TheClientLogsOutAtTheIdentityProvider()
		{
			var client = Support.Load("").ClientRole;
			// An ftp address does not count as a logout address.
			Assert.False(client.SupportsLogout(Configuration("IdPInitiatedSloUrl", "ftp://idp.example.test/slo")));
			Assert.False(client.SupportsLogout(Support.Dict("AuthenticationService", "ADFS")));
			var before = idp.LogoutCount;
			Assert.True(client.SupportsLogout(Configuration()));
			// SAML logout at the provider needs no token.
			client.LogOut(Configuration(), null);
			Assert.Equal(before + 1, idp.LogoutCount);
		}
	}
}

namespace Auth.Tests
{
	public class SamlDialogTests
	{
		/// <summary>
		/// The SAML dialog's embedded browser has no engine under Mono, so the sign-in itself cannot
		/// run here: the user closes the dialog, which counts as a cancel.
		/// </summary>
		[Fact]
		public void TheSamlDialogOpensForTheConsumerAddressAndClosingItCancels()
		{
			var owner = new System.Windows.Forms.Form { ShowInTaskbar = false };
			owner.CreateControl();
			var configuration = Support.Dict("AuthenticationService", "SAML", "ServiceProviderEntityID", "urn:vault:sp", "ParentHWND", owner.Handle.ToInt32().ToString(),
				"AssertionConsumerServiceUrl", "https://vault.example.test/vault/read", "AuthenticationPurpose", "ElectronicSignature");
			string consumer = null;
			bool cancelled = false;
			var result = Support.WithDialogAnswer(f =>
				{
					consumer = ((CyviRel.SamlLoginHelper.AuthenticationForm)f).AssertionConsumerServiceUrl;
					f.Close();
				},
				() => Support.Load("").ClientRole.Authenticate(Support.Dict(), configuration, out cancelled));
			Assert.True(cancelled);
			Assert.Equal(0, result.Count);
			// An electronic signature is consumed at "/esign" instead of "/read".
			Assert.Equal("https://vault.example.test/vault/esign", consumer);
			owner.Dispose();
		}

		[Fact]
		public void SamlWithoutInteractionAndUnknownServicesAreRefused()
		{
			var client = Support.Load("").ClientRole;
			Assert.Throws<ApplicationException>(() => client.Authenticate(Support.Dict(), Support.Dict("AuthenticationService", "SAML", "AllowInteractive", "false"), out _));
			Assert.Throws<ApplicationException>(() => client.Authenticate(Support.Dict(), Support.Dict("AuthenticationService", "Kerberos"), out _));
			Assert.Throws<InvalidDataException>(() => client.Authenticate(Support.Dict(), Support.Dict(), out _));
		}
	}
}
