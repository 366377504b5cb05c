// Stand-in for the paid mail library's IMAP client (Aspose.Email.Clients.Imap): the members the
// mail-source plug-in calls, handing on to MailKit's IMAP client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Proxy;
using MailKit.Search;
using MailKit.Security;

namespace Aspose.Email.Clients
{
	public enum ConnectionState
	{
		Closed,
		Open
	}

	public enum SecurityOptions
	{
		None,
		SSLExplicit,
		SSLImplicit,
		Auto
	}

	public class HttpProxy
	{
		public HttpProxy( string address, int port )
		{
			Address = address;
			Port = port;
		}

		public string Address { get; }
		public int Port { get; }
	}
}

namespace Aspose.Email.Clients.Base
{
	[Flags]
	public enum EncryptionProtocols
	{
		None = 0,
		Tls = 1,
		Tls11 = 2,
		Tls12 = 4,
		Tls13 = 8
	}
}

namespace Aspose.Email.Clients.Imap
{
	/// <summary>System flags and keywords of a message.</summary>
	public class ImapMessageFlags
	{
		private readonly MessageFlags flags;
		private readonly HashSet<string> keywords;

		internal ImapMessageFlags( MessageFlags flags, IEnumerable<string> keywords )
		{
			this.flags = flags;
			this.keywords = new HashSet<string>( keywords ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase );
		}

		internal MessageFlags SystemFlags => flags;
		internal ISet<string> Keywords => keywords;

		public static ImapMessageFlags Keyword( string keyword ) => new ImapMessageFlags( MessageFlags.None, new[] { keyword } );

		public static ImapMessageFlags IsRead => new ImapMessageFlags( MessageFlags.Seen, null );

		public static ImapMessageFlags Deleted => new ImapMessageFlags( MessageFlags.Deleted, null );

		/// <summary>True when every flag and keyword of the other set is set here.</summary>
		public bool HasFlag( ImapMessageFlags other ) => ( flags & other.flags ) == other.flags && other.keywords.All( keywords.Contains );

		public override string ToString()
		{
			var names = Enum.GetValues( typeof( MessageFlags ) ).Cast<MessageFlags>()
				.Where( f => f != MessageFlags.None && f != MessageFlags.UserDefined && flags.HasFlag( f ) ).Select( f => "\\" + f );
			return string.Join( " ", names.Concat( keywords ) );
		}
	}

	public class ImapFolderInfo
	{
		public string Name { get; internal set; }
		public long ValidityId { get; internal set; }
		public int TotalMessageCount { get; internal set; }
	}

	public class ImapFolderInfoCollection : List<ImapFolderInfo>
	{
	}

	public class ImapMessageInfo
	{
		public string UniqueId { get; internal set; }
		public DateTime InternalDate { get; internal set; }
		public ImapMessageFlags Flags { get; internal set; }
	}

	public class ImapMessageInfoCollection : List<ImapMessageInfo>
	{
	}

	public class ImapClient : IDisposable
	{
		private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
		private readonly string host;
		private readonly int port;
		private readonly string authInfo;
		private readonly bool useOAuth;
		private IMailFolder folder;

		/// <summary>With useOAuth the authentication info is an access token (XOAUTH2), else a password.</summary>
		public ImapClient( string host, int port, string username, string authInfo, bool useOAuth )
		{
			this.host = host;
			this.port = port;
			this.Username = username;
			this.authInfo = authInfo;
			this.useOAuth = useOAuth;
		}

		public string Username { get; }

		public int Timeout
		{
			get => client.Timeout;
			set => client.Timeout = value;
		}

		public Clients.SecurityOptions SecurityOptions { get; set; } = Clients.SecurityOptions.Auto;

		public Clients.Base.EncryptionProtocols SupportedEncryption { get; set; }

		public Clients.HttpProxy Proxy { get; set; }

		public Clients.ConnectionState ConnectionState => client.IsConnected && client.IsAuthenticated ? Clients.ConnectionState.Open : Clients.ConnectionState.Closed;

		public bool UidPlusSupported => client.Capabilities.HasFlag( ImapCapabilities.UidPlus );

		/// <summary>The selected folder; before any selection a folder with an empty name.</summary>
		public ImapFolderInfo CurrentFolder => folder == null ? new ImapFolderInfo { Name = "" } : Info( folder );

		/// <summary>Connects, secured as the security options say, and signs in.</summary>
		public void CreateConnection( bool connect )
		{
			if( Proxy != null )
				client.ProxyClient = new HttpProxyClient( Proxy.Address, Proxy.Port );
			client.SslProtocols = Protocols( SupportedEncryption );
			client.ServerCertificateValidationCallback = ServicePointManager.ServerCertificateValidationCallback;
			var options = SecurityOptions == Clients.SecurityOptions.None ? SecureSocketOptions.None
				: SecurityOptions == Clients.SecurityOptions.SSLImplicit ? SecureSocketOptions.SslOnConnect
				: SecurityOptions == Clients.SecurityOptions.SSLExplicit ? SecureSocketOptions.StartTls
				: SecureSocketOptions.Auto;
			client.Connect( host, port, options );
			if( useOAuth )
				client.Authenticate( new SaslMechanismOAuth2( Username, authInfo ) );
			else
				client.Authenticate( Username, authInfo );
		}

