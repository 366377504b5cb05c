using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using CyviRel.Host.Extensibility;

namespace CyviRel.Host.NetworkFolder
{
	/// <summary>
	/// Network folder connector (058): the server opens a connection with a user's sign-in, browses
	/// the folders, reads objects with their permissions, downloads, checks out, uploads, checks in,
	/// renames and deletes files, and reads the user and the groups. Load the application with
	/// ext-load "CyviRel.ExternalConnectors.NetworkFolderConnector.NetworkFolderApplication, CyviRel.ExternalConnectors.NetworkFolderConnector" and configure it with ext-method.
	/// </summary>
	static class NetworkFolderVerbs
	{
		static NetworkFolderSession session;

		static RepositoryConnectorDeclaration declaration;

		[Verb( "nf-share", "copy a folder to a new temporary location and save it as a connection's single location: CONNECTION FOLDER [None|HiddenFile|Destructive]" )]
		static void Share( string[] args )
		{
			// Location paths are compared in lower case, so the copy lies on a lower-case path.
			var target = Path.Combine( Path.GetTempPath(), "cyvirel-netfolder", Guid.NewGuid().ToString( "N" ) ).ToLowerInvariant();
			// Each file keeps its path below FOLDER: /data/share/a/b.txt under /data/share lands
			// at a/b.txt in the copy. Only files are copied, so empty folders are not.
			foreach( var file in Directory.GetFiles( args[ 1 ], "*", SearchOption.AllDirectories ) )
			{
				var copy = Path.Combine( target, file.Substring( args[ 1 ].Length ).TrimStart( '/', '\\' ) );
				Directory.CreateDirectory( Path.GetDirectoryName( copy ) );
				File.Copy( file, copy );
			}
			// The signed-in local user owns the copy, so its own rights apply to it.
			System.Diagnostics.Process.Start( "chown", $"-R {LocalUser( "-" )} \"{target}\"" ).WaitForExit();
			// The delete behavior is HiddenFile when none is given.
			var configuration = "{\"declaration\":{\"enabled\":true,\"displayName\":\"" + args[ 0 ] + "\",\"authenticationType\":\"UserAccount\"},"
				+ "\"customConfiguration\":{\"locationMode\":\"Single\",\"location\":\"" + target + "\",\"deleteBehavior\":\"" + ( args.Length > 2 ? args[ 2 ] : "HiddenFile" ) + "\"}}";
			// The whole configuration goes in as one escaped JSON string under "text".
			var input = "{\"text\":" + Newtonsoft.Json.JsonConvert.ToString( configuration ) + "}";
			Console.WriteLine( $"connection {args[ 0 ]} serves a copy of {args[ 1 ]}" );
			var service = (IExtensionMethodTarget)ExtensibilityVerbs.FindService( "Network Folder" );
			try
			{
				Console.WriteLine( service.ExecuteExtensionMethod( ExtensibilityVerbs.Operation, args[ 0 ], "SaveConfiguration", input ) );
			}
			catch( Exception ex )
			{
				// A refused configuration is not kept: the connection keeps what it had.
				Console.WriteLine( $"save refused: {ex.Message}" );
			}
		}

		/// <summary>A local account other than the superuser: the user this process runs as, or daemon for the superuser.</summary>
		static string LocalUser( string name ) => name != "-" ? name : Environment.UserName == "root" ? "daemon" : Environment.UserName;

		[Verb( "nf-open", "open a connection of the network folder connector and a session as a local user (- for this process's user, daemon for the superuser): CONNECTION USER [PASSWORD] (passwords are in stubs/WindowsAccounts/win32logon.accounts: daemon-pass for daemon)" )]
		static void Open( string[] args )
		{
			// The connection comes from the service, with the configuration it saved.
			var connection = (NetworkFolderConnection)( (IRepositoryConnectorService)ExtensibilityVerbs.FindService( "Network Folder" ) ).CreateRepositoryConnection( ExtensibilityVerbs.Operation, args[ 0 ] );
			Console.WriteLine( $"connection {args[ 0 ]}: can open sessions: {connection.CanOpenSessions}" );
			Console.WriteLine( "supported authentication: " + string.Join( ", ", connection.GetSupportedAuthentications( AuthenticationReason.Default ).Select( a => a.Name ) ) );
			// The declaration is kept for every request the later verbs build.
			declaration = connection.Configuration.Declaration;
			// Without a password, an empty one is sent.
			var data = new AuthenticationData( ConfigurationRoot.AuthenticationProviderName, new AuthenticationProperties( new Dictionary<string, string>
				{ { "username", LocalUser( args[ 1 ] ) }, { "password", args.Length > 2 ? args[ 2 ] : "" } } ) );
			try
			{
				session = (NetworkFolderSession)connection.Open( new HostSessionInformation( data, AuthenticationReason.Default, ExtensibilityVerbs.Vault.SessionInfo.UserID ) );
				Console.WriteLine( "session open as " + LocalUser( args[ 1 ] ) );
			}
			catch( Exception ex )
			{
				Console.WriteLine( $"session refused: {ex.GetType().Name}: {ex.Message}" );
			}
		}

