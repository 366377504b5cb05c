using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using CyviRel.Common.FileInformationExtractor;
using CyviRel.Common.Logging;
using CyviRel.ExternalMailSources.Components;
using GmailStandIn;
using GraphMailStandIn;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignInStandIn;

namespace CyviRel.Host.Mail
{
	/// <summary>
	/// The server's part for the mail-source plug-in (as its mail importer does: create the mail
	/// source from its JSON, authenticate, open, list, download, mark), the mail file extractor and
	/// the native log. The mail services are the stand-ins: Exchange Online in memory, Gmail's IMAP
	/// on Dovecot with Google accounts in memory, and the cloud sign-in as tokens already in the
	/// mail source's token cache.
	/// </summary>
	static class MailVerbs
	{
		const string AppClientId = "6731de76-14a6-49ae-97bc-6eba6914391e";
		const string AppTenant = "contoso.onmicrosoft.com";
		const string GoogleClientId = "1234-host.apps.googleusercontent.com";
		const string GoogleClientSecret = "google-client-secret";

		/// <summary>
		/// Tokens that mail-source minted for Exchange; the mailbox token validator accepts them.
		/// </summary>
		static readonly HashSet<string> appTokens = new HashSet<string>();
		static Dovecot dovecot;
		static SignInProxy signInProxy;
		static string json;
		static string token;
		static IExternalMailSource source;
		/// <summary>
		/// Filled by mail-ids and empty until then, so numbers pass through as raw ids.
		/// </summary>
		static string[] ids = new string[ 0 ];

		static string Samples => Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Mail", "samples" );

		/// <summary>
		/// Built anew on each use, so the IMAP server switches to the local Dovecot once
		/// mail-google has started it. Timeouts are in milliseconds: 60 s authentication, 10 s
		/// service, 120 s download.
		/// </summary>
		static ExternalMailSourcesCommonConf Configuration => new ExternalMailSourcesCommonConf
		{
			AuthenticationTimeout = 60 * 1000,
			MicrosoftServer = "outlook.microsoft365.com",
			GoogleServer = "mail.google.com",
			GoogleImap4Server = dovecot == null ? "imap.gmail.com:993" : "127.0.0.1:" + dovecot.Port,
			MailServiceTimeout = 10 * 1000,
			MailServiceDownloadTimeout = 120 * 1000
		};

		static MimeMessage Plain( string to, string subject ) => new MimeMessage( new[] { new MailboxAddress( "Bob", "bob@example.org" ) }, new[] { new MailboxAddress( "", to ) }, subject, new TextPart( "plain" ) { Text = "About " + subject } );

		[Verb( "mail-exchange", "USER: an Exchange Online mailbox for USER holding samples/report.eml and a plain message" )]
		static void Exchange( string[] args )
		{
			// Replaced on each call. It accepts the tokens mail-source minted as well as those
			// ExchangeOnline.IsAppToken accepts.
			ExchangeOnline.TokenValidator = t => appTokens.Contains( t ) || ExchangeOnline.IsAppToken( t );
			var mailbox = ExchangeOnline.AddMailbox( args[ 0 ] );
			mailbox.AddFolder( "Inbox", "Projects" );
			// The report is dated five minutes back.
			mailbox.Deliver( "Inbox", MimeMessage.Load( Path.Combine( Samples, "report.eml" ) ), DateTimeOffset.UtcNow.AddMinutes( -5 ) );
			mailbox.Deliver( "Inbox", Plain( args[ 0 ], "Lunch" ) );
			Console.WriteLine( $"mailbox {args[ 0 ]}: " + string.Join( ", ", mailbox.Folders.Select( f => f.DisplayName + " (" + mailbox.MessagesIn( f.DisplayName ).Count + ")" ) ) );
		}

