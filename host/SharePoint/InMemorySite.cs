using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Logging;
using Mfiles.SharePoint.Connector.Core;
using Mfiles.SharePoint.Connector.Core.Adaptors.Other;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Helpers;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.HelperClasses;
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;

namespace CyviRel.Host.SharePoint
{
	/// <summary>
	/// A SharePoint site kept in memory (webs, document libraries, folders, files with versions and
	/// check-outs, users and groups, recycle bin), served to the connector engine (059) through its
	/// adaptor interfaces the way the online connector serves a real site. As with the client
	/// library, changes are queued and carried out by ExecuteQuery.
	/// </summary>
	public class InMemorySite : IClientAdaptor, IWebSiteCollector, IPropertyLoader
	{
		readonly List<Action> pending = new List<Action>();
		DateTime clock = DateTime.UtcNow;

		public InMemorySite( string absoluteUrl, string title, SitePrincipal currentUser )
		{
			this.AbsoluteUrl = absoluteUrl.TrimEnd( '/' );
			this.Root = SharePointUrl.FromAbsoluteUrl( this.AbsoluteUrl );
			this.RootWeb = new SiteWeb( this, null, this.Root.Value, title );
			this.CurrentUser = currentUser;
			this.Principals.Add( currentUser );
		}

		public string AbsoluteUrl { get; }
		public SharePointUrl Root { get; }
		public Guid SiteId { get; } = Guid.NewGuid();
		public Guid RootWebId { get; } = Guid.NewGuid();
		public SiteWeb RootWeb { get; }
		public SitePrincipal CurrentUser { get; set; }
		public List<SitePrincipal> Principals { get; } = new List<SitePrincipal>();
		public SiteRecycleBin RecycleBin { get; } = new SiteRecycleBin();
		public int Roundtrips { get; private set; }

		public AuthorizationInformation AuthorizationInformation =>
			AuthorizationInformation.CreateForAuthenticatedUser( AuthenticationReason.Default,
				new UserInfo( new UserIdentity( this.CurrentUser.Id ), this.CurrentUser.LoginName ), "SharePoint Basic" );

		/// <summary>The configuration the operation contexts are made with (Location is the site's URL).</summary>
		public Configuration Configuration { get; set; }

		public void AttachClientContext() { }

		public void DetachClientContext() { }

		public IOperationContext GetNewOperationContext( IGraphClientAdaptor graphClient, IFactoryComplex factoryComplex ) =>
			new SiteOperationContext( this, this.Configuration, HelperContainer.CreateFunctioningHelperContainer(), factoryComplex );

		/// <summary>Runs the queued changes in order; the first that fails ends the batch as a connector error.</summary>
		public void ExecuteQuery()
		{
			this.Roundtrips++;
			var batch = this.pending.ToList();
			this.pending.Clear();
			foreach( var change in batch )
			{
				try
				{
					change();
				}
				catch( ConnectorException )
				{
					throw;
				}
				catch( Exception e )
				{
					throw new ConnectorException( ErrorType.Unknown, e.Message, e );
				}
			}
		}

		internal void Queue( Action change ) => this.pending.Add( change );

		/// <summary>
		/// Opens the engine's repository session on this site, with a connection configuration
		/// whose location is the site's URL (and what the caller sets), as the connection does when
		/// the server opens it.
		/// </summary>
		public RepositorySession OpenSession( Action<Configuration> configure = null )
		{
			var config = new RepositoryConnectorConfiguration<Configuration>();
			config.CustomConfiguration.Location = this.AbsoluteUrl;
			configure?.Invoke( config.CustomConfiguration );
			this.Configuration = config.CustomConfiguration;
			var factories = FactoryComplex.FromConfiguration( config.CustomConfiguration, new Dictionary<string, string>(), principalId => null );
			return new RepositorySession( this, config, null, factories );
		}

