// Stand-in for Exchange Online behind Microsoft Graph: in-memory mailboxes (folders, messages kept
// as MIME, open extensions, attachments) served as Graph REST calls by an HttpMessageHandler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using MimeKit;
using MimeKit.Utils;

namespace GraphMailStandIn
{
	public class StoredMessage
	{
		public string Id { get; internal set; }
		public string FolderId { get; internal set; }
		public DateTimeOffset Received { get; internal set; }
		public MimeMessage Mime { get; internal set; }
		public Dictionary<string, string> Extensions { get; } = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
	}

	public class Mailbox
	{
		public readonly List<MailFolder> Folders = new List<MailFolder>();
		internal readonly Dictionary<string, string> WellKnownFolders = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
		internal readonly List<StoredMessage> Messages = new List<StoredMessage>();

		public string User { get; internal set; }

		/// <summary>The folder at a path of display names such as "Inbox/Projects".</summary>
		public MailFolder Folder( string path )
		{
			MailFolder folder = null;
			foreach( var name in path.Split( '/' ) )
			{
				folder = Folders.FirstOrDefault( f => f.ParentFolderId == folder?.Id && string.Equals( f.DisplayName, name, StringComparison.OrdinalIgnoreCase ) );
				if( folder == null )
					return null;
			}
			return folder;
		}

		public MailFolder AddFolder( string parentPath, string name )
		{
			lock( this )
			{
				var folder = new MailFolder { Id = ExchangeOnline.NewId( "folder" ), DisplayName = name, ParentFolderId = parentPath == null ? null : Folder( parentPath ).Id };
				Folders.Add( folder );
				return folder;
			}
		}

		public StoredMessage Deliver( string folderPath, MimeMessage message, DateTimeOffset? received = null )
		{
			lock( this )
			{
				var stored = new StoredMessage { Id = ExchangeOnline.NewId( "msg" ), FolderId = Folder( folderPath ).Id, Received = received ?? DateTimeOffset.UtcNow, Mime = message };
				Messages.Add( stored );
				return stored;
			}
		}

		public IList<StoredMessage> MessagesIn( string folderPath )
		{
			lock( this )
			{
				var id = Folder( folderPath )?.Id;
				return Messages.Where( m => m.FolderId == id ).OrderBy( m => m.Received ).ToList();
			}
		}
	}

	/// <summary>The tenant's mailboxes, and who may call: a bearer token the validator accepts.</summary>
	public static class ExchangeOnline
	{
		private static readonly Dictionary<string, Mailbox> Mailboxes = new Dictionary<string, Mailbox>( StringComparer.OrdinalIgnoreCase );
		private static int lastId;

		/// <summary>Decides whether a bearer token is valid; by default any non-empty token is.</summary>
		public static Func<string, bool> TokenValidator { get; set; } = token => !string.IsNullOrEmpty( token );

		public static int PageSize { get; set; } = 10;

		internal static string NewId( string kind ) => $"AAMk{kind}{Interlocked.Increment( ref lastId ):D6}";

		private static readonly Dictionary<string, string> Applications = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
		private static readonly Dictionary<string, DateTime> AppTokens = new Dictionary<string, DateTime>();

		/// <summary>Registers an application of a tenant with its client secret, for the client credentials grant.</summary>
		public static void AddApplication( string tenant, string clientId, string clientSecret )
		{
			lock( Applications )
				Applications[ tenant + "|" + clientId ] = clientSecret;
		}

		/// <summary>An access token (valid for an hour) for a registered application and its secret, else null.</summary>
		public static string IssueAppToken( string tenant, string clientId, string clientSecret )
		{
			lock( Applications )
			{
				if( !Applications.TryGetValue( tenant + "|" + clientId, out var secret ) || secret != clientSecret )
					return null;
				var token = "eyJ0eXAiOiJKV1QifQ." + NewId( "app" ) + "." + Guid.NewGuid().ToString( "N" );
				AppTokens[ token ] = DateTime.UtcNow.AddHours( 1 );
				return token;
			}
		}

		/// <summary>True for an application token issued here that has not expired.</summary>
		public static bool IsAppToken( string token )
		{
			lock( Applications )
				return token != null && AppTokens.TryGetValue( token, out var expires ) && expires > DateTime.UtcNow;
		}

