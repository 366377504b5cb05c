using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper;
using Newtonsoft.Json;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The user tokens the connector works with: redeeming at the token endpoint (a server on
	/// 127.0.0.1 that answers as the identity platform does) and keeping them in the token storage,
	/// which binds them to the site realm and the client.
	/// </summary>
	public class TokenTests : IDisposable
	{
		const string Realm = "5b3a7f0e-1111-4c2d-9e8f-0a1b2c3d4e5f";
		const string Client = "0c9a1e2f-2222-4b3c-8d7e-6f5a4b3c2d1e";

		readonly HttpListener listener = new HttpListener();
		readonly string endpoint;

		public TokenTests()
		{
			// Port 0 lets the system pick a free port. The probe is stopped so the HTTP listener
			// can take that port.
			var probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			var port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
			probe.Stop();
			this.endpoint = $"http://127.0.0.1:{port}/{Realm}/tokens/OAuth/2";
			this.listener.Prefixes.Add( $"http://127.0.0.1:{port}/" );
			this.listener.Start();
			Task.Run( this.Serve );
		}

		public void Dispose() => this.listener.Close();

		/// <summary>
		/// The token is valid from five minutes back, so it is usable at once despite clock skew.
		/// </summary>
		static string Jwt( string issuerRealm, string appId, string objectId, DateTime expires ) =>
			new JwtSecurityTokenHandler().WriteToken( new JwtSecurityToken( "https://sts.windows.net/" + issuerRealm + "/", "https://contoso.sharepoint.com",
				new[] { new Claim( "oid", objectId ), new Claim( "appid", appId ) }, DateTime.UtcNow.AddMinutes( -5 ), expires ) );

		/// <summary>Answers token requests: a refresh token or code it knows gives tokens for the user it names.</summary>
		async Task Serve()
		{
			while( this.listener.IsListening )
			{
				HttpListenerContext context;
				// Closing the listener in Dispose makes this wait throw, which ends the loop.
				try { context = await this.listener.GetContextAsync(); }
				catch { return; }
				if( context.Request.Url.AbsolutePath.EndsWith( "/_vti_bin/client.svc" ) )
				{
					// SharePoint names its realm to a bearer request without a token; an unknown site has none.
					if( context.Request.Url.AbsolutePath.StartsWith( "/sites/team/" ) && context.Request.Headers[ "Authorization" ]?.Trim() == "Bearer" )
						context.Response.AddHeader( "WWW-Authenticate", $"Bearer realm=\"{Realm}\",client_id=\"00000003-0000-0ff1-ce00-000000000000\"" );
					context.Response.StatusCode = 401;
					context.Response.Close();
					continue;
				}
				var form = new StreamReader( context.Request.InputStream ).ReadToEnd();
				var fields = System.Web.HttpUtility.ParseQueryString( form );
				int status = 200;
				object body;
				if( fields[ "grant_type" ] == "refresh_token" && fields[ "refresh_token" ] == "expired" )
				{
					status = 401;
					body = new { error = "invalid_client" };
				}
				else if( fields[ "grant_type" ] == "authorization_code" && fields[ "code" ] == "used" )
				{
					status = 400;
					body = new { error = "invalid_grant", error_description = "The code has already been redeemed.", error_codes = new[] { "50173" } };
				}
				else if( fields[ "client_id" ] != Client )
				{
					status = 400;
					body = new { error = "unauthorized_client", error_description = "Unknown client.", error_codes = new[] { "700016" } };
				}
				else
				{
					// The code or refresh token names the user. It becomes the token's oid and is
					// returned as the refresh token.
					var user = fields[ "code" ] ?? fields[ "refresh_token" ];
					body = new { access_token = Jwt( Realm, Client, user, DateTime.UtcNow.AddHours( 1 ) ), refresh_token = user, token_type = "Bearer", expires_in = "3600" };
				}
				var bytes = Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( body ) );
				context.Response.StatusCode = status;
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write( bytes, 0, bytes.Length );
				context.Response.Close();
			}
		}

		Tuple<AccessToken, RefreshToken> Redeem( params (string, string)[] fields )
		{
			var form = new List<KeyValuePair<string, string>>();
			foreach( var (name, value) in fields )
				form.Add( new KeyValuePair<string, string>( name, value ) );
			return new AccessTokenCollector( new Mfiles.SharePoint.Connector.Core.Adaptors.Other.HttpClientHandler() )
				.GetAccessToken( new FormUrlEncodedContent( form ), this.endpoint );
		}

		[Fact]
		public void ACodeIsRedeemedAndTheTokensAreKeptForTheirUser()
		{
			var tokens = Redeem( ( "grant_type", "authorization_code" ), ( "client_id", Client ), ( "code", "alice-oid" ) );
			var storage = new TokenStorage( Realm, Client );
			// The last argument is the code just redeemed, which the storage then remembers.
			Assert.True( storage.UpdateTokens( tokens.Item1, tokens.Item2, "Azure AD OAuth", false, "code-1" ) );
			// The principal id is "user|" followed by the token's oid claim.
			Assert.Equal( "user|alice-oid", storage.AuthorizedPrincipalId );
			// The token expires in an hour: it is still valid ten minutes ahead but not two hours
			// ahead.
			Assert.False( storage.IsAccessTokenExpired( TimeSpan.FromMinutes( 10 ) ) );
			Assert.True( storage.IsAccessTokenExpired( TimeSpan.FromHours( 2 ) ) );
			Assert.True( storage.HasAuthorizationCodeRedeemed( "code-1" ) );
			// The stored refresh token is JSON whose "Data" is the raw token.
			Assert.Equal( "alice-oid", JsonConvert.DeserializeObject<Dictionary<string, object>>( storage.GetTokens()[ "RefreshToken" ] )[ "Data" ] );
		}

		[Fact]
		public void TheEndpointsRefusalsBecomeAuthenticationFailures()
		{
			var expired = Assert.ThrowsAny<AuthenticationFailedException>( () => Redeem( ( "grant_type", "refresh_token" ), ( "client_id", Client ), ( "refresh_token", "expired" ) ) );
			// A 401 on a refresh becomes an expired-refresh-token failure.
			Assert.Contains( "refresh token has expired", expired.Message );
			var used = Assert.ThrowsAny<AuthenticationFailedException>( () => Redeem( ( "grant_type", "authorization_code" ), ( "client_id", Client ), ( "code", "used" ) ) );
			// For a redeemed code, the endpoint's error_description becomes the message.
			Assert.Equal( "The code has already been redeemed.", used.Message );
			// Any other refusal is the endpoint's own error.
			Assert.ThrowsAny<HttpRequestException>( () => Redeem( ( "grant_type", "authorization_code" ), ( "client_id", "someone-else" ), ( "code", "x" ) ) );
		}

		[Fact]
		public void TheSiteRealmIsReadFromTheSitesBearerChallenge()
		{
			var site = new Uri( this.endpoint ).GetLeftPart( UriPartial.Authority );
			Assert.Equal( Realm, new SiteRealmCollector( null, site + "/sites/team" ).GetSiteRealm() );
			// A configured realm is returned as given, without contacting the site.
			Assert.Equal( "configured", new SiteRealmCollector( "configured", site + "/sites/team" ).GetSiteRealm() );
			// A site that sends no challenge gives no realm and throws.
			Assert.Throws<Exception>( () => new SiteRealmCollector( null, site + "/sites/other" ).GetSiteRealm() );
		}

		[Fact]
		public void TheStorageTakesOnlyTokensOfItsRealmAndClientAndNeverAnOlderOne()
		{
			var storage = new TokenStorage( Realm, Client );
			var foreign = new AccessToken( Jwt( "another-realm", Client, "mallory", DateTime.UtcNow.AddHours( 1 ) ) );
			// A token from another realm is refused.
			Assert.Throws<AuthenticationFailedException>( () => storage.UpdateTokens( foreign, new RefreshToken( "r", DateTime.UtcNow ), "Azure AD OAuth", true ) );
			var otherApp = new AccessToken( Jwt( Realm, Guid.NewGuid().ToString(), "mallory", DateTime.UtcNow.AddHours( 1 ) ) );
			// A token issued to another client is refused. Neither refusal sets a principal.
			Assert.Throws<AuthenticationFailedException>( () => storage.UpdateTokens( otherApp, new RefreshToken( "r", DateTime.UtcNow ), "Azure AD OAuth", true ) );
			Assert.Null( storage.AuthorizedPrincipalId );

			var later = new AccessToken( Jwt( Realm, Client, "alice", DateTime.UtcNow.AddHours( 2 ) ) );
			storage.UpdateTokens( later, new RefreshToken( "r2", DateTime.UtcNow ), "Azure AD OAuth", false );
			var earlier = new AccessToken( Jwt( Realm, Client, "alice", DateTime.UtcNow.AddHours( 1 ) ) );
			// A token that expires earlier than the stored one is refused with false, and the
			// stored token stays.
			Assert.False( storage.UpdateTokens( earlier, new RefreshToken( "r1", DateTime.UtcNow.AddDays( -1 ) ), null, false ) );
			Assert.Equal( later.Data, storage.AccessTokenRaw );
		}
	}
}
