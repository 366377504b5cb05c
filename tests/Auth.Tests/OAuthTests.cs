using System;
using System.Linq;
using System.Windows.Forms;
using CyviRel.AuthenticationProviders;
using CyviRel.Host.Auth;
using IdentityProvider;
using Xunit;

namespace Auth.Tests
{
	/// <summary>The OAuth 2.0 / OpenID Connect provider (034) against the provider stand-in.</summary>
	public class OAuthTests : IClassFixture<IdentityProviderFixture>, IDisposable
	{
		private const string Plugin = "CyviRel.AuthenticationProviders.OAuth";
		private const string Endpoint = "https://vault.example.test/oauth";
		private readonly IdentityProviderServer idp;
		private readonly Form clientWindow;

		public OAuthTests(IdentityProviderFixture fixture)
		{
			idp = fixture.Idp;
			// The fixture's provider is shared by every test in the class, so each test resets the
			// signed-in user and the extra claims.
			idp.SignedInUser = "carol@example.test";
			idp.Claims.Clear();
			// The desktop client's main window, which owns the login window.
			clientWindow = new Form { ShowInTaskbar = false };
			// CreateControl creates the window handle, which ParentHWND passes on as the owner of
			// the login window.
			clientWindow.CreateControl();
		}

		public void Dispose() => clientWindow.Dispose();

		/// <summary>The configuration after the server imported the provider's metadata, as the server stores it.</summary>
		private StringDictionary Configuration(params string[] more)
		{
			var c = Support.Dict("IdentityProviderMetadata", idp.OpenIdMetadataUrl, "ClientID", "vault-client", "RedirectURI", "http://localhost/oauth-redirect",
				"RedirectURIForWeb", Endpoint + "/read", "AccountClaim", "upn", "Audience", "vault-client", "AdminConsentEndpoint", idp.AdminConsentEndpoint,
				"ParentHWND", clientWindow.Handle.ToInt32().ToString());
			// Metadata is imported first and its common, client and server parts are merged into
			// one dictionary; the caller's pairs are applied last, so they win over imported
			// values.
			Support.Load(Plugin).ServerRole.UpdateConfigurationFromMetadata(c, out var common, out var client, out var server);
			foreach (var part in new[] { common, client, server })
				for (int i = 0; i < part.Keys.Count; i++)
					c[part.Keys[i]] = part[part.Keys[i]];
			for (int i = 0; i + 1 < more.Length; i += 2)
				c[more[i]] = more[i + 1];
			return c;
		}

		private IStringDictionary Validate(string token, StringDictionary configuration) =>
			Support.Load(Plugin).ServerRole.Validate(Support.Dict("Token", token), configuration);

		[Fact]
		public void TheClientSignsInThroughTheWindowWithPkceAndTheServerValidatesTheToken()
		{
			var configuration = Configuration();
			var result = Support.Load(Plugin).ClientRole.Authenticate(Support.Dict(), configuration, out var cancelled);
			Assert.False(cancelled);
			Assert.Equal(idp.Issuer, result["Issuer"]);
			// A refresh token shows the token request asked for and received one.
			Assert.False(string.IsNullOrEmpty(result["RefreshToken"]));
			// The provider refuses a code whose verifier does not match the challenge, so this sign-in used PKCE.
			Assert.Contains(idp.Requests, r => r.StartsWith("GET /oauth/authorize?") && r.Contains("code_challenge="));

			var claims = Validate(result["Token"], configuration);
			Assert.Equal("example.test\\carol", claims["upn"]);
			// The login hint keeps the claim's value as it was before mapping.
			Assert.Equal("carol@example.test", claims["M-Files::LoginHint"]);
		}

		/// <summary>
		/// "endpoint:" + BaseUrl + "/oauth/{0}" splits at the first colon; the answer's
		/// endpoint=token fills {0}, giving BaseUrl + "/oauth/token", the only token endpoint since
		/// TokenEndpoint is empty.
		/// </summary>
		[Fact]
		public void TheClientComposesTheTokenEndpointFromAParameterOfTheAnswer()
		{
			// The setting is a parameter name followed by a URL template, and the template holds the colon of its scheme.
			// A silent sign-in reports a failure instead of showing it in a message box.
			var configuration = Configuration("TokenEndpoint", "", "RedirectURI", "http://localhost/oauth-redirect?endpoint=token", "AuthenticationPurpose", "SilentLogin",
				"AdditionalResponseParameters", "endpoint", "ComposeTokenEndpointFromQueryParam", "endpoint:" + idp.BaseUrl + "/oauth/{0}");
			var result = Support.Load(Plugin).ClientRole.Authenticate(Support.Dict(), configuration, out var cancelled);
			Assert.False(cancelled);
			Assert.Equal("example.test\\carol", Validate(result["Token"], configuration)["upn"]);
		}