		/// <summary>Creates (or empties) the mailbox of a user, with the well-known folders.</summary>
		public static Mailbox AddMailbox( string user )
		{
			var mailbox = new Mailbox { User = user };
			foreach( var name in new[] { "Inbox", "Drafts", "Sent Items", "Deleted Items" } )
				mailbox.WellKnownFolders[ name.Replace( " ", "" ) ] = mailbox.AddFolder( null, name ).Id;
			lock( Mailboxes )
				Mailboxes[ user ] = mailbox;
			return mailbox;
		}

		public static Mailbox Find( string user )
		{
			lock( Mailboxes )
				return Mailboxes.TryGetValue( user, out var m ) ? m : null;
		}
	}

	/// <summary>Serves the Graph REST calls of the mail-source plug-in from the in-memory mailboxes.</summary>
	public class ExchangeOnlineHandler : HttpMessageHandler
	{
		[ThreadStatic]
		private static string currentUrl;

		protected override async Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			var auth = request.Headers.Authorization;
			if( auth == null || !string.Equals( auth.Scheme, "bearer", StringComparison.OrdinalIgnoreCase ) || !ExchangeOnline.TokenValidator( auth.Parameter ) )
				return Error( HttpStatusCode.Unauthorized, "InvalidAuthenticationToken" );
			var body = request.Content == null ? null : await request.Content.ReadAsStringAsync().ConfigureAwait( false );
			var path = request.RequestUri.AbsolutePath;
			var marker = path.IndexOf( "/users/", StringComparison.Ordinal );
			if( marker < 0 )
				return Error( HttpStatusCode.BadRequest, "BadRequest" );
			var segments = path.Substring( marker + 7 ).Split( '/' ).Select( Uri.UnescapeDataString ).ToArray();
			var query = ParseQuery( request.RequestUri.Query );
			var mailbox = ExchangeOnline.Find( segments[ 0 ] );
			if( mailbox == null )
				return Error( HttpStatusCode.NotFound, "ErrorInvalidUser" );
			currentUrl = request.RequestUri.GetLeftPart( UriPartial.Path );
			lock( mailbox )
				return Serve( mailbox, request.Method, segments.Skip( 1 ).ToArray(), query, body );
		}

		private static HttpResponseMessage Serve( Mailbox mailbox, HttpMethod method, string[] s, Dictionary<string, string> query, string body )
		{
			if( s.Length == 1 && s[ 0 ] == "sendMail" && method == HttpMethod.Post )
				return SendMail( mailbox, body );
			if( s.Length >= 1 && s[ 0 ] == "mailFolders" )
			{
				if( s.Length == 1 )
					return Page( mailbox.Folders.Where( f => f.ParentFolderId == null ).Select( f => FolderJson( mailbox, f ) ), query, "id" );
				var folder = FindFolder( mailbox, s[ 1 ] );
				if( folder == null )
					return Error( HttpStatusCode.NotFound, "ErrorItemNotFound" );
				if( s.Length == 2 )
					return Json( FolderJson( mailbox, folder ) );
				if( s.Length == 3 && s[ 2 ] == "childFolders" )
					return Page( mailbox.Folders.Where( f => f.ParentFolderId == folder.Id ).Select( f => FolderJson( mailbox, f ) ), query, "id" );
				if( s.Length == 3 && s[ 2 ] == "messages" )
				{
					var messages = mailbox.Messages.Where( m => m.FolderId == folder.Id ).OrderBy( m => m.Received ).Select( m => MessageJson( m ) );
					return Page( messages, query, "id" );
				}
			}
			if( s.Length >= 2 && s[ 0 ] == "messages" )
			{
				var message = mailbox.Messages.FirstOrDefault( m => m.Id == s[ 1 ] );
				if( message == null )
					return Error( HttpStatusCode.NotFound, "ErrorItemNotFound" );
				if( s.Length == 2 && method == HttpMethod.Delete )
				{
					mailbox.Messages.Remove( message );
					return new HttpResponseMessage( HttpStatusCode.NoContent );
				}
				if( s.Length == 2 )
					return Json( MessageJson( message ) );
				if( s.Length == 3 && s[ 2 ] == "$value" )
				{
					var mime = new MemoryStream();
					message.Mime.WriteTo( mime );
					return new HttpResponseMessage( HttpStatusCode.OK ) { Content = new ByteArrayContent( mime.ToArray() ) };
				}
				if( s[ 2 ] == "extensions" )
					return Extensions( message, method, s, body );
				if( s[ 2 ] == "attachments" )
					return Attachments( message, method, s, query );
			}
			return Error( HttpStatusCode.BadRequest, "BadRequest" );
		}

