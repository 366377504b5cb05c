using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CyviRel.ExternalMailSources;
using CyviRel.ExternalMailSources.Components;
using GmailStandIn;
using Google.Apis.Auth.OAuth2.Responses;
using MailKit;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignInStandIn;
using Xunit;

namespace Mail.Tests
{
	[CollectionDefinition( "mail sources" )]
	public class MailSourcesCollection : ICollectionFixture<CyviRel.Host.Mail.Dovecot>
	{
	}

	[Collection( "mail sources" )]
	public class ImapTests
	{
		const string ClientId = "1234-test.apps.googleusercontent.com";
		const string ClientSecret = "google-secret";
		readonly CyviRel.Host.Mail.Dovecot dovecot;
		readonly string email = "ann" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ) + "@gmail.test";
		readonly IssuedToken issued;

		public ImapTests( CyviRel.Host.Mail.Dovecot dovecot )
		{
			this.dovecot = dovecot;
			GoogleAccounts.AddClient( ClientId, ClientSecret );
			GoogleAccounts.AddAccount( email );
			issued = GoogleAccounts.Issue( email, ClientId );
		}

		ExternalMailSourcesCommonConf Configuration => new ExternalMailSourcesCommonConf
		{
			AuthenticationTimeout = 30 * 1000,
			MicrosoftServer = "outlook.microsoft365.com",
			GoogleServer = "mail.google.com",
			GoogleImap4Server = "127.0.0.1:" + dovecot.Port,
			MailServiceTimeout = 10 * 1000,
			MailServiceDownloadTimeout = 30 * 1000
		};

		string Json( byte[] tokenCache, string proxy = "" ) => new JObject
		{
			[ "mailProtocol" ] = 5,
			[ "mailServer" ] = "imap.gmail.com",
			[ "mailboxFolder" ] = "INBOX",
			[ "mailSourceAuthType" ] = 2,
			[ "mailSourceOauth2" ] = new JObject
			{
				[ "type" ] = 2,
				[ "configuration" ] = new JObject { [ "client_id" ] = ClientId, [ "client_secret" ] = ClientSecret }.ToString(),
				[ "tokenCache" ] = new JObject { [ "base64" ] = Convert.ToBase64String( tokenCache ) },
				[ "proxyAddress" ] = proxy
			}
		}.ToString();

