// Stand-in for the cloud services the mail-source plug-in reaches over HTTPS through its proxy
// setting: an HTTP proxy on 127.0.0.1 (a free port) that answers the requests for Google's token
// service, Microsoft's sign-in service and Microsoft Graph itself, over TLS with a certificate it
// makes with openssl for this run (trusted, on Mono, in the user's certificate folder until it
// stops), and tunnels every other CONNECT to 127.0.0.1 unchanged (the mail server).
// Google's sign-in page signs the account set as GoogleSignInAccount in (as the person at the
// browser would) and redirects to the client's loopback redirect URI with a code; Google's token
// endpoint grants that code once, and refresh_token requests for the tokens GoogleAccounts issued;
// Microsoft's grants client_credentials requests of the applications ExchangeOnline knows; Graph
// requests go to the in-memory Exchange Online.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmailStandIn;
using GraphMailStandIn;
using Newtonsoft.Json;

namespace SignInStandIn
{
	public sealed class SignInProxy : IDisposable
	{
		private const string GoogleTokenHost = "oauth2.googleapis.com";
		private const string GoogleAccountsHost = "accounts.google.com";
		private const string MicrosoftLoginHost = "login.microsoftonline.com";
		private const string GraphHost = "graph.microsoft.com";
		private readonly TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
		private readonly X509Certificate2 certificate;
		private readonly string folder = Path.Combine( Path.GetTempPath(), "sign-in-proxy-" + Guid.NewGuid().ToString( "N" ) );
		private readonly string trustFile;
		private readonly string pem;
		private readonly Dictionary<string, Tuple<string, string, string>> codes = new Dictionary<string, Tuple<string, string, string>>();
		private readonly HttpMessageInvoker graph = new HttpMessageInvoker( new ExchangeOnlineHandler() );
		private int tokenRequests;