		/// <summary>
		/// A team site: the "Shared Documents" library with a file and a "Reports" folder, a
		/// "Projects" subsite with its own library; Alice (signed in, site administrator), Bob and the
		/// "Team Members" group.
		/// </summary>
		public static InMemorySite Sample()
		{
			var alice = new SitePrincipal( "7", "i:0#.f|membership|alice@contoso.com", "Alice", true, "alice@contoso.com" ) { IsSiteAdmin = true };
			var site = new InMemorySite( "https://contoso.sharepoint.com/sites/team", "Team", alice );
			var bob = new SitePrincipal( "8", "i:0#.f|membership|bob@contoso.com", "Bob", true, "bob@contoso.com" ) { IsSiteAdmin = false };
			var members = new SitePrincipal( "3", "Team Members", "Team Members", false );
			members.MemberList.Add( alice );
			members.MemberList.Add( bob );
			alice.Memberships = new[] { members };
			bob.Memberships = new[] { members };
			site.Principals.Add( bob );
			site.Principals.Add( members );
			var documents = site.RootWeb.AddLibrary( "Shared Documents", "Documents" ).SiteRootFolder;
			documents.AddFile( "readme.txt", "Welcome to the team site." );
			documents.AddFolder( "Reports" ).AddFile( "q1.txt", "First quarter: 42 units." );
			site.RootWeb.AddWeb( "projects", "Projects" ).AddLibrary( "Documents", "Project Documents" ).SiteRootFolder.AddFile( "plan.txt", "Plan" );
			return site;
		}

		/// <summary>A time later than every earlier one, so each change makes a new version identity.</summary>
		internal DateTime Now()
		{
			var now = DateTime.UtcNow;
			this.clock = now > this.clock ? now : this.clock.AddMilliseconds( 1 );
			return this.clock;
		}

		public SiteWeb FindWeb( string url ) => this.Webs().FirstOrDefault( w => Same( w.Url, url ) );

		public SiteList FindList( string url ) => this.Webs().SelectMany( w => w.SiteLists ).FirstOrDefault( l => Same( l.SiteRootFolder.Url, url ) );

		public SiteFolder FindFolder( string url ) => this.Folders().FirstOrDefault( f => Same( f.Url, url ) );

		public SiteFile FindFile( string url ) => this.Folders().SelectMany( f => f.SiteFiles ).FirstOrDefault( f => Same( f.Url, url ) );

		public SitePrincipal FindPrincipal( string id ) => this.Principals.FirstOrDefault( p => p.Id == id || p.LoginName == id );

		/// <summary>The display names from the root web down to the node at the URL, joined with slashes.</summary>
		public string DisplayPath( string url )
		{
			var names = new List<string>();
			var current = url;
			while( current != null && !Same( current, this.Root.Value ) && current.Length > this.Root.Value.Length )
			{
				var web = this.FindWeb( current );
				var list = this.FindList( current );
				var folder = this.FindFolder( current );
				names.Insert( 0, web?.Title ?? list?.Title ?? folder?.Name ?? current.Substring( current.LastIndexOf( '/' ) + 1 ) );
				current = current.Substring( 0, Math.Max( current.LastIndexOf( '/' ), 0 ) );
			}
			return string.Join( "/", names );
		}

		IEnumerable<SiteWeb> Webs()
		{
			var open = new Stack<SiteWeb>( new[] { this.RootWeb } );
			while( open.Count > 0 )
			{
				var web = open.Pop();
				yield return web;
				foreach( var child in web.SiteWebs )
					open.Push( child );
			}
		}

		IEnumerable<SiteFolder> Folders()
		{
			var open = new Stack<SiteFolder>( this.Webs().SelectMany( w => w.SiteLists ).Select( l => l.SiteRootFolder ) );
			while( open.Count > 0 )
			{
				var folder = open.Pop();
				yield return folder;
				foreach( var child in folder.SiteFolders )
					open.Push( child );
			}
		}

		internal static bool Same( string a, string b ) => string.Equals( a?.TrimEnd( '/' ), b?.TrimEnd( '/' ), StringComparison.OrdinalIgnoreCase );

		// IWebSiteCollector
		public IWebAdaptor PrepareCollectionOfWebSiteByUrl( string url, bool includeChildWebsites ) =>
			this.FindWeb( url ) ?? new SiteWeb( this, null, url, null ) { Missing = true };

		// IPropertyLoader: every property is at hand, so nothing has to be queued for loading.
		public string CollectParentDisplayNameAsPathForFile( ConnectorIdentity identity ) =>
			this.DisplayPath( identity.GetParentIdentity().SharePointUrl.Value );

		public void SetFilePropertiesUpToBeLoaded( IFileAdaptor file, PropertyRequest request ) { }

		public void SetListPropertiesUpToBeLoaded( IListAdaptor list, PropertyRequest request ) { }

