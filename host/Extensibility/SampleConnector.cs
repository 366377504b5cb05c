using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Terminologies;
using SolviVio.Configuration;

namespace CyviRel.Host.Extensibility
{
	/// <summary>Settings of one sample connection: the local folder it serves as a repository.</summary>
	[DataContract]
	public class SampleConnectorSettings
	{
		[DataMember( Name = "folder" )]
		[JsonConfEditor( Label = "Folder" )]
		public string Folder { get; set; } = "";
	}

	/// <summary>
	/// A sample repository connector on the framework's base: each connection serves the files of
	/// a local folder; the common user signs in with a user name and password, the indexer and the
	/// permissions reader with an OAuth account.
	/// </summary>
	public class SampleConnectorService : RepositoryConnectorService<RepositoryConnectorConfiguration<SampleConnectorSettings>>
	{
		public SampleConnectorService( IOperationContext operationContext, VaultApplication vaultApplication )
			: base( operationContext, vaultApplication ) { }

		public override string Name => "Sample connector";

		public override Guid Guid => new Guid( "5b1c0a43-6f6a-4d0e-9a57-8d3f2f3c1e02" );

		public override IRepositoryConnection CreateRepositoryConnection( RepositoryConnectionParameters<RepositoryConnectorConfiguration<SampleConnectorSettings>> connectionParameters ) =>
			new SampleConnection( connectionParameters );
	}

	public class SampleConnection : RepositoryConnection<RepositoryConnectorConfiguration<SampleConnectorSettings>>
	{
		public SampleConnection( RepositoryConnectionParameters<RepositoryConnectorConfiguration<SampleConnectorSettings>> connectionParameters )
			: base( connectionParameters ) { }

		public override AuthenticationInfoCollection GetSupportedAuthentications( AuthenticationReason reason )
		{
			var infos = new AuthenticationInfoCollection();
			// Indexing and permission reads sign in with OAuth; every other reason uses basic
			// sign-in.
			if( reason == AuthenticationReason.Indexing || reason == AuthenticationReason.Permissions )
				infos.Add( new OAuthAuthenticationInfo( "Sample OAuth" ) );
			else
				infos.Add( new BasicAuthenticationInfo( "Sample sign-in" ) );
			return infos;
		}

		public override ConnectionInfo GetConnectionInfo() =>
			new ConnectionInfo( "", null ) { AccountCapabilities = new AccountCapabilities { AnyAccountCanFetchAllPermissions = true } };

		public override RepositoryIcon GetConnectionIcon() => null;

		public override IRepositorySession Open( RepositorySessionInformation sessionInformation ) =>
			new SampleSession( this.Configuration.CustomConfiguration.Folder );

		public override ITerminology GetTerminology( AuthenticationData authenticationData ) => null;
	}

	/// <summary>A session over the files of a local folder: each file is an object of type "file" whose id is its relative path.</summary>
	public class SampleSession : MarshalByRefObject, IRepositorySession
	{
		private readonly string root;

		/// <summary>
		/// The full path lets Describe cut relative ids by the root's length.
		/// </summary>
		public SampleSession( string root ) { this.root = Path.GetFullPath( root ); }

		/// <summary>
		/// The only check is that the folder still exists.
		/// </summary>
		public void Ping() { if( !Directory.Exists( this.root ) ) throw new DirectoryNotFoundException( this.root ); }

		public UserData GetCurrentUserData( UserDataRequest request ) => new UserData( new UserIdentity( Environment.UserName ) );

		/// <summary>The objects in a folder of the repository ("" for the root).</summary>
		public IEnumerable<ObjectVersionInfo> Browse( string folder ) =>
			Directory.GetFileSystemEntries( Path.Combine( this.root, folder ) ).OrderBy( p => p ).Select( p => Describe( p ) );

		public IEnumerable<ObjectVersionDataResponse> GetObjectData( IReadOnlyList<ObjectVersionIdentity> itemIds, ObjectVersionDataRequest details )
		{
			foreach( var id in itemIds )
			{
				var path = Path.Combine( this.root, id.Id );
				// A missing path yields a NotFound response for that id instead of throwing, so
				// the other ids still return. Responses are produced as they are enumerated.
				if( !File.Exists( path ) && !Directory.Exists( path ) )
					yield return new ObjectVersionDataResponse( id, ErrorType.NotFound );
				else
					yield return new ObjectVersionDataResponse( id, new ObjectVersionData( Describe( path ) ) );
			}
		}

		public IEnumerable<VersionVisibilityCheckResponse> GetVersionVisibilityToUser( IReadOnlyList<ObjectVersionIdentity> versions ) =>
			throw new NotSupportedException();

		public IEnumerable<FileAccessCheckResponse> GetFileReadAccessForUser( IReadOnlyList<ObjectFileVersionIdentity> fileVersions ) =>
			throw new NotSupportedException();

		public FileContent DownloadFile( ObjectIdentity objectId, FileVersionIdentity fileId, ObjectVersionInfoRequest request )
		{
			var path = Path.Combine( this.root, objectId.Id );
			var info = Describe( path );
			// The requested file is looked up among the object's files by name.
			info.Files.GetFile( fileId, FileVersionIdentity.Comparison.Name );
			// The caller owns the returned stream and must dispose it.
			return new FileContent( info, fileId, File.OpenRead( path ) );
		}

		private ObjectVersionInfo Describe( string path )
		{
			// With root C:\r, the path C:\r\a\b.txt gives the id "a\b.txt"; the root itself gives
			// "".
			var relative = path.Substring( this.root.Length ).TrimStart( Path.DirectorySeparatorChar );
			var isFolder = Directory.Exists( path );
			// The last write time in UTC serves as the version, so writing a file gives it a new
			// version identity.
			var modified = ( isFolder ? Directory.GetLastWriteTimeUtc( path ) : File.GetLastWriteTimeUtc( path ) );
			// A top-level object gets the folder "".
			var info = new ObjectVersionInfo( new ObjectVersionIdentity( isFolder ? "folder" : "file", relative, modified ), Path.GetFileName( path ), new FolderIdentity( Path.GetDirectoryName( relative ) ?? "" ) )
			{
				IsFolder = isFolder,
				Files = new ObjectFileInfoCollection()
			};
			// Folders carry no files, so browsing shows them without a size.
			if( !isFolder )
				info.Files.Add( new ObjectFileInfo { Name = Path.GetFileName( path ), Identity = new FileVersionIdentity( relative, modified ), Size = new FileInfo( path ).Length, SizePrecision = FileSizePrecision.Exact } );
			return info;
		}
	}
}