		private SignInProxy()
		{
			Directory.CreateDirectory( folder );
			var key = Path.Combine( folder, "key.pem" );
			pem = Path.Combine( folder, "cert.pem" );
			var pfx = Path.Combine( folder, "cert.pfx" );
			OpenSsl( $"req -x509 -newkey rsa:2048 -nodes -days 2 -keyout \"{key}\" -out \"{pem}\" -subj /CN=sign-in-stand-in-{Guid.NewGuid():N} -addext subjectAltName=DNS:{GoogleTokenHost},DNS:{GoogleAccountsHost},DNS:{MicrosoftLoginHost},DNS:{GraphHost} -addext basicConstraints=critical,CA:FALSE -addext extendedKeyUsage=serverAuth" );
			OpenSsl( $"pkcs12 -export -inkey \"{key}\" -in \"{pem}\" -out \"{pfx}\" -passout pass:stand-in -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" );
			certificate = new X509Certificate2( pfx, "stand-in" );
			if( Type.GetType( "Mono.Runtime" ) != null )
			{
				// Mono's TLS looks for trusted certificates in this folder, by subject hash.
				var trust = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), ".mono", "new-certs", "Trust" );
				Directory.CreateDirectory( trust );
				trustFile = Path.Combine( trust, OpenSsl( $"x509 -hash -noout -in \"{pem}\"" ).Trim() + ".0" );
				File.Copy( pem, trustFile, true );
			}
			listener.Start();
			new Thread( Serve ) { IsBackground = true }.Start();
		}

		public static SignInProxy Start() => new SignInProxy();

		/// <summary>The proxy address, as a mail source's proxy setting takes it.</summary>
		public string Address => "127.0.0.1:" + ( (IPEndPoint)listener.LocalEndpoint ).Port;

		/// <summary>The certificate (PEM) the proxy answers the services with, for a browser to trust.</summary>
		public string CertificateFile => pem;

		/// <summary>The Google account the person at the browser signs in with.</summary>
		public string GoogleSignInAccount { get; set; }

		/// <summary>How many token requests the sign-in services answered.</summary>
		public int TokenRequests => tokenRequests;

		private static string OpenSsl( string arguments )
		{
			using( var p = Process.Start( new ProcessStartInfo( "openssl", arguments ) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } ) )
			{
				var output = p.StandardOutput.ReadToEnd();
				var error = p.StandardError.ReadToEnd();
				p.WaitForExit();
				if( p.ExitCode != 0 )
					throw new InvalidOperationException( "openssl " + arguments + ": " + error );
				return output;
			}
		}

		private void Serve()
		{
			while( true )
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch( Exception ) { return; }
				Task.Run( () => Handle( client ) );
			}
		}

		private void Handle( TcpClient client )
		{
			using( client )
			{
				try
				{
					var stream = client.GetStream();
					var head = ReadHead( stream );
					var target = head[ 0 ].Split( ' ' );
					if( target[ 0 ] != "CONNECT" )
						return;
					var host = target[ 1 ].Split( ':' )[ 0 ];
					var port = int.Parse( target[ 1 ].Split( ':' )[ 1 ] );
					if( host == GoogleTokenHost || host == GoogleAccountsHost || host == MicrosoftLoginHost || host == GraphHost )
					{
						Write( stream, "HTTP/1.1 200 Connection established\r\n\r\n" );
						using( var ssl = new SslStream( stream ) )
						{
							// Only TLS 1.2 is offered here, whereas the real services also
							// negotiate TLS 1.3.
							ssl.AuthenticateAsServer( certificate, false, SslProtocols.Tls12, false );
							while( Answer( host, ssl ) )
							{
							}
						}
					}
					else if( host == "127.0.0.1" || host == "localhost" )
					{
						using( var upstream = new TcpClient( "127.0.0.1", port ) )
						{
							Write( stream, "HTTP/1.1 200 Connection established\r\n\r\n" );
							var server = upstream.GetStream();
							Task.WaitAny( stream.CopyToAsync( server ), server.CopyToAsync( stream ) );
						}
					}
					else
					{
						Write( stream, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n" );
					}
				}
				catch( Exception )
				{
				}
			}
		}

		/// <summary>Answers one request to a host; false when the client closed the connection.</summary>
		private bool Answer( string host, Stream stream )
		{
			var head = ReadHead( stream );
			if( head.Count == 0 )
				return false;
			var headers = head.Skip( 1 ).Where( h => h.Contains( ":" ) ).Select( h => new KeyValuePair<string, string>( h.Substring( 0, h.IndexOf( ':' ) ).Trim(), h.Substring( h.IndexOf( ':' ) + 1 ).Trim() ) ).ToList();
			// Request bodies are read by Content-Length only. A chunked body, which any HTTP/1.1
			// server must accept, is not read here.
			var length = headers.Where( h => string.Equals( h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase ) ).Select( h => int.Parse( h.Value ) ).FirstOrDefault();
			var body = new byte[ length ];
			for( int read = 0; read < length; )
				read += stream.Read( body, read, length - read );
			var method = head[ 0 ].Split( ' ' )[ 0 ];
			var path = head[ 0 ].Split( ' ' )[ 1 ];
			HttpResponseMessage response;
			if( host == GraphHost )
			{
				var request = new HttpRequestMessage( new HttpMethod( method ), "https://" + host + path );
				if( length > 0 )
					request.Content = new ByteArrayContent( body );
				foreach( var h in headers )
					if( !request.Headers.TryAddWithoutValidation( h.Key, h.Value ) && request.Content != null )
						request.Content.Headers.TryAddWithoutValidation( h.Key, h.Value );
				response = graph.SendAsync( request, CancellationToken.None ).Result;
			}
			else if( host == GoogleAccountsHost )
			{
				response = GoogleSignIn( method, path );
			}
			else
			{
				var form = Encoding.UTF8.GetString( body ).Split( '&' ).Where( p => p.Contains( "=" ) )
					.ToDictionary( p => Decode( p.Split( '=' )[ 0 ] ), p => Decode( p.Substring( p.IndexOf( '=' ) + 1 ) ) );
				var answer = host == GoogleTokenHost ? GoogleToken( method, path, form ) : MicrosoftSignIn( method, path, form );
				response = new HttpResponseMessage( answer.Item1 ) { Content = new StringContent( JsonConvert.SerializeObject( answer.Item2 ), Encoding.UTF8, "application/json" ) };
			}
			var content = response.Content == null ? new byte[ 0 ] : response.Content.ReadAsByteArrayAsync().Result;
			var contentType = response.Content?.Headers.ContentType?.ToString();
			Write( stream, $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}\r\n" + ( contentType == null ? "" : $"Content-Type: {contentType}\r\n" ) + ( response.Headers.Location == null ? "" : $"Location: {response.Headers.Location.AbsoluteUri}\r\n" ) + $"Content-Length: {content.Length}\r\n\r\n" );
			stream.Write( content, 0, content.Length );
			stream.Flush();
			return true;
		}

		private static string Decode( string value ) => Uri.UnescapeDataString( value.Replace( '+', ' ' ) );

		/// <summary>GET /o/oauth2/(v2/)auth of a registered client: signs GoogleSignInAccount in and redirects to the loopback redirect URI with a code.</summary>
		private HttpResponseMessage GoogleSignIn( string method, string path )
		{
			var query = path.Contains( "?" ) ? path.Substring( path.IndexOf( '?' ) + 1 ).Split( '&' ).Where( p => p.Contains( "=" ) )
				.ToDictionary( p => Decode( p.Split( '=' )[ 0 ] ), p => Decode( p.Substring( p.IndexOf( '=' ) + 1 ) ) ) : new Dictionary<string, string>();
			string Get( string name ) => query.TryGetValue( name, out var v ) ? v : null;
			var redirect = Get( "redirect_uri" );
			// Sign-in is immediate: this stub shows no sign-in or consent page and ignores any
			// PKCE code_challenge. Google's endpoint serves an interactive page and checks the
			// challenge when the code is exchanged.
			if( method != "GET" || !path.StartsWith( "/o/oauth2/", StringComparison.Ordinal ) || Get( "client_id" ) == null || GoogleSignInAccount == null
				|| !Uri.TryCreate( redirect ?? "", UriKind.Absolute, out var redirectUri ) || !redirectUri.IsLoopback )
				return new HttpResponseMessage( HttpStatusCode.BadRequest ) { Content = new StringContent( "Error 400: invalid_request", Encoding.UTF8, "text/plain" ) };
			var code = "4/" + Guid.NewGuid().ToString( "N" );
			lock( codes )
				codes[ code ] = Tuple.Create( GoogleSignInAccount, Get( "client_id" ), redirect );
			var location = redirect + ( redirect.Contains( "?" ) ? "&" : "?" ) + "code=" + Uri.EscapeDataString( code ) + "&scope=" + Uri.EscapeDataString( Get( "scope" ) ?? "" )
				+ ( Get( "state" ) == null ? "" : "&state=" + Uri.EscapeDataString( Get( "state" ) ) );
			var response = new HttpResponseMessage( HttpStatusCode.Found ) { Content = new StringContent( "", Encoding.UTF8, "text/html" ) };
			response.Headers.Location = new Uri( location );
			return response;
		}

		/// <summary>POST /token with an authorization code or a refresh token of a registered client.</summary>
		private Tuple<HttpStatusCode, object> GoogleToken( string method, string path, Dictionary<string, string> form )
		{
			string Get( string name ) => form.TryGetValue( name, out var v ) ? v : null;
			if( method != "POST" || path != "/token" )
				return Tuple.Create( HttpStatusCode.NotFound, (object)new { error = "not_found" } );
			if( !GoogleAccounts.IsClient( Get( "client_id" ), Get( "client_secret" ) ) )
				return Tuple.Create( HttpStatusCode.Unauthorized, (object)new { error = "invalid_client", error_description = "The OAuth client was not found." } );
			if( Get( "grant_type" ) == "authorization_code" )
			{
				Tuple<string, string, string> granted;
				lock( codes )
					if( codes.TryGetValue( Get( "code" ) ?? "", out granted ) )
						codes.Remove( Get( "code" ) );
				// Any code_verifier is ignored here, unlike Google, which rejects a code issued
				// with a PKCE challenge when the verifier does not match.
				if( granted == null || granted.Item2 != Get( "client_id" ) || granted.Item3 != Get( "redirect_uri" ) )
					return Tuple.Create( HttpStatusCode.BadRequest, (object)new { error = "invalid_grant", error_description = "Malformed auth code." } );
				Interlocked.Increment( ref tokenRequests );
				var issued = GoogleAccounts.Issue( granted.Item1, granted.Item2 );
				return Tuple.Create( HttpStatusCode.OK, (object)new { access_token = issued.AccessToken, expires_in = 3599, refresh_token = issued.RefreshToken, scope = "https://mail.google.com/", token_type = "Bearer" } );
			}
			if( Get( "grant_type" ) != "refresh_token" )
				return Tuple.Create( HttpStatusCode.BadRequest, (object)new { error = "unsupported_grant_type" } );
			Interlocked.Increment( ref tokenRequests );
			var token = GoogleAccounts.Refresh( Get( "refresh_token" ), Get( "client_id" ) );
			if( token == null )
				return Tuple.Create( HttpStatusCode.BadRequest, (object)new { error = "invalid_grant", error_description = "Token has been expired or revoked." } );
			return Tuple.Create( HttpStatusCode.OK, (object)new { access_token = token.AccessToken, expires_in = 3599, scope = "https://mail.google.com/", token_type = "Bearer" } );
		}

		/// <summary>Instance discovery and POST /{tenant}/oauth2/v2.0/token with the client credentials of a registered application.</summary>
		private Tuple<HttpStatusCode, object> MicrosoftSignIn( string method, string path, Dictionary<string, string> form )
		{
			string Get( string name ) => form.TryGetValue( name, out var v ) ? v : null;
			if( method == "GET" && path.StartsWith( "/common/discovery/instance", StringComparison.Ordinal ) )
				return Tuple.Create( HttpStatusCode.OK, (object)new Dictionary<string, object>
				{
					{ "tenant_discovery_endpoint", $"https://{MicrosoftLoginHost}/common/v2.0/.well-known/openid-configuration" },
					{ "api-version", "1.1" },
					{ "metadata", new[] { new { preferred_network = MicrosoftLoginHost, preferred_cache = "login.windows.net", aliases = new[] { MicrosoftLoginHost, "login.windows.net", "login.microsoft.com", "sts.windows.net" } } } }
				} );
			var segments = path.Split( '?' )[ 0 ].Trim( '/' ).Split( '/' );
			if( method != "POST" || segments.Length != 4 || segments[ 1 ] != "oauth2" || segments[ 3 ] != "token" )
				return Tuple.Create( HttpStatusCode.NotFound, (object)new { error = "not_found" } );
			// Only client_credentials is granted. Microsoft's token endpoint also accepts
			// authorization_code, refresh_token and other grant types.
			if( Get( "grant_type" ) != "client_credentials" )
				return Tuple.Create( HttpStatusCode.BadRequest, (object)new { error = "unsupported_grant_type" } );
			Interlocked.Increment( ref tokenRequests );
			var token = ExchangeOnline.IssueAppToken( segments[ 0 ], Get( "client_id" ), Get( "client_secret" ) );
			if( token == null )
				return Tuple.Create( HttpStatusCode.Unauthorized, (object)new { error = "invalid_client", error_description = "AADSTS7000215: Invalid client secret provided.", error_codes = new[] { 7000215 } } );
			return Tuple.Create( HttpStatusCode.OK, (object)new { token_type = "Bearer", expires_in = 3599, ext_expires_in = 3599, access_token = token } );
		}

		private static List<string> ReadHead( Stream stream )
		{
			var lines = new List<string>();
			var line = new StringBuilder();
			int b;
			while( ( b = stream.ReadByte() ) >= 0 )
			{
				if( b == '\n' )
				{
					var text = line.ToString().TrimEnd( '\r' );
					if( text.Length == 0 )
						return lines;
					lines.Add( text );
					line.Clear();
				}
				else
					line.Append( (char)b );
			}
			return new List<string>();
		}

		private static void Write( Stream stream, string text )
		{
			var bytes = Encoding.ASCII.GetBytes( text );
			stream.Write( bytes, 0, bytes.Length );
			stream.Flush();
		}

		public void Dispose()
		{
			listener.Stop();
			if( trustFile != null && File.Exists( trustFile ) )
				File.Delete( trustFile );
			try { Directory.Delete( folder, true ); } catch( Exception ) { }
		}
	}
}
