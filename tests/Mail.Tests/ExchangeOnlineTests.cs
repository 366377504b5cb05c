using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CyviRel.ExternalMailSources;
using CyviRel.ExternalMailSources.Components;
using GraphMailStandIn;
using MimeKit;
using Newtonsoft.Json.Linq;
using SignInStandIn;
using Xunit;

namespace Mail.Tests
{
	[Collection( "exchange" )]
	public class ExchangeOnlineTests
	{
		const string ClientId = "6731de76-14a6-49ae-97bc-6eba6914391e";
		const string TenantId = "contoso.onmicrosoft.com";
		readonly string user = "user" + Guid.NewGuid().ToString( "N" ).Substring( 0, 8 ) + "@contoso.com";
		readonly Mailbox mailbox;

		public ExchangeOnlineTests()
		{
			mailbox = ExchangeOnline.AddMailbox( user );
		}

		static MimeMessage Mail( string subject, bool withAttachment = false )
		{
			var m = new MimeMessage { Subject = subject };
			m.From.Add( new MailboxAddress( "Ann", "ann@example.org" ) );
			m.To.Add( new MailboxAddress( "", "user@contoso.com" ) );
			var body = new BodyBuilder { TextBody = "Hello " + subject };
			if( withAttachment )
				body.Attachments.Add( "invoice.pdf", new byte[ 2048 ] );
			m.Body = body.ToMessageBody();
			return m;
		}

		/// <summary>As the importer does: authenticate silently, then create the source and open it with the token.</summary>
		IExternalMailSource Open( string folder, out string token )
		{
			var json = MailSourceJson.Exchange( user + "/" + folder, ClientId, TenantId, MailSourceJson.MsalAppCache( ClientId, TenantId, "token-" + user, TimeSpan.FromHours( 1 ) ) );
			var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			token = auth.AuthenticateSilent( ref json );
			var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
			source.OpenSession( token );
			return source;
		}

		[Fact]
		public void ImportsFromExchangeOnlineWithAnAppOnlyTokenFromTheCache()
		{
			var first = mailbox.Deliver( "Inbox", Mail( "first", withAttachment: true ), DateTimeOffset.UtcNow.AddMinutes( -5 ) );
			var second = mailbox.Deliver( "Inbox", Mail( "second" ) );

			var json = MailSourceJson.Exchange( user + "/Inbox", ClientId, TenantId, MailSourceJson.MsalAppCache( ClientId, TenantId, "token-" + user, TimeSpan.FromHours( 1 ) ) );
			var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
			var token = auth.AuthenticateSilent( ref json );
			Assert.Equal( "token-" + user, token );
			Assert.Equal( 2, (int)JObject.Parse( json )[ "mailSourceOauth2" ][ "status" ] );

			var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
			source.OpenSession( token );
			source.ListFolders( out var folders );
			Assert.Equal( mailbox.Folders.Select( f => f.Id ), folders.Split( ',' ) );
			source.SelectFolder( user + "/Inbox", out var count );
			Assert.Equal( 2, count );
			source.GetMessageUIDs( out var uids );
			Assert.Equal( new[] { first.Id, second.Id }, uids.Split( ',' ) );

			source.DownloadMessage( "test", first.Id, out var succeeded, out var file, out _, out _ );
			Assert.True( succeeded );
			Assert.Equal( "first", MimeMessage.Load( file ).Subject );
			File.Delete( file );

			source.IsMessageImported( first.Id, "{vault-1}", out var imported );
			Assert.False( imported );
			source.MarkMessageImported( first.Id, "{vault-1}" );
			source.MarkMessageImported( first.Id, "{vault-2}" );
			source.IsMessageImported( first.Id, "{vault-1}", out imported );
			Assert.True( imported );
			source.IsMessageImported( first.Id, "{vault-2}", out imported );
			Assert.True( imported );
			source.IsMessageImported( second.Id, "{vault-1}", out imported );
			Assert.False( imported );

			source.RemoveAttachments( first.Id );
			Assert.Empty( first.Mime.Attachments );
			Assert.Equal( "Hello first", first.Mime.TextBody.Trim() );

			source.DeleteMessage( second.Id );
			Assert.Equal( new[] { first.Id }, mailbox.MessagesIn( "Inbox" ).Select( m => m.Id ) );

			var colleague = ExchangeOnline.AddMailbox( "colleague" + Guid.NewGuid().ToString( "N" ) + "@contoso.com" );
			source.SendMail( "Colleague <" + colleague.User + ">", "", "", "Report", "<p>Done</p>" );
			var sent = colleague.MessagesIn( "Inbox" ).Single().Mime;
			Assert.Equal( "Report", sent.Subject );
			Assert.Equal( user, sent.From.Mailboxes.Single().Address );
			Assert.Empty( mailbox.MessagesIn( "Sent Items" ) );
		}

