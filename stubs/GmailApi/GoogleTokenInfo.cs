// Stand-in for Google's token-information endpoint: answers on 127.0.0.1 (a free port) which account
// an access token belongs to, so that a mail server (Dovecot's oauth2 passdb) can check the tokens
// GoogleAccounts issued.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace GmailStandIn
{
	public sealed class GoogleTokenInfoServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();

		private GoogleTokenInfoServer()
		{
			var probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			Port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
			probe.Stop();
			listener.Prefixes.Add( $"http://127.0.0.1:{Port}/" );
			listener.Start();
			new Thread( Serve ) { IsBackground = true }.Start();
		}

		public static GoogleTokenInfoServer Start() => new GoogleTokenInfoServer();

		public int Port { get; }

		/// <summary>The URL to which the access token is appended.</summary>
		public string TokenInfoUrl => $"http://127.0.0.1:{Port}/tokeninfo?access_token=";

		private void Serve()
		{
			while( listener.IsListening )
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch( Exception ) { return; }
				var token = context.Request.QueryString[ "access_token" ];
				var email = context.Request.Url.AbsolutePath == "/tokeninfo" && token != null ? GoogleAccounts.EmailOf( token ) : null;
				var body = email != null
					? JsonConvert.SerializeObject( new { email, email_verified = "true", scope = "https://mail.google.com/", expires_in = 3000 } )
					: JsonConvert.SerializeObject( new { error = "invalid_token" } );
				var bytes = Encoding.UTF8.GetBytes( body );
				context.Response.StatusCode = email != null ? 200 : 400;
				context.Response.ContentType = "application/json";
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write( bytes, 0, bytes.Length );
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
