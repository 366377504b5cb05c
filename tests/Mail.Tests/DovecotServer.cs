using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GmailStandIn;

namespace Mail.Tests
{
	/// <summary>
	/// Dovecot (Debian package dovecot-imapd) on 127.0.0.1 and a free port, with the configuration in
	/// Data/, checking tokens at the Google token-information stand-in. Run as root, its login and
	/// mail processes take the package's own users.
	/// </summary>
	public sealed class DovecotServer : IDisposable
	{
		readonly Process process;
		readonly GoogleTokenInfoServer tokenInfo;
		public string Folder { get; } = Path.Combine( Path.GetTempPath(), "dovecot-" + Guid.NewGuid().ToString( "N" ) );
		public int Port { get; }

		public DovecotServer()
		{
			const string dovecot = "/usr/sbin/dovecot";
			if( !File.Exists( dovecot ) )
				throw new InvalidOperationException( "The IMAP tests need Dovecot: apt-get install -y dovecot-imapd" );
			tokenInfo = GoogleTokenInfoServer.Start();
			Port = FreePort();
			var root = Run( "id", "-u" ) == "0";
			string Fill( string text ) => text
				.Replace( "{DIR}", Folder ).Replace( "{PORT}", Port.ToString() ).Replace( "{TOKENINFO}", tokenInfo.TokenInfoUrl )
				.Replace( "{INTERNAL_USER}", root ? "dovecot" : Run( "id", "-un" ) ).Replace( "{INTERNAL_GROUP}", root ? "dovecot" : Run( "id", "-gn" ) )
				.Replace( "{LOGIN_USER}", root ? "dovenull" : Run( "id", "-un" ) )
				.Replace( "{MAIL_UID}", root ? Run( "id", "-u", "dovecot" ) : Run( "id", "-u" ) ).Replace( "{MAIL_GID}", root ? Run( "id", "-g", "dovecot" ) : Run( "id", "-g" ) );
			Directory.CreateDirectory( Path.Combine( Folder, "mail" ) );
			Run( "chmod", "777", Path.Combine( Folder, "mail" ) );
			var data = Path.Combine( Path.GetDirectoryName( new Uri( typeof( DovecotServer ).Assembly.CodeBase ).LocalPath ), "Data" );
			var conf = Path.Combine( Folder, "dovecot.conf" );
			File.WriteAllText( conf, Fill( File.ReadAllText( Path.Combine( data, "dovecot.conf" ) ) ) );
			File.WriteAllText( Path.Combine( Folder, "oauth2.conf" ), Fill( File.ReadAllText( Path.Combine( data, "oauth2.conf" ) ) ) );
			process = Process.Start( new ProcessStartInfo( dovecot, $"-F -c \"{conf}\"" ) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true } );
			for( int i = 0; i < 100; i++ )
			{
				try
				{
					using( var client = new TcpClient() )
					{
						client.Connect( IPAddress.Loopback, Port );
						return;
					}
				}
				catch( SocketException )
				{
					if( process.HasExited )
						break;
					Thread.Sleep( 100 );
				}
			}
			throw new InvalidOperationException( "Dovecot did not start: " + process.StandardError.ReadToEnd() + Log );
		}

		public string Log => File.Exists( Path.Combine( Folder, "dovecot.log" ) ) ? File.ReadAllText( Path.Combine( Folder, "dovecot.log" ) ) : "";

		static int FreePort()
		{
			var probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			var port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
			probe.Stop();
			return port;
		}

		static string Run( string file, params string[] args )
		{
			using( var p = Process.Start( new ProcessStartInfo( file, string.Join( " ", args ) ) { UseShellExecute = false, RedirectStandardOutput = true } ) )
			{
				var output = p.StandardOutput.ReadToEnd().Trim();
				p.WaitForExit();
				return output;
			}
		}

		public void Dispose()
		{
			try
			{
				if( !process.HasExited )
				{
					Run( "kill", "-TERM", process.Id.ToString() );
					if( !process.WaitForExit( 5000 ) )
						process.Kill();
				}
			}
			catch( InvalidOperationException )
			{
			}
			tokenInfo.Dispose();
			try { Directory.Delete( Folder, true ); } catch( Exception ) { }
		}
	}
}
