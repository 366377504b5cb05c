// Stands in for the cloud sign-in service's token endpoint (OAuth 2.0 client credentials grant).
// Listens on 127.0.0.1 (a free port) over HTTPS with the certificate held in this assembly, and
// issues tokens for the tenant's application credentials. The sign-in libraries take it as an
// authority "https://127.0.0.1:PORT/adfs/" given with validation off.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace InMemoryDirectory
{
	public sealed class TokenEndpoint : IDisposable
	{
		private readonly Tenant tenant;
		private readonly TcpListener listener;
		private readonly X509Certificate2 certificate;

		private TokenEndpoint( Tenant tenant )
		{
			this.tenant = tenant;
			using( var pfx = typeof( TokenEndpoint ).Assembly.GetManifestResourceStream( "token-endpoint.pfx" ) )
			using( var buffer = new MemoryStream() )
			{
				pfx.CopyTo( buffer );
				this.certificate = new X509Certificate2( buffer.ToArray(), "" );
			}
			TrustCertificateOnMono();
			this.listener = new TcpListener( IPAddress.Loopback, 0 );
			this.listener.Start();
			new Thread( Serve ) { IsBackground = true }.Start();
		}

		/// <summary>The authority to configure (ends with a slash).</summary>
		public string Authority => "https://127.0.0.1:" + ( (IPEndPoint)listener.LocalEndpoint ).Port + "/adfs/";

		public static TokenEndpoint Start( Tenant tenant ) => new TokenEndpoint( tenant );

		public void Dispose() => listener.Stop();

		/// <summary>
		/// Mono's TLS checks a server against the user's certificate folder; the certificate is
		/// issued for 127.0.0.1 only. The file name is the certificate's subject hash.
		/// </summary>
		private static void TrustCertificateOnMono()
		{
			if( Type.GetType( "Mono.Runtime" ) == null )
				return;
			var folder = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), ".mono", "new-certs", "Trust" );
			var file = Path.Combine( folder, "88d0bdcb.0" );
			if( File.Exists( file ) )
				return;
			Directory.CreateDirectory( folder );
			using( var pem = typeof( TokenEndpoint ).Assembly.GetManifestResourceStream( "token-endpoint.pem" ) )
			using( var output = File.Create( file ) )
				pem.CopyTo( output );
		}

		private void Serve()
		{
			while( true )
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch( Exception ) { return; }
				ThreadPool.QueueUserWorkItem( _ => Answer( client ) );
			}
		}

		private void Answer( TcpClient client )
		{
			try
			{
				using( client )
				using( var ssl = new SslStream( client.GetStream() ) )
				{
					ssl.AuthenticateAsServer( certificate, false, SslProtocols.Tls12, false );
					var reader = new StreamReader( ssl, Encoding.ASCII );
					var requestLine = reader.ReadLine() ?? "";
					int length = 0;
					string line;
					while( !string.IsNullOrEmpty( line = reader.ReadLine() ) )
						if( line.StartsWith( "Content-Length:", StringComparison.OrdinalIgnoreCase ) )
							length = int.Parse( line.Substring( 15 ).Trim() );
					var body = new char[ length ];
					for( int read = 0; read < length; )
						read += reader.Read( body, read, length - read );
					NameValueCollection form = HttpUtility.ParseQueryString( new string( body ) );

					int status;
					object answer;
					if( !requestLine.StartsWith( "POST " ) || !requestLine.Contains( "/oauth2/" ) )
					{
						status = 404;
						answer = new { error = "invalid_request", error_description = "No such endpoint." };
					}
					else if( form[ "grant_type" ] != "client_credentials" )
					{
						status = 400;
						answer = new { error = "unsupported_grant_type", error_description = "Only client credentials are accepted." };
					}
					else
					{
						var token = tenant.IssueToken( form[ "client_id" ], form[ "client_secret" ] );
						status = token == null ? 401 : 200;
						answer = token == null
							? (object)new { error = "invalid_client", error_description = "The client id or secret is wrong." }
							: new { token_type = "Bearer", expires_in = "3600", access_token = token, resource = form[ "resource" ] };
					}
					var json = JsonConvert.SerializeObject( answer );
					var response = "HTTP/1.1 " + status + ( status == 200 ? " OK" : " Error" ) + "\r\nContent-Type: application/json\r\nContent-Length: "
						+ Encoding.UTF8.GetByteCount( json ) + "\r\nConnection: close\r\n\r\n" + json;
					var bytes = Encoding.UTF8.GetBytes( response );
					ssl.Write( bytes, 0, bytes.Length );
					ssl.Flush();
				}
			}
			catch( Exception )
			{
				// A client that drops the connection gets no answer.
			}
		}
	}
}