		[Verb( "mail-google", "EMAIL: a Google account EMAIL whose IMAP mailbox (Dovecot on 127.0.0.1, started here) holds samples/report.eml and a plain message" )]
		static void Google( string[] args )
		{
			// One Dovecot per process, disposed when the process exits.
			if( dovecot == null )
			{
				dovecot = new Dovecot();
				AppDomain.CurrentDomain.ProcessExit += ( s, e ) => dovecot?.Dispose();
			}
			GoogleAccounts.AddClient( GoogleClientId, GoogleClientSecret );
			GoogleAccounts.AddAccount( args[ 0 ] );
			var delivery = GoogleAccounts.Issue( args[ 0 ], GoogleClientId );
			using( var client = new MailKit.Net.Imap.ImapClient() )
			{
				// There is no TLS on the local port. The account signs in with OAuth2 using the
				// token just issued.
				client.Connect( "127.0.0.1", dovecot.Port, SecureSocketOptions.None );
				client.Authenticate( new SaslMechanismOAuth2( args[ 0 ], delivery.AccessToken ) );
				client.Inbox.Append( new MailKit.AppendRequest( MimeMessage.Load( Path.Combine( Samples, "report.eml" ) ), MailKit.MessageFlags.None ) );
				client.Inbox.Append( new MailKit.AppendRequest( Plain( args[ 0 ], "Lunch" ), MailKit.MessageFlags.None ) );
				client.Disconnect( true );
			}
			Console.WriteLine( $"account {args[ 0 ]}: IMAP on 127.0.0.1:{dovecot.Port}, 2 messages in INBOX" );
		}

		[Verb( "mail-source", "exchange USER/FOLDER [sign-in] | imap EMAIL FOLDER [expired|sign-in] | basic: the mail source JSON the importer keeps, with the token the last sign-in left in its cache; with sign-in (an empty cache; for Google, EMAIL signs in at the browser) or expired, the sign-in services are reached through the proxy setting" )]
		static void Source( string[] args )
		{
			// The basic case keeps protocol 5 but sets auth type 1 and leaves the OAuth2 object
			// empty.
			var mailSource = new JObject { [ "mailServer" ] = "", [ "mailSourceAuthType" ] = 2 };
			var oauth2 = new JObject();
			switch( args[ 0 ] )
			{
				case "exchange":
					var signIn = args.Length > 2 && args[ 2 ] == "sign-in";
					var appToken = "eyJ0eXAi." + Random();
					appTokens.Add( appToken );
					ExchangeOnline.AddApplication( AppTenant, AppClientId, "app-secret" );
					mailSource[ "mailProtocol" ] = 4;
					mailSource[ "mailboxFolder" ] = args[ 1 ];
					oauth2[ "type" ] = 1;
					oauth2[ "configuration" ] = new JObject { [ "client_id" ] = AppClientId, [ "tenant_id" ] = AppTenant, [ "client_secret" ] = "app-secret" }.ToString( Formatting.None );
					// With sign-in the cache is empty, so a token can only come from a sign-in
					// through the proxy. Otherwise the cache holds the app token minted above.
					oauth2[ "tokenCache" ] = new JObject { [ "base64" ] = Convert.ToBase64String( signIn ? new byte[ 0 ] : MsalAppCache( appToken ) ) };
					oauth2[ "proxyAddress" ] = signIn ? StartSignInProxy() : "";
					break;
				case "imap":
					var issued = GoogleAccounts.Issue( args[ 1 ], GoogleClientId );
					mailSource[ "mailProtocol" ] = 5;
					mailSource[ "mailboxFolder" ] = args[ 2 ];
					oauth2[ "type" ] = 2;
					oauth2[ "configuration" ] = new JObject { [ "client_id" ] = GoogleClientId, [ "client_secret" ] = GoogleClientSecret }.ToString( Formatting.None );
					var expired = args.Length > 3 && args[ 3 ] == "expired";
					var googleSignIn = args.Length > 3 && args[ 3 ] == "sign-in";
					// Plain imap gets no proxy. The expired and sign-in cases reach the sign-in
					// services through it.
					oauth2[ "proxyAddress" ] = expired || googleSignIn ? StartSignInProxy() : "";
					if( googleSignIn )
						signInProxy.GoogleSignInAccount = args[ 1 ];
					// expires_in is 3600 seconds (one hour). Issued two hours back, the cached
					// token is an hour overdue, so it counts as expired.
					var cached = new JObject { [ "access_token" ] = issued.AccessToken, [ "refresh_token" ] = issued.RefreshToken, [ "token_type" ] = "Bearer", [ "expires_in" ] = 3600, [ "IssuedUtc" ] = expired ? DateTime.UtcNow.AddHours( -2 ) : DateTime.UtcNow };
					oauth2[ "tokenCache" ] = new JObject { [ "base64" ] = Convert.ToBase64String( googleSignIn ? new byte[ 0 ] : Encoding.UTF8.GetBytes( cached.ToString( Formatting.None ) ) ) };
					break;
				default:
					mailSource[ "mailProtocol" ] = 5;
					mailSource[ "mailSourceAuthType" ] = 1;
					break;
			}
			mailSource[ "mailSourceOauth2" ] = oauth2;
			json = mailSource.ToString( Formatting.None );
			Console.WriteLine( $"mail source: protocol {mailSource[ "mailProtocol" ]}, folder {mailSource[ "mailboxFolder" ]}, auth type {mailSource[ "mailSourceAuthType" ]}, {( (string)oauth2[ "tokenCache" ]?[ "base64" ] ?? "" ).Length} characters of token cache" + ( string.IsNullOrEmpty( (string)oauth2[ "proxyAddress" ] ) ? "" : ", proxy " + oauth2[ "proxyAddress" ] ) );
		}