		public void SetFolderPropertiesUpToBeLoaded( IFolderAdaptor folder, PropertyRequest folderPropertiesRequest, PropertyRequest objectPropertiesRequest, bool includeChildren, bool includeParentFolderName ) { }

		public void SetWebPropertiesUpToBeLoaded( IWebAdaptor website, PropertyRequest propertiesRequest, bool includeChildren ) { }
	}

	/// <summary>
	/// The operation context over the in-memory site: resolves containers and files by URL, reads
	/// files through the engine's file collector and writes uploads as new file versions.
	/// </summary>
	public class SiteOperationContext : CoreOperationContext
	{
		readonly InMemorySite site;

		public SiteOperationContext( InMemorySite site, Configuration configuration, HelperContainer helperContainer, IFactoryComplex factoryComplex )
			: base( site, configuration, helperContainer, factoryComplex )
		{
			this.site = site;
		}

		public override IRecycleBinAdaptor GetRecycleBin( string webUrl = null ) => this.site.RecycleBin;

		protected override IEnumerable<IPrincipalAdaptor> GetSiteGroups( UserGroupDataRequest request ) =>
			this.site.Principals.Where( p => !p.IsUser );

		protected override IPrincipalAdaptor GetGroup( string groupId, bool includeMembers ) =>
			this.site.Principals.FirstOrDefault( p => !p.IsUser && p.Id == groupId ) ?? throw new NotFoundException( "Group " + groupId + " is not on the site." );

		protected override IPrincipalAdaptor GetUser( string userId, bool includeGroupMemberships ) =>
			this.site.Principals.FirstOrDefault( p => p.IsUser && p.Id == userId ) ?? throw new NotFoundException( "User " + userId + " is not on the site." );

		protected override IEnumerable<IPrincipalAdaptor> GetSiteAdministrators() =>
			this.site.Principals.Where( p => p.IsSiteAdmin == true );

		protected override void ExecuteQuery() => this.site.ExecuteQuery();

		protected override IContainer GetContainer( FolderIdentity folderIdentity, ObjectVersionDataRequest objectDataRequest, FolderDataRequest folderDataRequest, bool includeChildren, CancellationToken cancellationToken )
		{
			var identity = this.FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity( folderIdentity );
			var url = identity.SharePointUrl.Value;
			IContainer container;
			if( identity.IsWeb )
				container = this.site.FindWeb( url ) is SiteWeb web ? new WebContainer( identity, web ) : null;
			else if( identity.IsListFolder() )
				container = this.site.FindList( url ) is SiteList list ? new ListContainer( identity, list ) : null;
			else
				container = this.site.FindFolder( url ) is SiteFolder folder ? new FolderContainer( identity, folder ) : null;
			if( container == null )
				throw new NotFoundException( "Container with identity " + identity.Id + " is null on the server." );

			var parentIdentity = identity.GetParentIdentity();
			if( parentIdentity != null )
			{
				container.ObjectInfoCarrier.ParentFolderDisplayNameAsPath = this.site.DisplayPath( parentIdentity.SharePointUrl.Value );
				HelperContainer.EnsureObjectIsNotBlacklisted( container.ObjectInfoCarrier, this._blacklist );
			}
			return container;
		}

		protected override IPrincipalAdaptor GetCurrentUser( bool includeGroupMemberships = false ) => this.site.CurrentUser;

		protected override IConnectorFile GetFile( ObjectVersionIdentity identity, ObjectVersionDataRequest request )
		{
			var connectorIdentity = this.FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity( identity );
			var collector = new FileCollector( this.site, this.site, this.site, new ParentNameCollector( this.site ),
				new ConnectorFileFactory( this.FactoryComplex.ObjectDataFactory ), this._blacklist );
			return collector.CollectFile( connectorIdentity, request );
		}

		protected override ConnectorException GuaranteeConnectorException( Exception e ) =>
			e as ConnectorException ?? new ConnectorException( ErrorType.Unknown, e.Message, e );

		protected override IConnectorFile UploadBigFile( ObjectVersionIdentity identity, IStreamWrapper content ) => this.Upload( identity, content );

		protected override IConnectorFile UploadSmallFile( ObjectVersionIdentity identity, IStreamWrapper content ) => this.Upload( identity, content );

