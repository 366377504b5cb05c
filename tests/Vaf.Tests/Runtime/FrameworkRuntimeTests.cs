using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviRel.Host.Vaf;
using CyviRel.Host.Vaf.Modular;
using MFilesAPI;
using SolviVio;
using SolviVio.Common;
using SolviVio.Core;
using Xunit;
using EventHandler = MFilesAPI.EventHandler;

namespace Vaf.Tests.Runtime
{
	[Collection( "vault application" )]
	public class FrameworkRuntimeTests
	{
		[Fact]
		public void RestoringTheOrderKeepsHandlersThatShareADescription()
		{
			var handlers = new[] { "", "", "Other.Lower", "App.Handler" }
				.Select( d => new EventHandler { EventType = MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, Description = d } ).ToList();
			var priority = new EventHandlerExecutionOrderPreserver.EventHandlerPriority
			{
				Type = MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize,
				LowerPriority = new List<string> { "Other.Lower" }
			};

			Assert.True( new EventHandlerExecutionOrderPreserver().RestorePriority( priority, "App.", handlers, out var sorted ) );
			Assert.Equal( new[] { "", "", "App.Handler", "Other.Lower" }, sorted.Select( h => h.Description ) );
		}

		[Fact]
		public void EqualMultiSelectLookupValuesAreFoundAsDuplicates()
		{
			TypedValue Value( params int[] items )
			{
				var lookups = new Lookups();
				foreach( var item in items )
					lookups.Add( -1, new Lookup { ObjectType = 0, Item = item } );
				var value = new TypedValue();
				value.SetValueToMultiSelectLookup( lookups );
				return value;
			}

			Assert.Single( new[] { Value( 1, 2 ), Value( 2, 1 ) }.Distinct( new TypedValueEqualityComparer() ) );
		}

		[Fact]
		public void AHandlerForDocumentsOrCollectionsRunsForADocument()
		{
			var server = new VafServer( VafServer.CreateVault() );
			var document = server.Vault.ObjectOperations.CreateNewObjectEx( 0, new MFPropertyValuesBuilder( server.Vault ).SetTitle( "Memo" ).Values, null, false, true );
			var attribute = new EventHandlerAttribute( MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize )
			{
				ObjectType = MFBuiltInObjectType.MFBuiltInObjectTypeDocumentOrDocumentCollection
			};
			var env = new EventHandlerEnvironment { Type = MFEventHandlerType.MFEventHandlerAfterCreateNewObjectFinalize, Vault = server.Vault, ObjVerExternal = document.ObjVer };

			Assert.True( attribute.MatchesEnvironment( env ) );
		}

		/// <summary>A vault whose objects all carry the given list, with an empty access cache.</summary>
#pragma warning disable CS0618
		private class AccessVault : Vault, IAccessCache
		{
			private readonly Operations operations;
			public AccessVault( AccessControlList acl ) { this.operations = new Operations { Acl = acl }; }
			public override VaultObjectOperations ObjectOperations => this.operations;
			public AccessCache GetCache( Vault vault ) => vault != this ? null : new AccessCache( new UserOrUserGroupIDs(), new UserOrUserGroupIDs(), new ObjTypes(), new ObjectClasses(), new PropertyDefs(), new NamedACLs() );
			public ObjVerExPermissions GetObjVerExPermissions( Vault vault, ObjVerEx objVerEx, int userOrGroupID, bool isGroup ) => throw new NotSupportedException();
			public ObjectAccess GetObjectAccess( Vault vault, int objTypeId ) => throw new NotSupportedException();
			public ClassAccess GetClassAccess( Vault vault, int classId ) => throw new NotSupportedException();
			public PropertyAccess GetPropertyAccess( Vault vault, int propId ) => throw new NotSupportedException();
			public NamedACLAccess GetNamedACLAccess( Vault vault, int naclId ) => throw new NotSupportedException();

			private class Operations : VaultObjectOperations
			{
				public AccessControlList Acl;
				public override ObjectVersionPermissions GetObjectPermissions( ObjVer objVer ) => new ObjectVersionPermissions { AccessControlList = this.Acl };
			}
		}

		[Fact]
		public void EachPermissionFlagReadsItsOwnPermissionOfTheEntry()
		{
			// User 5 sets attach-objects and edit and denies delete; user 6 denies edit only.
			var component = new AccessControlListComponent();
			component.Entries.Add( new AccessControlEntry { UserOrGroupID = 5, AttachObjectsPermission = MFPermission.MFPermissionAllow, EditPermission = MFPermission.MFPermissionAllow, DeletePermission = MFPermission.MFPermissionDeny } );
			var acl = new AccessControlList();
			acl.AutomaticComponents.Add( 1, component );
			acl.Entries.Add( new AccessControlEntry { UserOrGroupID = 6, EditPermission = MFPermission.MFPermissionDeny } );

			var objVerEx = new ObjVerEx( new AccessVault( acl ), new ObjectVersion { ObjVer = new ObjVer { Type = 0, ID = 1, Version = 1 } }, new PropertyValues() );
			var permissions = new ObjVerExPermissions( objVerEx, 5, false );
			Assert.Equal( new[] { true, true, false, false, false },
				new[] { permissions.CanAttachObject, permissions.CanEdit, permissions.CanRead, permissions.CanDelete, permissions.CanChangePermissions } );

			var access = new ObjectAccess( new ObjType { ID = 0, AccessControlList = acl }, new UserOrUserGroupID { UserOrGroupID = 6 } );
			Assert.False( access.CanChangePermissions( new UserOrUserGroupID { UserOrGroupID = 6 } ) );
			Assert.False( access.CanEdit( new UserOrUserGroupID { UserOrGroupID = 6 } ) );
			// With no cache entry for the type or class, the report marks them as not permitted.
			Assert.Contains( "- OT = 0 : X-X-X", permissions.ToString() );
		}
#pragma warning restore CS0618

		[Fact]
		public void TheFolderModuleIsFoundWhileTheWorkingDirectoryIsElsewhere()
		{
			var server = new VafServer( VafServer.CreateVault() );
			var application = new SampleModularApplication();
			server.Load( application );
			var folder = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Path.GetTempPath();
			try
			{
				var modules = application.ModuleLoader.LoadModules( server.Vault, false );
				Assert.Contains( modules, m => m.GetConfigKey() == "Sample.FolderModule" );
			}
			finally
			{
				Environment.CurrentDirectory = folder;
				server.Unload();
			}
		}
	}
}