		static string StartSignInProxy()
		{
			// One proxy per process, and its environment variables are set only when it starts.
			if( signInProxy == null )
			{
				signInProxy = SignInProxy.Start();
				// The browser the interactive Google sign-in opens (through xdg-open) is the host's
				// own script playing the person at it, at the sign-in stand-in.
				Environment.SetEnvironmentVariable( "BROWSER", "sh " + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Mail", "browser.sh" ) );
				Environment.SetEnvironmentVariable( "MAIL_SIGN_IN_PROXY", signInProxy.Address );
				Environment.SetEnvironmentVariable( "MAIL_SIGN_IN_CERTIFICATE", signInProxy.CertificateFile );
				AppDomain.CurrentDomain.ProcessExit += ( s, e ) => signInProxy?.Dispose();
			}
			return signInProxy.Address;
		}

		/// <summary>An app token cache in MSAL's V3 format, as the client credentials sign-in leaves it.</summary>
		static byte[] MsalAppCache( string accessToken )
		{
			// The access token is valid one hour from now, with times as strings of Unix seconds.
			// The entry key is the lower-cased join of environment, client, tenant and target, so
			// it must change with any of them.
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), expires = now + 3600;
			const string target = "https://graph.microsoft.com/.default";
			var item = new JObject
			{
				[ "home_account_id" ] = "", [ "environment" ] = "login.microsoftonline.com", [ "client_id" ] = AppClientId, [ "secret" ] = accessToken,
				[ "credential_type" ] = "AccessToken", [ "realm" ] = AppTenant, [ "target" ] = target, [ "cached_at" ] = now.ToString(),
				[ "expires_on" ] = expires.ToString(), [ "extended_expires_on" ] = expires.ToString(), [ "token_type" ] = "Bearer"
			};
			var cache = new JObject
			{
				[ "AccessToken" ] = new JObject { [ $"-login.microsoftonline.com-accesstoken-{AppClientId}-{AppTenant}-{target}".ToLowerInvariant() ] = item },
				[ "RefreshToken" ] = new JObject(), [ "IdToken" ] = new JObject(), [ "Account" ] = new JObject(), [ "AppMetadata" ] = new JObject()
			};
			return Encoding.UTF8.GetBytes( cache.ToString( Formatting.None ) );
		}

		static string Random()
		{
			// 18 bytes make 24 Base64 characters with no padding. + and / become - and _ for the
			// URL-safe alphabet.
			var bytes = new byte[ 18 ];
			using( var rng = RandomNumberGenerator.Create() )
				rng.GetBytes( bytes );
			return Convert.ToBase64String( bytes ).Replace( '+', '-' ).Replace( '/', '_' );
		}

		static string Mask( string value ) => string.IsNullOrEmpty( value ) ? "<none>" : value.Substring( 0, Math.Min( 6, value.Length ) ) + "****";