		IConnectorFile Upload( ObjectVersionIdentity identity, IStreamWrapper content )
		{
			var connectorIdentity = this.FactoryComplex.ConnectorIdentityFactory.BuildConnectorIdentityFromIdentity( identity );
			var url = connectorIdentity.SharePointUrl.Value;
			var parentUrl = connectorIdentity.GetParentIdentity().SharePointUrl.Value;
			var bytes = new MemoryStream();
			content.Stream.CopyTo( bytes );
			this.site.Queue( () =>
			{
				var parent = this.site.FindFolder( parentUrl ) ?? throw new NotFoundException( "Folder " + parentUrl + " is not on the site." );
				var file = this.site.FindFile( url ) ?? parent.AddFile( url.Substring( url.LastIndexOf( '/' ) + 1 ) );
				file.Write( bytes.ToArray() );
			} );
			this.ExecuteQuery();
			return this.GetFile( identity, null );
		}
	}

	/// <summary>A user or a group of the site.</summary>
	public class SitePrincipal : IPrincipalAdaptor
	{
		public SitePrincipal( string id, string loginName, string title, bool isUser, string email = null )
		{
			this.Id = id;
			this.LoginName = loginName;
			this.Title = title;
			this.IsUser = isUser;
			this.Email = email;
		}

		public string Id { get; }
		public string LoginName { get; }
		public string Title { get; }
		public string Email { get; }
		public bool IsUser { get; }
		public bool IsDomainGroup => false;
		public bool IsSharePointGroup => !this.IsUser;
		public bool? IsSiteAdmin { get; set; }
		public List<SitePrincipal> MemberList { get; } = new List<SitePrincipal>();
		public IEnumerable<IPrincipalAdaptor> Members => this.MemberList;
		public IEnumerable<IPrincipalAdaptor> Memberships { get; set; } = new IPrincipalAdaptor[ 0 ];

		public string GetSecurityGroupNameForAssociation( Dictionary<string, string> knownSecurityGroups ) =>
			knownSecurityGroups != null && knownSecurityGroups.TryGetValue( this.LoginName, out var name ) ? name : null;

		public Subject GetSubject( string domain ) =>
			this.IsUser ? (Subject)Subject.User( this.Id, this.GetName( domain ) ) : Subject.Group( this.Id, this.GetName( domain ) );

		public bool ShouldGroupBeIgnored( bool disableSharingLinks ) =>
			disableSharingLinks && !this.IsUser && this.Title.StartsWith( "SharingLinks.", StringComparison.OrdinalIgnoreCase );

		public string GetName( string domain ) =>
			this.IsUser ? this.LoginName : domain == null ? this.Title : domain + "\\" + this.Title;
	}

	/// <summary>What every node of the site has: a URL, a name, times and the site it belongs to.</summary>
	public abstract class SiteNode : IObjectInfoCarrier
	{
		protected SiteNode( InMemorySite site, string url, string name )
		{
			this.Site = site;
			this.Url = url;
			this.Name = name;
			this.TimeCreated = this.TimeLastModified = site.Now();
		}

		public InMemorySite Site { get; }
		public string Url { get; protected set; }
		public string Name { get; protected set; }
		public bool Missing { get; set; }
		public virtual string DisplayName => this.Name;
		public DateTime TimeCreated { get; }
		public DateTime TimeLastModified { get; protected set; }
		public bool IsNullOnServer => this.Missing;
		public SharePointUrl ServerUrl => new SharePointUrl( this.Url );
		public abstract FileContainerType FileContainerType { get; }
		public abstract IconManager.Icons Icon { get; }
		public virtual bool IsFolder => true;
		public virtual IEnumerable<IFileInfoCarrier> AttachedFiles => new IFileInfoCarrier[ 0 ];
		public ObjectCapabilities Capabilities { get; } = new ObjectCapabilities();
		public string ParentFolderDisplayName => this.Site.DisplayPath( this.Url.Substring( 0, this.Url.LastIndexOf( '/' ) ) ).Split( '/' ).Last();
		public string ParentFolderDisplayNameAsPath { get; set; }
		public virtual IEnumerable<IFieldValueAdaptor> Properties => new IFieldValueAdaptor[] { new SiteField( "Title", this.DisplayName ) };
		public List<IRoleAssignmentAdaptor> RoleAssignments { get; } = new List<IRoleAssignmentAdaptor>();
	}

	/// <summary>A web (site or subsite) with its document libraries and subwebs.</summary>
	public class SiteWeb : SiteNode, IWebAdaptor
	{
		public SiteWeb( InMemorySite site, SiteWeb parent, string url, string title ) : base( site, url, title ) { }

