using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GmailStandIn;

namespace CyviRel.Host.Mail
{
	/// <summary>
	/// The mail server of the IMAP jobs: Dovecot (Debian package dovecot-imapd) on 127.0.0.1 and a
	/// free port, with the configuration in dovecot/, checking tokens at the Google token-information
	/// stand-in. Run as root, its login and mail processes take the package's own users.
	/// The mail tests start the same server.
	/// </summary>
	public sealed class Dovecot : IDisposable
	{
		readonly Process process;
		readonly GoogleTokenInfoServer tokenInfo;
		readonly string folder = Path.Combine( Path.GetTempPath(), "host-dovecot-" + Guid.NewGuid().ToString( "N" ) );

		public int Port { get; }

		public Dovecot()
		{
			const string dovecot = "/usr/sbin/dovecot";
			if( !File.Exists( dovecot ) )
				throw new InvalidOperationException( "the IMAP jobs need Dovecot: apt-get install -y dovecot-imapd" );
			tokenInfo = GoogleTokenInfoServer.Start();
			// Port 0 lets the system pick a free port. The probe lets it go again so Dovecot can
			// bind it.
			var probe = new TcpListener( IPAddress.Loopback, 0 );
			probe.Start();
			Port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
			probe.Stop();
			// As root the server runs under the package's dovecot and dovenull users. Otherwise
			// every user and group placeholder takes this process's own.
			var root = Run( "id", "-u" ) == "0";
			string Fill( string text ) => text
				.Replace( "{DIR}", folder ).Replace( "{PORT}", Port.ToString() ).Replace( "{TOKENINFO}", tokenInfo.TokenInfoUrl )
				.Replace( "{INTERNAL_USER}", root ? "dovecot" : Run( "id", "-un" ) ).Replace( "{INTERNAL_GROUP}", root ? "dovecot" : Run( "id", "-gn" ) )
				.Replace( "{LOGIN_USER}", root ? "dovenull" : Run( "id", "-un" ) )
				.Replace( "{MAIL_UID}", root ? Run( "id", "-u", "dovecot" ) : Run( "id", "-u" ) ).Replace( "{MAIL_GID}", root ? Run( "id", "-g", "dovecot" ) : Run( "id", "-g" ) );
			Directory.CreateDirectory( Path.Combine( folder, "mail" ) );
			// Open to all, so mail processes running under another user can write the mailboxes.
			Run( "chmod", "777", Path.Combine( folder, "mail" ) );
			var templates = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Mail", "dovecot" );
			var conf = Path.Combine( folder, "dovecot.conf" );
			File.WriteAllText( conf, Fill( File.ReadAllText( Path.Combine( templates, "dovecot.conf" ) ) ) );
			File.WriteAllText( Path.Combine( folder, "oauth2.conf" ), Fill( File.ReadAllText( Path.Combine( templates, "oauth2.conf" ) ) ) );
			// -F keeps Dovecot in the foreground as this child process, so it can be stopped.
			// Standard error is kept for the failure message.
			process = Process.Start( new ProcessStartInfo( dovecot, $"-F -c \"{conf}\"" ) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true } );
			// Up to 100 tries 100 ms apart, about 10 seconds in all, ending early if Dovecot
			// exits.
			for( int i = 0; i < 100; i++ )
			{
				try
				{
					using( var client = new TcpClient() )
						client.Connect( IPAddress.Loopback, Port );
					return;
				}
				catch( SocketException )
				{
					if( process.HasExited )
						break;
					Thread.Sleep( 100 );
				}
			}
			throw new InvalidOperationException( "Dovecot did not start: " + process.StandardError.ReadToEnd() );
		}

		/// <summary>
		/// Arguments are joined with spaces and not quoted, so none may contain a space. The output
		/// comes back trimmed.
		/// </summary>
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
			if( !process.HasExited )
			{
				// TERM first for an orderly stop; the process is killed if it is still running
				// after 5 seconds.
				Run( "kill", "-TERM", process.Id.ToString() );
				if( !process.WaitForExit( 5000 ) )
					process.Kill();
			}
			tokenInfo.Dispose();
			try { Directory.Delete( folder, true ); } catch( Exception ) { }
		}
	}
}
