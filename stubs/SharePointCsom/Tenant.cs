// Stands in for SharePoint Online itself (behind the client object model): an in-memory tenant of
// site collections, each with webs, document libraries, folders, files with versions, list items,
// users with their passwords, groups, role assignments, a recycle bin and a change log with change
// tokens; and its web front on 127.0.0.1, where a site names the tenant's realm.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Microsoft.SharePoint.Client
{
	/// <summary>The site collections of the in-memory tenant, found by URL.</summary>
	public static class Tenant
	{
		static readonly List<Site> sites = new List<Site>();

		/// <summary>The tenant's realm (its directory's ID), which its sites name when a request brings no token.</summary>
		public static Guid Realm { get; } = Guid.NewGuid();

		/// <summary>
		/// Starts the tenant's web front on 127.0.0.1 (a free port): requests for hosts of the tenant's domain reach it
		/// through the returned proxy, which the caller makes the process's default.
		/// </summary>
		public static TenantEndpoint Listen() => new TenantEndpoint();

		public static Site AddSite( string url, string title, User owner )
		{
			var site = new Site( url.TrimEnd( '/' ), title, owner );
			lock( sites )
				sites.Add( site );
			return site;
		}

		public static Site FindSite( string url )
		{
			lock( sites )
				return sites.Where( s => url.TrimEnd( '/' ).StartsWith( s.Url, StringComparison.OrdinalIgnoreCase ) ).OrderByDescending( s => s.Url.Length ).FirstOrDefault();
		}
	}

	/// <summary>
	/// The tenant's web front: a site's client service, asked with an empty bearer token, refuses with 401 and names
	/// the realm; its query service is asked only while the site throttles, and refuses with 429, to be retried after
	/// a second; anything else is not found. It is reached as a proxy for the hosts of the tenant's domain
	/// (*.sharepoint.com); other hosts bypass it.
	/// </summary>
	public sealed class TenantEndpoint : IWebProxy, IDisposable
	{
		readonly TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
		readonly Uri address;

		internal TenantEndpoint()
		{
			this.listener.Start();
			this.address = new Uri( "http://127.0.0.1:" + ( (IPEndPoint)this.listener.LocalEndpoint ).Port );
			Task.Run( this.Serve );
		}

		public ICredentials Credentials { get; set; }
		public Uri GetProxy( Uri destination ) => this.IsBypassed( destination ) ? destination : this.address;
		public bool IsBypassed( Uri host ) => !host.Host.EndsWith( ".sharepoint.com", StringComparison.OrdinalIgnoreCase );
		public void Dispose() => this.listener.Stop();

		async Task Serve()
		{
			while( true )
			{
				TcpClient client;
				try { client = await this.listener.AcceptTcpClientAsync(); }
				catch { return; }
				using( client )
				using( var stream = client.GetStream() )
				{
					var reader = new StreamReader( stream );
					var url = ( reader.ReadLine() ?? "" ).Split( ' ' ).Skip( 1 ).FirstOrDefault() ?? "";
					while( !string.IsNullOrEmpty( reader.ReadLine() ) ) { }
					const string service = "/_vti_bin/client.svc";
					var response = url.EndsWith( service ) && Tenant.FindSite( url.Substring( 0, url.Length - service.Length ) ) != null
						? $"HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Bearer realm=\"{Tenant.Realm}\",client_id=\"00000003-0000-0ff1-ce00-000000000000\"\r\n"
						: url.EndsWith( service + "/ProcessQuery" ) ? "HTTP/1.1 429 Too Many Requests\r\nRetry-After: 1\r\n"
						: "HTTP/1.1 404 Not Found\r\n";
					var bytes = System.Text.Encoding.ASCII.GetBytes( response + "Content-Length: 0\r\nConnection: close\r\n\r\n" );
					await stream.WriteAsync( bytes, 0, bytes.Length );
				}
			}
		}
	}

	public enum ChangeType { NoChange, Add, Update, DeleteObject, Rename, MoveAway, MoveInto, Restore, RoleAdd, RoleDelete, RoleUpdate, AssignmentAdd, AssignmentDelete, MemberAdd, MemberDelete, SystemUpdate, Navigation, ScopeAdd, ScopeDelete, ListContentTypeAdd, ListContentTypeDelete, Dirty, Activity }

	public class ChangeToken : ClientObject
	{
		public string StringValue { get; set; }
	}

	public class ChangeQuery
	{
		public ChangeQuery() { }
		public ChangeQuery( bool allChangeObjectTypes, bool allChangeTypes )
		{
			this.Item = this.File = this.Folder = this.List = this.Web = allChangeObjectTypes;
			this.Add = this.Update = this.DeleteObject = this.Rename = this.Move = this.Restore = allChangeTypes;
			this.RoleAssignmentAdd = this.RoleAssignmentDelete = this.RoleDefinitionAdd = this.RoleDefinitionDelete = this.RoleDefinitionUpdate = allChangeTypes;
		}

		public bool Add { get; set; }
		public bool Update { get; set; }
		public bool DeleteObject { get; set; }
		public bool Rename { get; set; }
		public bool Move { get; set; }
		public bool Restore { get; set; }
		public bool RoleAssignmentAdd { get; set; }
		public bool RoleAssignmentDelete { get; set; }
		public bool RoleDefinitionAdd { get; set; }
		public bool RoleDefinitionDelete { get; set; }
		public bool RoleDefinitionUpdate { get; set; }
		public bool Item { get; set; }
		public bool File { get; set; }
		public bool Folder { get; set; }
		public bool List { get; set; }
		public bool Web { get; set; }
		public bool RequireSecurityTrim { get; set; }
		public int FetchLimit { get; set; } = 1000;
		public ChangeToken ChangeTokenStart { get; set; }
		public ChangeToken ChangeTokenEnd { get; set; }

		internal bool Wants( Change change )
		{
			bool kind;
			switch( change.ChangeType )
			{
				case ChangeType.Add: kind = this.Add; break;
				case ChangeType.Update: kind = this.Update; break;
				case ChangeType.DeleteObject: kind = this.DeleteObject; break;
				case ChangeType.Rename: kind = this.Rename; break;
				case ChangeType.MoveAway: case ChangeType.MoveInto: kind = this.Move; break;
				case ChangeType.Restore: kind = this.Restore; break;
				case ChangeType.AssignmentAdd: kind = this.RoleAssignmentAdd; break;
				case ChangeType.AssignmentDelete: kind = this.RoleAssignmentDelete; break;
				case ChangeType.RoleAdd: kind = this.RoleDefinitionAdd; break;
				case ChangeType.RoleDelete: kind = this.RoleDefinitionDelete; break;
				case ChangeType.RoleUpdate: kind = this.RoleDefinitionUpdate; break;
				default: kind = false; break;
			}
			var type = change is ChangeFile ? this.File : change is ChangeItem ? this.Item : change is ChangeList ? this.List : change is ChangeWeb ? this.Web : change is ChangeFolder ? this.Folder : false;
			return kind && type;
		}
	}

	public class Change : ClientObject
	{
		public ChangeToken ChangeToken { get; internal set; }
		public ChangeType ChangeType { get; internal set; }
		public DateTime Time { get; internal set; }
		public Guid WebId { get; internal set; }
		public Guid SiteId { get; internal set; }
	}

	public class ChangeItem : Change
	{
		public Guid ListId { get; internal set; }
		public int ItemId { get; internal set; }
		public Guid UniqueId { get; internal set; }
	}

	public class ChangeFile : Change
	{
		public Guid UniqueId { get; internal set; }
	}

	public class ChangeFolder : Change
	{
		public Guid UniqueId { get; internal set; }
	}

	public class ChangeList : Change
	{
		public Guid ListId { get; internal set; }
	}

	public class ChangeWeb : Change { }

	public class ChangeCollection : ClientObjectCollection<Change>
	{
		internal ChangeCollection( IEnumerable<Change> changes ) : base( changes ) { }
	}

	/// <summary>A site collection: its root web, users and groups, recycle bin and change log.</summary>
	public class Site : ClientObject
	{
		readonly List<Change> changes = new List<Change>();
		DateTime clock = DateTime.UtcNow;

		internal Site( string url, string title, User owner )
		{
			this.Url = url;
			this.ServerRelativeUrl = new Uri( url ).AbsolutePath.TrimEnd( '/' );
			if( this.ServerRelativeUrl == "" )
				this.ServerRelativeUrl = "/";
			this.RootWeb = new Web( this, null, this.ServerRelativeUrl, title );
			this.Owner = owner;
			this.AddUser( owner );
			owner.IsSiteAdmin = true;
			var full = new RoleDefinition( "Full Control", RoleType.Administrator, PermissionKind.FullMask );
			this.RootWeb.RoleDefinitions.Add( full );
			this.RootWeb.RoleDefinitions.Add( new RoleDefinition( "Read", RoleType.Reader, PermissionKind.ViewListItems, PermissionKind.OpenItems, PermissionKind.ViewVersions, PermissionKind.ViewPages, PermissionKind.Open ) );
			this.RootWeb.RoleDefinitions.Add( new RoleDefinition( "Contribute", RoleType.Contributor, PermissionKind.ViewListItems, PermissionKind.AddListItems, PermissionKind.EditListItems, PermissionKind.DeleteListItems, PermissionKind.OpenItems, PermissionKind.ViewVersions, PermissionKind.ViewPages, PermissionKind.Open ) );
			this.RootWeb.HasUniqueRoleAssignments = true;
			this.RootWeb.RoleAssignments.Add( owner, full );
		}

		/// <summary>How many of the coming queries the site refuses as throttled.</summary>
		public int ThrottledQueries;

		public Guid Id { get; } = Guid.NewGuid();
		public string Url { get; }
		public string ServerRelativeUrl { get; }
		public Web RootWeb { get; }
		public User Owner { get; }
		public RecycleBinItemCollection RecycleBin { get; } = new RecycleBinItemCollection();
		internal List<Principal> Principals { get; } = new List<Principal>();

		public User AddUser( User user )
		{
			user.Id = this.Principals.Count + 7;
			this.Principals.Add( user );
			return user;
		}

		public Group AddGroup( string title, params User[] members )
		{
			var group = new Group( title ) { Id = this.Principals.Count + 7 };
			group.UsersList.AddRange( members );
			foreach( var member in members )
				member.GroupsList.Add( group );
			this.Principals.Add( group );
			return group;
		}

		public Web OpenWebById( Guid id ) => this.AllWebs().FirstOrDefault( w => w.Id == id ) ?? new Web( this, null, null, null ) { ServerObjectIsNull = true };

		public Web OpenWebUsingPath( ResourcePath path ) => this.FindWeb( path.DecodedUrl ) ?? new Web( this, null, path.DecodedUrl, null ) { ServerObjectIsNull = true };

		public ChangeCollection GetChanges( ChangeQuery query )
		{
			DateTime after = Decode( query.ChangeTokenStart?.StringValue ) ?? DateTime.MinValue;
			DateTime upTo = Decode( query.ChangeTokenEnd?.StringValue ) ?? DateTime.MaxValue;
			lock( this.changes )
				return new ChangeCollection( this.changes.Where( c => c.Time > after && c.Time <= upTo && query.Wants( c ) ).Take( query.FetchLimit ).ToList() );
		}

		internal Web FindWeb( string serverRelativeUrl ) =>
			this.AllWebs().Where( w => Same( w.ServerRelativeUrl, serverRelativeUrl ) ).FirstOrDefault();

		internal IEnumerable<Web> AllWebs()
		{
			var open = new Stack<Web>( new[] { this.RootWeb } );
			while( open.Count > 0 )
			{
				var web = open.Pop();
				yield return web;
				foreach( var child in web.Webs )
					open.Push( child );
			}
		}

		internal IEnumerable<Folder> AllFolders() =>
			this.AllWebs().SelectMany( w => w.Lists ).SelectMany( l => l.RootFolder.AllFolders() );

		internal static bool Same( string a, string b ) => string.Equals( a?.TrimEnd( '/' ), b?.TrimEnd( '/' ), StringComparison.OrdinalIgnoreCase );

		internal DateTime Now()
		{
			var now = DateTime.UtcNow;
			this.clock = now > this.clock ? now : this.clock.AddMilliseconds( 1 );
			return this.clock;
		}

		/// <summary>Records a change with a token that holds its time: "1;3;siteId;ticks;-1".</summary>
		internal void Log( Change change, Web web )
		{
			change.Time = this.Now();
			change.SiteId = this.Id;
			change.WebId = web?.Id ?? this.RootWeb.Id;
			change.ChangeToken = new ChangeToken { StringValue = $"1;3;{this.Id};{change.Time.Ticks};-1" };
			lock( this.changes )
				this.changes.Add( change );
		}

		static DateTime? Decode( string token )
		{
			var parts = token?.Split( ';' );
			return parts != null && parts.Length >= 4 && long.TryParse( parts[ 3 ], out var ticks ) ? new DateTime( ticks, DateTimeKind.Utc ) : (DateTime?)null;
		}
	}

	public class Web : SecurableObject
	{
		internal Web( Site site, Web parent, string serverRelativeUrl, string title )
		{
			this.Site = site;
			this.ParentWeb = parent;
			this.ParentSecurable = parent;
			this.ServerRelativeUrl = serverRelativeUrl;
			this.Title = title;
			this.Created = this.LastItemModifiedDate = DateTime.UtcNow;
		}

		public Site Site { get; }
		public Guid Id { get; } = Guid.NewGuid();
		public string Title { get; set; }
		public string ServerRelativeUrl { get; }
		public string Url => this.Site.Url.Substring( 0, this.Site.Url.Length - this.Site.ServerRelativeUrl.TrimEnd( '/' ).Length ) + this.ServerRelativeUrl;
		public Web ParentWeb { get; }
		public Guid AppInstanceId { get; set; }
		public DateTime Created { get; }
		public DateTime LastItemModifiedDate { get; internal set; }
		public ListCollection Lists { get; } = new ListCollection();
		public WebCollection Webs { get; } = new WebCollection();
		public RoleDefinitionCollection RoleDefinitions { get; } = new RoleDefinitionCollection();
		public PropertyValues AllProperties { get; } = new PropertyValues();
		public RecycleBinItemCollection RecycleBin => this.Site.RecycleBin;

		public ClientResult<bool> DoesUserHavePermissions( BasePermissions permissionMask )
		{
			var granted = this.EffectiveBasePermissions;
			return new ClientResult<bool>( Enum.GetValues( typeof( PermissionKind ) ).Cast<PermissionKind>().Where( k => permissionMask.Has( k ) && k != PermissionKind.FullMask ).All( granted.Has ) );
		}
		public User CurrentUser => this.Site.Principals.OfType<User>().FirstOrDefault( u => u.LoginName == ClientContext.Current?.Login );
		public GroupCollection SiteGroups => new GroupCollection( this.Site.Principals.OfType<Group>() );
		public UserCollection SiteUsers => new UserCollection( this.Site.Principals.OfType<User>() );

		public Web AddWeb( string urlName, string title )
		{
			var web = new Web( this.Site, this, this.ServerRelativeUrl.TrimEnd( '/' ) + "/" + urlName, title );
			this.Webs.Items.Add( web );
			this.Site.Log( new ChangeWeb { ChangeType = ChangeType.Add }, web );
			return web;
		}

		public List AddLibrary( string urlName, string title )
		{
			var list = new List( this, this.ServerRelativeUrl.TrimEnd( '/' ) + "/" + urlName, title );
			this.Lists.Items.Add( list );
			this.Site.Log( new ChangeList { ChangeType = ChangeType.Add, ListId = list.Id }, this );
			return list;
		}

		public WebCollection GetSubwebsForCurrentUser( SubwebQuery query ) => this.Webs;

		public List GetListUsingPath( ResourcePath path ) =>
			this.Site.AllWebs().SelectMany( w => w.Lists ).FirstOrDefault( l => Site.Same( l.RootFolder.ServerRelativeUrl, path.DecodedUrl ) )
				?? new List( this, path.DecodedUrl, null ) { ServerObjectIsNull = true };

		public Folder GetFolderByServerRelativePath( ResourcePath path ) =>
			this.Site.AllFolders().FirstOrDefault( f => Site.Same( f.ServerRelativeUrl, path.DecodedUrl ) )
				?? new Folder( null, null, path.DecodedUrl ) { ServerObjectIsNull = true, Missing = true };

		public Folder GetFolderByServerRelativeUrl( string url ) => this.GetFolderByServerRelativePath( ResourcePath.FromDecodedUrl( url ) );

		public File GetFileByServerRelativePath( ResourcePath path )
		{
			var file = this.Site.AllFolders().SelectMany( f => f.Files ).FirstOrDefault( f => Site.Same( f.ServerRelativeUrl, path.DecodedUrl ) );
			if( file != null )
				return file;
			var missing = new File( null, path.DecodedUrl.Substring( path.DecodedUrl.LastIndexOf( '/' ) + 1 ) ) { ServerObjectIsNull = true, MissingUrl = path.DecodedUrl };
			return missing;
		}

		public File GetFileByServerRelativeUrl( string url ) => this.GetFileByServerRelativePath( ResourcePath.FromDecodedUrl( url ) );

		public File GetFileById( Guid uniqueId ) =>
			this.Site.AllFolders().SelectMany( f => f.Files ).FirstOrDefault( f => f.UniqueId == uniqueId ) ?? new File( null, "" ) { ServerObjectIsNull = true };

		public User GetUserById( int id ) => this.Site.Principals.OfType<User>().FirstOrDefault( u => u.Id == id );

		public User EnsureUser( string logonName ) => this.Site.Principals.OfType<User>().FirstOrDefault( u => u.LoginName == logonName );

		public ChangeCollection GetChanges( ChangeQuery query ) => this.Site.GetChanges( query );
	}

	public class SubwebQuery { }

	public class WebCollection : ClientObjectCollection<Web> { }

	public class ListCollection : ClientObjectCollection<List>
	{
		public List GetById( Guid id ) => this.Items.FirstOrDefault( l => l.Id == id );
		public List GetByTitle( string title ) => this.Items.FirstOrDefault( l => l.Title == title );
	}

	public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
	{
		internal void Add( RoleDefinition role ) => this.Items.Add( role );
		public RoleDefinition GetByName( string name ) => this.Items.FirstOrDefault( r => r.Name == name );
	}

	public enum BaseType { None = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

	/// <summary>A document library.</summary>
	public class List : SecurableObject
	{
		internal List( Web web, string rootFolderUrl, string title )
		{
			this.ParentWeb = web;
			this.ParentSecurable = web;
			this.Title = title;
			this.RootFolder = new Folder( this, null, rootFolderUrl );
			this.Created = this.LastItemModifiedDate = DateTime.UtcNow;
		}

		public Guid Id { get; } = Guid.NewGuid();
		public string Title { get; set; }
		public bool Hidden { get; set; }
		public BaseType BaseType => BaseType.DocumentLibrary;
		public Folder RootFolder { get; }
		public Web ParentWeb { get; }
		public DateTime Created { get; }
		public DateTime LastItemModifiedDate { get; internal set; }
		public int ItemCount => this.RootFolder.AllFolders().Sum( f => f.Files.Count + f.Folders.Count ) - 1 + 1;
		internal int NextItemId = 1;

		public ListItem GetItemById( int id ) =>
			this.RootFolder.AllFolders().SelectMany( f => f.Files.Select( x => x.ListItemAllFields ).Concat( new[] { f.ListItemAllFields } ) ).FirstOrDefault( i => i != null && i.Id == id )
				?? new ListItem( this, id, null, null ) { ServerObjectIsNull = true };

		public ChangeCollection GetChanges( ChangeQuery query ) => new ChangeCollection( this.ParentWeb.Site.GetChanges( query ).Where( c => ( c as ChangeItem )?.ListId == this.Id ) );
	}

	public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

	/// <summary>A list item: the fields of a file or folder and its permissions.</summary>
	public class ListItem : SecurableObject
	{
		internal ListItem( List list, int id, File file, Folder folder )
		{
			this.ParentList = list;
			this.ParentSecurable = list;
			this.Id = id;
			this.File = file;
			this.Folder = folder;
		}

		public int Id { get; }
		public List ParentList { get; }
		public File File { get; }
		public Folder Folder { get; }
		public FileSystemObjectType FileSystemObjectType => this.File != null ? FileSystemObjectType.File : FileSystemObjectType.Folder;
		public string DisplayName => this.File != null ? this.File.Title : this.Folder?.Name;
		public Dictionary<string, object> FieldValues => this.File == null && this.Folder == null ? new Dictionary<string, object>() : new Dictionary<string, object>
		{
			{ "ID", this.Id }, { "Title", this.DisplayName }, { "FileLeafRef", this.File?.Name ?? this.Folder?.Name },
			{ "FileRef", this.File?.ServerRelativeUrl ?? this.Folder?.ServerRelativeUrl }, { "FileDirRef", ( this.File?.Folder ?? this.Folder?.ParentFolder )?.ServerRelativeUrl },
			{ "File_x0020_Type", this.File != null ? Path.GetExtension( this.File.Name ).TrimStart( '.' ) : null }, { "Modified", this.File?.TimeLastModified ?? this.Folder?.TimeLastModified },
			{ "Created", this.File?.TimeCreated ?? this.Folder?.TimeCreated }, { "UniqueId", this.File?.UniqueId ?? this.Folder?.UniqueId }
		};
		public object this[ string fieldName ]
		{
			get => this.FieldValues.TryGetValue( fieldName, out var value ) ? value : null;
			set { if( fieldName == "Title" && this.File != null ) this.File.PendingTitle = value as string; }
		}

		public ClientResult<Guid> Recycle() => this.File.Recycle();

		public void DeleteObject() => this.File?.DeleteObject();

		public void Update() => ( ClientContext.Current ?? this.Context )?.Queue( () =>
		{
			if( this.File?.PendingTitle != null )
			{
				this.File.Title = this.File.PendingTitle;
				this.File.Touch( ChangeType.Update );
			}
		} );
	}

	public class Folder : ClientObject
	{
		internal Folder( List list, Folder parent, string serverRelativeUrl )
		{
			this.List = list;
			this.ParentFolder = parent;
			this.ServerRelativeUrl = serverRelativeUrl;
			this.Name = serverRelativeUrl.Substring( serverRelativeUrl.LastIndexOf( '/' ) + 1 );
			this.TimeCreated = this.TimeLastModified = DateTime.UtcNow;
			this.Files.Owner = this;
			if( list != null && parent != null )
				this.ListItemAllFields = new ListItem( list, list.NextItemId++, null, this );
			else if( list != null )
				this.ListItemAllFields = new ListItem( list, 0, null, null ) { ServerObjectIsNull = true };
		}

		internal List List { get; }
		internal bool Missing;
		public string Name { get; }
		public string ServerRelativeUrl { get; }
		public Folder ParentFolder { get; }
		public bool Exists => !this.Missing;
		public Guid UniqueId { get; } = Guid.NewGuid();
		public DateTime TimeCreated { get; }
		public DateTime TimeLastModified { get; internal set; }
		public FolderCollection Folders { get; } = new FolderCollection();
		public FileCollection Files { get; } = new FileCollection();
		public ListItem ListItemAllFields { get; }

		public Folder AddFolder( string name )
		{
			var folder = new Folder( this.List, this, this.ServerRelativeUrl + "/" + name );
			this.Folders.Items.Add( folder );
			return folder;
		}

		/// <summary>Adds a file with its first version.</summary>
		public File AddFile( string name, byte[] content ) => this.AddFile( new File( this, name ), content );

		internal File AddFile( File file, byte[] content )
		{
			this.Files.Items.Add( file );
			file.Versions.Add( content );
			file.Touch( ChangeType.Add );
			return file;
		}

		internal IEnumerable<Folder> AllFolders() => new[] { this }.Concat( this.Folders.SelectMany( f => f.AllFolders() ) );
	}

	public class FolderCollection : ClientObjectCollection<Folder> { }

	public class FileCreationInformation
	{
		public string Url { get; set; }
		public byte[] Content { get; set; }
		public Stream ContentStream { get; set; }
		public bool Overwrite { get; set; }
	}

	public class FileCollection : ClientObjectCollection<File>
	{
		internal Folder Owner;

		/// <summary>Queues the file's creation, or its overwrite, until the context's ExecuteQuery.</summary>
		public File Add( FileCreationInformation parameters )
		{
			var name = parameters.Url.Substring( parameters.Url.LastIndexOf( '/' ) + 1 );
			var file = this.Items.FirstOrDefault( f => f.Name.Equals( name, StringComparison.OrdinalIgnoreCase ) );
			var bytes = parameters.Content ?? ReadAll( parameters.ContentStream );
			var folder = this.Owner;
			var added = file ?? new File( folder, name );
			( ClientContext.Current ?? throw new InvalidOperationException( "The object is not associated with a client context." ) ).Queue( () =>
			{
				if( file == null )
					folder.AddFile( added, bytes );
				else if( !parameters.Overwrite )
					throw new ServerException( "A file with the name " + parameters.Url + " already exists.", "Microsoft.SharePoint.SPException" );
				else
					file.Write( bytes );
			} );
			return added;
		}

		internal static byte[] ReadAll( Stream stream )
		{
			var memory = new MemoryStream();
			stream?.CopyTo( memory );
			return memory.ToArray();
		}
	}

	public enum CheckOutType { Online = 0, Offline = 1, None = 2 }

	public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

	[Flags]
	public enum MoveOperations { None = 0, Overwrite = 1, AllowBrokenThickets = 8, BypassApprovePermission = 64 }

	/// <summary>A file with its checked-in versions and, while checked out, the draft of the user who has it.</summary>
	public class File : ClientObject
	{
		internal File( Folder folder, string name )
		{
			this.Folder = folder;
			this.Name = name;
			this.TimeCreated = this.TimeLastModified = folder?.List?.ParentWeb.Site.Now() ?? DateTime.UtcNow;
			if( folder?.List != null )
				this.ListItemAllFields = new ListItem( folder.List, folder.List.NextItemId++, this, null );
		}

		internal Folder Folder { get; private set; }
		internal string MissingUrl;
		internal readonly List<byte[]> Versions = new List<byte[]>();
		internal byte[] Draft;
		internal string PendingTitle;
		string title;

		public string Name { get; private set; }
		public string ServerRelativeUrl => this.Folder != null ? this.Folder.ServerRelativeUrl + "/" + this.Name : this.MissingUrl;
		public string Title { get => this.title ?? Path.GetFileNameWithoutExtension( this.Name ); internal set => this.title = value; }
		public Guid UniqueId { get; } = Guid.NewGuid();
		public Guid SiteId => this.Folder?.List?.ParentWeb.Site.Id ?? Guid.Empty;
		public bool Exists => this.Folder != null;
		public long Length => this.Versions.Count == 0 ? 0 : this.Versions.Last().LongLength;
		public DateTime TimeCreated { get; }
		public DateTime TimeLastModified { get; private set; }
		public User CheckedOutByUser { get; private set; }
		public CheckOutType CheckOutType => this.CheckedOutByUser == null ? CheckOutType.None : CheckOutType.Online;
		public ListItem ListItemAllFields { get; }

		Site Site => this.Folder.List.ParentWeb.Site;

		/// <summary>Logs a change of the file: as a list item, since the file is in a library (the change log keeps file changes for files outside lists).</summary>
		internal void Touch( ChangeType type )
		{
			if( this.Folder?.List == null )
				return;
			this.TimeLastModified = this.Site.Now();
			this.Folder.List.LastItemModifiedDate = this.TimeLastModified;
			this.Site.Log( new ChangeItem { ChangeType = type, ListId = this.Folder.List.Id, ItemId = this.ListItemAllFields.Id, UniqueId = this.UniqueId }, this.Folder.List.ParentWeb );
		}

		internal void Write( byte[] content )
		{
			if( this.CheckedOutByUser != null )
			{
				if( this.CheckedOutByUser.LoginName != ClientContext.Current?.Login )
					throw new ServerException( $"The file \"{this.ServerRelativeUrl}\" is checked out for editing by {this.CheckedOutByUser.LoginName}.", "Microsoft.SharePoint.SPFileCheckOutException" );
				this.Draft = content;
			}
			else
			{
				this.Versions.Add( content );
			}
			this.Touch( ChangeType.Update );
		}

		void Queue( Action change ) => ( ClientContext.Current ?? this.Context ?? throw new InvalidOperationException( "The object is not associated with a client context." ) ).Queue( () =>
		{
			if( this.Folder == null )
				throw new ServerException( "File Not Found.", "System.IO.FileNotFoundException" );
			change();
		} );

		public void CheckOut() => this.Queue( () =>
		{
			if( this.CheckedOutByUser != null )
				throw new ServerException( $"The file \"{this.ServerRelativeUrl}\" is checked out for editing by {this.CheckedOutByUser.LoginName}.", "Microsoft.SharePoint.SPFileCheckOutException" );
			this.CheckedOutByUser = this.Site.Principals.OfType<User>().First( u => u.LoginName == ClientContext.Current?.Login );
			this.Touch( ChangeType.Update );
		} );

		public void CheckIn( string comment, CheckinType checkInType ) => this.Queue( () =>
		{
			if( this.CheckedOutByUser?.LoginName != ClientContext.Current?.Login )
				throw new ServerException( $"The file \"{this.ServerRelativeUrl}\" is not checked out.", "Microsoft.SharePoint.SPException" );
			if( this.Draft != null )
				this.Versions.Add( this.Draft );
			this.Draft = null;
			this.CheckedOutByUser = null;
			this.Touch( ChangeType.Update );
		} );

		public void UndoCheckOut() => this.Queue( () =>
		{
			this.Draft = null;
			this.CheckedOutByUser = null;
			this.Touch( ChangeType.Update );
		} );

		public void DeleteObject() => this.Queue( () =>
		{
			this.Touch( ChangeType.DeleteObject );
			this.Folder.Files.Items.Remove( this );
		} );

		public ClientResult<Guid> Recycle()
		{
			var result = new ClientResult<Guid>();
			this.Queue( () =>
			{
				this.Touch( ChangeType.DeleteObject );
				this.Folder.Files.Items.Remove( this );
				result.Value = this.Site.RecycleBin.Add( this, this.Folder );
			} );
			return result;
		}

		public void MoveTo( string newUrl, MoveOperations flags ) => this.Queue( () =>
		{
			var folderUrl = newUrl.Substring( 0, newUrl.LastIndexOf( '/' ) );
			var target = this.Site.AllFolders().FirstOrDefault( f => Site.Same( f.ServerRelativeUrl, folderUrl ) )
				?? throw new ServerException( "File Not Found.", "System.IO.FileNotFoundException" );
			var name = newUrl.Substring( newUrl.LastIndexOf( '/' ) + 1 );
			if( target.Files.Any( f => f != this && f.Name.Equals( name, StringComparison.OrdinalIgnoreCase ) ) && ( flags & MoveOperations.Overwrite ) == 0 )
				throw new ServerException( "A file with the name " + newUrl + " already exists.", "Microsoft.SharePoint.SPException" );
			this.Folder.Files.Items.Remove( this );
			target.Files.Items.Add( this );
			this.Folder = target;
			this.Name = name;
			this.Touch( ChangeType.Rename );
		} );

		public ClientResult<Stream> OpenBinaryStream()
		{
			var result = new ClientResult<Stream>();
			this.Queue( () => result.Value = new MemoryStream( this.Versions.LastOrDefault() ?? new byte[ 0 ], false ) );
			return result;
		}

		readonly Dictionary<Guid, MemoryStream> uploads = new Dictionary<Guid, MemoryStream>();

		public ClientResult<long> StartUpload( Guid uploadId, Stream stream )
		{
			var buffer = new MemoryStream();
			stream.CopyTo( buffer );
			this.uploads[ uploadId ] = buffer;
			return new ClientResult<long>( buffer.Length );
		}

		public ClientResult<long> ContinueUpload( Guid uploadId, long fileOffset, Stream stream )
		{
			var buffer = this.uploads[ uploadId ];
			stream.CopyTo( buffer );
			return new ClientResult<long>( buffer.Length );
		}

		public File FinishUpload( Guid uploadId, long fileOffset, Stream stream )
		{
			var buffer = this.uploads[ uploadId ];
			stream.CopyTo( buffer );
			this.uploads.Remove( uploadId );
			this.Queue( () => this.Write( buffer.ToArray() ) );
			return this;
		}
	}

	public class RecycleBinItem : ClientObject
	{
		internal File File;
		internal Folder Folder;
		internal RecycleBinItemCollection Bin;

		public Guid Id { get; } = Guid.NewGuid();
		public string LeafName => this.File.Name;
		public string Title => this.File.Title;
		public string DirName => this.Folder.ServerRelativeUrl.TrimStart( '/' );
		public DateTime DeletedDate { get; internal set; } = DateTime.UtcNow;

		public void Restore() => ( ClientContext.Current ?? this.Context ?? this.Bin.Context ).Queue( () =>
		{
			this.Bin.Items.Remove( this );
			this.Folder.Files.Items.Add( this.File );
			this.File.Touch( ChangeType.Restore );
		} );

		public void DeleteObject() => ( ClientContext.Current ?? this.Context ?? this.Bin.Context ).Queue( () => this.Bin.Items.Remove( this ) );
	}

	public class RecycleBinItemCollection : ClientObjectCollection<RecycleBinItem>
	{
		internal Guid Add( File file, Folder folder )
		{
			var item = new RecycleBinItem { File = file, Folder = folder, Bin = this };
			this.Items.Add( item );
			return item.Id;
		}

		public RecycleBinItem GetById( Guid id ) => this.Items.FirstOrDefault( i => i.Id == id ) ?? new RecycleBinItem { ServerObjectIsNull = true };
	}

	public class Principal : ClientObject
	{
		public int Id { get; internal set; }
		public string LoginName { get; protected set; }
		public string Title { get; protected set; }
		public PrincipalType PrincipalType { get; protected set; }
		public bool IsHiddenInUI { get; set; }

		internal virtual bool Includes( string loginName ) => this.LoginName == loginName;
	}

	public class User : Principal
	{
		public User( string loginName, string title, string email, PrincipalType type = PrincipalType.User )
		{
			this.LoginName = loginName;
			this.Title = title;
			this.Email = email;
			this.PrincipalType = type;
		}

		internal readonly List<Group> GroupsList = new List<Group>();
		public string Email { get; }
		/// <summary>The password the user signs in with (none: the user cannot sign in).</summary>
		public string Password { get; set; }
		public bool IsSiteAdmin { get; set; }
		public UserIdInfo AadObjectId { get; set; }
		public GroupCollection Groups => new GroupCollection( this.GroupsList );
		public UserIdInfo UserId => this.AadObjectId;
	}

	public class UserIdInfo
	{
		public string NameId { get; set; }
		public string NameIdIssuer { get; set; }
	}

	public class Group : Principal
	{
		public Group( string title )
		{
			this.Title = this.LoginName = title;
			this.PrincipalType = PrincipalType.SharePointGroup;
		}

		internal readonly List<User> UsersList = new List<User>();
		public UserCollection Users => new UserCollection( this.UsersList );
		public bool CanCurrentUserViewMembership { get; set; } = true;

		internal override bool Includes( string loginName ) => base.Includes( loginName ) || this.UsersList.Any( u => u.Includes( loginName ) );
	}

	public class GroupCollection : ClientObjectCollection<Group>
	{
		internal GroupCollection( IEnumerable<Group> groups ) : base( groups ) { }
		public Group GetById( int id ) => this.Items.FirstOrDefault( g => g.Id == id ) ?? throw new ServerException( "Group cannot be found.", "Microsoft.SharePoint.SPException" );
	}

	public class UserCollection : ClientObjectCollection<User>
	{
		internal UserCollection( IEnumerable<User> users ) : base( users ) { }
		public User GetById( int id ) => this.Items.FirstOrDefault( u => u.Id == id ) ?? throw new ServerException( "User cannot be found.", "Microsoft.SharePoint.SPException" );
	}

	public class FieldLookupValue
	{
		public int LookupId { get; set; }
		public string LookupValue { get; set; }
	}

	public class FieldUserValue : FieldLookupValue
	{
		public string Email { get; set; }
	}

	public class PropertyValues : ClientObject
	{
		public Dictionary<string, object> FieldValues { get; } = new Dictionary<string, object>();
		public object this[ string name ] { get => this.FieldValues.TryGetValue( name, out var v ) ? v : null; set => this.FieldValues[ name ] = value; }
	}
}