		[Fact]
		public void TheClientGetsAdminConsentAndLogsOut()
		{
			var client = Support.Load(Plugin).ClientRole;
			var configuration = Configuration();
			// Counts are compared as differences because the shared provider keeps counting across
			// tests.
			var consents = idp.AdminConsentCount;
			client.GetAdminConsent(Support.Dict(), configuration, out var cancelled);
			Assert.False(cancelled);
			Assert.Equal(consents + 1, idp.AdminConsentCount);

			var logouts = idp.LogoutCount;
			Assert.True(client.SupportsLogout(configuration));
			// The JWT passed to LogOut stands for the ID token the provider gets as a hint.
			client.LogOut(configuration, idp.CreateJwt("carol@example.test", "vault-client", null, DateTime.UtcNow, DateTime.UtcNow.AddHours(1)));
			Assert.Equal(logouts + 1, idp.LogoutCount);
		}

		[Fact]
		public void MetadataImportFillsTheEndpointsAndKeysButKeepsPreservedSettings()
		{
			var c = Configuration();
			Assert.Equal(idp.AuthorizationEndpoint, c["AuthorizationEndpoint"]);
			Assert.Equal(idp.TokenEndpoint, c["TokenEndpoint"]);
			Assert.Equal(idp.LogoutEndpoint, c["LogoutEndpoint"]);
			Assert.Equal("JWT", c["AccessTokenType"]);
			Assert.Contains(idp.KeyId, c["OpenIDProviderSigningKeysJson"]);

			var preserved = Support.Dict("IdentityProviderMetadata", idp.OpenIdMetadataUrl, "PreserveClientSpecificSetting_TokenEndpoint", "true");
			Support.Load(Plugin).ServerRole.UpdateConfigurationFromMetadata(preserved, out _, out var client, out _);
			// The preserve flag keeps TokenEndpoint out of the client part, so an import does not
			// overwrite the existing value; other endpoints are still filled.
			Assert.False(client.Contains("TokenEndpoint"));
			Assert.True(client.Contains("AuthorizationEndpoint"));

			// XML metadata goes to the SAML reader, whose certificates become token signing certificates.
			var xml = Support.Dict("IdentityProviderMetadata", idp.SamlMetadataUrl);
			Support.Load(Plugin).ServerRole.UpdateConfigurationFromMetadata(xml, out _, out var none, out var server);
			// SAML metadata yields no client part at all.
			Assert.Null(none);
			Assert.Equal(idp.CertificateBase64, server["TokenSigningCertificates"]);
		}

		/// <summary>
		/// Rows around the five minutes of skew: ended 3 minutes ago passes, 6 ago fails, and
		/// starting in 6 minutes fails.
		/// </summary>
		public static TheoryData<string, int, int, string, bool> Tokens => new TheoryData<string, int, int, string, bool>
		{
			// case, from and to (minutes from now), audience, accepted
			{ "valid", -1, 60, "vault-client", true },
			{ "expired within the 5 minutes of skew", -30, -3, "vault-client", true },
			{ "expired beyond the skew", -30, -6, "vault-client", false },
			{ "not yet valid beyond the skew", 6, 60, "vault-client", false },
			{ "other audience", -1, 60, "other-client", false },
			{ "bad signature", -1, 60, "vault-client", false },
		};

		[Theory]
		[MemberData(nameof(Tokens))]
		public void JwtsAreCheckedForSignatureAudienceAndLifetime(string kind, int from, int to, string audience, bool accepted)
		{
			// For the "bad signature" row the token is created unsigned or wrongly signed, with
			// all other fields valid.
			var token = idp.CreateJwt("carol@example.test", audience, null, DateTime.UtcNow.AddMinutes(from), DateTime.UtcNow.AddMinutes(to), kind != "bad signature");
			if (accepted)
				Assert.Equal("example.test\\carol", Validate(token, Configuration())["upn"]);
			else
				Assert.Equal("The JWT token did not pass validation.", Assert.Throws<ApplicationException>(() => Validate(token, Configuration())).Message);
		}