		private static SslProtocols Protocols( Clients.Base.EncryptionProtocols protocols )
		{
			var result = SslProtocols.None;
			if( protocols.HasFlag( Clients.Base.EncryptionProtocols.Tls ) ) result |= SslProtocols.Tls;
			if( protocols.HasFlag( Clients.Base.EncryptionProtocols.Tls11 ) ) result |= SslProtocols.Tls11;
			if( protocols.HasFlag( Clients.Base.EncryptionProtocols.Tls12 ) ) result |= SslProtocols.Tls12;
			if( protocols.HasFlag( Clients.Base.EncryptionProtocols.Tls13 ) ) result |= (SslProtocols)0x3000;
			return result == SslProtocols.None ? SslProtocols.Tls12 : result;
		}

		/// <summary>The direct subfolders of a folder (of the personal namespace for ""), named by their full names.</summary>
		public ImapFolderInfoCollection ListFolders( string parentFolder )
		{
			var parent = string.IsNullOrEmpty( parentFolder ) ? client.GetFolder( client.PersonalNamespaces[ 0 ] ) : client.GetFolder( parentFolder );
			var result = new ImapFolderInfoCollection();
			foreach( var f in parent.GetSubfolders( false ) )
				result.Add( new ImapFolderInfo { Name = f.FullName } );
			return result;
		}

		public void SelectFolder( string folderName )
		{
			var selected = client.GetFolder( folderName );
			selected.Open( FolderAccess.ReadWrite );
			folder = selected;
		}

		private static ImapFolderInfo Info( IMailFolder f ) => new ImapFolderInfo { Name = f.FullName, ValidityId = f.UidValidity, TotalMessageCount = f.Count };

		private IMailFolder Selected => folder ?? throw new InvalidOperationException( "No folder is selected." );

		public ImapMessageInfoCollection ListMessages()
		{
			var result = new ImapMessageInfoCollection();
			if( Selected.Count == 0 )
				return result;
			result.AddRange( Selected.Fetch( 0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate ).Select( Info ) );
			return result;
		}

		/// <summary>The message with the unique id, or null when there is none.</summary>
		public ImapMessageInfo ListMessage( string uniqueId )
		{
			var summary = Selected.Fetch( new[] { UniqueId.Parse( uniqueId ) }, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate ).FirstOrDefault();
			return summary == null ? null : Info( summary );
		}

		private static ImapMessageInfo Info( IMessageSummary s )
		{
			return new ImapMessageInfo
			{
				UniqueId = s.UniqueId.Id.ToString(),
				InternalDate = s.InternalDate?.LocalDateTime ?? default( DateTime ),
				Flags = new ImapMessageFlags( s.Flags ?? MessageFlags.None, s.Keywords )
			};
		}

		public MailMessage FetchMessage( string uniqueId )
		{
			return new MailMessage( Selected.GetMessage( UniqueId.Parse( uniqueId ) ) );
		}

		/// <summary>Flags the message deleted; it is removed from the server at the next expunge.</summary>
		public void DeleteMessage( string uniqueId )
		{
			Selected.Store( UniqueId.Parse( uniqueId ), new StoreFlagsRequest( StoreAction.Add, MessageFlags.Deleted ) { Silent = true } );
		}

		/// <summary>Flags the message deleted and, with expunge, removes it at once (UIDPLUS).</summary>
		public void DeleteMessage( string uniqueId, bool expunge )
		{
			DeleteMessage( uniqueId );
			if( expunge )
				Selected.Expunge( new[] { UniqueId.Parse( uniqueId ) } );
		}

		public void AddMessageFlags( string uniqueId, ImapMessageFlags flags )
		{
			var request = new StoreFlagsRequest( StoreAction.Add, flags.SystemFlags ) { Silent = true };
			foreach( var keyword in flags.Keywords )
				request.Keywords.Add( keyword );
			Selected.Store( UniqueId.Parse( uniqueId ), request );
		}

		/// <summary>Appends a message to a folder with the given flags and date; returns its unique id when the server tells it.</summary>
		public string AppendMessage( string folderName, MailMessage message, ImapMessageFlags flags, DateTime date )
		{
			var target = client.GetFolder( folderName );
			var request = new AppendRequest( message.Mime, flags?.SystemFlags ?? MessageFlags.None, new DateTimeOffset( date ) );
			if( flags != null )
				request.Keywords = new HashSet<string>( flags.Keywords );
			return target.Append( request )?.Id.ToString();
		}

		public void Dispose()
		{
			if( client.IsConnected )
				client.Disconnect( true );
			client.Dispose();
		}
	}
}
