using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.ExternalConnectors.NetworkFolderConnector;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using Newtonsoft.Json;
using SolviVio.Configuration;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace NetworkFolder.Tests
{
	/// <summary>
	/// The connector over a folder the test makes: a connection opens a session as a local account
	/// (the process's own, or daemon when the tests run as the superuser, which then owns the folder),
	/// and the session browses, reads, downloads and changes files as that account.
	/// </summary>
	public class NetworkFolderTests : IDisposable
	{
		/// <summary>
		/// Unique per test instance under one shared parent; the constructor builds it and Dispose
		/// deletes it.
		/// </summary>
		private readonly string root = Path.Combine( Path.GetTempPath(), "netfolder-tests", Guid.NewGuid().ToString( "N" ) ).ToLowerInvariant();

		/// <summary>
		/// Under the superuser the folder is handed to daemon, and sessions sign in as daemon with
		/// Password.
		/// </summary>
		private static string LocalUser => Environment.UserName == "root" ? "daemon" : Environment.UserName;

		public NetworkFolderTests()
		{
			// Fixture: a subfolder holding one file, a plain file, and a backup file with the ~mf~
			// prefix that browsing must hide.
			Directory.CreateDirectory( Path.Combine( this.root, "docs" ) );
			File.WriteAllText( Path.Combine( this.root, "readme.txt" ), "original text" );
			File.WriteAllText( Path.Combine( this.root, "~mf~old.txt" ), "a backup file" );
			File.WriteAllText( Path.Combine( this.root, "docs", "plan.txt" ), "plan" );
			// WaitForExit makes the owner change finish before any test opens a session as
			// LocalUser.
			Process.Start( "chown", $"-R {LocalUser} \"{this.root}\"" ).WaitForExit();
		}

		public void Dispose()
		{
			Directory.Delete( this.root, true );
		}

		private NetworkFolderConnection Connection( string customConfiguration = null )
		{
			// A custom configuration that is passed in replaces the whole custom part, so it must
			// give its own location and delete behaviour.
			var json = "{\"declaration\":{\"enabled\":true,\"displayName\":\"Share\",\"authenticationType\":\"UserAccount\"},\"customConfiguration\":"
				+ ( customConfiguration ?? "{\"locationMode\":\"Single\",\"location\":\"" + this.root + "\",\"deleteBehavior\":\"HiddenFile\"}" ) + "}";
			var configuration = JsonConvert.DeserializeObject<RepositoryConnectorConfiguration<ConfigurationRoot>>( json );
			return new NetworkFolderConnection( null,
				new RepositoryConnectionParameters<RepositoryConnectorConfiguration<ConfigurationRoot>>( configuration, false, Path.GetTempPath(), "share" ),
				CancellationToken.None );
		}

		/// <summary>daemon's password in the account list of stubs/WindowsAccounts.</summary>
		private const string Password = "daemon-pass";

		private static RepositorySessionInformation SignIn( string user, string password = Password ) =>
			new SessionInformation( new AuthenticationData( ConfigurationRoot.AuthenticationProviderName,
				new AuthenticationProperties( new Dictionary<string, string> { { "username", user }, { "password", password } } ) ) );

		/// <summary>
		/// Every session signs in as LocalUser with the default password.
		/// </summary>
		private NetworkFolderSession Open( string customConfiguration = null ) => (NetworkFolderSession)this.Connection( customConfiguration ).Open( SignIn( LocalUser ) );

		private static HostObjectVersionDataRequest Request( NetworkFolderSession session )
		{
			// Object info and permissions are both required; Read and the permission checks use
			// them.
			var request = new HostObjectVersionDataRequest( null, null, null );
			request.SetObjectInfoRequest( RequestPartUsage.Required );
			request.SetPermissionsRequest( RequestPartUsage.Required );
			return request;
		}

		/// <summary>
		/// Asks with version time zero. The result's Identity carries the file's current version,
		/// which later calls need.
		/// </summary>
		private static ObjectVersionData Read( NetworkFolderSession session, string id ) =>
			session.GetObjectData( new[] { new ObjectVersionIdentity( "file", id, new DateTime( 0, DateTimeKind.Utc ) ) }, Request( session ) ).Single().Result;

		private static string Download( NetworkFolderSession session, string id )
		{
			using( var content = session.DownloadFile( new ObjectIdentity( "file", id ), new FileVersionIdentity( id ), null ).Content )
			using( var reader = new StreamReader( content ) )
				return reader.ReadToEnd();
		}

		[Fact]
		public void SignInOpensASessionForALocalAccountAndRefusesAnUnknownOneAndAWrongPassword()
		{
			// An unknown account and a wrong password fail alike, with
			// AuthenticationFailedException.
			Assert.Throws<AuthenticationFailedException>( () => this.Connection().Open( SignIn( "no-such-user" ) ) );
			Assert.Throws<AuthenticationFailedException>( () => this.Connection().Open( SignIn( LocalUser, "not-the-password" ) ) );
			using( var session = this.Open() )
				Assert.Equal( "S-1-22-1", session.GetCurrentUserData( new HostUserDataRequest() ).Identity.Id.Substring( 0, 8 ) );
		}

		[Fact]
		public void BrowsingListsFoldersAndFilesButNoBackupFiles()
		{
			using( var session = this.Open() )
			{
				var request = Request( session );
				var contents = session.GetFolderContents( new FolderIdentity( "D:" ), new FolderContentsRequest(), request, new HostFolderDataRequest( null ) );
				// Folders carry the "D:" prefix and files "F:"; the "~mf~old.txt" backup file is
				// left out of the listing.
				Assert.Equal( new[] { "D:docs" }, contents.Folders.Select( f => f.Identity.Id ) );
				Assert.Equal( new[] { "F:readme.txt" }, contents.Objects.Select( o => o.Identity.Id ) );
			}
		}

		[Fact]
		public void TheConnectionAndItsFoldersHaveIconsAndAnUnknownIconIsRefused()
		{
			var connection = this.Connection();
			using( var icon = connection.GetConnectionIcon() )
				Assert.Equal( 16, icon.Icon.Width );
			using( var session = (NetworkFolderSession)connection.Open( SignIn( LocalUser ) ) )
			{
				var icons = session.GetIcons( new[] { "network-folder", "network-folder-subfolder" } ).ToList();
				Assert.Equal( new[] { "network-folder", "network-folder-subfolder" }, icons.Select( i => i.IconId ) );
				Assert.All( icons, i => Assert.NotNull( i.Icon ) );
				// One unknown id fails the whole call, not just its own entry.
				Assert.Throws<FileNotFoundException>( () => session.GetIcons( new[] { "network-folder", "no-such-icon" } ) );
			}
		}

		[Fact]
		public void ReadingAnObjectGivesItsNameFileAndAccessRulesAndAMissingOneIsNotFound()
		{
			using( var session = this.Open() )
			{
				var data = Read( session, "F:readme.txt" );
				Assert.Equal( "readme", data.ObjectVersionInfo.Name );
				// 13 is the byte length of "original text".
				Assert.Equal( 13, data.ObjectVersionInfo.Files.Single().Size );
				Assert.Contains( data.Permissions, p => p.Subject.Identity.Id == "S-1-1-0" && p.Read == PermissionType.Allow );
				var missing = session.GetObjectData( new[] { new ObjectVersionIdentity( "file", "F:missing.txt", new DateTime( 0, DateTimeKind.Utc ) ) }, Request( session ) ).Single();
				// A missing file comes back as a NotFound error in its result; it does not throw.
				Assert.Equal( ErrorType.NotFound, missing.Error.Type );
			}
		}

		[Fact]
		public void BrowsingSeveralLocationsShowsEachAsAFolderOfTheRoot()
		{
			Directory.CreateDirectory( Path.Combine( this.root, "other" ) );
			// The location identities "Plans" and "Other" appear lower-cased as "D:plans" and
			// "D:other".
			var locations = "{\"locationMode\":\"Multiple\",\"locations\":[{\"identity\":\"Plans\",\"path\":\"" + this.root + "/docs\"},{\"identity\":\"Other\",\"path\":\"" + this.root + "/other\"}]}";
			using( var session = this.Open( locations ) )
			{
				var root = session.GetFolderContents( new FolderIdentity( "D:" ), new FolderContentsRequest(), Request( session ), new HostFolderDataRequest( null ) );
				// Sorted before comparing, as the listing order is not asserted.
				Assert.Equal( new[] { "D:other", "D:plans" }, root.Folders.Select( f => f.Identity.Id ).OrderBy( id => id ) );
				var plans = session.GetFolderContents( new FolderIdentity( "D:plans" ), new FolderContentsRequest(), Request( session ), new HostFolderDataRequest( null ) );
				// Files under a location take the location identity as the first path part, joined
				// with a backslash.
				Assert.Equal( "F:plans\\plan.txt", plans.Objects.Single().Identity.Id );
				Assert.Equal( "plan", Download( session, "F:plans\\plan.txt" ) );
			}
		}

		[Fact]
		public void DownloadGivesTheFileContentAlsoInASubfolder()
		{
			using( var session = this.Open() )
			{
				Assert.Equal( "original text", Download( session, "F:readme.txt" ) );
				Assert.Equal( "plan", Download( session, "F:docs\\plan.txt" ) );
			}
		}

		[Fact]
		public void NamesWithCapitalLettersAreFoundWithoutRegardToCase()
		{
			Directory.CreateDirectory( Path.Combine( this.root, "Reports" ) );
			File.WriteAllText( Path.Combine( this.root, "Reports", "Q1.txt" ), "first quarter" );
			using( var session = this.Open() )
			{
				var reports = session.GetFolderContents( new FolderIdentity( "D:reports" ), new FolderContentsRequest(), Request( session ), new HostFolderDataRequest( null ) );
				// IDs are lower-cased, and a download finds "Q1.txt" by the lower-cased id.
				Assert.Equal( "F:reports\\q1.txt", reports.Objects.Single().Identity.Id );
				Assert.Equal( "first quarter", Download( session, "F:reports\\q1.txt" ) );
			}
		}

		[Fact]
		public void AFileReadAndThenSavedInTheSameSessionKeepsTheSavedContent()
		{
			using( var session = this.Open() )
			{
				// A download before the save must not leave the old content in place; the file on
				// disk is checked directly.
				Assert.Equal( "original text", Download( session, "F:readme.txt" ) );
				var original = Read( session, "F:readme.txt" ).Identity;
				Assert.Null( session.CheckOut( new[] { original }, true, Request( session ) ).Exception );
				session.UploadFile( original, new FileVersionIdentity( "F:readme.txt" ), new MemoryStream( Encoding.UTF8.GetBytes( "saved" ) ) );
				Assert.Equal( "saved", File.ReadAllText( Path.Combine( this.root, "readme.txt" ) ) );
			}
		}

		[Fact]
		public void AccessChecksShowTheLatestVersionAndAMissingObjectAsNotVisible()
		{
			using( var session = this.Open() )
			{
				var current = Read( session, "F:readme.txt" ).Identity;
				var missing = new ObjectVersionIdentity( "file", "F:missing.txt", new DateTime( 0, DateTimeKind.Utc ) );
				var visibility = session.GetVersionVisibilityToUser( new[] { current, missing } ).ToList();
				// Results come in the order of the identities passed.
				Assert.True( visibility[ 0 ].Visible );
				Assert.False( visibility[ 1 ].Visible );
				var access = session.GetFileReadAccessForUser( new[] { new ObjectFileVersionIdentity( current, new FileVersionIdentity( "F:readme.txt" ) ) } ).Single();
				Assert.True( access.ReadAccessAllowed );
			}
		}

		[Fact]
		public void UndoingACheckOutRestoresTheContentAndVersionFromTheBackup()
		{
			using( var session = this.Open() )
			{
				var original = Read( session, "F:readme.txt" ).Identity;
				var checkOut = session.CheckOut( new[] { original }, true, Request( session ) );
				Assert.Null( checkOut.Exception );
				// A second check-out of the same version is refused through the result's
				// Exception; it is not thrown.
				Assert.IsType<AlreadyLockedException>( session.CheckOut( new[] { original }, true, Request( session ) ).Exception );

				session.UploadFile( original, new FileVersionIdentity( "F:readme.txt" ), new MemoryStream( Encoding.UTF8.GetBytes( "changed" ) ) );
				Assert.Equal( "changed", Download( session, "F:readme.txt" ) );

				var changed = Read( session, "F:readme.txt" ).Identity;
				// Undoing needs the identity read after the upload.
				Assert.Null( session.UndoCheckout( new[] { changed }, false, true, Request( session ) ).Exception );
				Assert.Equal( "original text", Download( session, "F:readme.txt" ) );
				// The file system keeps write times to the microsecond.
				var restored = DateTime.Parse( Read( session, "F:readme.txt" ).Identity.VersionId ) - DateTime.Parse( original.VersionId );
				Assert.True( Math.Abs( restored.TotalMilliseconds ) < 1 );
				// The undo consumes the "~mf~readme.txt" backup.
				Assert.False( File.Exists( Path.Combine( this.root, "~mf~readme.txt" ) ) );
			}
		}

		[Fact]
		public void CheckingInKeepsTheUploadedContentAndRefusesAFileThatChangedSinceTheCheckOut()
		{
			using( var session = this.Open() )
			{
				var original = Read( session, "F:readme.txt" ).Identity;
				session.CheckOut( new[] { original }, true, Request( session ) );
				session.UploadFile( original, new FileVersionIdentity( "F:readme.txt" ), new MemoryStream( Encoding.UTF8.GetBytes( "new text" ) ) );
				// The identity from before the upload no longer matches, so check-in reports
				// LockOverriddenException.
				Assert.IsType<LockOverriddenException>( session.CheckIn( new[] { original }, true, Request( session ) ).Exception );

				// Reading again gives the identity that check-in accepts.
				var uploaded = Read( session, "F:readme.txt" ).Identity;
				Assert.Null( session.CheckIn( new[] { uploaded }, true, Request( session ) ).Exception );
				Assert.Equal( "new text", Download( session, "F:readme.txt" ) );
			}
		}

		[Fact]
		public void RenamingKeepsTheExtensionEncodesInvalidCharactersAndRefusesFolders()
		{
			using( var session = this.Open() )
			{
				var renamed = session.RenameObject( Read( session, "F:readme.txt" ).Identity, "guide", Request( session ) );
				// The extension is kept: "guide" becomes "guide.txt".
				Assert.Equal( "F:guide.txt", renamed.Identity.Id );
				Assert.True( File.Exists( Path.Combine( this.root, "guide.txt" ) ) );
				// A name with characters no file name holds is stored encoded and shown as given.
				var encoded = session.RenameObject( renamed.Identity, "guide: v2?", Request( session ) );
				Assert.Equal( "guide: v2?", encoded.ObjectVersionInfo.Name );
				// Each such character is stored as its hexadecimal code in braces: ':' as {3a},
				// '?' as {3f}.
				Assert.True( File.Exists( Path.Combine( this.root, "guide{3a} v2{3f}.txt" ) ) );
				Assert.Equal( "guide: v2?", Read( session, encoded.Identity.Id ).ObjectVersionInfo.Name );
				// Renaming a folder throws, while deleting one (below) reports the error in the
				// result.
				Assert.Throws<ConnectorException>( () => session.RenameObject( new ObjectVersionIdentity( "folder", "D:docs", new DateTime( 0, DateTimeKind.Utc ) ), "papers", Request( session ) ) );
			}
		}

		[Fact]
		public void DestructiveDeleteRemovesTheFileAndRefusesFolders()
		{
			using( var session = this.Open( "{\"locationMode\":\"Single\",\"location\":\"" + this.root + "\",\"deleteBehavior\":\"Destructive\"}" ) )
			{
				var result = session.DeleteObjects( new[] { Read( session, "F:readme.txt" ).Identity }, true, Request( session ) );
				// Destructive delete removes the file from disk; the default configuration here
				// uses HiddenFile.
				Assert.Equal( UnavailabilityReason.Deleted, result.ObjectVersionData.Single().UnavailabilityReason );
				Assert.False( File.Exists( Path.Combine( this.root, "readme.txt" ) ) );
				var folder = new ObjectVersionIdentity( "folder", "D:docs", new DateTime( 0, DateTimeKind.Utc ) );
				Assert.IsType<ConnectorException>( session.DeleteObjects( new[] { folder }, true, Request( session ) ).Exception );
			}
		}

		[Fact]
		public void TheUserAndTheGroupsComeFromTheAccountsOfThisComputer()
		{
			using( var session = this.Open() )
			{
				var request = new HostUserDataRequest();
				// Usage has no public setter, so reflection sets it to Required to get memberships
				// in the user data.
				typeof( RequestPart ).GetProperty( nameof( RequestPart.Usage ) ).SetValue( request.Memberships, RequestPartUsage.Required );
				var user = session.GetCurrentUserData( request );
				var group = user.Memberships.UserGroups.First();
				// UserGroupDataRequest has no public constructor.
				var groups = session.GetAllUserGroupData( (UserGroupDataRequest)Activator.CreateInstance( typeof( UserGroupDataRequest ), true ) );
				// The user's first group must be listed with the user among its members.
				Assert.Contains( groups, g => g.Identity.Id == group.Identity.Id && g.Members.Users.Any( u => u.Identity.Id == user.Identity.Id ) );
			}
		}

		[Fact]
		public void ValidationReportsBadLocationsIdentitiesAndBackupPrefix()
		{
			// The faults are: "a" and "A" clash as identities, "relative/path" is not absolute,
			// and " b" has a leading space. The empty backup prefix is the fourth.
			var configuration = JsonConvert.DeserializeObject<ConfigurationRoot>(
				"{\"locationMode\":\"Multiple\",\"locations\":[{\"identity\":\"a\",\"path\":\"" + this.root + "\"},{\"identity\":\"A\",\"path\":\"relative/path\"},{\"identity\":\" b\",\"path\":\"" + this.root + "/docs\"}],"
				+ "\"dataIntegrityProtection\":{\"protectionMode\":\"UseBackupFile\",\"backupFilePrefix\":\"\"}}" );
			var findings = ConfigurationValidator.ValidateConfiguration( null, configuration, null ).ToList();
			Assert.All( findings, f => Assert.Equal( ValidationFindingType.Error, f.Type ) );
			// Exactly one error per fault, so no fault may report twice.
			Assert.Equal( 4, findings.Count );
			Assert.Contains( findings, f => f.Description.Contains( "not in an acceptable format" ) );
			Assert.Contains( findings, f => f.Description.Contains( "specified twice ('A')" ) );
			Assert.Contains( findings, f => f.Description.Contains( "starts or ends with whitespace" ) );
			Assert.Contains( findings, f => f.Description.Contains( "Backup file prefix can't be an empty string" ) );
		}

		private class SessionInformation : RepositorySessionInformation
		{
			/// <summary>
			/// Signs in with the default reason; the last two arguments stay null.
			/// </summary>
			public SessionInformation( AuthenticationData data ) : base( data, AuthenticationReason.Default, null, null ) { }
		}
	}
}
