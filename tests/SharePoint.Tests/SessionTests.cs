using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.Hosting.ExternalRepositories;
using CyviRel.Host.SharePoint;
using Mfiles.SharePoint.Connector.Core;
using Xunit;

namespace SharePoint.Tests
{
	/// <summary>
	/// The connector engine's repository session (059) over the in-memory site the host serves
	/// through the engine's adaptors: browse, read, write, users and groups.
	/// </summary>
	public class SessionTests
	{
		const string Root = "__ROOT__|__ROOT__|F";
		const string Library = "__ROOT__/Shared Documents|__ROOT__|F";
		const string Readme = "__ROOT__/Shared Documents/readme.txt|__ROOT__|O";

		readonly InMemorySite site = InMemorySite.Sample();
		readonly RepositorySession session;

		public SessionTests()
		{
			this.session = this.site.OpenSession();
		}

		static HostObjectVersionDataRequest ObjectRequest()
		{
			var request = new HostObjectVersionDataRequest( null, new List<string>(), new List<string>() );
			request.SetLocationRequest( RequestPartUsage.Required );
			return request;
		}

		static HostFolderDataRequest FolderRequest() => new HostFolderDataRequest( null );

		static ObjectVersionIdentity Latest( string id ) => CyviRel.Extensibility.ExternalRepositories.Latest.ObjectVersionIdentity( "Document", id );

		ObjectVersionData Read( string id ) => this.session.GetObjectData( new[] { Latest( id ) }, ObjectRequest() ).Single().Result;

		string Download( string id ) =>
			new StreamReader( this.session.DownloadFile( Latest( id ), new FileVersionIdentity( id ), null ).Content ).ReadToEnd();

		[Fact]
		public void BrowseListsSubsitesLibrariesFoldersAndFiles()
		{
			var root = this.session.GetFolderContents( new FolderIdentity( Root ), null, ObjectRequest(), FolderRequest() );
			Assert.Equal( new[] { "Projects", "Documents" }, root.Folders.Select( f => f.FolderInfo.Name ) );
			Assert.Equal( "__ROOT__/projects|__ROOT__/projects|F", root.Folders.First().Identity.Id );

			var library = this.session.GetFolderContents( new FolderIdentity( Library ), null, ObjectRequest(), FolderRequest() );
			Assert.Equal( "Reports", library.Folders.Single().FolderInfo.Name );
			var readme = library.Objects.Single();
			Assert.Equal( Readme, readme.Identity.Id );
			Assert.Equal( "readme", readme.ObjectVersionInfo.Name );
			Assert.Equal( "Documents", readme.Location.Name );

			var location = this.session.GetFoldersAsLocations( new[] { new FolderIdentity( "__ROOT__/Shared Documents/Reports|__ROOT__|F" ) } ).Single();
			Assert.Equal( "Reports", location.Name );
		}

		[Fact]
		public void ReadsObjectDataAndDownloadsTheFile()
		{
			var data = this.Read( Readme );
			Assert.Equal( "readme", data.ObjectVersionInfo.Name );
			Assert.Equal( "readme.txt", data.ObjectVersionInfo.Files.Single().Name );
			Assert.Equal( 25, data.ObjectVersionInfo.Files.Single().Size );
			Assert.Equal( "Welcome to the team site.", this.Download( Readme ) );
		}

		[Fact]
		public void MissingObjectIsAFailedResponseNotAnError()
		{
			var responses = this.session.GetObjectData( new[] { Latest( "__ROOT__/Shared Documents/gone.txt|__ROOT__|O" ), Latest( Readme ) }, ObjectRequest() ).ToList();
			Assert.False( responses[ 0 ].Successful );
			Assert.Equal( ErrorType.FileNotFound, responses[ 0 ].Error.Type );
			Assert.True( responses[ 1 ].Successful );
		}

		[Fact]
		public void CheckOutUploadAndCheckInMakeANewVersion()
		{
			var checkedOut = this.session.CheckOut( new[] { Latest( Readme ) }, true, null );
			Assert.Null( checkedOut.Exception );
			Assert.True( this.session.VerifyCheckedOut( new[] { Latest( Readme ) } ) );

			this.session.UploadFile( Latest( Readme ), new FileVersionIdentity( Readme ), new MemoryStream( Encoding.UTF8.GetBytes( "Edited." ) ) );
			// The draft stays the checked-out user's until check-in.
			Assert.Equal( "Welcome to the team site.", this.Download( Readme ) );

			var checkedIn = this.session.CheckIn( new[] { Latest( Readme ) }, true, null );
			Assert.Null( checkedIn.Exception );
			Assert.Equal( "Edited.", this.Download( Readme ) );
			Assert.False( this.session.VerifyCheckedOut( new[] { Latest( Readme ) } ) );
		}

		[Fact]
		public void CheckInAndUndoNeedTheFileCheckedOutToTheCurrentUser()
		{
			var notCheckedOut = this.session.CheckIn( new[] { Latest( Readme ) }, true, null );
			Assert.NotNull( notCheckedOut.Exception );
			Assert.Contains( "not checked out", notCheckedOut.Exception.Message );

			this.session.CheckOut( new[] { Latest( Readme ) }, true, null );
			this.site.CurrentUser = (SitePrincipal)this.site.FindPrincipal( "8" );
			var byOther = this.session.UndoCheckout( new[] { Latest( Readme ) }, false, true, null );
			Assert.Contains( "checked out by i:0#.f|membership|alice@contoso.com", byOther.Exception.Message );

			// A second check-out by someone else fails in the batch and, without stopping, is
			// reported per object.
			var again = this.session.CheckOut( new[] { Latest( Readme ) }, false, null );
			Assert.Null( again.Exception );
			Assert.False( again.ObjectVersionData.Single().Successful );
		}