		[Verb( "mail-auth", "silent|interactive: signs in through the authentication factory with the mail source JSON" )]
		static void Authenticate( string[] args )
		{
			var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			Console.WriteLine( "authenticator: " + auth.GetType().Name );
			auth.Init( Configuration );
			// json goes by reference, so what the sign-in writes back (status, user, token cache)
			// is kept for mail-open and the verbs after it.
			token = args.Length > 0 && args[ 0 ] == "interactive" ? auth.AuthenticateInterActive( ref json ) : auth.AuthenticateSilent( ref json );
			var oauth2 = JObject.Parse( json )[ "mailSourceOauth2" ];
			Console.WriteLine( $"status {oauth2[ "status" ]}, user \"{oauth2[ "userInfo" ]}\", token {Mask( token )}" + ( signInProxy == null ? "" : $", {signInProxy.TokenRequests} token requests at the sign-in services so far" ) );
		}

		[Verb( "mail-open", "creates the mail source from its JSON through the factory and opens a session with the token" )]
		static void Open( string[] args )
		{
			// Any earlier session is closed before it is replaced.
			source?.CloseSession();
			source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
			source.Init( Configuration );
			source.OpenSession( token );
			source.IsLoggedIn( out var loggedIn );
			Console.WriteLine( source.GetType().Name + ( loggedIn ? ": session open" : ": not logged in" ) );
		}

		[Verb( "mail-folders", "lists the folders of the mailbox" )]
		static void Folders( string[] args )
		{
			source.ListFolders( out var folders );
			Console.WriteLine( "folders: " + folders );
		}

		[Verb( "mail-select", "FOLDER: selects a folder" )]
		static void Select( string[] args )
		{
			source.SelectFolder( args[ 0 ], out var count );
			Console.WriteLine( $"{args[ 0 ]}: {count} messages" );
		}

		[Verb( "mail-ids", "lists the ids of the messages in the selected folder (numbered from 1 for the other verbs)" )]
		static void Ids( string[] args )
		{
			source.GetMessageUIDs( out var uids );
			// An empty list gives no ids, where splitting it would give one empty id.
			ids = uids.Length == 0 ? new string[ 0 ] : uids.Split( ',' );
			for( int i = 0; i < ids.Length; i++ )
				Console.WriteLine( $"  {i + 1}: {ids[ i ]}" );
		}

		/// <summary>
		/// A number from 1 to the count from the last mail-ids picks that id; anything else is
		/// taken as an id itself. With two ids, "2" picks the second and "7" stays "7".
		/// </summary>
		static string Id( string arg ) => int.TryParse( arg, out var n ) && n >= 1 && n <= ids.Length ? ids[ n - 1 ] : arg;

		[Verb( "mail-download", "N: downloads message N as .eml and shows its headers" )]
		static void Download( string[] args )
		{
			source.DownloadMessage( "host", Id( args[ 0 ] ), out var succeeded, out var file, out var flags, out var date );
			var message = MimeMessage.Load( file );
			Console.WriteLine( $"downloaded: {succeeded}, {new FileInfo( file ).Length} bytes, subject \"{message.Subject}\", from {message.From}, attachments {message.Attachments.Count()}, flags \"{flags}\", server date \"{date}\"" );
			File.Delete( file );
		}

		[Verb( "mail-mark", "N MARK: marks message N imported into the vault MARK" )]
		static void Mark( string[] args )
		{
			source.MarkMessageImported( Id( args[ 0 ] ), args[ 1 ] );
			Console.WriteLine( "marked" );
		}

		[Verb( "mail-imported", "N MARK: tells whether message N is marked imported into MARK" )]
		static void Imported( string[] args )
		{
			source.IsMessageImported( Id( args[ 0 ] ), args[ 1 ], out var imported );
			Console.WriteLine( "imported: " + imported );
		}

		[Verb( "mail-strip", "N: removes the attachments of message N on the server" )]
		static void Strip( string[] args )
		{
			source.RemoveAttachments( Id( args[ 0 ] ) );
			Console.WriteLine( "attachments removed" );
		}

		[Verb( "mail-delete", "N: deletes message N on the server" )]
		static void Delete( string[] args )
		{
			source.DeleteMessage( Id( args[ 0 ] ) );
			Console.WriteLine( "deleted" );
		}