		[Fact]
		public void SignsInWithTheAppCredentialsAtTheSignInServiceBehindTheProxyAndKeepsTheTokenInTheCache()
		{
			var message = mailbox.Deliver( "Inbox", Mail( "through the proxy" ) );
			ExchangeOnline.AddApplication( TenantId, ClientId, "secret-value" );
			using( var proxy = SignInProxy.Start() )
			{
				var json = MailSourceJson.Exchange( user + "/Inbox", ClientId, TenantId, null, proxy.Address );
				var auth = ( (IExternalMailSourceAuthFactoryJson)new ExternalMailSourceAuthFactory() ).CreateMailSourceAuth( json );
				var token = auth.AuthenticateSilent( ref json );
				Assert.True( ExchangeOnline.IsAppToken( token ) );
				Assert.Equal( 1, proxy.TokenRequests );
				Assert.NotEmpty( Convert.FromBase64String( (string)JObject.Parse( json )[ "mailSourceOauth2" ][ "tokenCache" ][ "base64" ] ) );

				// The next sign-in takes the token from the cache the mail source keeps.
				Assert.Equal( token, auth.AuthenticateSilent( ref json ) );
				Assert.Equal( 1, proxy.TokenRequests );

				// Graph is reached through the same proxy.
				var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
				source.OpenSession( token );
				source.SelectFolder( user + "/Inbox", out var count );
				Assert.Equal( 1, count );
				source.GetMessageUIDs( out var uids );
				Assert.Equal( message.Id, uids );
				source.DownloadMessage( "test", uids, out var succeeded, out var file, out _, out _ );
				Assert.Equal( "through the proxy", MimeMessage.Load( file ).Subject );
				File.Delete( file );

				var wrong = MailSourceJson.Exchange( user + "/Inbox", ClientId, TenantId, null, proxy.Address, "wrong-secret" );
				Assert.Equal( MailSourceError.AuthenticationFailed, Assert.Throws<MailSourceException>( () => auth.AuthenticateSilent( ref wrong ) ).ErrorType );
			}
		}

		[Fact]
		public void RenewsTheTokenAfterFiftyMinutes()
		{
			mailbox.Deliver( "Inbox", Mail( "one" ) );
			var source = Open( "Inbox", out var token );
			var stamp = typeof( ExternalMailSourceOffice365Online ).GetField( "tokenTimestamp", BindingFlags.NonPublic | BindingFlags.Instance );
			var client = typeof( ExternalMailSourceOffice365Online ).GetField( "graphClient", BindingFlags.NonPublic | BindingFlags.Instance );
			var before = client.GetValue( source );
			stamp.SetValue( source, DateTime.Now.AddMinutes( -49 ) );
			source.DeleteMessage( mailbox.Deliver( "Inbox", Mail( "two" ) ).Id );
			Assert.Same( before, client.GetValue( source ) );

			stamp.SetValue( source, DateTime.Now.AddMinutes( -51 ) );
			var id = mailbox.Deliver( "Inbox", Mail( "three" ) ).Id;
			source.DeleteMessage( id );
			Assert.NotSame( before, client.GetValue( source ) );
			Assert.True( DateTime.Now - (DateTime)stamp.GetValue( source ) < TimeSpan.FromMinutes( 1 ) );
			Assert.DoesNotContain( id, mailbox.MessagesIn( "Inbox" ).Select( m => m.Id ) );
		}