		public List<SiteWeb> SiteWebs { get; } = new List<SiteWeb>();
		public List<SiteList> SiteLists { get; } = new List<SiteList>();
		public Guid AppInstanceId => Guid.Empty;
		public IEnumerable<IListAdaptor> Lists => this.SiteLists;
		public IEnumerable<IWebAdaptor> Webs => this.SiteWebs;
		public string Title => this.Name;
		public override FileContainerType FileContainerType => FileContainerType.Folder;
		public override IconManager.Icons Icon => IconManager.Icons.WebIcon;

		public SiteWeb AddWeb( string urlName, string title )
		{
			var web = new SiteWeb( this.Site, this, this.Url.TrimEnd( '/' ) + "/" + urlName, title );
			this.SiteWebs.Add( web );
			return web;
		}

		public SiteList AddLibrary( string urlName, string title )
		{
			var list = new SiteList( this.Site, this.Url.TrimEnd( '/' ) + "/" + urlName, title );
			this.SiteLists.Add( list );
			return list;
		}

		/// <summary>
		/// As on the server, asking for a file that is not there fails the next query with "file not
		/// found", and one the signed-in user may not see with "access denied".
		/// </summary>
		public IFileAdaptor PrepareCollectionOfFileByUrl( SharePointUrl url, Func<string> parentNameCollectorFunction )
		{
			var file = this.Site.FindFile( url.Value );
			if( file != null && file.IsVisibleToCurrentUser )
				return file;
			if( file != null )
				this.Site.Queue( () => throw new ConnectorException( ErrorType.Forbidden, "Access denied." ) );
			else
				this.Site.Queue( () => throw new ConnectorException( ErrorType.FileNotFound, "File Not Found." ) );
			return new SiteFile( this.Site, null, url.Value ) { Missing = true };
		}

		public IListAdaptor PrepareCollectionOfListByUrl( SharePointUrl url ) =>
			this.Site.FindList( url.Value ) ?? new SiteList( this.Site, url.Value, null ) { Missing = true };

		public IFolderAdaptor PrepareCollectionOfFolderByUrl( SharePointUrl url, string folderParentName ) =>
			this.Site.FindFolder( url.Value ) ?? new SiteFolder( this.Site, null, url.Value ) { Missing = true };
	}

	/// <summary>A document library: a list whose root folder holds the files.</summary>
	public class SiteList : SiteNode, IListAdaptor
	{
		public SiteList( InMemorySite site, string url, string title ) : base( site, url, title )
		{
			this.SiteRootFolder = new SiteFolder( site, null, url );
		}

		public SiteFolder SiteRootFolder { get; }
		public ListBaseType BaseType => ListBaseType.DocumentLibrary;
		public bool Hidden { get; set; }
		public IFolderAdaptor RootFolder => this.SiteRootFolder;
		public string Title => this.Name;
		public override FileContainerType FileContainerType => FileContainerType.Folder;
		public override IconManager.Icons Icon => IconManager.Icons.FolderIcon;
	}

	/// <summary>A folder of a library.</summary>
	public class SiteFolder : SiteNode, IFolderAdaptor
	{
		public SiteFolder( InMemorySite site, SiteFolder parent, string url )
			: base( site, url, url.Substring( url.LastIndexOf( '/' ) + 1 ) )
		{
		}

		public List<SiteFolder> SiteFolders { get; } = new List<SiteFolder>();
		public List<SiteFile> SiteFiles { get; } = new List<SiteFile>();
		public IEnumerable<IFolderAdaptor> Folders => this.SiteFolders;
		public IEnumerable<IFileAdaptor> Files => this.SiteFiles.Where( f => f.IsVisibleToCurrentUser );
		string IFolderAdaptor.Name => this.Name;
		public override FileContainerType FileContainerType => FileContainerType.Folder;
		public override IconManager.Icons Icon => IconManager.Icons.FolderIcon;

		public SiteFolder AddFolder( string name )
		{
			var folder = new SiteFolder( this.Site, this, this.Url + "/" + name );
			this.SiteFolders.Add( folder );
			return folder;
		}

		public SiteFile AddFile( string name, string text = null )
		{
			var file = new SiteFile( this.Site, this, this.Url + "/" + name );
			this.SiteFiles.Add( file );
			if( text != null )
				file.Write( System.Text.Encoding.UTF8.GetBytes( text ) );
			return file;
		}
	}

