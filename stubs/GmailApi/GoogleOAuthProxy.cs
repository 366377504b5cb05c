// Stand-in for Google's OAuth token service as a client reaches it through an HTTP proxy: an HTTP
// proxy on 127.0.0.1 (a free port) that answers the requests for oauth2.googleapis.com itself, over
// TLS with a certificate it makes with openssl for this run (trusted, on Mono, in the user's
// certificate folder until it stops), and tunnels every other CONNECT to 127.0.0.1 unchanged.
// The token endpoint grants refresh_token requests for the tokens GoogleAccounts issued.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GmailStandIn
{
	public sealed class GoogleOAuthProxy : IDisposable
	{
		private const string TokenHost = "oauth2.googleapis.com";
		private readonly TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
		private readonly X509Certificate2 certificate;
		private readonly string folder = Path.Combine( Path.GetTempPath(), "google-oauth-" + Guid.NewGuid().ToString( "N" ) );
		private readonly string trustFile;

		private GoogleOAuthProxy()
		{
			Directory.CreateDirectory( folder );
			var key = Path.Combine( folder, "key.pem" );
			var pem = Path.Combine( folder, "cert.pem" );
			var pfx = Path.Combine( folder, "cert.pfx" );
			OpenSsl( $"req -x509 -newkey rsa:2048 -nodes -days 2 -keyout \"{key}\" -out \"{pem}\" -subj /CN={TokenHost} -addext subjectAltName=DNS:{TokenHost} -addext basicConstraints=critical,CA:FALSE -addext extendedKeyUsage=serverAuth" );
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

		public static GoogleOAuthProxy Start() => new GoogleOAuthProxy();

		/// <summary>The proxy address, as a mail source's proxy setting takes it.</summary>
		public string Address => "127.0.0.1:" + ( (IPEndPoint)listener.LocalEndpoint ).Port;

		public int TokenRequests { get; private set; }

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
					if( host == TokenHost )
					{
						Write( stream, "HTTP/1.1 200 Connection established\r\n\r\n" );
						using( var ssl = new SslStream( stream ) )
						{
							ssl.AuthenticateAsServer( certificate, false, SslProtocols.Tls12, false );
							while( AnswerTokenRequest( ssl ) )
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

		/// <summary>Answers one request on the token host; false when the client closed the connection.</summary>
		private bool AnswerTokenRequest( Stream stream )
		{
			var head = ReadHead( stream );
			if( head.Count == 0 )
				return false;
			var length = head.Where( h => h.StartsWith( "Content-Length:", StringComparison.OrdinalIgnoreCase ) ).Select( h => int.Parse( h.Substring( 15 ).Trim() ) ).FirstOrDefault();
			var body = new byte[ length ];
			for( int read = 0; read < length; )
				read += stream.Read( body, read, length - read );
			var form = Encoding.UTF8.GetString( body ).Split( '&' ).Where( p => p.Contains( "=" ) )
				.ToDictionary( p => Uri.UnescapeDataString( p.Split( '=' )[ 0 ].Replace( '+', ' ' ) ), p => Uri.UnescapeDataString( p.Substring( p.IndexOf( '=' ) + 1 ).Replace( '+', ' ' ) ) );
			object answer;
			var status = "400 Bad Request";
			string Get( string name ) => form.TryGetValue( name, out var v ) ? v : null;
			if( !head[ 0 ].StartsWith( "POST /token ", StringComparison.Ordinal ) )
			{
				status = "404 Not Found";
				answer = new { error = "not_found" };
			}
			else if( !GoogleAccounts.IsClient( Get( "client_id" ), Get( "client_secret" ) ) )
				answer = new { error = "invalid_client", error_description = "The OAuth client was not found." };
			else if( Get( "grant_type" ) != "refresh_token" )
				answer = new { error = "unsupported_grant_type" };
			else
			{
				TokenRequests++;
				var token = GoogleAccounts.Refresh( Get( "refresh_token" ), Get( "client_id" ) );
				if( token == null )
					answer = new { error = "invalid_grant", error_description = "Token has been expired or revoked." };
				else
				{
					status = "200 OK";
					answer = new { access_token = token.AccessToken, expires_in = 3599, scope = "https://mail.google.com/", token_type = "Bearer" };
				}
			}
			var json = Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( answer ) );
			Write( stream, $"HTTP/1.1 {status}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {json.Length}\r\n\r\n" );
			stream.Write( json, 0, json.Length );
			stream.Flush();
			return true;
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