		[Fact]
		public void FoldersAndMessagesAreReadAcrossPagesAndTheInboxIsFoundByItsSystemName()
		{
			ExchangeOnline.PageSize = 2;
			try
			{
				var inbox = mailbox.Folder( "Inbox" );
				inbox.DisplayName = "Posteingang";
				mailbox.AddFolder( "Posteingang", "Projects" );
				mailbox.AddFolder( "Posteingang/Projects", "Alpha" );
				var ids = Enumerable.Range( 0, 5 ).Select( i => mailbox.Deliver( "Posteingang/Projects/Alpha", Mail( "m" + i ), DateTimeOffset.UtcNow.AddMinutes( i - 10 ) ).Id ).ToList();

				var source = Open( "inbox/Projects/Alpha", out _ );
				source.ListFolders( out var folders );
				Assert.Equal( 6, folders.Split( ',' ).Length );
				source.SelectFolder( user + "/inbox/projects/alpha", out var count );
				Assert.Equal( 5, count );
				source.GetMessageUIDs( out var uids );
				Assert.Equal( ids, uids.Split( ',' ) );

				var error = Assert.Throws<MailSourceException>( () => source.SelectFolder( user + "/Inbox/Missing", out _ ) );
				Assert.Equal( MailSourceError.SelectFolder, error.ErrorType );
			}
			finally
			{
				ExchangeOnline.PageSize = 10;
			}
		}

		[Fact]
		public void A8BitMessageInALatin1CharsetIsSavedUnchanged()
		{
			var mail = new MimeMessage { Subject = "latin" };
			mail.From.Add( new MailboxAddress( "Ann", "ann@example.org" ) );
			var text = new TextPart( "plain" ) { ContentTransferEncoding = ContentEncoding.EightBit };
			text.SetText( "iso-8859-1", "Grüße aus Köln" );
			mail.Body = text;
			var message = mailbox.Deliver( "Inbox", mail );

			var source = Open( "Inbox", out _ );
			source.DownloadMessage( "test", message.Id, out var succeeded, out var file, out _, out _ );
			Assert.True( succeeded );
			Assert.Equal( "Grüße aus Köln", MimeMessage.Load( file ).TextBody.Trim() );
			File.Delete( file );
		}

		[Fact]
		public void AMissingMessageIsReportedAsNotFound()
		{
			var source = Open( "Inbox", out _ );
			var error = Assert.Throws<MailSourceException>( () => source.DownloadMessage( "test", "AAMkmsg999999", out _, out _, out _, out _ ) );
			Assert.Contains( "Message not found", error.Message );
		}

		[Fact]
		public void CallsFailAsTheCodeSaysWithoutASessionOrWithAWrongToken()
		{
			var json = MailSourceJson.Exchange( user + "/Inbox", ClientId, TenantId, null );
			var source = ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( json );
			Assert.Equal( MailSourceError.NoSession, Assert.Throws<MailSourceException>( () => source.ListFolders( out _ ) ).ErrorType );
			Assert.Equal( MailSourceError.NoSession, Assert.Throws<MailSourceException>( () => source.GetMessageUIDs( out _ ) ).ErrorType );

			source.OpenSession( "" );
			Assert.Equal( MailSourceError.ListFolders, Assert.Throws<MailSourceException>( () => source.ListFolders( out _ ) ).ErrorType );
			source.CloseSession();
			source.IsLoggedIn( out var loggedIn );
			Assert.False( loggedIn );

			var noUser = MailSourceJson.Exchange( "Inbox", ClientId, TenantId, null );
			Assert.Equal( MailSourceError.Generic, Assert.Throws<MailSourceException>( () => ( (IExternalMailSourceFactoryJson)new ExternalMailSourceFactory() ).CreateMailSource( noUser ) ).ErrorType );
			Assert.Throws<NotSupportedException>( () => source.UploadMessage( "a.eml", "Inbox", "", "", "1" ) );
		}
	}
}