		private static HttpResponseMessage Extensions( StoredMessage message, HttpMethod method, string[] s, string body )
		{
			if( s.Length == 3 && method == HttpMethod.Post )
			{
				var extension = JsonSerializer.Deserialize<OpenTypeExtension>( body );
				extension.Id = extension.ExtensionName;
				message.Extensions[ extension.ExtensionName ] = JsonSerializer.Serialize( extension );
				return Json( message.Extensions[ extension.ExtensionName ], HttpStatusCode.Created );
			}
			if( s.Length == 4 && method == HttpMethod.Get )
				return message.Extensions.TryGetValue( s[ 3 ], out var json ) ? Json( json ) : Error( HttpStatusCode.NotFound, "ErrorItemNotFound" );
			return Error( HttpStatusCode.BadRequest, "BadRequest" );
		}

		/// <summary>The attachments of a message are its MIME attachments; their ids are their positions when first listed.</summary>
		private static HttpResponseMessage Attachments( StoredMessage message, HttpMethod method, string[] s, Dictionary<string, string> query )
		{
			var parts = message.Mime.Attachments.ToList();
			string IdOf( MimeEntity part ) => message.Id + "-att-" + ( part.ContentId ?? ( part.ContentId = MimeUtils.GenerateMessageId() ) );
			if( s.Length == 3 && method == HttpMethod.Get )
				return Page( parts.Select( p => new Dictionary<string, object> { { "id", IdOf( p ) }, { "name", ( p as MimePart )?.FileName } } ), query, "id" );
			if( s.Length == 4 && method == HttpMethod.Delete )
			{
				var part = parts.FirstOrDefault( p => IdOf( p ) == s[ 3 ] );
				if( part == null )
					return Error( HttpStatusCode.NotFound, "ErrorItemNotFound" );
				Remove( message.Mime.Body, part );
				return new HttpResponseMessage( HttpStatusCode.NoContent );
			}
			return Error( HttpStatusCode.BadRequest, "BadRequest" );
		}

		private static bool Remove( MimeEntity entity, MimeEntity part )
		{
			if( entity is Multipart multipart )
			{
				if( multipart.Remove( part ) )
					return true;
				return multipart.Any( child => Remove( child, part ) );
			}
			return false;
		}

		/// <summary>Delivers to the recipients that have a mailbox here; a copy goes to the sender's Sent Items when asked.</summary>
		private static HttpResponseMessage SendMail( Mailbox sender, string body )
		{
			using( var document = JsonDocument.Parse( body ) )
			{
				var m = JsonSerializer.Deserialize<Message>( document.RootElement.GetProperty( "message" ).GetRawText() );
				var save = document.RootElement.TryGetProperty( "saveToSentItems", out var s ) && s.ValueKind == JsonValueKind.True;
				var mime = new MimeMessage { Subject = m.Subject ?? "" };
				mime.From.Add( new MailboxAddress( "", m.Sender?.EmailAddress?.Address ?? sender.User ) );
				void Add( InternetAddressList list, IEnumerable<Recipient> recipients )
				{
					foreach( var r in recipients ?? Enumerable.Empty<Recipient>() )
						list.Add( new MailboxAddress( r.EmailAddress.Name ?? "", r.EmailAddress.Address ) );
				}
				Add( mime.To, m.ToRecipients );
				Add( mime.Cc, m.CcRecipients );
				Add( mime.Bcc, m.BccRecipients );
				if( mime.To.Count + mime.Cc.Count + mime.Bcc.Count == 0 )
					return Error( HttpStatusCode.BadRequest, "ErrorInvalidRecipients" );
				mime.Body = new TextPart( m.Body?.ContentType == BodyType.Html ? "html" : "plain" ) { Text = m.Body?.Content ?? "" };
				foreach( var address in mime.To.Mailboxes.Concat( mime.Cc.Mailboxes ).Concat( mime.Bcc.Mailboxes ) )
				{
					var target = address.Address == sender.User ? sender : ExchangeOnline.Find( address.Address );
					target?.Messages.Add( new StoredMessage { Id = ExchangeOnline.NewId( "msg" ), FolderId = target.WellKnownFolders[ "Inbox" ], Received = DateTimeOffset.UtcNow, Mime = mime } );
				}
				if( save )
					sender.Messages.Add( new StoredMessage { Id = ExchangeOnline.NewId( "msg" ), FolderId = sender.WellKnownFolders[ "SentItems" ], Received = DateTimeOffset.UtcNow, Mime = mime } );
				return new HttpResponseMessage( HttpStatusCode.Accepted );
			}
		}

