using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Mfiles.Connectors.Wrapping;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Online;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using Mfiles.SharePoint.Connector.Online.DeltaCrawler;
using Mfiles.SharePoint.Connector.Online.ExceptionHandling;
using Microsoft.SharePoint.Client;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The connector application (060) behind its licence check: its connector service, created as
	/// its CreateServices creates it, saves a connection to a team site of the in-memory tenant; the
	/// connection opens sessions as the signed-in site user and crawls the site.
	/// </summary>
	public class ConnectorTests : IDisposable
	{
		/// <summary>The connection's instance: the server names instances by GUID.</summary>
		readonly string team = Guid.NewGuid().ToString( "N" );
		const string Readme = "__ROOT__/Shared Documents/readme.txt|__ROOT__|O";

		readonly string root = Path.Combine( Path.GetTempPath(), "sp-conn-" + Guid.NewGuid().ToString( "N" ) );
		readonly Vault vault = HostVault.Create();
		readonly TenantEndpoint tenant = Tenant.Listen();
		readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
		readonly string siteUrl;
		readonly Site site;
		readonly RepositoryConnectionFactory service;

		IOperationContext Operation => new HostOperationContext( this.vault );

		public ConnectorTests()
		{
			// The tenant's hosts are reached through its web front on this machine.
			WebRequest.DefaultWebProxy = this.tenant;
			this.siteUrl = "http://t" + this.team.Substring( 0, 8 ) + ".sharepoint.com/sites/team";
			var alice = new User( "i:0#.f|membership|alice@contoso.com", "Alice", "alice@contoso.com" ) { Password = "Alice-pw1" };
			this.site = Tenant.AddSite( this.siteUrl, "Team Site", alice );
			var bob = this.site.AddUser( new User( "i:0#.f|membership|bob@contoso.com", "Bob", "bob@contoso.com" ) { Password = "Bob-pw1" } );
			var members = this.site.AddGroup( "Team Members", alice, bob );
			this.site.RootWeb.RoleAssignments.Add( members, this.site.RootWeb.RoleDefinitions.GetByName( "Contribute" ) );
			var documents = this.site.RootWeb.AddLibrary( "Shared Documents", "Documents" ).RootFolder;
			documents.AddFile( "readme.txt", Encoding.UTF8.GetBytes( "Welcome to the team site." ) );
			documents.AddFolder( "Reports" ).AddFile( "q1.txt", Encoding.UTF8.GetBytes( "First quarter: 42 units." ) );
			this.site.RootWeb.AddWeb( "projects", "Projects" ).AddLibrary( "Documents", "Project Documents" ).RootFolder.AddFile( "plan.txt", Encoding.UTF8.GetBytes( "Plan" ) );

			// The application refuses to run without a licence; its service is created behind the check.
			var app = new Application();
			var context = new HostApplicationContext( this.vault, Guid.NewGuid(), "SharePoint", null, Path.Combine( this.root, "Server", "Vaults", "Sample", "Apps" ) );
			app.Initialize( this.Operation, context );
			// The administrator has signed the permissions account in on the connection's dashboard.
			context.Authentications[ Tuple.Create( this.team, ExtensionAuthenticationSpecialUserType.PermissionsAccount ) ] =
				new AuthenticationData( "SharePoint Basic", new AuthenticationProperties( new Dictionary<string, string> { { "username", "alice@contoso.com" }, { "password", "Alice-pw1" } } ) );
			this.service = new RepositoryConnectionFactory( this.Operation, app );
			this.service.RegisterToConfigurationsEditor( this.Operation );
		}

		public void Dispose()
		{
			WebRequest.DefaultWebProxy = this.proxy;
			this.tenant.Dispose();
			if( Directory.Exists( this.root ) )
				Directory.Delete( this.root, true );
		}

		string Method( string method, string instance, string input = "{}" ) => this.service.ExecuteExtensionMethod( this.Operation, instance, method, input );

		/// <summary>Saves a connection to the team site as the administrator does: add it, load the default configuration, set the location and sign-in.</summary>
		void Save()
		{
			this.Method( "AddConfiguration", this.team );
			var configuration = JObject.Parse( this.service.GetDefaultConfigurationString( this.Operation, null ) );
			configuration[ "declaration" ][ "authenticationType" ] = "UserAccount";
			configuration[ "customConfiguration" ][ "Location" ] = this.siteUrl;
			this.Method( "SaveConfiguration", this.team, new JObject { { "text", configuration.ToString() } }.ToString() );
		}

		ExceptionHandlingRepositorySession Open( string user = "alice@contoso.com", string password = "Alice-pw1" )
		{
			this.Save();
			var connection = this.service.CreateRepositoryConnection( this.Operation, this.team );
			return (ExceptionHandlingRepositorySession)connection.Open( SignIn( user, password ) );
		}

		/// <summary>The sign-in of the vault user with the given ID.</summary>
		static RepositorySessionInformation SignIn( string user, string password, int userId = 1 ) =>
			new SessionInformation( new AuthenticationData( "SharePoint Basic",
				new AuthenticationProperties( new Dictionary<string, string> { { "username", user }, { "password", password } } ) ), userId );

		static HostObjectVersionDataRequest ObjectRequest()
		{
			var request = new HostObjectVersionDataRequest( null, new List<string>(), new List<string>() );
			request.SetLocationRequest( RequestPartUsage.Required );
			return request;
		}

		static ObjectVersionIdentity Latest( string id ) => CyviRel.Extensibility.ExternalRepositories.Latest.ObjectVersionIdentity( "Document", id );

		static string Download( IRepositorySession session, string id ) =>
			new StreamReader( session.DownloadFile( Latest( id ), new FileVersionIdentity( id ), null ).Content ).ReadToEnd();

		[Fact]
		public void ANewConnectionIsSavedWithItsLocation()
		{
			this.Save();
			Assert.Contains( this.team, this.service.GetRepositoryConnectionIds( this.Operation, true ) );
			Assert.Contains( this.siteUrl, this.Method( "GetConfiguration", this.team ) );
		}

		[Fact]
		public void AWrongPasswordIsRefused()
		{
			Assert.ThrowsAny<AuthenticationFailedException>( () => this.Open( password: "wrong" ).Ping() );
		}

		[Fact]
		public void BrowsingListsSubsitesLibrariesFoldersAndFiles()
		{
			var session = this.Open();
			var rootFolder = session.GetFolderContents( new FolderIdentity( "__ROOT__|__ROOT__|F" ), null, ObjectRequest(), new HostFolderDataRequest( null ) );
			Assert.Equal( new[] { "Projects", "Documents" }, rootFolder.Folders.Select( f => f.FolderInfo.Name ) );
			var library = session.GetFolderContents( new FolderIdentity( "__ROOT__/Shared Documents|__ROOT__|F" ), null, ObjectRequest(), new HostFolderDataRequest( null ) );
			Assert.Equal( "Reports", library.Folders.Single().FolderInfo.Name );
			Assert.Equal( Readme, library.Objects.Single().Identity.Id );
			Assert.Equal( "Documents", library.Objects.Single().Location.Name );
		}

		[Fact]
		public void ReadingGivesTheObjectDataAndTheFile()
		{
			var session = this.Open( "bob@contoso.com", "Bob-pw1" );
			var responses = session.GetObjectData( new[] { Latest( Readme ), Latest( "__ROOT__/Shared Documents/gone.txt|__ROOT__|O" ) }, ObjectRequest() ).ToList();
			Assert.Equal( "readme.txt", responses[ 0 ].Result.ObjectVersionInfo.Files.Single().Name );
			Assert.False( responses[ 1 ].Successful );
			Assert.Equal( "Welcome to the team site.", Download( session, Readme ) );
		}

		[Fact]
		public void EachFileVersionOfOneObjectGetsItsOwnReadAccess()
		{
			var session = this.Open();
			var first = session.GetObjectData( new[] { Latest( Readme ) }, ObjectRequest() ).Single().Result.Identity;
			session.UploadFile( Latest( Readme ), new FileVersionIdentity( Readme ), new MemoryStream( Encoding.UTF8.GetBytes( "Edited." ) ) );
			// The latest version is readable; the replaced one is not, another version being visible instead.
			var access = session.GetFileReadAccessForUser( new[] {
				new ObjectFileVersionIdentity( Latest( Readme ), new FileVersionIdentity( Readme ) ),
				new ObjectFileVersionIdentity( first, new FileVersionIdentity( Readme, first.VersionId, first.SortKey ) ) } );
			Assert.Equal( new[] { true, false }, access.Select( a => a.ReadAccessAllowed ) );
		}

		[Fact]
		public void WritingANewFileAddsItToTheLibraryWhereItCanBeRenamed()
		{
			var session = this.Open();
			var notes = "__ROOT__/Shared Documents/notes.txt|__ROOT__|O";
			session.UploadFile( Latest( notes ), new FileVersionIdentity( notes ), new MemoryStream( Encoding.UTF8.GetBytes( "New notes." ) ) );
			var minutes = session.RenameObject( Latest( notes ), "minutes", null ).Identity.Id;
			Assert.Equal( "__ROOT__/Shared Documents/minutes.txt|__ROOT__|O", minutes );
			Assert.Equal( "New notes.", Download( session, minutes ) );
		}

		[Fact]
		public void CheckOutUploadAndCheckInMakeANewVersionAsTheSignedInUser()
		{
			var session = this.Open( "bob@contoso.com", "Bob-pw1" );
			Assert.Null( session.CheckOut( new[] { Latest( Readme ) }, true, null ).Exception );
			Assert.Equal( "Bob", this.site.RootWeb.GetFileByServerRelativeUrl( "/sites/team/Shared Documents/readme.txt" ).CheckedOutByUser.Title );
			session.UploadFile( Latest( Readme ), new FileVersionIdentity( Readme ), new MemoryStream( Encoding.UTF8.GetBytes( "Edited." ) ) );
			Assert.Null( session.CheckIn( new[] { Latest( Readme ) }, true, null ).Exception );
			Assert.Equal( "Edited.", Download( session, Readme ) );
			// A check-out the site throttles once is sent again after the wait it asks for.
			var context = new ClientContextWithThrottlingSupport( this.siteUrl, new Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.RateLimiter(
				new Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings.TenantRateLimitSettings(), null ) ) { Credentials = new SharePointOnlineCredentials( "bob@contoso.com", new NetworkCredential( "", "Bob-pw1" ).SecurePassword ) };
			var file = context.Web.GetFileByServerRelativeUrl( "/sites/team/Shared Documents/readme.txt" );
			file.CheckOut();
			this.site.ThrottledQueries = 1;
			context.ExecuteQuery();
			Assert.Equal( "Bob", file.CheckedOutByUser?.Title );
		}

		/// <summary>A stream that, like a network share's, gives at most a megabyte a read.</summary>
		class Pieces : MemoryStream
		{
			public Pieces( byte[] content ) : base( content ) { }
			public override int Read( byte[] buffer, int offset, int count ) => base.Read( buffer, offset, Math.Min( count, 1 << 20 ) );
		}

		[Fact]
		public void ALargeFileReadInPiecesIsStoredWhole()
		{
			var session = this.Open();
			var content = new byte[ 10 << 20 ];
			new Random( 7 ).NextBytes( content );
			session.UploadFile( Latest( Readme ), new FileVersionIdentity( Readme ), new Pieces( content ) );
			var stored = new MemoryStream();
			session.DownloadFile( Latest( Readme ), new FileVersionIdentity( Readme ), null ).Content.CopyTo( stored );
			Assert.Equal( content.Length, stored.Length );
			Assert.True( content.SequenceEqual( stored.ToArray() ) );
		}

		[Fact]
		public void AFileCheckedOutByOneUserIsRefusedToAnotherUntilTheFirstChecksItIn()
		{
			var bob = this.Open( "bob@contoso.com", "Bob-pw1" );
			Assert.Null( bob.CheckOut( new[] { Latest( Readme ) }, true, null ).Exception );
			var alice = (ExceptionHandlingRepositorySession)this.service.CreateRepositoryConnection( this.Operation, this.team ).Open( SignIn( "alice@contoso.com", "Alice-pw1", 2 ) );
			Assert.Contains( "checked out for editing by i:0#.f|membership|bob@contoso.com", Assert.ThrowsAny<Exception>( () =>
				alice.UploadFile( Latest( Readme ), new FileVersionIdentity( Readme ), new MemoryStream( Encoding.UTF8.GetBytes( "Alice's." ) ) ) ).Message );
			Assert.NotNull( alice.CheckIn( new[] { Latest( Readme ) }, true, null ).Exception );
			bob.UploadFile( Latest( Readme ), new FileVersionIdentity( Readme ), new MemoryStream( Encoding.UTF8.GetBytes( "Bob's." ) ) );
			Assert.Null( bob.CheckIn( new[] { Latest( Readme ) }, true, null ).Exception );
			Assert.Equal( "Bob's.", Download( alice, Readme ) );
		}

		[Fact]
		public void TwoUsersWorkingAtOnceEachActAsThemselves()
		{
			var bob = this.Open( "bob@contoso.com", "Bob-pw1" );
			var alice = (ExceptionHandlingRepositorySession)this.service.CreateRepositoryConnection( this.Operation, this.team ).Open( SignIn( "alice@contoso.com", "Alice-pw1", 2 ) );
			var file = this.site.RootWeb.GetFileByServerRelativeUrl( "/sites/team/Shared Documents/readme.txt" );
			var owners = new List<string>();
			var errors = new List<Exception>();
			var checkingOut = new System.Threading.Thread( () =>
			{
				for( var i = 0; i < 40; i++ )
				{
					errors.Add( bob.CheckOut( new[] { Latest( Readme ) }, true, null ).Exception );
					owners.Add( file.CheckedOutByUser?.Title );
					errors.Add( bob.CheckIn( new[] { Latest( Readme ) }, true, null ).Exception );
				}
			} );
			checkingOut.Start();
			var reads = 0;
			while( checkingOut.IsAlive )
			{
				Assert.Equal( "Welcome to the team site.", Download( alice, Readme ) );
				reads++;
			}
			checkingOut.Join();
			Assert.All( errors, Assert.Null );
			Assert.All( owners, owner => Assert.Equal( "Bob", owner ) );
			Assert.Null( file.CheckedOutByUser );
			Assert.True( reads > 0 );
		}

		ICustomCrawling Crawling()
		{
			this.Save();
			return (ICustomCrawling)this.service.CreateRepositoryConnection( this.Operation, this.team );
		}

		static List<string> Crawl( ICrawler crawler )
		{
			var found = new List<string>();
			do
				found.AddRange( crawler.GetNextBatch( 100 ).NewAndModifiedObjects.Select( o => o.Id ) );
			while( crawler.HasMoreObjects );
			return found;
		}

		[Fact]
		public void AFullCrawlFindsEveryFileOfTheSite()
		{
			var crawler = this.Crawling().CreateFullCrawler( SignIn( "alice@contoso.com", "Alice-pw1" ) );
			crawler.MoveToFirstPosition();
			Assert.Equal( new[] { "__ROOT__/Shared Documents/Reports/q1.txt|__ROOT__|O", Readme, "__ROOT__/projects/Documents/plan.txt|__ROOT__/projects|O" },
				Crawl( crawler ).Where( id => id.EndsWith( "|O" ) ).OrderBy( id => id, StringComparer.Ordinal ) );
		}

		[Fact]
		public void ADeltaCrawlFindsWhatChangedSinceItsLastRun()
		{
			// The latest position is a minute back, and the crawler reads changes up to a second ago.
			var crawler = this.Crawling().CreateDeltaCrawler( SignIn( "alice@contoso.com", "Alice-pw1" ) );
			crawler.MoveToLatestPosition();
			System.Threading.Thread.Sleep( 1100 );
			Assert.Contains( Readme, Crawl( crawler ) );
			this.site.RootWeb.GetFolderByServerRelativeUrl( "/sites/team/Shared Documents/Reports" ).AddFile( "q2.txt", Encoding.UTF8.GetBytes( "Second quarter." ) );
			System.Threading.Thread.Sleep( 1100 );
			Assert.Equal( new[] { "__ROOT__/Shared Documents/Reports/q2.txt|__ROOT__|O" }, Crawl( crawler ) );
		}

		/// <summary>Queues one folder for crawling again, as a permission change on it does, at the first collection only.</summary>
		class OneFolderToCrawl : INodesToCrawlCollector
		{
			readonly string folder;
			bool collected;
			public OneFolderToCrawl( string folder ) { this.folder = folder; }
			public IEnumerable<FolderIdentityWrapper> CollectNodesToCrawl( string startPosition, string endPosition )
			{
				var nodes = this.collected ? new FolderIdentityWrapper[ 0 ] : new[] { new FolderIdentityWrapper( new FolderIdentity( this.folder ) ) };
				this.collected = true;
				return nodes;
			}
			public void ClearState() { }
			public List<string> FilteredOutItemRoleChangesForFiles { get; } = new List<string>();
			public bool HasRoleDefinitionChanges => false;
			public bool HasRoleAssignmentChangesInRoot => false;
			public bool HasFileItemRoleAssignmentChanges => false;
			public bool HasFileRoleAssignmentChanges => false;
		}

		[Fact]
		public void ADeltaCrawlerGivenNoFolderContentSourceCrawlsQueuedFoldersWithItsOwn()
		{
			// The connection's delta crawler lends its client and collectors to one made without a folder content source.
			var made = (SharePointDeltaCrawler)typeof( ConnectorCrawlerWrapper ).GetField( "instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance )
				.GetValue( this.Crawling().CreateDeltaCrawler( SignIn( "alice@contoso.com", "Alice-pw1" ) ) );
			T Field<T>( string name ) => (T)typeof( SharePointDeltaCrawler ).GetField( name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance ).GetValue( made );
			var crawler = new SharePointDeltaCrawler( Field<ISharePointClientOnline>( "_client" ), Field<IGraphClient>( "_graphClient" ), TimeSpan.FromDays( 30 ),
				Field<IObjectVersionDataCollector>( "_objectVersionDataCollector" ), Field<IChangeCollector>( "_changeCollector" ), TimeSpan.FromHours( 1 ),
				NamedAclUsage.Never, Field<IFactoryComplex>( "_factoryComplex" ), new OneFolderToCrawl( "__ROOT__/Shared Documents/Reports|__ROOT__|F" ) );
			crawler.MoveToLatestPosition();
			System.Threading.Thread.Sleep( 1100 );
			Assert.Contains( "__ROOT__/Shared Documents/Reports/q1.txt|__ROOT__|O", Crawl( crawler ) );
		}

		/// <summary>The server's session information: the user's sign-in, kept in the server's store of authentication data.</summary>
		class SessionInformation : RepositorySessionInformation
		{
			public SessionInformation( AuthenticationData data, int userId ) : base( data, AuthenticationReason.Default, new Store { Data = data }, new User( userId ) ) { }

			class User : CyviRelUserInfo
			{
				public User( int userId ) : base( MFilesUserType.NormalUser, userId ) { }
			}

			class Store : IAuthenticationDataStore
			{
				public AuthenticationData Data;
				public AuthenticationData RetrieveAuthenticationData( AuthenticationInfoCollection supportedAuthentications ) => this.Data;
				public void UpdateAuthenticationData( AuthenticationData authenticationData, string loginName ) => this.Data = authenticationData;
			}
		}
	}
}