		[Verb( "nf-browse", "list a folder of the open session: [FOLDER-ID] (default the root D:)" )]
		static void Browse( string[] args )
		{
			// Folder info is required, so each listed folder carries its name.
			var folderRequest = new HostFolderDataRequest( declaration );
			SetUsage( folderRequest.FolderInfo, RequestPartUsage.Required );
			// Without an ID, the root D: is listed.
			var contents = session.GetFolderContents( new FolderIdentity( args.Length > 0 ? args[ 0 ] : "D:" ), new FolderContentsRequest(), ObjectRequest(), folderRequest );
			foreach( var folder in contents.Folders )
				Console.WriteLine( $"folder {folder.Identity.Id} {folder.FolderInfo?.Name}" );
			foreach( var item in contents.Objects )
				Console.WriteLine( $"object {item.Identity.Id} \"{item.ObjectVersionInfo.Name}\"" + ( item.ObjectVersionInfo.IsDeleted ? " (deleted)" : "" )
					+ $" in {item.Location?.Path?.DisplayName}: " + string.Join( ", ", item.ObjectVersionInfo.Files.Select( f => $"{f.Name} {f.Size} bytes" ) ) );
		}

		[Verb( "nf-read", "read an object with its permissions: ID (F:name for a file, D:name for a folder)" )]
		static void Read( string[] args )
		{
			// The version is not known yet, so the identity carries time zero. Errors are printed
			// per object and the rest are still read.
			foreach( var response in session.GetObjectData( new[] { Identity( args[ 0 ] ) }, ObjectRequest() ) )
			{
				if( response.Error != null )
				{
					Console.WriteLine( $"{args[ 0 ]}: error {response.Error.Type}" );
					continue;
				}
				var data = response.Result;
				Console.WriteLine( $"{data.Identity.Id} \"{data.ObjectVersionInfo.Name}\" version {data.Identity.VersionId}" + ( data.ObjectVersionInfo.IsDeleted ? " (deleted)" : "" ) );
				// An object without permissions counts 0 rules and lists none.
				Console.WriteLine( $"  {data.Permissions?.Count ?? 0} access rules" );
				foreach( var permissions in data.Permissions ?? new ObjectPermissionsCollection() )
					Console.WriteLine( $"  permissions of {permissions.Subject.Name}: read {permissions.Read}, edit {permissions.Edit}, delete {permissions.Delete}, change permissions {permissions.ChangePermissions}" );
			}
		}

		[Verb( "nf-download", "download the file of an object and print its text: ID" )]
		static void Download( string[] args )
		{
			var request = new HostObjectVersionDataRequest( declaration, null, null );
			using( var content = session.DownloadFile( new ObjectIdentity( "file", args[ 0 ] ), new FileVersionIdentity( args[ 0 ] ), request.ObjectVersionInfo ).Content )
			using( var reader = new StreamReader( content ) )
				Console.WriteLine( $"{args[ 0 ]}: {reader.ReadToEnd().Trim()}" );
		}

		[Verb( "nf-access", "check whether the signed-in user sees an object's version and may read its file: ID" )]
		static void Access( string[] args )
		{
			var current = Current( args[ 0 ] );
			// Single throws unless exactly one answer comes back.
			var visibility = session.GetVersionVisibilityToUser( new[] { current } ).Single();
			var access = session.GetFileReadAccessForUser( new[] { new ObjectFileVersionIdentity( current, new FileVersionIdentity( args[ 0 ] ) ) } ).Single();
			Console.WriteLine( $"{args[ 0 ]}: visible {visibility.Visible}, file readable {access.ReadAccessAllowed}" );
		}

		[Verb( "nf-checkout", "check a file out (it turns read-only): ID" )]
		static void CheckOut( string[] args ) => Print( "check out", session.CheckOut( new[] { Current( args[ 0 ] ) }, true, ObjectRequest() ) );

		[Verb( "nf-upload", "write new text to a checked-out file: ID TEXT" )]
		static void Upload( string[] args )
		{
			// The text follows the identity as typed, quoted or not.
			var text = System.Text.RegularExpressions.Regex.Replace( Program.Rest, "^(\"[^\"]*\"|[^\\s\"])+", "" ).Trim();
			var version = session.UploadFile( Current( args[ 0 ] ), new FileVersionIdentity( args[ 0 ] ), new MemoryStream( Encoding.UTF8.GetBytes( text ) ) );
			Console.WriteLine( $"uploaded {args[ 0 ]}: new version {version.VersionId}" );
		}

		[Verb( "nf-checkin", "check a file in: ID" )]
		static void CheckIn( string[] args ) => Print( "check in", session.CheckIn( new[] { Current( args[ 0 ] ) }, true, ObjectRequest() ) );

