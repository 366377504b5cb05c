using System;
using System.IO;
using System.Linq;
using System.Text;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using Mfiles.SharePoint.Connector.Core;

namespace CyviRel.Host.SharePoint
{
	/// <summary>
	/// The SharePoint connector engine's repository session (059) over the in-memory team site: the
	/// server browses it, reads and downloads files, checks them out and in, uploads, renames and
	/// deletes, and reads users and groups. Paths are relative to the site, e.g.
	/// "Shared Documents/readme.txt"; an empty path is the site itself.
	/// </summary>
	static class SharePointVerbs
	{
		static InMemorySite site;
		static RepositorySession session;

		static RepositorySession Session => session ?? throw new InvalidOperationException( "open the site first (sp-open)" );

		[Verb( "sp-app", "name the connector application's type, which ext-load loads with the server's contexts" )]
		static void App( string[] args ) => Console.WriteLine( "application type: " + typeof( Mfiles.SharePoint.Connector.Online.Application ).FullName );

		[Verb( "sp-open", "make the in-memory team site and open the connector engine's session on it" )]
		static void Open( string[] args )
		{
			site = InMemorySite.Sample();
			session = site.OpenSession();
			session.Ping();
			Console.WriteLine( $"session open on {site.AbsoluteUrl} as {site.CurrentUser.LoginName}" );
		}

		[Verb( "sp-user", "sign the session in as another user of the site: ID" )]
		static void User( string[] args )
		{
			site.CurrentUser = site.FindPrincipal( args[ 0 ] ) ?? throw new ArgumentException( "no such user: " + args[ 0 ] );
			Console.WriteLine( "signed in as " + site.CurrentUser.LoginName );
		}

		/// <summary>The engine's identity of the item at the path: its URL, its nearest web's URL and its kind.</summary>
		static string Id( string path, bool folder )
		{
			var url = ( site.Root.Value.TrimEnd( '/' ) + "/" + path ).TrimEnd( '/' );
			var web = site.Root.Value.TrimEnd( '/' );
			foreach( var part in path.Split( new[] { '/' }, StringSplitOptions.RemoveEmptyEntries ) )
			{
				if( site.FindWeb( web + "/" + part ) == null )
					break;
				web += "/" + part;
			}
			string connector( string u ) => "__ROOT__" + u.Substring( site.Root.Value.TrimEnd( '/' ).Length );
			return connector( url ) + "|" + connector( web ) + "|" + ( folder ? "F" : "O" );
		}

		static ObjectVersionIdentity Latest( string path ) => CyviRel.Extensibility.ExternalRepositories.Latest.ObjectVersionIdentity( "Document", Id( path, false ) );

		static HostObjectVersionDataRequest ObjectRequest()
		{
			var request = new HostObjectVersionDataRequest( null, new string[ 0 ], new string[ 0 ] );
			request.SetLocationRequest( RequestPartUsage.Required );
			return request;
		}

		static void Print( ObjectVersionData data ) =>
			Console.WriteLine( $"  object {data.ObjectVersionInfo.Name} ({string.Join( ", ", data.ObjectVersionInfo.Files.Select( f => $"{f.Name} {f.Size} bytes" ) )})"
				+ ( data.Location != null ? $" in {data.Location.Name}" : "" ) );

		static void Print( ObjectOperationResult result, string what )
		{
			if( result.Exception != null )
				Console.WriteLine( $"{what} refused: {result.Exception.Message}" );
			foreach( var response in result.ObjectVersionData )
				Console.WriteLine( response.Successful ? $"{what}: {response.RequestedIdentity.Id}" : $"{what} failed: {response.Error.Type} {response.Error.Message}" );
		}

		[Verb( "sp-browse", "list a web, library or folder of the site: [PATH]" )]
		static void Browse( string[] args )
		{
			var contents = Session.GetFolderContents( new FolderIdentity( Id( args.Length > 0 ? args[ 0 ] : "", true ) ), null, ObjectRequest(), new HostFolderDataRequest( null ) );
			foreach( var folder in contents.Folders )
				Console.WriteLine( $"  folder {folder.FolderInfo.Name}  [{folder.Identity.Id}]" );
			foreach( var data in contents.Objects )
				Print( data );
		}

