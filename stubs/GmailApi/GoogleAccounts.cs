// Stand-in for Google's accounts behind the Gmail API and its OAuth token service: the accounts,
// the tokens issued to them, the Gmail profile request answered in memory, and (GoogleTokenServer)
// a token and token-introspection endpoint on 127.0.0.1 for clients that call over HTTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Http;
using Newtonsoft.Json;

namespace GmailStandIn
{
	public class IssuedToken
	{
		public string Email { get; set; }
		public string ClientId { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		public DateTime ExpiresUtc { get; set; }
	}

	public static class GoogleAccounts
	{
		private static readonly object Sync = new object();
		private static readonly Dictionary<string, string> Clients = new Dictionary<string, string>();
		private static readonly List<IssuedToken> Tokens = new List<IssuedToken>();
		private static readonly HashSet<string> Accounts = new HashSet<string>( StringComparer.OrdinalIgnoreCase );

		public static void AddClient( string clientId, string clientSecret )
		{
			lock( Sync )
				Clients[ clientId ] = clientSecret;
		}

		public static void AddAccount( string email )
		{
			lock( Sync )
				Accounts.Add( email );
		}

		public static bool IsClient( string clientId, string clientSecret )
		{
			lock( Sync )
				return clientId != null && Clients.TryGetValue( clientId, out var secret ) && secret == clientSecret;
		}

		/// <summary>Issues an access token (valid for an hour) and a refresh token to an account for a client.</summary>
		public static IssuedToken Issue( string email, string clientId )
		{
			lock( Sync )
			{
				if( !Accounts.Contains( email ) )
					throw new InvalidOperationException( "No account " + email );
				var token = new IssuedToken { Email = email, ClientId = clientId, AccessToken = "ya29." + Random(), RefreshToken = "1//" + Random(), ExpiresUtc = DateTime.UtcNow.AddHours( 1 ) };
				Tokens.Add( token );
				return token;
			}
		}

		/// <summary>A new access token for a refresh token of the same client, or null.</summary>
		public static IssuedToken Refresh( string refreshToken, string clientId )
		{
			lock( Sync )
			{
				var old = Tokens.LastOrDefault( t => t.RefreshToken == refreshToken && t.ClientId == clientId );
				if( old == null )
					return null;
				var token = new IssuedToken { Email = old.Email, ClientId = clientId, AccessToken = "ya29." + Random(), RefreshToken = refreshToken, ExpiresUtc = DateTime.UtcNow.AddHours( 1 ) };
				Tokens.Add( token );
				return token;
			}
		}

		/// <summary>The account of an access token that has not expired, or null.</summary>
		public static string EmailOf( string accessToken )
		{
			lock( Sync )
				return Tokens.FirstOrDefault( t => t.AccessToken == accessToken && t.ExpiresUtc > DateTime.UtcNow )?.Email;
		}

		private static string Random()
		{
			var bytes = new byte[ 24 ];
			using( var rng = RandomNumberGenerator.Create() )
				rng.GetBytes( bytes );
			return Convert.ToBase64String( bytes ).Replace( '+', '-' ).Replace( '/', '_' ).TrimEnd( '=' );
		}
	}

	/// <summary>Gives the Gmail service an HTTP client whose requests the in-memory Gmail answers.</summary>
	public class InMemoryGmailClientFactory : HttpClientFactory
	{
		protected override HttpMessageHandler CreateHandler( CreateHttpClientArgs args ) => new GmailHandler();
	}

	/// <summary>Answers users/{userId}/profile for the account the access token (header or query) belongs to.</summary>
	public class GmailHandler : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			var token = request.Headers.Authorization?.Parameter;
			foreach( var pair in request.RequestUri.Query.TrimStart( '?' ).Split( '&' ) )
				if( pair.StartsWith( "access_token=", StringComparison.Ordinal ) )
					token = Uri.UnescapeDataString( pair.Substring( 13 ) );
			var email = token == null ? null : GoogleAccounts.EmailOf( token );
			var segments = request.RequestUri.AbsolutePath.Trim( '/' ).Split( '/' );
			HttpResponseMessage response;
			if( email == null )
				response = Json( HttpStatusCode.Unauthorized, new { error = new { code = 401, message = "Invalid Credentials" } } );
			else if( segments.Length == 5 && segments[ 0 ] == "gmail" && segments[ 3 ] != null && segments[ 4 ] == "profile"
				&& ( segments[ 3 ] == "me" || string.Equals( Uri.UnescapeDataString( segments[ 3 ] ), email, StringComparison.OrdinalIgnoreCase ) ) )
				response = Json( HttpStatusCode.OK, new { emailAddress = email, messagesTotal = 0, threadsTotal = 0, historyId = "1" } );
			else
				response = Json( HttpStatusCode.NotFound, new { error = new { code = 404, message = "Not Found" } } );
			return Task.FromResult( response );
		}

		private static HttpResponseMessage Json( HttpStatusCode status, object body )
		{
			return new HttpResponseMessage( status ) { Content = new StringContent( JsonConvert.SerializeObject( body ), Encoding.UTF8, "application/json" ) };
		}
	}
}