		[Fact]
		public void OpaqueTokensAreResolvedAtTheUserInfoEndpoint()
		{
			idp.Claims["department"] = "Sales";
			var token = idp.CreateJwt("dave@example.test", "vault-client", null, DateTime.UtcNow, DateTime.UtcNow.AddHours(1));
			// An opaque token is not parsed; its claims come from the user info endpoint, and
			// "example.test:EXAMPLE" maps the domain to EXAMPLE.
			var claims = Validate(token, Configuration("AccessTokenType", "opaque", "UserInfoEndpoint", idp.UserInfoEndpoint, "DomainMapping", "example.test:EXAMPLE"));
			Assert.Equal("EXAMPLE\\dave", claims["upn"]);
			Assert.Equal("Sales", claims["department"]);

			// A token the user info endpoint does not know fails with ApplicationException.
			Assert.Throws<ApplicationException>(() => Validate("unknown-token", Configuration("AccessTokenType", "opaque", "UserInfoEndpoint", idp.UserInfoEndpoint)));
			// The user's department is Sales, so the required pair department=Finance is not
			// satisfied.
			Assert.Throws<Exception>(() => Validate(token, Configuration("AccessTokenType", "opaque", "UserInfoEndpoint", idp.UserInfoEndpoint, "RequiredClaims", "department\nFinance")));
		}

		[Fact]
		public void TheWebHandlerSignsInThroughTheProviderAndLogsOut()
		{
			var bridge = Support.Load(Plugin);
			var configuration = Configuration();
			var server = new RecordingServer(bridge.ServerRole, configuration);
			var web = new CyviRel.AuthenticationProviders.OAuth.WebAuthenticationOAuth();
			Assert.Equal(Endpoint + "/login", web.GetAuthenticationMethods(configuration, Endpoint).Single().LoginEndpoint);
			Assert.Equal(Endpoint + "/logout", web.GetLogoutEndpoint(configuration, Endpoint));
			// Without configuration there is no logout endpoint, so null is returned.
			Assert.Null(web.GetLogoutEndpoint(Support.Dict(), Endpoint));

			var browser = new HostBrowser(Endpoint, () => web.CreateHandler("vault", configuration, Endpoint, server));
			browser.Open(Endpoint + "/login");
			// Visited entries carry four characters before the URL; with the query dropped, the
			// last stop is the web redirect URI.
			Assert.Equal(Endpoint + "/read", browser.Visited.Last().Substring(4).Split('?')[0]);
			Assert.Equal("example.test\\carol", server.Results.Single().Data["upn"]);

			var logout = browser.Open(Endpoint + "/logout?token=abc");
			// The token given to /logout is passed to the provider as id_token_hint.
			Assert.StartsWith(idp.LogoutEndpoint + "?id_token_hint=abc", browser.Visited.Last().Substring(4));
		}

		[Fact]
		public void TheWebHandlerSignsInWithTheBearerTokenOfReadTokenAndVerifyTokenRequests()
		{
			var bridge = Support.Load(Plugin);
			var configuration = Configuration();
			var token = bridge.ClientRole.Authenticate(Support.Dict(), configuration, out var cancelled)["Token"];
			var server = new RecordingServer(bridge.ServerRole, configuration);
			var web = new CyviRel.AuthenticationProviders.OAuth.WebAuthenticationOAuth();
			var bearer = new System.Collections.Generic.Dictionary<string, string> { { "Authorization", "Bearer " + token } };

			new HostWorkerRequest("GET", Endpoint + "/readtoken", null, bearer).Process(web.CreateHandler("vault", configuration, Endpoint, server));
			// The same bearer sign-in is reached through POST /token when X-Action is verifytoken.
			bearer["X-Action"] = "verifytoken";
			new HostWorkerRequest("POST", Endpoint + "/token", "", bearer).Process(web.CreateHandler("vault", configuration, Endpoint, server));

			Assert.Equal(new[] { "example.test\\carol", "example.test\\carol" }, server.Results.Select(r => r.Data["upn"]));
		}

		[Fact]
		public void TheWebHandlerRefusesAnAnswerWithAnotherState()
		{
			var configuration = Configuration();
			var web = new CyviRel.AuthenticationProviders.OAuth.WebAuthenticationOAuth();
			// The server callback is null, so the state check has to fail before any validation is
			// reached.
			var browser = new HostBrowser(Endpoint, () => web.CreateHandler("vault", configuration, Endpoint, null));
			((System.Web.SessionState.IHttpSessionState)browser.Session)["OAuth::state"] = "expected";
			var e = Assert.Throws<UnauthorizedAccessException>(() => browser.Open(Endpoint + "/read?code=x&state=forged"));
			Assert.Equal("Invalid state parameter.", e.Message);
		}
	}
}