		[Verb( "sp-read", "read the data of files: PATH..." )]
		static void Read( string[] args )
		{
			foreach( var response in Session.GetObjectData( args.Select( Latest ).ToList(), ObjectRequest() ) )
			{
				if( response.Successful )
					Print( response.Result );
				else
					Console.WriteLine( $"  {response.RequestedIdentity.Id}: {response.Error.Type} {response.Error.Message}" );
			}
		}

		[Verb( "sp-download", "print the content of a file: PATH" )]
		static void Download( string[] args )
		{
			var id = Id( args[ 0 ], false );
			var content = Session.DownloadFile( Latest( args[ 0 ] ), new FileVersionIdentity( id ), null );
			Console.WriteLine( "  " + new StreamReader( content.Content ).ReadToEnd() );
		}

		[Verb( "sp-checkout", "check files out to the signed-in user: PATH..." )]
		static void CheckOut( string[] args ) => Print( Session.CheckOut( args.Select( Latest ).ToList(), false, null ), "checked out" );

		[Verb( "sp-checkin", "check files in: PATH..." )]
		static void CheckIn( string[] args ) => Print( Session.CheckIn( args.Select( Latest ).ToList(), false, null ), "checked in" );

		[Verb( "sp-undo-checkout", "undo the check-out of files: PATH..." )]
		static void UndoCheckOut( string[] args ) => Print( Session.UndoCheckout( args.Select( Latest ).ToList(), false, false, null ), "check-out undone" );

		[Verb( "sp-upload", "write new content to a file (a new file where there is none): PATH TEXT" )]
		static void Upload( string[] args )
		{
			var identity = Session.UploadFile( Latest( args[ 0 ] ), new FileVersionIdentity( Id( args[ 0 ], false ) ), new MemoryStream( Encoding.UTF8.GetBytes( args[ 1 ] ) ) );
			Console.WriteLine( $"uploaded: {identity.Id}" );
		}

		[Verb( "sp-rename", "rename a file, keeping its extension: PATH NEWNAME" )]
		static void Rename( string[] args )
		{
			var data = Session.RenameObject( Latest( args[ 0 ] ), args[ 1 ], null );
			Console.WriteLine( $"renamed: {data.Identity.Id}" );
		}

		[Verb( "sp-delete", "move files to the recycle bin, or with --destroy delete them for good: [--destroy] PATH..." )]
		static void Delete( string[] args )
		{
			var destroy = args.Contains( "--destroy" );
			var ids = args.Where( a => a != "--destroy" ).Select( Latest ).ToList();
			Print( destroy ? Session.DestroyObjects( ids, false, null ) : Session.DeleteObjects( ids, false, null ), destroy ? "destroyed" : "deleted" );
			Console.WriteLine( "recycle bin: " + string.Join( ", ", site.RecycleBin.GetContents().Select( i => i.LeafName ) ) );
		}

		[Verb( "sp-whoami", "the signed-in user's data with group memberships" )]
		static void WhoAmI( string[] args )
		{
			var user = Session.GetCurrentUserData( new HostUserDataRequest() );
			Console.WriteLine( $"  user {user.Identity.Id} {user.UserInfo.UserName} <{user.AssociationProperties.Email}>: {string.Join( ", ", user.Memberships.UserGroups.Select( g => g.Name ) )}" );
		}

		[Verb( "sp-groups", "the site's groups with their members" )]
		static void Groups( string[] args )
		{
			foreach( var group in Session.GetAllUserGroupData( new HostUserGroupDataRequest() ) )
				Console.WriteLine( $"  group {group.Identity.Id} {group.UserGroupInfo.Name}: {string.Join( ", ", group.Members?.Users.Select( u => u.Name ) ?? new string[ 0 ] )}" );
		}
	}

}