		byte[] CachedToken( DateTime issuedUtc ) => Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( new TokenResponse
		{
			AccessToken = issued.AccessToken,
			RefreshToken = issued.RefreshToken,
			ExpiresInSeconds = 3600,
			TokenType = "Bearer",
			Scope = "https://mail.google.com/",
			IssuedUtc = issuedUtc
		} ) );

		/// <summary>Delivers a message into the account's mailbox, as the mail server would.</summary>
		void Deliver( string subject, bool withAttachment = false )
		{
			var m = new MimeMessage { Subject = subject };
			m.From.Add( new MailboxAddress( "Bob", "bob@example.org" ) );
			m.To.Add( new MailboxAddress( "", email ) );
			var body = new BodyBuilder { TextBody = "Hello " + subject };
			if( withAttachment )
				body.Attachments.Add( "scan.pdf", new byte[ 4096 ] );
			m.Body = body.ToMessageBody();
			using( var client = new MailKit.Net.Imap.ImapClient() )
			{
				client.Connect( "127.0.0.1", dovecot.Port, SecureSocketOptions.None );
				client.Authenticate( new SaslMechanismOAuth2( email, issued.AccessToken ) );
				client.Inbox.Append( new AppendRequest( m, MessageFlags.None ) );
				client.Disconnect( true );
			}
		}

		[Fact]
		public void ImportsFromAnImapMailboxWithAGoogleTokenFromTheCache()
		{
			Deliver( "first", withAttachment: true );
			Deliver( "second" );

			var json = Json( CachedToken( DateTime.UtcNow ) );
			var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			auth.Init( Configuration );
			var token = auth.AuthenticateSilent( ref json );
			Assert.Equal( issued.AccessToken, token );
			Assert.Equal( email, (string)JObject.Parse( json )[ "mailSourceOauth2" ][ "userInfo" ] );

			var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
			source.Init( Configuration );
			source.OpenSession( token );
			source.IsLoggedIn( out var loggedIn );
			Assert.True( loggedIn );
			source.ListFolders( out var folders );
			Assert.Contains( "INBOX", folders.Split( ',' ) );
			source.SelectFolder( "INBOX", out var count );
			Assert.Equal( 2, count );
			source.GetMessageUIDs( out var uids );
			var ids = uids.Split( ',' );
			Assert.Equal( 2, ids.Length );
			Assert.All( ids, id => Assert.EndsWith( "-INBOX", id ) );

			source.DownloadMessage( "test", ids[ 0 ], out var succeeded, out var file, out _, out var date );
			Assert.True( succeeded );
			Assert.Equal( "first", MimeMessage.Load( file ).Subject );
			Assert.NotEqual( "", date );
			File.Delete( file );

			const string mark = "{8C1B7A63-1F6B-4E8C-9F51-2B0D2E3C9A10}";
			source.IsMessageImported( ids[ 0 ], mark, out var imported );
			Assert.False( imported );
			source.MarkMessageImported( ids[ 0 ], mark );
			source.IsMessageImported( ids[ 0 ], mark, out imported );
			Assert.True( imported );

			source.DeleteMessage( ids[ 1 ] );
			source.RemoveAttachments( ids[ 0 ] );
			source.SelectFolder( "INBOX", out count );
			source.GetMessageUIDs( out uids );
			var rest = uids.Split( ',' );
			Assert.Single( rest );
			source.DownloadMessage( "test", rest[ 0 ], out _, out file, out _, out _ );
			var stripped = MimeMessage.Load( file );
			Assert.Equal( "first", stripped.Subject );
			Assert.Empty( stripped.Attachments );
			File.Delete( file );
			source.IsMessageImported( rest[ 0 ], mark, out imported );
			Assert.True( imported );

			Assert.Throws<NotSupportedException>( () => source.SendMail( "bob@example.org", "", "", "s", "b" ) );
			source.CloseSession();
		}

		[Fact]
		public void RenewsTheGoogleTokenAfterFiftyMinutesAndReselectsTheFolder()
		{
			Deliver( "one" );
			var json = Json( CachedToken( DateTime.UtcNow ) );
			var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			auth.Init( Configuration );
			var token = auth.AuthenticateSilent( ref json );
			var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
			source.OpenSession( token );
			source.SelectFolder( "INBOX", out _ );
			source.GetMessageUIDs( out var uids );

			var client = typeof( ExternalMailSourceImap4 ).GetField( "imapClient", BindingFlags.NonPublic | BindingFlags.Instance );
			var stamp = typeof( ExternalMailSourceImap4 ).GetField( "tokenTimestamp", BindingFlags.NonPublic | BindingFlags.Instance );
			var before = client.GetValue( source );
			stamp.SetValue( source, DateTime.Now.AddMinutes( -51 ) );
			source.MarkMessageImported( uids, "{A}" );
			Assert.NotSame( before, client.GetValue( source ) );
			source.IsMessageImported( uids, "{A}", out var imported );
			Assert.True( imported );
		}

		[Fact]
		public void RefreshesAnExpiredGoogleTokenAtTheTokenServiceBehindTheProxy()
		{
			Deliver( "one" );
			using( var proxy = SignInProxy.Start() )
			{
				var json = Json( CachedToken( DateTime.UtcNow.AddHours( -2 ) ), proxy.Address );
				var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
				auth.Init( Configuration );
				var token = auth.AuthenticateSilent( ref json );
				Assert.Equal( 1, proxy.TokenRequests );
				Assert.NotEqual( issued.AccessToken, token );
				Assert.Equal( email, GoogleAccounts.EmailOf( token ) );
				var cached = JObject.Parse( Encoding.UTF8.GetString( Convert.FromBase64String( (string)JObject.Parse( json )[ "mailSourceOauth2" ][ "tokenCache" ][ "base64" ] ) ) );
				Assert.Equal( token, (string)cached[ "access_token" ] );

				// The session goes through the same proxy to the mail server.
				var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
				source.OpenSession( token );
				source.SelectFolder( "INBOX", out var count );
				Assert.Equal( 1, count );
				source.CloseSession();

				var revoked = JObject.Parse( Json( CachedToken( DateTime.UtcNow.AddHours( -2 ) ), proxy.Address ) );
				var cache = JObject.Parse( Encoding.UTF8.GetString( Convert.FromBase64String( (string)revoked[ "mailSourceOauth2" ][ "tokenCache" ][ "base64" ] ) ) );
				cache[ "refresh_token" ] = "1//revoked";
				revoked[ "mailSourceOauth2" ][ "tokenCache" ][ "base64" ] = Convert.ToBase64String( Encoding.UTF8.GetBytes( cache.ToString() ) );
				var revokedJson = revoked.ToString();
				Assert.Equal( MailSourceError.AuthenticationFailed, Assert.Throws<MailSourceException>( () => auth.AuthenticateSilent( ref revokedJson ) ).ErrorType );
			}
		}

		[Fact]
		public void InteractiveSignInAtTheBrowserYieldsATokenAndTheAccount()
		{
			using( var proxy = SignInProxy.Start() )
			{
				// The browser (xdg-open runs $BROWSER) is the host's script playing the person at it.
				proxy.GoogleSignInAccount = email;
				Environment.SetEnvironmentVariable( "BROWSER", "sh " + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "browser.sh" ) );
				Environment.SetEnvironmentVariable( "MAIL_SIGN_IN_PROXY", proxy.Address );
				Environment.SetEnvironmentVariable( "MAIL_SIGN_IN_CERTIFICATE", proxy.CertificateFile );
				var json = Json( CachedToken( DateTime.UtcNow ), proxy.Address );
				var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
				auth.Init( Configuration );
				var token = auth.AuthenticateInterActive( ref json );

				// The cached token is not reused: the code from the browser was exchanged for a new one.
				Assert.Equal( 1, proxy.TokenRequests );
				Assert.NotEqual( issued.AccessToken, token );
				Assert.Equal( email, GoogleAccounts.EmailOf( token ) );
				var oauth2 = JObject.Parse( json )[ "mailSourceOauth2" ];
				Assert.Equal( email, (string)oauth2[ "userInfo" ] );
				var cached = JObject.Parse( Encoding.UTF8.GetString( Convert.FromBase64String( (string)oauth2[ "tokenCache" ][ "base64" ] ) ) );
				Assert.Equal( token, (string)cached[ "access_token" ] );
				Assert.False( string.IsNullOrEmpty( (string)cached[ "refresh_token" ] ) );
				// The cancel dialog has closed with the sign-in.
				Assert.DoesNotContain( System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList(), f => f.Visible );

				// A person who reaches the browser after the timeout finds no receiver: no code is exchanged then.
				var late = Path.Combine( Path.GetTempPath(), "late-browser-" + Guid.NewGuid().ToString( "N" ) + ".sh" );
				File.WriteAllText( late, "sleep 3; exec sh " + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "browser.sh" ) + " \"$1\"\n" );
				Environment.SetEnvironmentVariable( "BROWSER", "sh " + late );
				var shortWait = Configuration;
				shortWait.AuthenticationTimeout = 1000;
				auth.Init( shortWait );
				Assert.Equal( MailSourceError.AuthenticationTimeout, Assert.Throws<MailSourceException>( () => auth.AuthenticateInterActive( ref json ) ).ErrorType );
				System.Threading.Thread.Sleep( 6000 );
				File.Delete( late );
				Assert.Equal( 1, proxy.TokenRequests );
			}
		}

		[Fact]
		public void AnInteractiveSignInLeavesNoCancelDialogOpen()
		{
			// A proxy address that does not parse fails the sign-in at once, before the dialog is shown.
			var json = Json( new byte[ 0 ], "bad proxy" );
			var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			auth.Init( Configuration );
			Assert.Equal( MailSourceError.AuthenticationFailed, Assert.Throws<MailSourceException>( () => auth.AuthenticateInterActive( ref json ) ).ErrorType );
			System.Threading.Thread.Sleep( 2000 );
			Assert.DoesNotContain( System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList(), f => f.Visible );
		}

		[Fact]
		public void SignInFailsAsTheCodeSays()
		{
			var json = Json( new byte[ 0 ] );
			var google = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			google.Init( Configuration );
			Assert.Equal( MailSourceError.TokenCacheEmpty, Assert.Throws<MailSourceException>( () => google.AuthenticateSilent( ref json ) ).ErrorType );

			var basic = JObject.Parse( json );
			basic[ "mailSourceAuthType" ] = 1;
			var basicJson = basic.ToString();
			var basicAuth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( basicJson );
			Assert.IsType<ExternalMailSourceAuthBasic>( basicAuth );
			Assert.Throws<NotSupportedException>( () => basicAuth.AuthenticateSilent( ref basicJson ) );
			Assert.Throws<NotSupportedException>( () => basicAuth.AuthenticateInterActive( ref basicJson ) );

			var microsoft = MailSourceJson.Exchange( "user@contoso.com/Inbox", "client", "tenant", null );
			var microsoftAuth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( microsoft );
			Assert.Throws<NotImplementedException>( () => microsoftAuth.AuthenticateInterActive( ref microsoft ) );

			var unknown = JObject.Parse( json );
			unknown[ "mailSourceOauth2" ][ "type" ] = 0;
			Assert.Equal( MailSourceError.UnsupportedOauth2Service, Assert.Throws<MailSourceException>( () => ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( unknown.ToString() ) ).ErrorType );
			var pop3 = JObject.Parse( json );
			pop3[ "mailProtocol" ] = 1;
			Assert.Equal( MailSourceError.UnsupportedProtocolForMailSource, Assert.Throws<MailSourceException>( () => ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( pop3.ToString() ) ).ErrorType );
		}

		[Fact]
		public void AnImapSessionNeedsAServerUserAndToken()
		{
			var json = Json( CachedToken( DateTime.UtcNow ) );
			var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
			source.Init( Configuration );
			Assert.Equal( MailSourceError.OpenSession, Assert.Throws<MailSourceException>( () => source.OpenSession( issued.AccessToken ) ).ErrorType );
			Assert.Equal( MailSourceError.GetMessageUIDs, Assert.Throws<MailSourceException>( () => source.GetMessageUIDs( out _ ) ).ErrorType );

			var withUser = JObject.Parse( json );
			withUser[ "mailSourceOauth2" ][ "userInfo" ] = email;
			var signedIn = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( withUser.ToString() );
			signedIn.Init( Configuration );
			Assert.Equal( MailSourceError.OpenSession, Assert.Throws<MailSourceException>( () => signedIn.OpenSession( "not-a-token" ) ).ErrorType );
		}
	}
}