	/// <summary>
	/// A file with its checked-in versions; while it is checked out, uploads go to a draft that
	/// check-in makes the next version and undoing the check-out drops.
	/// </summary>
	public class SiteFile : SiteNode, IFileAdaptor, IFileInfoCarrier
	{
		string title;
		string newTitle;

		public SiteFile( InMemorySite site, SiteFolder folder, string url )
			: base( site, url, url.Substring( url.LastIndexOf( '/' ) + 1 ) )
		{
			this.Folder = folder;
			this.ListItemAllFields = new SiteListItem( this );
		}

		public SiteFolder Folder { get; private set; }
		public List<byte[]> Versions { get; } = new List<byte[]>();
		public byte[] Draft { get; private set; }
		public SitePrincipal CheckedOutBy { get; private set; }
		public HashSet<string> HiddenFrom { get; } = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		internal bool IsVisibleToCurrentUser => !this.HiddenFrom.Contains( this.Site.CurrentUser.LoginName );

		public override string DisplayName => this.title ?? Path.GetFileNameWithoutExtension( this.Name );
		public override FileContainerType FileContainerType => FileContainerType.SingleDocument;
		public override IconManager.Icons Icon => IconManager.Icons.ObjectIcon;
		public override bool IsFolder => false;
		public override IEnumerable<IFileInfoCarrier> AttachedFiles => new IFileInfoCarrier[] { this };
		public long Size => this.Versions.Count == 0 ? 0 : this.Versions.Last().Length;
		public FileSizePrecision FileSizePrecision => FileSizePrecision.Exact;
		public string FileName => this.Name;

		public IPrincipalAdaptor CheckedOutByUser => this.CheckedOutBy;
		public string Extension => Path.GetExtension( this.Name ).TrimStart( '.' );
		public string FileDirRef => this.Url.Substring( 0, this.Url.LastIndexOf( '/' ) );
		public string FileLeafRef { get => this.Name; set => this.Name = value; }
		public bool IsCheckedOut => this.CheckedOutBy != null;
		public IListItemAdaptor ListItemAllFields { get; }
		public string Title { get => this.DisplayName; set => this.newTitle = value; }

		internal void Write( byte[] content )
		{
			if( this.IsCheckedOut )
			{
				if( this.CheckedOutBy != this.Site.CurrentUser )
					throw new AlreadyLockedException( "File is checked out by " + this.CheckedOutBy.LoginName );
				this.Draft = content;
			}
			else
			{
				this.Versions.Add( content );
			}
			this.TimeLastModified = this.Site.Now();
		}

		internal void ApplyTitle() => this.title = this.newTitle ?? this.title;

		public void CheckIn( string comment, CheckinType checkInType ) => this.Site.Queue( () =>
		{
			if( this.CheckedOutBy != this.Site.CurrentUser )
				throw new ConnectorException( ErrorType.InternalError, "The file is not checked out to you." );
			if( this.Draft != null )
				this.Versions.Add( this.Draft );
			this.Draft = null;
			this.CheckedOutBy = null;
			this.TimeLastModified = this.Site.Now();
		} );

		public void CheckOut() => this.Site.Queue( () =>
		{
			if( this.CheckedOutBy != null )
				throw new AlreadyLockedException( "File is checked out by " + this.CheckedOutBy.LoginName );
			this.CheckedOutBy = this.Site.CurrentUser;
			this.TimeLastModified = this.Site.Now();
		} );

		public void UndoCheckOut() => this.Site.Queue( () =>
		{
			this.Draft = null;
			this.CheckedOutBy = null;
			this.TimeLastModified = this.Site.Now();
		} );

		public void DeleteObject() => this.Site.Queue( () => this.Folder.SiteFiles.Remove( this ) );

		public void SetupUpForRecycling() => this.Site.Queue( () =>
		{
			this.Folder.SiteFiles.Remove( this );
			this.Site.RecycleBin.Add( this );
		} );

		public Guid GetNewRecycleItemId() => this.Site.RecycleBin.IdOf( this );

		public void SetupForStreaming() { }

		public Stream GetStream() => new MemoryStream( this.Versions.LastOrDefault() ?? new byte[ 0 ], false );