		[Verb( "nf-undo-checkout", "undo the check-out of a file, restoring its content: ID" )]
		static void UndoCheckout( string[] args ) => Print( "undo check-out", session.UndoCheckout( new[] { Current( args[ 0 ] ) }, false, true, ObjectRequest() ) );

		[Verb( "nf-rename", "rename the file of an object: ID NEW-NAME" )]
		static void Rename( string[] args )
		{
			var data = session.RenameObject( Current( args[ 0 ] ), args[ 1 ], ObjectRequest() );
			Console.WriteLine( $"renamed to {data.Identity.Id} \"{data.ObjectVersionInfo.Name}\"" );
		}

		[Verb( "nf-delete", "delete an object as configured (hide or remove the file): ID" )]
		static void Delete( string[] args ) => Print( "delete", session.DeleteObjects( new[] { Current( args[ 0 ] ) }, true, ObjectRequest() ) );

		[Verb( "nf-undelete", "undelete an object: ID" )]
		static void Undelete( string[] args ) => Print( "undelete", session.UndeleteObjects( new[] { Current( args[ 0 ] ) }, true, ObjectRequest() ) );

		[Verb( "nf-user", "read the signed-in user and the groups it belongs to" )]
		static void User( string[] args )
		{
			var request = new HostUserDataRequest();
			SetUsage( request.UserInfo, RequestPartUsage.Required );
			SetUsage( request.Memberships, RequestPartUsage.Required );
			var user = session.GetCurrentUserData( request );
			Console.WriteLine( $"user {user.Identity.Id} {user.UserInfo?.UserName}: groups " + string.Join( ", ", user.Memberships.UserGroups.Select( g => $"{g.Name} ({g.Identity.Id})" ) ) );
		}

		[Verb( "nf-groups", "count the user groups the connection reads and show one by name: [GROUP]" )]
		static void Groups( string[] args )
		{
			// Created through reflection, with a non-public constructor allowed.
			var groups = session.GetAllUserGroupData( (UserGroupDataRequest)Activator.CreateInstance( typeof( UserGroupDataRequest ), true ) ).ToList();
			Console.WriteLine( $"{groups.Count} groups" );
			// Without GROUP, only the count prints.
			foreach( var group in groups.Where( g => args.Length > 0 && g.UserGroupInfo.Name == args[ 0 ] ) )
				Console.WriteLine( $"group {group.UserGroupInfo.Name} ({group.Identity.Id}): members " + string.Join( ", ", group.Members.Users.Select( u => u.Name ) ) );
		}

		[Verb( "nf-close", "close the open session" )]
		static void Close( string[] args )
		{
			session.Dispose();
			// Cleared, so the session verbs need nf-open again.
			session = null;
			Console.WriteLine( "session closed" );
		}

		/// <summary>What the server asks of objects: their info, location, properties and permissions.</summary>
		static HostObjectVersionDataRequest ObjectRequest()
		{
			var request = new HostObjectVersionDataRequest( declaration, null, null );
			request.SetObjectInfoRequest( RequestPartUsage.Required );
			request.SetLocationRequest( RequestPartUsage.Required );
			request.SetPropertiesRequest( RequestPartUsage.Required );
			request.SetPermissionsRequest( RequestPartUsage.Required );
			return request;
		}

		/// <summary>An identity the server holds before it knows the version: type by the id's prefix.</summary>
		static ObjectVersionIdentity Identity( string id ) => new ObjectVersionIdentity( id.StartsWith( "D:" ) ? "folder" : "file", id, new DateTime( 0, DateTimeKind.Utc ) );

		/// <summary>The current version of an object, as the server holds it from its last read.</summary>
		static ObjectVersionIdentity Current( string id )
		{
			// Falls back to the versionless identity when the read fails, so the operation still
			// runs and reports what it finds.
			var response = session.GetObjectData( new[] { Identity( id ) }, ObjectRequest() ).Single();
			return response.Error != null ? Identity( id ) : response.Result.Identity;
		}

		static void Print( string operation, ObjectOperationResult result )
		{
			// For each item, an error wins over unavailability, which wins over the name.
			foreach( var item in result.ObjectVersionData )
				Console.WriteLine( $"{operation} {item.RequestedIdentity.Id}: " + ( item.Error != null ? "error " + item.Error.Type
					: item.UnavailabilityReason != UnavailabilityReason.Available ? item.UnavailabilityReason.ToString()
					: $"\"{item.Result?.ObjectVersionInfo?.Name}\"" + ( item.Result?.ObjectVersionInfo?.IsDeleted == true ? " (deleted)" : "" ) ) );
			// A refusal of the whole operation prints after the items.
			if( result.Exception != null )
				Console.WriteLine( $"{operation} refused: {result.Exception.GetType().Name}: {result.Exception.Message}" );
		}

		/// <summary>
		/// Usage is set through reflection, which reaches its setter even where it is not public.
		/// </summary>
		static void SetUsage( RequestPart part, RequestPartUsage usage ) =>
			typeof( RequestPart ).GetProperty( nameof( RequestPart.Usage ) ).SetValue( part, usage );
	}
}