		[Fact]
		public void RenameMovesTheFileAndSetsItsTitle()
		{
			var renamed = this.session.RenameObject( Latest( Readme ), "welcome", null );
			Assert.Equal( "welcome", renamed.ObjectVersionInfo.Name );
			Assert.Equal( "__ROOT__/Shared Documents/welcome.txt|__ROOT__|O", renamed.Identity.Id );
			Assert.Null( this.site.FindFile( "/sites/team/Shared Documents/readme.txt" ) );
		}

		[Fact]
		public void DeleteRecyclesAndDestroyRemoves()
		{
			var q1 = "__ROOT__/Shared Documents/Reports/q1.txt|__ROOT__|O";
			var deleted = this.session.DeleteObjects( new[] { Latest( Readme ) }, true, null );
			Assert.True( deleted.ObjectVersionData.Single().Successful );
			Assert.Equal( "readme", this.site.RecycleBin.GetContents().Single().Title );

			var destroyed = this.session.DestroyObjects( new[] { Latest( q1 ) }, true, null );
			Assert.True( destroyed.ObjectVersionData.Single().Successful );
			Assert.Equal( 1, this.site.RecycleBin.Count );
			Assert.Null( this.site.FindFile( "/sites/team/Shared Documents/Reports/q1.txt" ) );

			// Destroying what is already gone counts as done; undeleting is refused.
			Assert.True( this.session.DestroyObjects( new[] { Latest( q1 ) }, true, null ).ObjectVersionData.Single().Successful );
			Assert.ThrowsAny<Exception>( () => this.session.UndeleteObjects( new[] { Latest( Readme ) }, true, null ) );
		}

		[Fact]
		public void UsersAndGroupsWithMembershipsAndSiteAdministrators()
		{
			var me = this.session.GetCurrentUserData( new HostUserDataRequest() );
			Assert.Equal( "7", me.Identity.Id );
			Assert.Equal( new[] { "Team Members", "Site Collection Administrators" }, me.Memberships.UserGroups.Select( g => g.Name ) );
			Assert.Equal( "alice@contoso.com", me.AssociationProperties.Email );

			var bob = this.session.GetUserData( new[] { new UserIdentity( "8" ), new UserIdentity( "99" ) }, new HostUserDataRequest() ).ToList();
			Assert.Equal( new[] { "Team Members" }, bob[ 0 ].Result.Memberships.UserGroups.Select( g => g.Name ) );
			Assert.False( bob[ 1 ].Successful );

			var groups = this.session.GetAllUserGroupData( new HostUserGroupDataRequest() ).ToList();
			Assert.Equal( new[] { "3", "__SITE_ADMINS__" }, groups.Select( g => g.Identity.Id ) );
			Assert.Equal( 2, groups[ 0 ].Members.Users.Count() );
		}

		[Fact]
		public void GroupNamesCarryTheMappedDirectoryDomainWhenAsked()
		{
			var session = this.site.OpenSession( c =>
			{
				c.AdvancedSettings.AppendDomainToGroupName = true;
				c.AdvancedSettings.AADDomainNameMappingRule = "contoso.onmicrosoft.com:contoso.com";
			} );
			Assert.Equal( "contoso.com\\Team Members", session.GetAllUserGroupData( new HostUserGroupDataRequest() ).First().UserGroupInfo.Name );
			var unmapped = this.site.OpenSession( c => c.AdvancedSettings.AppendDomainToGroupName = true );
			Assert.Equal( "contoso.onmicrosoft.com\\Team Members", unmapped.GetAllUserGroupData( new HostUserGroupDataRequest() ).First().UserGroupInfo.Name );
		}

		[Fact]
		public void VisibilityAndReadAccessFollowTheUsersPermissions()
		{
			var latestFile = new ObjectFileVersionIdentity( new ObjectIdentity( "Document", Readme ), new FileVersionIdentity( Readme ) );
			var access = this.session.GetFileReadAccessForUser( new[] { latestFile } ).Single();
			Assert.True( access.ReadAccessAllowed );
			Assert.True( this.session.GetVersionVisibilityToUser( new[] { Latest( Readme ) } ).Single().Visible );

			this.site.FindFile( "/sites/team/Shared Documents/readme.txt" ).HiddenFrom.Add( "i:0#.f|membership|alice@contoso.com" );
			Assert.False( this.session.GetVersionVisibilityToUser( new[] { Latest( Readme ) } ).Single().Visible );
			Assert.False( this.session.GetFileReadAccessForUser( new[] { latestFile } ).Single().ReadAccessAllowed );
		}

		[Fact]
		public void IconsComeFromTheEmbeddedResources()
		{
			var icons = this.session.GetIcons( new[] { "FolderIcon", "ConnectorIcon" } ).ToList();
			Assert.Equal( 2, icons.Count );
			Assert.All( icons, i => Assert.Equal( 16, i.Icon.Width ) );
			Assert.Contains( "%%DISPLAY_NAME%%", Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration.Configuration.GetDefaultConfiguration() );
			Assert.Contains( "Newtonsoft.Json", Mfiles.SharePoint.Connector.Core.DashboardGeneration.LicenseInfoCollector.GetUsedLicenses().Select( l => l.ProjectName ) );
		}
	}
}
