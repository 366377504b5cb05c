using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyviRel.BatchProcessor.Components;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.ExternalConnectors.NetworkFolderConnector;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using CyviRel.ExternalConnectors.SmartMigration;
using CyviRel.ExternalConnectors.SmartMigration.BatchProcessor;
using CyviRel.Host.Extensibility;
using MFilesAPI;
using Newtonsoft.Json;
using Xunit;

namespace Migration.Tests
{
	/// <summary>
	/// The server with one repository connection, "share": the network-folder connector (058) over a
	/// local folder. It lists the connection, reports it available and indexed, reads its files for
	/// the migration, and indexes it for the application's active object indexers when asked.
	/// </summary>
	public class ShareServer : HostApplicationContext, IRepositoryConnectorAccess, IObjectIndexAccess
	{
		class SessionInformation : RepositorySessionInformation
		{
			public SessionInformation( AuthenticationData data ) : base( data, AuthenticationReason.Default, null, null ) { }
		}

		public const string Connection = "share";
		static string LocalUser => Environment.UserName == "root" ? "daemon" : Environment.UserName;

		readonly string folder;
		public Func<IObjectIndexerService> Indexers { get; set; }

		public ShareServer( Vault vault, string root, string folder ) : base( vault, Guid.NewGuid(), "SmartMigration", null, root )
		{
			this.folder = folder;
			vault.ExternalObjectOperations.ExternalFileReader = this.Download;
		}

		NetworkFolderSession Open()
		{
			var json = "{\"declaration\":{\"enabled\":true,\"displayName\":\"Share\",\"authenticationType\":\"UserAccount\"},\"customConfiguration\":"
				+ "{\"locationMode\":\"Single\",\"location\":\"" + this.folder + "\",\"deleteBehavior\":\"HiddenFile\"}}";
			var configuration = JsonConvert.DeserializeObject<RepositoryConnectorConfiguration<ConfigurationRoot>>( json );
			var connection = new NetworkFolderConnection( null,
				new RepositoryConnectionParameters<RepositoryConnectorConfiguration<ConfigurationRoot>>( configuration, false, Path.GetTempPath(), Connection ), CancellationToken.None );
			return (NetworkFolderSession)connection.Open( new SessionInformation( new AuthenticationData( ConfigurationRoot.AuthenticationProviderName,
				new AuthenticationProperties( new Dictionary<string, string> { { "username", LocalUser }, { "password", "daemon-pass" } } ) ) ) );
		}

		/// <summary>The files in the share's top folder as the server hands external objects to indexers.</summary>
		public List<ObjectVersionAndProperties> Read()
		{
			Process.Start( "chown", $"-R {LocalUser} \"{this.folder}\"" ).WaitForExit();
			var objects = new List<ObjectVersionAndProperties>();
			using( var session = this.Open() )
			{
				var request = new HostObjectVersionDataRequest( null, null, null );
				request.SetObjectInfoRequest( RequestPartUsage.Required );
				var contents = session.GetFolderContents( new FolderIdentity( "D:" ), new FolderContentsRequest(), request, new HostFolderDataRequest( null ) );
				foreach( var item in contents.Objects.OrderBy( o => o.Identity.Id ) )
				{
					var name = item.Identity.Id.Substring( 2 );
					var title = new MFilesAPI.PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle };
					title.Value.SetValue( MFDataType.MFDatatypeText, Path.GetFileNameWithoutExtension( name ) );
					var properties = new PropertyValues();
					properties.Add( -1, title );
					var files = new ObjectFiles();
					files.Add( -1, new ObjectFile { ID = 1, Title = Path.GetFileNameWithoutExtension( name ), Extension = Path.GetExtension( name ).TrimStart( '.' ) } );
					objects.Add( new ObjectVersionAndProperties
					{
						Properties = properties,
						VersionData = new ObjectVersion
						{
							ObjVer = new ObjVer { Type = 0, ID = objects.Count + 1, Version = 1, ExternalRepositoryName = Connection, ExternalRepositoryObjectID = item.Identity.Id },
							Title = Path.GetFileNameWithoutExtension( name ), Files = files, LastModifiedUtc = DateTime.UtcNow
						}
					} );
				}
			}
			return objects;
		}

		/// <summary>Downloads an external object's file through the connector, as the server does for the vault.</summary>
		SourceObjectFiles Download( ObjID id )
		{
			var files = new SourceObjectFiles();
			var path = Path.Combine( this.TempPath, Guid.NewGuid().ToString( "N" ) + Path.GetExtension( id.ExternalRepositoryObjectID ) );
			Directory.CreateDirectory( this.TempPath );
			using( var session = this.Open() )
			using( var content = session.DownloadFile( new ObjectIdentity( "file", id.ExternalRepositoryObjectID ), new FileVersionIdentity( id.ExternalRepositoryObjectID ), null ).Content )
			using( var file = File.Create( path ) )
				content.CopyTo( file );
			var name = id.ExternalRepositoryObjectID.Substring( 2 );
			files.Add( -1, new SourceObjectFile { SourceFilePath = path, Title = Path.GetFileNameWithoutExtension( name ), Extension = Path.GetExtension( name ).TrimStart( '.' ) } );
			return files;
		}