		[Verb( "mail-send", "TO SUBJECT BODY: sends a mail from the mailbox" )]
		static void Send( string[] args )
		{
			source.SendMail( args[ 0 ], "", "", args[ 1 ], args[ 2 ] );
			// The recipient may be written as "Name <address>", so the part after the last '<' is
			// looked up. An address with no mailbox adds nothing to the output.
			var mailbox = ExchangeOnline.Find( args[ 0 ].Split( '<' ).Last().TrimEnd( '>' ) );
			Console.WriteLine( "sent" + ( mailbox == null ? "" : $"; {mailbox.User} has {mailbox.MessagesIn( "Inbox" ).Count} in Inbox, the last \"{mailbox.MessagesIn( "Inbox" ).Last().Mime.Subject}\"" ) );
		}

		[Verb( "mail-later", "MINUTES: lets MINUTES pass on the session's token clock (the plug-in renews tokens after 50)" )]
		static void Later( string[] args )
		{
			// Moves the session's private token time back by MINUTES. With renewal past 50
			// minutes, mail-later 55 makes the next call renew.
			var field = source.GetType().GetField( "tokenTimestamp", BindingFlags.NonPublic | BindingFlags.Instance );
			field.SetValue( source, ( (DateTime)field.GetValue( source ) ).AddMinutes( -int.Parse( args[ 0 ] ) ) );
			Console.WriteLine( "token age: " + (int)( DateTime.Now - (DateTime)field.GetValue( source ) ).TotalMinutes + " minutes" );
		}

		[Verb( "mail-close", "closes the session" )]
		static void Close( string[] args )
		{
			source?.CloseSession();
			source?.IsLoggedIn( out var loggedIn );
			Console.WriteLine( "session closed" );
		}

		[Verb( "mail-extract", "FILE: extracts the e-mail fields of a .eml, .emlx or .msg file (a name in samples/ or a path)" )]
		static void Extract( string[] args )
		{
			// An existing path wins over a name in samples/.
			var path = File.Exists( args[ 0 ] ) ? args[ 0 ] : Path.Combine( Samples, args[ 0 ] );
			var info = new CoFileInformationExtractor().ExtractFromFile( path );
			if( info == null )
			{
				Console.WriteLine( "not an e-mail file" );
				return;
			}
			foreach( var field in info.Fields )
			{
				var value = info.GetValueOfField( field );
				Console.WriteLine( $"  {field,-12} {( value is string[] list ? string.Join( "; ", list ) : value is DateTime d ? d.ToString( "yyyy-MM-dd HH:mm:ss" ) + " UTC" : value )}" );
			}
		}

		[Verb( "mail-log", "MODULE [VERBOSITY]: sets the native log settings of MODULE, logs one message per level through the NLog target and shows what the log writer wrote" )]
		static void Log( string[] args )
		{
			if( args.Length > 1 )
				MFNativeHelpers.LogWriter.ChangeSettings( args[ 0 ], true, uint.Parse( args[ 1 ] ) );
			var file = Path.Combine( MFNativeHelpers.LogWriter.LogDirectory, args[ 0 ] + ".log" );
			// Lines already in the file are counted, so only the lines of these six messages show,
			// as many as the verbosity lets through.
			var before = File.Exists( file ) ? File.ReadAllLines( file ).Length : 0;
			using( var logger = NLogLoggers.CreateLogwLogger( args[ 0 ], "host" ) )
			{
				logger.Fatal( "fatal message" );
				logger.Error( "error message" );
				logger.Warn( "warning message" );
				logger.Info( "information message" );
				logger.Debug( "debug message" );
				logger.Trace( "trace message" );
			}
			var lines = File.Exists( file ) ? File.ReadAllLines( file ).Skip( before ).ToArray() : new string[ 0 ];
			Console.WriteLine( $"{lines.Length} of 6 messages written:" );
			// Fields are tab-separated: the third is the verbosity and the fifth is the message,
			// cut at its first '('.
			foreach( var line in lines.Select( l => l.Split( '\t' ) ) )
				Console.WriteLine( $"  verbosity {line[ 2 ],-3} {line[ 4 ].Split( '(' )[ 0 ].Trim()}" );
		}
	}
}