		public void MoveTo( string newUrl, MoveOperationType moveOperations ) => this.Site.Queue( () =>
		{
			if( this.CheckedOutBy != null && this.CheckedOutBy != this.Site.CurrentUser )
				throw new AlreadyLockedException( "File is checked out by " + this.CheckedOutBy.LoginName );
			var target = this.Site.FindFolder( newUrl.Substring( 0, newUrl.LastIndexOf( '/' ) ) ) ?? throw new NotFoundException( "No folder for " + newUrl );
			if( this.Site.FindFile( newUrl ) is SiteFile existing && existing != this && ( moveOperations & MoveOperationType.Overwrite ) == 0 )
				throw new ConnectorException( ErrorType.InternalError, "A file already exists at " + newUrl );
			this.Folder.SiteFiles.Remove( this );
			target.SiteFiles.Add( this );
			this.Folder = target;
			this.Url = newUrl;
			this.Name = newUrl.Substring( newUrl.LastIndexOf( '/' ) + 1 );
			this.TimeLastModified = this.Site.Now();
		} );

		internal void Restore( SiteFolder folder )
		{
			folder.SiteFiles.Add( this );
			this.Folder = folder;
		}
	}

	/// <summary>The list item of a file: its fields, visibility and the user's effective permissions.</summary>
	public class SiteListItem : IListItemAdaptor
	{
		readonly SiteFile file;

		public SiteListItem( SiteFile file ) { this.file = file; }

		public string DisplayName => this.file.DisplayName;
		public IDictionary<string, IFieldValueAdaptor> FieldValues => this.file.Properties.ToDictionary( p => p.Name );
		public List<IRoleAssignmentAdaptor> RoleAssignments => this.file.RoleAssignments;
		public bool IsHidden => false;

		public IBasePermissionsAdaptor GetUserEffectivePermissions( string loginName ) => new SitePermissions( !this.file.HiddenFrom.Contains( loginName ) );

		public void LoadUserEffectivePermissions( string loginName ) { }

		public void SetUpForGettingItemVisibilityToUser() { }

		public bool GetIsVisibleToCurrentUserResult() => this.file.IsVisibleToCurrentUser;

		public void Update() => this.file.Site.Queue( this.file.ApplyTitle );
	}

	/// <summary>Effective permissions: a user either may work with the file or not see it at all.</summary>
	public class SitePermissions : IBasePermissionsAdaptor
	{
		readonly bool granted;

		public SitePermissions( bool granted ) { this.granted = granted; }

		public bool Has( PermissionKind permissionKind ) => this.granted;
	}

	/// <summary>A text field value of a node.</summary>
	public class SiteField : IFieldValueAdaptor
	{
		public SiteField( string name, string value )
		{
			this.Name = name;
			this.AsSingleValue = value;
		}

		public string Name { get; }
		public bool IsSingleValue => true;
		public string AsSingleValue { get; }
		public IEnumerable<string> AsMultipleValues => new[] { this.AsSingleValue };
	}

	/// <summary>The site's recycle bin: deleted files that can be restored to their folder.</summary>
	public class SiteRecycleBin : IRecycleBinAdaptor
	{
		readonly List<SiteRecycleBinItem> items = new List<SiteRecycleBinItem>();

		public int Count => this.items.Count;

		internal void Add( SiteFile file ) => this.items.Add( new SiteRecycleBinItem( this, file ) );

		internal Guid IdOf( SiteFile file ) => this.items.FirstOrDefault( i => i.File == file )?.Id ?? Guid.Empty;

		internal void Remove( SiteRecycleBinItem item ) => this.items.Remove( item );

		public IRecycleBinItemAdaptor GetById( Guid id ) => this.items.FirstOrDefault( i => i.Id == id );

		public IEnumerable<IRecycleBinItemAdaptor> GetContents() => this.items.ToList();
	}

	/// <summary>One deleted file in the recycle bin.</summary>
	public class SiteRecycleBinItem : IRecycleBinItemAdaptor
	{
		readonly SiteRecycleBin bin;
		readonly SiteFolder folder;

		public SiteRecycleBinItem( SiteRecycleBin bin, SiteFile file )
		{
			this.bin = bin;
			this.File = file;
			this.folder = file.Folder;
		}

		public SiteFile File { get; }
		public Guid Id { get; } = Guid.NewGuid();
		public string LeafName => this.File.Name;
		public string Title => this.File.DisplayName;

		public void Restore() => this.File.Site.Queue( () =>
		{
			this.bin.Remove( this );
			this.File.Restore( this.folder );
		} );
	}
}