		/// <summary>One indexing round of the server: every active indexer gets the share's files (changed by edit, if given), then an empty set.</summary>
		public void Index( Action<List<ObjectVersionAndProperties>> edit = null )
		{
			var operation = new HostOperationContext( this.PermanentVault );
			foreach( var indexer in this.Indexers().ObjectIndexers )
			{
				var batch = new ObjectVersionAndPropertiesOfMultipleObjects();
				var objects = this.Read();
				edit?.Invoke( objects );
				foreach( var o in objects )
					batch.Add( -1, o );
				indexer.IndexObjects( operation, batch );
				indexer.IndexObjects( operation, new ObjectVersionAndPropertiesOfMultipleObjects() );
			}
		}

		public new IEnumerable<FolderInExternalRepository> GetRepositoryRootFolders() =>
			new[] { new FolderInExternalRepository( Connection, new FolderIdentity( "D:" ) ) };
		public new ConnectionStatus GetConnectionStatus( string connectionId ) =>
			connectionId == Connection ? ConnectionStatus.CreateEnabled( connectionId ) : throw new ArgumentException( "No connection " + connectionId );
		public new bool IsObjectIndexerAvailableForRepository( string repositoryConnectionId ) => repositoryConnectionId == Connection;
		public new void ResetAndRefreshObjectIndexers( IEnumerable<string> objectIndexerIds ) => this.Messages.Add( "reset and refresh object indexers: " + string.Join( ",", objectIndexerIds ) );
	}

	/// <summary>
	/// The smart migration application behind its licence check, migrating the files of a network
	/// folder into the vault: evaluation, migration, pause, resume and the reports.
	/// </summary>
	public class MigrationJobTests : IDisposable
	{
		readonly string root = Path.Combine( Path.GetTempPath(), "migration-jobs-" + Guid.NewGuid().ToString( "N" ) ).ToLowerInvariant();
		readonly Vault vault = HostVault.Create();
		readonly ShareServer server;
		readonly SmartMigrationMultiService service;
		readonly IOperationContext operation;
		const string Instance = "share";
		readonly int migratedClass;
		readonly int reportClass;
		readonly int readers;

		public MigrationJobTests()
		{
			Directory.CreateDirectory( Path.Combine( this.root, "share" ) );
			File.WriteAllText( Path.Combine( this.root, "share", "contract.txt" ), "Signed contract" );
			File.WriteAllText( Path.Combine( this.root, "share", "offer.txt" ), "Draft offer" );
			File.WriteAllText( Path.Combine( this.root, "share", "offer copy.txt" ), "Draft offer" );
			this.operation = new HostOperationContext( this.vault );
			this.server = new ShareServer( this.vault, Path.Combine( this.root, "apps" ), Path.Combine( this.root, "share" ) );
			var app = new Application();
			app.Initialize( this.operation, this.server );
			// Behind the licence check: the services its Initialize creates once the licence passes.
			typeof( Application ).GetMethod( "CreateServices", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( app, new object[] { this.operation } );
			this.service = app.SmartMigrationBatchProcessor;
			this.server.Indexers = () => this.service;
			this.migratedClass = this.vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = "Migrated document" } ).ID;
			this.reportClass = this.vault.ClassOperations.AddObjectClassAdmin( new ObjectClassAdmin { Name = "Migration report" } ).ID;
			this.readers = this.vault.NamedACLOperations.AddNamedACLAdmin( new NamedACLAdmin { NamedACL = new NamedACL { Name = "Report readers" } } ).NamedACL.ID;
			this.service.ExecuteExtensionMethod( this.operation, Instance, "AddConfiguration", "{}" );
			this.Configure( new { objectType = "Unmanaged", defaultClass = this.vault.ClassOperations.GetObjectClass( this.migratedClass ).GUID, externalRepository = new { repositoryConnectionId = ShareServer.Connection } } );
		}

		void Configure( object migrationConfiguration )
		{
			var text = JsonConvert.SerializeObject( new
			{
				enabled = true,
				migrationConfiguration,
				reportConfiguration = new { reportClass = this.reportClass, nacl = this.readers }
			} );
			this.service.ExecuteExtensionMethod( this.operation, Instance, "SaveConfiguration", JsonConvert.SerializeObject( new { text } ) );
		}

		public void Dispose() => Directory.Delete( this.root, true );

		MigrationInstanceState State => (MigrationInstanceState)this.service.InstanceModelManager.GetInstanceModel( Instance ).State;

		string Command( string command ) => this.service.ExecuteExtensionMethod( this.operation, Instance, command, "{}" );

		IEnumerable<ObjectVersion> Documents() => this.vault.ObjectSearchOperations.SearchForObjectsByConditions( new SearchConditions(), MFSearchFlags.MFSearchFlagNone, false )
			.Cast<ObjectVersion>().ToList();

		/// <summary>The migrated documents' titles (the reports aside).</summary>
		IEnumerable<string> Titles() => this.Documents().Where( d => d.Class != this.reportClass ).Select( d => d.Title );

		[Fact]
		public void EvaluationFindsTheShareFilesLessTheDuplicateAndMigratesNothing()
		{
			this.Command( "EvaluateNowCommandId" );
			this.server.Index();

			Assert.Equal( 2, this.State.ObjectIDs.Count );
			Assert.Empty( this.Titles() );
		}

		[Fact]
		public void MigrationMakesVaultDocumentsOfTheShareFilesLessTheDuplicate()
		{
			this.Command( "MigrateNowCommandId" );
			this.server.Index();

			Assert.Equal( new[] { "contract", "offer copy" }, this.Titles().OrderBy( t => t ) );
			Assert.All( this.Documents(), d => Assert.Equal( this.migratedClass, d.Class ) );
		}

		[Fact]
		public void APausedMigrationIsNotIndexed()
		{
			this.Command( "MigrateNowCommandId" );
			this.Command( "PauseMigrationCommandId" );
			this.server.Index();

			Assert.Equal( RunStateEnum.Pause, this.State.RunState );
			Assert.Empty( this.Titles() );
		}

		[Fact]
		public void AResumedMigrationGoesOn()
		{
			this.Command( "MigrateNowCommandId" );
			this.Command( "PauseMigrationCommandId" );

			this.Command( "ResumeMigrationCommandId" );
			this.server.Index();

			Assert.Equal( RunStateEnum.Run, this.State.RunState );
			Assert.Equal( new[] { "contract", "offer copy" }, this.Titles().OrderBy( t => t ) );
		}

		[Fact]
		public void AFinishedEvaluationSavesItsReportToTheVault()
		{
			this.Command( "EvaluateNowCommandId" );
			this.server.Index();
			// The service's status check (every ten seconds) finishes the indexing and writes the report.
			for( var i = 0; i < 60 && !this.Documents().Any( d => d.Class == this.reportClass && !d.ObjectCheckedOut ); i++ )
				Thread.Sleep( 500 );

			var report = Assert.Single( this.Documents(), d => d.Class == this.reportClass );
			var files = this.vault.ObjectFileOperations.GetFiles( report.ObjVer ).Cast<ObjectFile>().ToList();
			Assert.Contains( "contract", this.vault.ObjectFileOperations.GetTextContentForFile( report.ObjVer, files.First().FileVer ) );
			Assert.NotEqual( DateTime.MinValue, this.State.DryRunCompletionTime );
		}

		[Fact]
		public void TheSourcePathGoesToTheObjectsThatHaveOneAndTheOthersMigrateWithoutError()
		{
			var pathDef = this.vault.PropertyDefOperations.AddPropertyDefAdmin( new PropertyDefAdmin { PropertyDef = new PropertyDef { Name = "Source path", DataType = MFDataType.MFDatatypeText } } ).PropertyDef.ID;
			this.Configure( new { objectType = "Unmanaged", defaultClass = this.vault.ClassOperations.GetObjectClass( this.migratedClass ).GUID,
				externalRepository = new { repositoryConnectionId = ShareServer.Connection }, setPathProperty = true, pathProperty = pathDef } );

			this.Command( "MigrateNowCommandId" );
			// Of the two files migrated (contract, offer copy), only the second carries its source path.
			this.server.Index( objects =>
			{
				var path = new MFilesAPI.PropertyValue { PropertyDef = 103 };
				path.Value.SetValue( MFDataType.MFDatatypeText, @"\\files\share\offer copy.txt" );
				objects.Single( o => o.VersionData.Title == "offer copy" ).Properties.Add( -1, path );
			} );

			Assert.Empty( this.State.ErrorsDuringScenario );
			var paths = this.Documents().Where( d => d.Class == this.migratedClass ).ToDictionary( d => d.Title,
				d => this.vault.ObjectOperations.GetLatestObjectVersionAndProperties( d.ObjVer.ObjID, false, false ).Properties.SearchForPropertyEx( pathDef, true )?.Value.DisplayValue );
			Assert.Equal( @"\\files\share\offer copy.txt", paths[ "offer copy" ] );
			Assert.True( string.IsNullOrEmpty( paths[ "contract" ] ) );
		}
	}
}