		/// <summary>A folder by id or by its well-known name (inbox, sentitems, drafts, deleteditems), whatever it is called.</summary>
		private static MailFolder FindFolder( Mailbox mailbox, string idOrWellKnownName )
		{
			var id = mailbox.WellKnownFolders.TryGetValue( idOrWellKnownName, out var wellKnown ) ? wellKnown : idOrWellKnownName;
			return mailbox.Folders.FirstOrDefault( f => f.Id == id );
		}

		private static object FolderJson( Mailbox mailbox, MailFolder f )
		{
			return new Dictionary<string, object>
			{
				{ "id", f.Id }, { "displayName", f.DisplayName }, { "parentFolderId", f.ParentFolderId },
				{ "childFolderCount", mailbox.Folders.Count( c => c.ParentFolderId == f.Id ) },
				{ "totalItemCount", mailbox.Messages.Count( m => m.FolderId == f.Id ) }
			};
		}

		private static Dictionary<string, object> MessageJson( StoredMessage m )
		{
			return new Dictionary<string, object>
			{
				{ "id", m.Id }, { "subject", m.Mime.Subject }, { "receivedDateTime", m.Received.ToString( "o" ) },
				{ "hasAttachments", m.Mime.Attachments.Any() }
			};
		}

		/// <summary>One page of a collection ($skip, $top, $select as asked), with a next link when more remain.</summary>
		private static HttpResponseMessage Page( IEnumerable<object> items, Dictionary<string, string> query, string always )
		{
			var all = items.ToList();
			var skip = query.TryGetValue( "$skip", out var sk ) ? int.Parse( sk ) : 0;
			var top = query.TryGetValue( "$top", out var tp ) ? int.Parse( tp ) : ExchangeOnline.PageSize;
			var page = all.Skip( skip ).Take( top ).ToList();
			if( query.TryGetValue( "$select", out var select ) )
			{
				var names = new HashSet<string>( select.Split( ',' ).Concat( new[] { always } ), StringComparer.OrdinalIgnoreCase );
				page = page.Select( i => (object)( (Dictionary<string, object>)i ).Where( kv => names.Contains( kv.Key ) ).ToDictionary( kv => kv.Key, kv => kv.Value ) ).ToList();
			}
			var result = new Dictionary<string, object> { { "value", page } };
			if( skip + top < all.Count )
			{
				var rest = query.Where( kv => kv.Key != "$skip" && kv.Key != "$top" ).Select( kv => kv.Key + "=" + Uri.EscapeDataString( kv.Value ) );
				result[ "@odata.nextLink" ] = currentUrl + "?" + string.Join( "&", rest.Concat( new[] { "$skip=" + ( skip + top ), "$top=" + top } ) );
			}
			return Json( JsonSerializer.Serialize( result ) );
		}

		private static Dictionary<string, string> ParseQuery( string query )
		{
			return query.TrimStart( '?' ).Split( new[] { '&' }, StringSplitOptions.RemoveEmptyEntries )
				.Select( p => p.Split( new[] { '=' }, 2 ) )
				.ToDictionary( p => Uri.UnescapeDataString( p[ 0 ] ), p => p.Length > 1 ? Uri.UnescapeDataString( p[ 1 ] ) : "" );
		}

		private static HttpResponseMessage Json( object value, HttpStatusCode status = HttpStatusCode.OK )
		{
			var text = value as string ?? JsonSerializer.Serialize( value );
			return new HttpResponseMessage( status ) { Content = new StringContent( text, Encoding.UTF8, "application/json" ) };
		}

		private static HttpResponseMessage Error( HttpStatusCode status, string code )
		{
			return Json( new Dictionary<string, object> { { "error", new Dictionary<string, string> { { "code", code }, { "message", code } } } }, status );
		}
	}
}
