// Stand-in for Exchange Online behind Microsoft Graph: in-memory mailboxes (folders, messages kept
// as MIME, open extensions, attachments, categories and single-value extended properties) and
// change-notification subscriptions, served as Graph REST calls by an HttpMessageHandler; the
// directory calls (groups and their members) go on to the in-memory directory of Directory.cs.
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
		public List<string> Categories { get; } = new List<string>();
		public Dictionary<string, string> ExtendedProperties { get; } = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );

		private byte[] conversationIndex;

		/// <summary>The Outlook conversation index: the message's Thread-Index, else a new one (6 bytes of time, the conversation GUID), as Exchange gives every message one.</summary>
		public byte[] ConversationIndex
		{
			get
			{
				if( conversationIndex == null )
				{
					try
					{
						conversationIndex = Convert.FromBase64String( Mime.Headers[ "Thread-Index" ]?.Trim() ?? "" );
					}
					catch( FormatException )
					{
					}
					if( conversationIndex == null || conversationIndex.Length < 22 )
						conversationIndex = BitConverter.GetBytes( Received.UtcTicks ).Take( 6 ).Concat( Guid.NewGuid().ToByteArray() ).ToArray();
				}
				return conversationIndex;
			}
		}

		/// <summary>The conversation of the message: the same for every message whose index has the same root (its first 22 bytes).</summary>
		public string ConversationId => "AAQk" + Convert.ToBase64String( ConversationIndex.Take( 22 ).ToArray() );
	}

	/// <summary>A change-notification subscription.</summary>
	public class StoredSubscription
	{
		public string Id { get; internal set; }
		public string Resource { get; internal set; }
		public string ChangeType { get; internal set; }
		public string NotificationUrl { get; internal set; }
		public string LifecycleNotificationUrl { get; internal set; }
		public string ClientState { get; internal set; }
		public DateTimeOffset ExpirationDateTime { get; internal set; }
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

		internal static readonly Dictionary<string, StoredSubscription> Subscriptions = new Dictionary<string, StoredSubscription>( StringComparer.OrdinalIgnoreCase );

		/// <summary>The subscription with the id, or null when there is none (it expired or was removed).</summary>
		public static StoredSubscription Subscription( string id )
		{
			lock( Subscriptions )
				return Subscriptions.TryGetValue( id, out var s ) ? s : null;
		}

		/// <summary>Ends a subscription, as Exchange does when it expires or is removed.</summary>
		public static void RemoveSubscription( string id )
		{
			lock( Subscriptions )
				Subscriptions.Remove( id );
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
			var query = ParseQuery( request.RequestUri.Query );
			var subscriptions = path.IndexOf( "/subscriptions", StringComparison.Ordinal );
			if( subscriptions >= 0 )
				return Subscriptions( request.Method, path.Substring( subscriptions + 14 ).Trim( '/' ), body );
			var marker = path.IndexOf( "/users/", StringComparison.Ordinal );
			if( marker < 0 )
				return await new HttpMessageInvoker( new AzureADDirectoryHandler() ).SendAsync( request, cancellationToken ).ConfigureAwait( false );
			var segments = path.Substring( marker + 7 ).Split( '/' ).Select( Uri.UnescapeDataString ).ToArray();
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
					return Messages( mailbox.Messages.Where( m => m.FolderId == folder.Id ), query );
				}
			}
			if( s.Length == 1 && s[ 0 ] == "messages" && method == HttpMethod.Get )
				return Messages( mailbox.Messages, query );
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
				if( s.Length == 2 && method.Method == "PATCH" )
					return Patch( message, body, query );
				if( s.Length == 2 )
					return Json( MessageJson( message, query ) );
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
				// As Graph does, an extension of a name the message already has is not created again.
				if( message.Extensions.ContainsKey( extension.ExtensionName ) )
					return Error( HttpStatusCode.Conflict, "NameAlreadyExists" );
				message.Extensions[ extension.ExtensionName ] = JsonSerializer.Serialize( extension );
				return Json( message.Extensions[ extension.ExtensionName ], HttpStatusCode.Created );
			}
			if( s.Length == 4 && method.Method == "PATCH" )
			{
				if( !message.Extensions.ContainsKey( s[ 3 ] ) )
					return Error( HttpStatusCode.NotFound, "ErrorItemNotFound" );
				var extension = JsonSerializer.Deserialize<OpenTypeExtension>( body );
				extension.Id = extension.ExtensionName = s[ 3 ];
				message.Extensions[ s[ 3 ] ] = JsonSerializer.Serialize( extension );
				return new HttpResponseMessage( HttpStatusCode.NoContent );
			}
			if( s.Length == 4 && method == HttpMethod.Get )
				return message.Extensions.TryGetValue( s[ 3 ], out var json ) ? Json( json ) : Error( HttpStatusCode.NotFound, "ErrorItemNotFound" );
			return Error( HttpStatusCode.BadRequest, "BadRequest" );
		}

		/// <summary>The attachments of a message are its MIME attachments; their ids are their positions when first listed.</summary>
		private static HttpResponseMessage Attachments( StoredMessage message, HttpMethod method, string[] s, Dictionary<string, string> query )
		{
			var parts = message.Mime.Attachments.ToList();
			string IdOf( MimeEntity part ) => AttachmentId( message, part );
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
			if( s.Length == 4 && method == HttpMethod.Get )
			{
				var file = FileAttachments( message ).FirstOrDefault( a => (string)a[ "id" ] == s[ 3 ] );
				return file == null ? Error( HttpStatusCode.NotFound, "ErrorItemNotFound" ) : Json( file );
			}
			return Error( HttpStatusCode.BadRequest, "BadRequest" );
		}

		private static string AttachmentId( StoredMessage message, MimeEntity part ) => message.Id + "-att-" + ( part.ContentId ?? ( part.ContentId = MimeUtils.GenerateMessageId() ) );

		/// <summary>The file attachments of a message (its MIME attachments that are not mails), with their decoded content, as Graph's fileAttachment.</summary>
		private static List<Dictionary<string, object>> FileAttachments( StoredMessage message )
		{
			return message.Mime.Attachments.OfType<MimePart>().Select( p =>
			{
				var content = new MemoryStream();
				p.Content.DecodeTo( content );
				return new Dictionary<string, object>
				{
					{ "@odata.type", "#microsoft.graph.fileAttachment" }, { "id", AttachmentId( message, p ) },
					{ "name", p.FileName }, { "contentType", p.ContentType.MimeType }, { "size", content.Length },
					{ "isInline", p.ContentDisposition?.Disposition == ContentDisposition.Inline }, { "contentBytes", Convert.ToBase64String( content.ToArray() ) }
				};
			} ).ToList();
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

		private static Dictionary<string, object> MessageJson( StoredMessage m, Dictionary<string, string> query = null )
		{
			object Address( MailboxAddress a ) => new Dictionary<string, object> { { "emailAddress", new Dictionary<string, string> { { "name", a.Name }, { "address", a.Address } } } };
			var json = new Dictionary<string, object>
			{
				{ "id", m.Id }, { "subject", m.Mime.Subject }, { "receivedDateTime", m.Received.ToString( "o" ) },
				{ "hasAttachments", m.Mime.Attachments.Any() }, { "internetMessageId", "<" + m.Mime.MessageId + ">" },
				{ "conversationId", m.ConversationId }, { "conversationIndex", Convert.ToBase64String( m.ConversationIndex ) },
				{ "from", m.Mime.From.Mailboxes.Select( Address ).FirstOrDefault() }, { "toRecipients", m.Mime.To.Mailboxes.Select( Address ).ToList() },
				{ "ccRecipients", m.Mime.Cc.Mailboxes.Select( Address ).ToList() }, { "bccRecipients", m.Mime.Bcc.Mailboxes.Select( Address ).ToList() },
				{ "categories", m.Categories.ToList() }
			};
			// $expand=singleValueExtendedProperties($filter=id eq '...') adds the extended properties the filter names; $expand=attachments adds the file attachments.
			var expand = query != null && query.TryGetValue( "$expand", out var e ) ? System.Text.RegularExpressions.Regex.Match( e, @"singleValueExtendedProperties\(\$filter=id eq '((?:[^']|'')*)'\)" ) : null;
			if( expand != null && expand.Success )
				json[ "singleValueExtendedProperties" ] = m.ExtendedProperties.Where( p => string.Equals( p.Key, expand.Groups[ 1 ].Value.Replace( "''", "'" ), StringComparison.OrdinalIgnoreCase ) )
					.Select( p => new Dictionary<string, string> { { "id", p.Key }, { "value", p.Value } } ).ToList();
			if( query != null && query.TryGetValue( "$expand", out var expanded ) && System.Text.RegularExpressions.Regex.IsMatch( expanded, @"(^|,)attachments\b" ) )
				json[ "attachments" ] = FileAttachments( m );
			return json;
		}

		/// <summary>The messages a $filter selects: by internet message id, or by a single-value extended property and its value.</summary>
		private static HttpResponseMessage Messages( IEnumerable<StoredMessage> messages, Dictionary<string, string> query )
		{
			if( query.TryGetValue( "$filter", out var filter ) )
			{
				var byId = System.Text.RegularExpressions.Regex.Match( filter, @"^internetMessageId eq '((?:[^']|'')*)'$" );
				var byProperty = System.Text.RegularExpressions.Regex.Match( filter, @"^singleValueExtendedProperties/Any\((\w+): \1/id eq '((?:[^']|'')*)' and \1/value eq '((?:[^']|'')*)'\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase );
				if( byId.Success )
					messages = messages.Where( m => "<" + m.Mime.MessageId + ">" == byId.Groups[ 1 ].Value.Replace( "''", "'" ) );
				else if( byProperty.Success )
					messages = messages.Where( m => m.ExtendedProperties.TryGetValue( byProperty.Groups[ 2 ].Value.Replace( "''", "'" ), out var v ) && v == byProperty.Groups[ 3 ].Value.Replace( "''", "'" ) );
				else
					return Error( HttpStatusCode.BadRequest, "ErrorInvalidUrlQueryFilter" );
			}
			return Page( messages.OrderBy( m => m.Received ).Select( m => MessageJson( m, query ) ), query, "id" );
		}

		/// <summary>Sets the categories and single-value extended properties the body names (a null value removes one); answers the message.</summary>
		private static HttpResponseMessage Patch( StoredMessage message, string body, Dictionary<string, string> query )
		{
			using( var document = JsonDocument.Parse( body ) )
			{
				if( document.RootElement.TryGetProperty( "categories", out var categories ) )
				{
					message.Categories.Clear();
					message.Categories.AddRange( categories.EnumerateArray().Select( c => c.GetString() ) );
				}
				if( document.RootElement.TryGetProperty( "singleValueExtendedProperties", out var properties ) )
				{
					foreach( var p in properties.EnumerateArray() )
					{
						var id = p.GetProperty( "id" ).GetString();
						if( p.TryGetProperty( "value", out var v ) && v.ValueKind == JsonValueKind.String )
							message.ExtendedProperties[ id ] = v.GetString();
						else
							message.ExtendedProperties.Remove( id );
					}
				}
			}
			return Json( MessageJson( message, query ) );
		}

		/// <summary>Creates (for a resource of an existing mailbox and an expiration in the future), reads, renews and deletes subscriptions.</summary>
		private static HttpResponseMessage Subscriptions( HttpMethod method, string id, string body )
		{
			lock( ExchangeOnline.Subscriptions )
			{
				if( id.Length == 0 && method == HttpMethod.Post )
				{
					using( var document = JsonDocument.Parse( body ) )
					{
						var root = document.RootElement;
						string Text( string name ) => root.TryGetProperty( name, out var v ) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
						var resource = System.Text.RegularExpressions.Regex.Match( Text( "resource" ) ?? "", @"^/?users/([^/]+)/", System.Text.RegularExpressions.RegexOptions.IgnoreCase );
						if( Text( "changeType" ) == null || Text( "notificationUrl" ) == null || !DateTimeOffset.TryParse( Text( "expirationDateTime" ), out var expires ) || expires <= DateTimeOffset.UtcNow )
							return Error( HttpStatusCode.BadRequest, "InvalidRequest" );
						if( !resource.Success || ExchangeOnline.Find( resource.Groups[ 1 ].Value ) == null )
							return Error( HttpStatusCode.NotFound, "ResourceNotFound" );
						var created = new StoredSubscription
						{
							Id = Guid.NewGuid().ToString(), Resource = Text( "resource" ), ChangeType = Text( "changeType" ), NotificationUrl = Text( "notificationUrl" ),
							LifecycleNotificationUrl = Text( "lifecycleNotificationUrl" ), ClientState = Text( "clientState" ), ExpirationDateTime = expires
						};
						ExchangeOnline.Subscriptions[ created.Id ] = created;
						return Json( SubscriptionJson( created ), HttpStatusCode.Created );
					}
				}
				if( !ExchangeOnline.Subscriptions.TryGetValue( id, out var subscription ) )
					return Error( HttpStatusCode.NotFound, "ResourceNotFound" );
				if( method == HttpMethod.Delete )
				{
					ExchangeOnline.Subscriptions.Remove( id );
					return new HttpResponseMessage( HttpStatusCode.NoContent );
				}
				if( method.Method == "PATCH" )
				{
					using( var document = JsonDocument.Parse( body ) )
					{
						if( !DateTimeOffset.TryParse( document.RootElement.GetProperty( "expirationDateTime" ).GetString(), out var expires ) || expires <= DateTimeOffset.UtcNow )
							return Error( HttpStatusCode.BadRequest, "InvalidRequest" );
						subscription.ExpirationDateTime = expires;
					}
				}
				return Json( SubscriptionJson( subscription ) );
			}
		}

		private static Dictionary<string, object> SubscriptionJson( StoredSubscription s ) => new Dictionary<string, object>
		{
			{ "id", s.Id }, { "resource", s.Resource }, { "changeType", s.ChangeType }, { "notificationUrl", s.NotificationUrl },
			{ "lifecycleNotificationUrl", s.LifecycleNotificationUrl }, { "clientState", s.ClientState }, { "expirationDateTime", s.ExpirationDateTime.ToString( "o" ) }
		};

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
