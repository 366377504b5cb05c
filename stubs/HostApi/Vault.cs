// Stands in for the document server's vault (namespace MFilesAPI): one in-memory vault that keeps
// its metadata structure, users and groups, named-value storage, event handlers and extension
// method registrations. The framework subclasses Vault and the Vault*Operations types, so they are
// classes with virtual members and a parameterless constructor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MFilesAPI
{
	public partial class MFilesVersion
	{
		public int Major { get; set; }
		public int Minor { get; set; }
		public int Build { get; set; }
		public int Patch { get; set; }
		public string Display => $"{Major}.{Minor}.{Build}.{Patch}";
	}

	/// <summary>The server's licence state. This vault holds no server licence.</summary>
	public partial class LicenseStatus
	{
		public string SerialNumber { get; set; } = "";
		public int NumOfNamedUserLicenses { get; set; }
		public int NumOfConcurrentUserLicenses { get; set; }
		public int NumOfReadonlyLicenses { get; set; }
		public bool LicenseValid => false;
		public bool Valid => false;
	}

	public partial class SessionInfo
	{
		public int UserID { get; set; } = 1;
		public string AccountName { get; set; } = "admin";
		public bool IsLoggedInUserAdministrator { get; set; } = true;
		public MFVaultAccess VaultAccess { get; set; } = MFVaultAccess.MFVaultAccessRead | MFVaultAccess.MFVaultAccessChangeObjectSecurity;
		public string VaultGUID { get; set; } = "";

		public bool CheckVaultAccess( MFVaultAccess access ) => ( VaultAccess & access ) == access;
	}

	public partial class SessionInfoClass : SessionInfo { }

	public partial class VaultServerAttachment
	{
		public string ServerID { get; set; } = "";
		public string ServerName { get; set; } = "";
		public string HostName { get; set; } = "";
	}

	public partial class VaultServerAttachments : ApiCollection<VaultServerAttachment> { }

	/// <summary>Raised as the server does for a missing item.</summary>
	internal static class Errors
	{
		public static COMException NotFound( string what ) => new COMException( "Not found. " + what + " (0x8004000B)", unchecked( (int)0x8004000B ) );
	}

	public partial class Vault : IVault
	{
		// The vault's contents.
		internal readonly List<ObjTypeAdmin> objTypes = new List<ObjTypeAdmin>();
		internal readonly List<PropertyDefAdmin> propertyDefs = new List<PropertyDefAdmin>();
		internal readonly List<ObjectClassAdmin> classes = new List<ObjectClassAdmin>();
		internal readonly List<ClassGroup> classGroups = new List<ClassGroup>();
		internal readonly List<WorkflowAdmin> workflows = new List<WorkflowAdmin>();
		internal readonly List<NamedACLAdmin> namedACLs = new List<NamedACLAdmin>();
		internal readonly List<View> views = new List<View>();
		internal readonly List<UserAccount> users = new List<UserAccount>();
		internal readonly List<LoginAccount> loginAccounts = new List<LoginAccount>();
		internal readonly List<UserGroupAdmin> userGroups = new List<UserGroupAdmin>();
		internal readonly Dictionary<int, List<ValueListItem>> valueListItems = new Dictionary<int, List<ValueListItem>>();
		internal readonly Dictionary<Tuple<MFNamedValueType, string>, NamedValues> namedValues = new Dictionary<Tuple<MFNamedValueType, string>, NamedValues>();
		internal EventHandlers eventHandlers = new EventHandlers();
		internal int metadataStructureVersion = 1;

		private VaultObjectTypeOperations objectTypeOperations;
		private VaultValueListOperations valueListOperations;
		private VaultValueListItemOperations valueListItemOperations;
		private VaultPropertyDefOperations propertyDefOperations;
		private VaultClassOperations classOperations;
		private VaultClassGroupOperations classGroupOperations;
		private VaultWorkflowOperations workflowOperations;
		private VaultNamedACLOperations namedACLOperations;
		private VaultViewOperations viewOperations;
		private VaultUserOperations userOperations;
		private VaultLoginAccountOperations loginAccountOperations;
		private VaultUserGroupOperations userGroupOperations;
		private VaultNamedValueStorageOperations namedValueStorageOperations;
		private VaultManagementOperations managementOperations;
		private VaultExtensionMethodOperations extensionMethodOperations;

		/// <summary>Creates an empty vault.</summary>
		public Vault()
		{
			this.objectTypeOperations = new VaultObjectTypeOperations { vault = this };
			this.valueListOperations = new VaultValueListOperations { vault = this };
			this.valueListItemOperations = new VaultValueListItemOperations { vault = this };
			this.propertyDefOperations = new VaultPropertyDefOperations { vault = this };
			this.classOperations = new VaultClassOperations { vault = this };
			this.classGroupOperations = new VaultClassGroupOperations { vault = this };
			this.workflowOperations = new VaultWorkflowOperations { vault = this };
			this.namedACLOperations = new VaultNamedACLOperations { vault = this };
			this.viewOperations = new VaultViewOperations { vault = this };
			this.userOperations = new VaultUserOperations { vault = this };
			this.loginAccountOperations = new VaultLoginAccountOperations { vault = this };
			this.userGroupOperations = new VaultUserGroupOperations { vault = this };
			this.namedValueStorageOperations = new VaultNamedValueStorageOperations { vault = this };
			this.managementOperations = new VaultManagementOperations { vault = this };
			this.extensionMethodOperations = new VaultExtensionMethodOperations { vault = this };
			this.SessionInfo.VaultGUID = this.guid;

			// The built-in structure every vault has.
			this.objTypes.Add( new ObjTypeAdmin { ObjectType = new ObjType { ID = 0, NameSingular = "Document", NamePlural = "Documents", RealObjectType = true } } );
			foreach( var p in new[] {
				Tuple.Create( MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, "Name or title", MFDataType.MFDatatypeText, 0 ),
				Tuple.Create( MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated, "Created", MFDataType.MFDatatypeTimestamp, 0 ),
				Tuple.Create( MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified, "Last modified", MFDataType.MFDatatypeTimestamp, 0 ),
				Tuple.Create( MFBuiltInPropertyDef.MFBuiltInPropertyDefWorkflow, "Workflow", MFDataType.MFDatatypeLookup, (int)MFBuiltInValueList.MFBuiltInValueListWorkflows ),
				Tuple.Create( MFBuiltInPropertyDef.MFBuiltInPropertyDefState, "State", MFDataType.MFDatatypeLookup, (int)MFBuiltInValueList.MFBuiltInValueListStates ),
				Tuple.Create( MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, "Class", MFDataType.MFDatatypeLookup, (int)MFBuiltInValueList.MFBuiltInValueListClasses ) } )
				this.propertyDefs.Add( new PropertyDefAdmin { PropertyDef = new PropertyDef {
					ID = (int)p.Item1, Name = p.Item2, DataType = p.Item3, BasedOnValueList = p.Item4 != 0, ValueList = p.Item4, Predefined = true } } );
			this.classes.Add( new ObjectClassAdmin { ID = 0, Name = "Unclassified Document", ObjectType = 0 } );
		}

		private readonly string guid = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();

		public virtual string Name { get; set; } = "Sample Vault";

		public virtual string LoginSessionID { get; } = Guid.NewGuid().ToString();

		public virtual SessionInfo SessionInfo { get; } = new SessionInfo();

		public virtual int CurrentLoggedInUserID => SessionInfo.UserID;

		/// <summary>
		/// This is fixed to true in this stub. The API reports whether the session is still logged
		/// in.
		/// </summary>
		public virtual bool LoggedIn => true;

		/// <summary>
		/// This is fixed to false in this stub. The API reports whether the session has read-only
		/// access to the vault.
		/// </summary>
		public virtual bool ReadOnlyAccess => false;

		public virtual VaultObjectTypeOperations ObjectTypeOperations => objectTypeOperations;
		public virtual VaultValueListOperations ValueListOperations => valueListOperations;
		public virtual VaultValueListItemOperations ValueListItemOperations => valueListItemOperations;
		public virtual VaultPropertyDefOperations PropertyDefOperations => propertyDefOperations;
		public virtual VaultClassOperations ClassOperations => classOperations;
		public virtual VaultClassGroupOperations ClassGroupOperations => classGroupOperations;
		public virtual VaultWorkflowOperations WorkflowOperations => workflowOperations;
		public virtual VaultNamedACLOperations NamedACLOperations => namedACLOperations;
		public virtual VaultViewOperations ViewOperations => viewOperations;
		public virtual VaultUserOperations UserOperations => userOperations;
		public virtual VaultLoginAccountOperations LoginAccountOperations => loginAccountOperations;
		public virtual VaultUserGroupOperations UserGroupOperations => userGroupOperations;
		public virtual VaultNamedValueStorageOperations NamedValueStorageOperations => namedValueStorageOperations;
		public virtual VaultManagementOperations ManagementOperations => managementOperations;
		public virtual VaultExtensionMethodOperations ExtensionMethodOperations => extensionMethodOperations;

		/// <summary>
		/// This stub draws a new GUID for each Vault instance, so two instances standing for the
		/// same vault answer differently. The API gives the vault's own GUID, the same in every
		/// session.
		/// </summary>
		public virtual string GetGUID() => guid;

		/// <summary>The vault's language.</summary>
		public string LanguageCode { get; set; } = "en";

		/// <summary>Per user, the users who substitute for them.</summary>
		internal readonly Dictionary<int, List<int>> substitutes = new Dictionary<int, List<int>>();

		private VaultUserSettingOperations userSettingOperations;

		public virtual VaultUserSettingOperations UserSettingOperations => userSettingOperations ?? ( userSettingOperations = new VaultUserSettingOperations { vault = this } );

		/// <summary>The version of the server this vault is on.</summary>
		public MFilesVersion ServerVersion { get; set; } = new MFilesVersion { Major = 24, Minor = 1, Build = 13312, Patch = 1 };

		public virtual MFilesVersion GetServerVersionOfVault() => ServerVersion;

		/// <summary>There is no server licence here: the status names no licence and valid answers false.</summary>
		public virtual LicenseStatus GetServerLicenseStatus() => new LicenseStatus();

		public virtual int GetMetadataStructureVersionID() => metadataStructureVersion;

		public virtual VaultServerAttachments GetVaultServerAttachments()
		{
			var a = new VaultServerAttachments();
			a.Add( -1, new VaultServerAttachment { ServerID = VaultServerAttachment.CurrentServerID, ServerName = Environment.MachineName, HostName = Environment.MachineName } );
			return a;
		}

		internal void StructureChanged() => metadataStructureVersion++;

		/// <summary>The one ID an alias names, -1 when none; an alias shared by several items is an error as on the server.</summary>
		internal static int ByAlias( IEnumerable<int> matches, string alias )
		{
			var ids = matches.Distinct().Take( 2 ).ToList();
			if( ids.Count > 1 )
				throw new COMException( "Multiple items have the alias \"" + alias + "\". (0x800408F3)", unchecked( (int)0x800408F3 ) );
			return ids.Count == 1 ? ids[ 0 ] : -1;
		}

		internal static int NextId<T>( IEnumerable<T> items, Func<T, int> id, int first = 1000 ) =>
			Math.Max( first, items.Select( id ).DefaultIfEmpty( first - 1 ).Max() + 1 );
	}

	public partial class VaultUserSettingOperations
	{
		internal Vault vault;

		public virtual string GetVaultLanguageCode() => vault.LanguageCode;

		/// <summary>The users the given user substitutes for.</summary>
		public virtual UserOrUserGroupIDs GetUsersBySubstituteUser( int substituteUserID )
		{
			var r = new UserOrUserGroupIDs();
			foreach( var kv in vault.substitutes.Where( kv => kv.Value.Contains( substituteUserID ) ) )
				r.Add( -1, new UserOrUserGroupID { UserOrGroupID = kv.Key } );
			return r;
		}
	}

	public partial class VaultObjectTypeOperations
	{
		internal Vault vault;

		private ObjTypeAdmin Find( int id ) =>
			vault.objTypes.FirstOrDefault( o => o.ObjectType.ID == id ) ?? throw Errors.NotFound( "Object type " + id );

		/// <summary>An object type or value list; the built-in lists the structure keeps (classes, workflows...) too.</summary>
		public virtual ObjType GetObjectType( int objectType ) =>
			vault.objTypes.FirstOrDefault( o => o.ObjectType.ID == objectType )?.ObjectType
			?? ( Enum.IsDefined( typeof( MFBuiltInValueList ), objectType )
				? new ObjType { ID = objectType, NameSingular = ( (MFBuiltInValueList)objectType ).ToString().Substring( "MFBuiltInValueList".Length ), RealObjectType = false }
				: Find( objectType ).ObjectType );

		public virtual ObjTypeAdmin GetObjectTypeAdmin( int objectType ) => Find( objectType );

		public virtual int GetObjectTypeIDByAlias( string alias ) =>
			Vault.ByAlias( vault.objTypes.Where( o => o.SemanticAliases.Has( alias ) ).Select( o => o.ObjectType.ID ), alias );

		public virtual int GetObjectTypeIDByGUID( string objectTypeGuid ) =>
			vault.objTypes.FirstOrDefault( o => string.Equals( o.ObjectType.GUID, objectTypeGuid, StringComparison.OrdinalIgnoreCase ) )?.ObjectType.ID
			?? throw Errors.NotFound( "Object type " + objectTypeGuid );

		public virtual ObjTypes GetObjectTypes()
		{
			var r = new ObjTypes();
			foreach( var o in vault.objTypes.Where( o => o.ObjectType.RealObjectType ) )
				r.Add( -1, o.ObjectType );
			return r;
		}

		public virtual ObjTypesAdmin GetObjectTypesAdmin()
		{
			var r = new ObjTypesAdmin();
			foreach( var o in vault.objTypes.Where( o => o.ObjectType.RealObjectType ) )
				r.Add( -1, o );
			return r;
		}

		public virtual ObjTypeAdmin AddObjectTypeAdmin( ObjTypeAdmin objectType )
		{
			if( objectType.ObjectType.ID <= 0 || vault.objTypes.Any( o => o.ObjectType.ID == objectType.ObjectType.ID ) )
				objectType.ObjectType.ID = Vault.NextId( vault.objTypes, o => o.ObjectType.ID, 100 );
			vault.objTypes.Add( objectType );
			vault.StructureChanged();
			return objectType;
		}

		public virtual ObjTypeAdmin UpdateObjectTypeAdmin( ObjTypeAdmin objectType )
		{
			var i = vault.objTypes.FindIndex( o => o.ObjectType.ID == objectType.ObjectType.ID );
			if( i < 0 ) throw Errors.NotFound( "Object type " + objectType.ObjectType.ID );
			vault.objTypes[ i ] = objectType;
			vault.StructureChanged();
			return objectType;
		}
	}

	public partial class VaultValueListOperations
	{
		internal Vault vault;

		/// <summary>Value lists and object types share one ID space.</summary>
		public virtual ObjType GetValueList( int valueList ) => vault.ObjectTypeOperations.GetObjectType( valueList );

		public virtual ObjTypesAdmin GetValueListsAdmin()
		{
			var r = new ObjTypesAdmin();
			foreach( var o in vault.objTypes )
				r.Add( -1, o );
			return r;
		}

		public virtual int GetValueListIDByAlias( string alias ) => vault.ObjectTypeOperations.GetObjectTypeIDByAlias( alias );

		public virtual ObjTypeAdmin AddValueListAdmin( ObjTypeAdmin valueList ) => vault.ObjectTypeOperations.AddObjectTypeAdmin( valueList );
	}

	public partial class VaultValueListItemOperations
	{
		internal Vault vault;

		internal List<ValueListItem> Items( int valueList )
		{
			if( !vault.valueListItems.TryGetValue( valueList, out var list ) )
				vault.valueListItems[ valueList ] = list = new List<ValueListItem>();
			return list;
		}

		public virtual ValueListItem GetValueListItemByID( int valueList, int valueListItemID ) => GetValueListItemByIDEx( valueList, valueListItemID );

		/// <summary>The built-in lists (classes, workflows, states, transitions, users, groups) answer from the structure.</summary>
		public virtual ValueListItem GetValueListItemByIDEx( int valueList, int valueListItemID, bool replaceCurrentUserWithCallersIdentity = false )
		{
			var item = AllItems( valueList ).FirstOrDefault( i => i.ID == valueListItemID );
			return item ?? throw Errors.NotFound( "Value list item " + valueList + "/" + valueListItemID );
		}

		/// <summary>
		/// Both refresh arguments are ignored in this stub, and the items come from memory. With
		/// updateFromServer, the API fetches the list from the server.
		/// </summary>
		public virtual ValueListItems GetValueListItems( int valueList, bool updateFromServer = false, MFExternalDBRefreshType refreshTypeIfExternalValueList = MFExternalDBRefreshType.MFExternalDBRefreshTypeNone )
		{
			var r = new ValueListItems();
			foreach( var i in AllItems( valueList ) )
				r.Add( -1, i );
			return r;
		}

		public virtual ValueListItem AddValueListItem( int valueList, ValueListItem valueListItem, bool admin = false )
		{
			var list = Items( valueList );
			if( valueListItem.ID <= 0 || list.Any( i => i.ID == valueListItem.ID ) )
				valueListItem.ID = Vault.NextId( list, i => i.ID, 1 );
			valueListItem.ValueListID = valueList;
			list.Add( valueListItem );
			return valueListItem;
		}

		internal IEnumerable<ValueListItem> AllItems( int valueList )
		{
			switch( (MFBuiltInValueList)valueList )
			{
				case MFBuiltInValueList.MFBuiltInValueListClasses:
					return vault.classes.Select( c => new ValueListItem { ID = c.ID, Name = c.Name, ValueListID = valueList, ItemGUID = c.GUID, HasOwner = true, OwnerID = c.ObjectType } );
				case MFBuiltInValueList.MFBuiltInValueListClassGroups:
					return vault.classGroups.Select( c => new ValueListItem { ID = c.ID, Name = c.Name, ValueListID = valueList } );
				case MFBuiltInValueList.MFBuiltInValueListWorkflows:
					return vault.workflows.Select( w => new ValueListItem { ID = w.Workflow.ID, Name = w.Workflow.Name, ValueListID = valueList, ItemGUID = w.Workflow.GUID } );
				case MFBuiltInValueList.MFBuiltInValueListStates:
					return vault.workflows.SelectMany( w => w.States.Select( s => new ValueListItem { ID = s.ID, Name = s.Name, ValueListID = valueList, ItemGUID = s.GUID, HasOwner = true, OwnerID = w.Workflow.ID } ) );
				case MFBuiltInValueList.MFBuiltInValueListStateTransitions:
					return vault.workflows.SelectMany( w => w.StateTransitions.Select( t => new ValueListItem { ID = t.ID, Name = t.Name, ValueListID = valueList, ItemGUID = t.GUID, HasOwner = true, OwnerID = w.Workflow.ID } ) );
				case MFBuiltInValueList.MFBuiltInValueListUsers:
					return vault.users.Select( u => new ValueListItem { ID = u.ID, Name = vault.loginAccounts.FirstOrDefault( l => l.AccountName == u.LoginName )?.FullName ?? u.LoginName, ValueListID = valueList } );
				case MFBuiltInValueList.MFBuiltInValueListUserGroups:
					return vault.userGroups.Select( g => new ValueListItem { ID = g.UserGroup.ID, Name = g.UserGroup.Name, ValueListID = valueList, ItemGUID = g.UserGroup.GUID } );
				default:
					return Items( valueList );
			}
		}
	}

	public partial class VaultPropertyDefOperations
	{
		internal Vault vault;

		private PropertyDefAdmin Find( int id ) =>
			vault.propertyDefs.FirstOrDefault( p => p.PropertyDef.ID == id ) ?? throw Errors.NotFound( "Property definition " + id );

		public virtual PropertyDef GetPropertyDef( int propertyDef ) => Find( propertyDef ).PropertyDef;

		public virtual PropertyDefAdmin GetPropertyDefAdmin( int propertyDef ) => Find( propertyDef );

		public virtual int GetPropertyDefIDByAlias( string alias ) =>
			Vault.ByAlias( vault.propertyDefs.Where( p => p.SemanticAliases.Has( alias ) ).Select( p => p.PropertyDef.ID ), alias );

		public virtual int GetPropertyDefIDByGUID( string propertyDefGuid ) =>
			vault.propertyDefs.FirstOrDefault( p => string.Equals( p.PropertyDef.GUID, propertyDefGuid, StringComparison.OrdinalIgnoreCase ) )?.PropertyDef.ID
			?? throw Errors.NotFound( "Property definition " + propertyDefGuid );

		public virtual PropertyDefs GetPropertyDefs()
		{
			var r = new PropertyDefs();
			foreach( var p in vault.propertyDefs )
				r.Add( -1, p.PropertyDef );
			return r;
		}

		public virtual PropertyDefsAdmin GetPropertyDefsAdmin()
		{
			var r = new PropertyDefsAdmin();
			foreach( var p in vault.propertyDefs )
				r.Add( -1, p );
			return r;
		}

		public virtual PropertyDefAdmin AddPropertyDefAdmin( PropertyDefAdmin propertyDefAdmin, TypedValue resetLastUsedValue = null )
		{
			if( propertyDefAdmin.PropertyDef.ID <= 0 || vault.propertyDefs.Any( p => p.PropertyDef.ID == propertyDefAdmin.PropertyDef.ID ) )
				propertyDefAdmin.PropertyDef.ID = Vault.NextId( vault.propertyDefs, p => p.PropertyDef.ID, 1000 );
			vault.propertyDefs.Add( propertyDefAdmin );
			vault.StructureChanged();
			return propertyDefAdmin;
		}

		public virtual void UpdatePropertyDefAdmin( PropertyDefAdmin propertyDefAdmin, TypedValue resetLastUsedValue = null )
		{
			var i = vault.propertyDefs.FindIndex( p => p.PropertyDef.ID == propertyDefAdmin.PropertyDef.ID );
			if( i < 0 ) throw Errors.NotFound( "Property definition " + propertyDefAdmin.PropertyDef.ID );
			vault.propertyDefs[ i ] = propertyDefAdmin;
			vault.StructureChanged();
		}
	}

	public partial class VaultClassOperations
	{
		internal Vault vault;

		private ObjectClassAdmin Find( int id ) =>
			vault.classes.FirstOrDefault( c => c.ID == id ) ?? throw Errors.NotFound( "Class " + id );

		public virtual ObjectClass GetObjectClass( int objectClass ) => Find( objectClass );

		public virtual ObjectClassAdmin GetObjectClassAdmin( int objectClass ) => Find( objectClass );

		public virtual int GetObjectClassIDByAlias( string alias ) =>
			Vault.ByAlias( vault.classes.Where( c => c.SemanticAliases.Has( alias ) ).Select( c => c.ID ), alias );

		public virtual int GetObjectClassIDByGUID( string classGuid ) =>
			vault.classes.FirstOrDefault( c => string.Equals( c.GUID, classGuid, StringComparison.OrdinalIgnoreCase ) )?.ID
			?? throw Errors.NotFound( "Class " + classGuid );

		public virtual ObjectClasses GetAllObjectClasses()
		{
			var r = new ObjectClasses();
			foreach( var c in vault.classes )
				r.Add( -1, c );
			return r;
		}

		public virtual ObjectClasses GetObjectClasses( int objectType )
		{
			var r = new ObjectClasses();
			foreach( var c in vault.classes.Where( c => c.ObjectType == objectType ) )
				r.Add( -1, c );
			return r;
		}

		public virtual ObjectClassesAdmin GetAllObjectClassesAdmin()
		{
			var r = new ObjectClassesAdmin();
			foreach( var c in vault.classes )
				r.Add( -1, c );
			return r;
		}

		public virtual ObjectClassAdmin AddObjectClassAdmin( ObjectClassAdmin objectClass )
		{
			if( objectClass.ID <= 0 || vault.classes.Any( c => c.ID == objectClass.ID ) )
				objectClass.ID = Vault.NextId( vault.classes, c => c.ID, 1 );
			vault.classes.Add( objectClass );
			vault.StructureChanged();
			return objectClass;
		}
	}

	public partial class VaultClassGroupOperations
	{
		internal Vault vault;

		public virtual ClassGroup GetClassGroup( int objectType, int classGroupID ) =>
			vault.classGroups.FirstOrDefault( g => g.ID == classGroupID ) ?? throw Errors.NotFound( "Class group " + classGroupID );

		/// <summary>
		/// In this stub this always raises not-found, even for a class group that exists. The API
		/// looks the GUID up.
		/// </summary>
		public virtual int GetClassGroupIDByGUID( string classGroupGuid ) =>
			throw Errors.NotFound( "Class group " + classGroupGuid );

		public virtual ClassGroup AddClassGroup( ClassGroup classGroup )
		{
			classGroup.ID = Vault.NextId( vault.classGroups, g => g.ID, 1 );
			vault.classGroups.Add( classGroup );
			return classGroup;
		}
	}

	public partial class VaultWorkflowOperations
	{
		internal Vault vault;

		private WorkflowAdmin Find( int id ) =>
			vault.workflows.FirstOrDefault( w => w.Workflow.ID == id ) ?? throw Errors.NotFound( "Workflow " + id );

		public virtual WorkflowAdmin GetWorkflowAdmin( int workflow ) => Find( workflow );

		public virtual Workflow GetWorkflowForClient( int workflow, bool updateFromServer ) => Find( workflow ).Workflow;

		public virtual WorkflowsAdmin GetWorkflowsAdmin()
		{
			var r = new WorkflowsAdmin();
			foreach( var w in vault.workflows )
				r.Add( -1, w );
			return r;
		}

		public virtual ValueListItems GetWorkflowsAsValueListItems( bool updateFromServer = false ) =>
			vault.ValueListItemOperations.GetValueListItems( (int)MFBuiltInValueList.MFBuiltInValueListWorkflows );

		public virtual int GetWorkflowIDByAlias( string alias ) =>
			Vault.ByAlias( vault.workflows.Where( w => w.SemanticAliases.Has( alias ) ).Select( w => w.Workflow.ID ), alias );

		public virtual int GetWorkflowIDByGUID( string workflowGuid ) =>
			vault.workflows.FirstOrDefault( w => string.Equals( w.Workflow.GUID, workflowGuid, StringComparison.OrdinalIgnoreCase ) )?.Workflow.ID
			?? throw Errors.NotFound( "Workflow " + workflowGuid );

		public virtual int GetWorkflowStateIDByAlias( string alias ) =>
			Vault.ByAlias( vault.workflows.SelectMany( w => w.States ).Where( s => s.SemanticAliases.Has( alias ) ).Select( s => s.ID ), alias );

		public virtual int GetWorkflowStateIDByGUID( string stateGuid ) =>
			vault.workflows.SelectMany( w => w.States ).FirstOrDefault( s => string.Equals( s.GUID, stateGuid, StringComparison.OrdinalIgnoreCase ) )?.ID
			?? throw Errors.NotFound( "State " + stateGuid );

		public virtual int GetWorkflowStateTransitionIDByAlias( string alias ) =>
			Vault.ByAlias( vault.workflows.SelectMany( w => w.StateTransitions ).Where( t => t.SemanticAliases.Has( alias ) ).Select( t => t.ID ), alias );

		public virtual int GetWorkflowStateTransitionIDByGUID( string transitionGuid ) =>
			vault.workflows.SelectMany( w => w.StateTransitions ).FirstOrDefault( t => string.Equals( t.GUID, transitionGuid, StringComparison.OrdinalIgnoreCase ) )?.ID
			?? throw Errors.NotFound( "State transition " + transitionGuid );

		/// <summary>Adds a workflow; states and transitions without an ID get one unique across the vault.</summary>
		public virtual WorkflowAdmin AddWorkflowAdmin( WorkflowAdmin workflow )
		{
			workflow.Workflow.ID = Vault.NextId( vault.workflows, w => w.Workflow.ID, 100 );
			foreach( var s in workflow.States.Where( s => s.ID <= 0 ) )
				s.ID = Vault.NextId( vault.workflows.SelectMany( w => w.States ).Concat( workflow.States ), x => x.ID, 100 );
			foreach( var t in workflow.StateTransitions.Where( t => t.ID <= 0 ) )
				t.ID = Vault.NextId( vault.workflows.SelectMany( w => w.StateTransitions ).Concat( workflow.StateTransitions ), x => x.ID, 100 );
			vault.workflows.Add( workflow );
			vault.StructureChanged();
			return workflow;
		}

		public virtual WorkflowAdmin UpdateWorkflowAdmin( WorkflowAdmin workflow )
		{
			var i = vault.workflows.FindIndex( w => w.Workflow.ID == workflow.Workflow.ID );
			if( i < 0 ) throw Errors.NotFound( "Workflow " + workflow.Workflow.ID );
			vault.workflows[ i ] = workflow;
			vault.StructureChanged();
			return workflow;
		}
	}

	public partial class VaultNamedACLOperations
	{
		internal Vault vault;

		public virtual NamedACL GetNamedACL( int namedACL ) =>
			vault.namedACLs.FirstOrDefault( n => n.NamedACL.ID == namedACL )?.NamedACL ?? throw Errors.NotFound( "Named ACL " + namedACL );

		public virtual NamedACLAdmin GetNamedACLAdmin( int namedACL ) =>
			vault.namedACLs.FirstOrDefault( n => n.NamedACL.ID == namedACL ) ?? throw Errors.NotFound( "Named ACL " + namedACL );

		public virtual int GetNamedACLIDByAlias( string alias ) =>
			Vault.ByAlias( vault.namedACLs.Where( n => n.SemanticAliases.Has( alias ) ).Select( n => n.NamedACL.ID ), alias );

		public virtual int GetNamedACLIDByGUID( string namedACLGuid ) =>
			vault.namedACLs.FirstOrDefault( n => string.Equals( n.NamedACL.GUID, namedACLGuid, StringComparison.OrdinalIgnoreCase ) )?.NamedACL.ID
			?? throw Errors.NotFound( "Named ACL " + namedACLGuid );

		public virtual NamedACLsAdmin GetNamedACLsAdmin()
		{
			var r = new NamedACLsAdmin();
			foreach( var n in vault.namedACLs )
				r.Add( -1, n );
			return r;
		}

		public virtual NamedACLAdmin AddNamedACLAdmin( NamedACLAdmin namedACLAdmin )
		{
			namedACLAdmin.NamedACL.ID = Vault.NextId( vault.namedACLs, n => n.NamedACL.ID, 1 );
			vault.namedACLs.Add( namedACLAdmin );
			return namedACLAdmin;
		}
	}

	public partial class VaultViewOperations
	{
		internal Vault vault;

		public virtual View GetView( int view ) =>
			vault.views.FirstOrDefault( v => v.ID == view ) ?? throw Errors.NotFound( "View " + view );

		public virtual int GetViewIDByGUID( string viewGuid ) =>
			vault.views.FirstOrDefault( v => string.Equals( v.GUID, viewGuid, StringComparison.OrdinalIgnoreCase ) )?.ID
			?? throw Errors.NotFound( "View " + viewGuid );

		public virtual Views GetViewsAdmin( bool commonViews = true, int parentView = -1 )
		{
			var r = new Views();
			foreach( var v in vault.views.Where( v => v.Common == commonViews ) )
				r.Add( -1, v );
			return r;
		}

		public virtual View AddView( View view )
		{
			view.ID = Vault.NextId( vault.views, v => v.ID, 100 );
			vault.views.Add( view );
			return view;
		}
	}

	public partial class VaultUserOperations
	{
		internal Vault vault;

		public virtual UserAccount GetUserAccount( int userID ) =>
			vault.users.FirstOrDefault( u => u.ID == userID ) ?? throw Errors.NotFound( "User " + userID );

		public virtual UserAccounts GetUserAccounts()
		{
			var r = new UserAccounts();
			foreach( var u in vault.users )
				r.Add( -1, u );
			return r;
		}

		/// <summary>
		/// In this stub this always raises not-found, even for a user that exists. The API looks
		/// the GUID up.
		/// </summary>
		public virtual int GetUserIDByGUID( string userGuid ) => throw Errors.NotFound( "User " + userGuid );

		public virtual LoginAccount GetLoginAccountOfUser( int userID ) =>
			vault.loginAccounts.FirstOrDefault( l => string.Equals( l.AccountName, GetUserAccount( userID ).LoginName, StringComparison.OrdinalIgnoreCase ) )
			?? throw Errors.NotFound( "Login account of user " + userID );

		public virtual LoginAccounts GetLoginAccounts()
		{
			var r = new LoginAccounts();
			foreach( var l in vault.loginAccounts )
				r.Add( -1, l );
			return r;
		}

		public virtual UserAccount AddUserAccount( UserAccount userAccount )
		{
			userAccount.ID = Vault.NextId( vault.users, u => u.ID, 1 );
			vault.users.Add( userAccount );
			return userAccount;
		}
	}

	public partial class VaultLoginAccountOperations
	{
		internal Vault vault;

		public virtual LoginAccount GetLoginAccount( string accountName ) =>
			vault.loginAccounts.FirstOrDefault( l => string.Equals( l.AccountName, accountName, StringComparison.OrdinalIgnoreCase ) )
			?? throw Errors.NotFound( "Login account " + accountName );

		public virtual LoginAccounts GetLoginAccounts() => vault.UserOperations.GetLoginAccounts();

		public virtual void AddLoginAccount( LoginAccount loginAccount ) => vault.loginAccounts.Add( loginAccount );
	}

	public partial class VaultUserGroupOperations
	{
		internal Vault vault;

		private UserGroupAdmin Find( int id ) =>
			vault.userGroups.FirstOrDefault( g => g.UserGroup.ID == id ) ?? throw Errors.NotFound( "User group " + id );

		public virtual UserGroup GetUserGroup( int userGroupID ) => Find( userGroupID ).UserGroup;

		public virtual UserGroupAdmin GetUserGroupAdmin( int userGroupID ) => Find( userGroupID );

		public virtual int GetUserGroupIDByAlias( string alias ) =>
			Vault.ByAlias( vault.userGroups.Where( g => g.SemanticAliases.Has( alias ) ).Select( g => g.UserGroup.ID ), alias );

		public virtual int GetUserGroupIDByGUID( string userGroupGuid ) =>
			vault.userGroups.FirstOrDefault( g => string.Equals( g.UserGroup.GUID, userGroupGuid, StringComparison.OrdinalIgnoreCase ) )?.UserGroup.ID
			?? throw Errors.NotFound( "User group " + userGroupGuid );

		public virtual UserGroups GetUserGroups()
		{
			var r = new UserGroups();
			foreach( var g in vault.userGroups )
				r.Add( -1, g.UserGroup );
			return r;
		}

		public virtual UserGroupsAdmin GetUserGroupsAdmin()
		{
			var r = new UserGroupsAdmin();
			foreach( var g in vault.userGroups )
				r.Add( -1, g );
			return r;
		}

		public virtual UserGroupAdmin AddUserGroupAdmin( UserGroupAdmin userGroupAdmin )
		{
			userGroupAdmin.UserGroup.ID = Vault.NextId( vault.userGroups, g => g.UserGroup.ID, 100 );
			vault.userGroups.Add( userGroupAdmin );
			return userGroupAdmin;
		}

		public virtual void UpdateUserGroupAdmin( UserGroupAdmin userGroupAdmin )
		{
			var i = vault.userGroups.FindIndex( g => g.UserGroup.ID == userGroupAdmin.UserGroup.ID );
			if( i < 0 ) throw Errors.NotFound( "User group " + userGroupAdmin.UserGroup.ID );
			vault.userGroups[ i ] = userGroupAdmin;
		}

		public virtual void RemoveUserGroupAdmin( int userGroupID ) => vault.userGroups.Remove( Find( userGroupID ) );
	}

	/// <summary>Named-value storage: per type and namespace, a set of named values.</summary>
	public partial class VaultNamedValueStorageOperations
	{
		internal Vault vault;

		public virtual NamedValues GetNamedValues( MFNamedValueType namedValueType, string @namespace )
		{
			lock( vault.namedValues )  // the server's storage takes calls from several threads at once
			{
				if( vault.namedValues.TryGetValue( Tuple.Create( namedValueType, @namespace ?? "" ), out var values ) )
					return values.Clone();
				return new NamedValues();
			}
		}

		/// <summary>Merges the given values into the namespace; other names there stay.</summary>
		public virtual void SetNamedValues( MFNamedValueType namedValueType, string @namespace, NamedValues namedValues )
		{
			var key = Tuple.Create( namedValueType, @namespace ?? "" );
			lock( vault.namedValues )
			{
				if( !vault.namedValues.TryGetValue( key, out var stored ) )
					vault.namedValues[ key ] = stored = new NamedValues();
				foreach( string name in namedValues.Names )
					stored.set_Value( name, namedValues.get_Value( name ) );
			}
		}

		public virtual void RemoveNamedValues( MFNamedValueType namedValueType, string @namespace, Strings namedValueNames )
		{
			lock( vault.namedValues )
			{
				if( !vault.namedValues.TryGetValue( Tuple.Create( namedValueType, @namespace ?? "" ), out var stored ) )
					return;
				foreach( var name in namedValueNames )
					stored.Remove( name );
			}
		}
	}

	public partial class EventHandler
	{
		public int ID { get; set; }
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public MFEventHandlerType EventType { get; set; }
		public string Description { get; set; } = "";
		public string VBScript { get; set; } = "";
		public bool Active { get; set; } = true;

		public EventHandler Clone() => (EventHandler)MemberwiseClone();
	}

	public partial class EventHandlerClass : EventHandler { }

	public partial class EventHandlers : ApiCollection<EventHandler>
	{
		public EventHandlers Clone()
		{
			var c = new EventHandlers();
			foreach( var e in items )
				c.Add( -1, e.Clone() );
			return c;
		}
	}

	public partial class EventHandlersClass : EventHandlers { }

	public partial class VaultManagementOperations
	{
		internal Vault vault;

		public virtual EventHandlers GetEventHandlers() => vault.eventHandlers.Clone();

		/// <summary>Replaces the vault's event handlers; handlers without an ID get one.</summary>
		public virtual void SetEventHandlers( EventHandlers eventHandlers )
		{
			var copy = eventHandlers.Clone();
			foreach( var e in copy.Where( e => e.ID <= 0 ) )
				e.ID = Vault.NextId( copy, x => x.ID, 1 );
			vault.eventHandlers = copy;
		}
	}

	/// <summary>
	/// Runs a vault extension method: the active extension-method handler whose description is the
	/// method's name is handed to the script runner that plays the server's script engine.
	/// </summary>
	public partial class VaultExtensionMethodOperations
	{
		internal Vault vault;

		/// <summary>Runs a handler's script with the method's input and returns its output (set by the host).</summary>
		public Func<Vault, EventHandler, string, string> ScriptRunner { get; set; }

		public virtual string ExecuteVaultExtensionMethod( string methodIdentifier, string input )
		{
			var handler = vault.eventHandlers.FirstOrDefault( e => e.Active &&
				( e.EventType == MFEventHandlerType.MFEventHandlerVaultExtensionMethod || e.EventType == MFEventHandlerType.MFEventHandlerVaultAnonymousExtensionMethod ) &&
				string.Equals( e.Description, methodIdentifier, StringComparison.OrdinalIgnoreCase ) );
			if( handler == null )
				throw Errors.NotFound( "Vault extension method " + methodIdentifier );
			if( ScriptRunner == null )
				throw new InvalidOperationException( "No script engine." );
			return ScriptRunner( vault, handler, input );
		}

		/// <summary>Calls a method of an application's service; the method name picks the handler.</summary>
		public virtual string ExecuteVaultExtensionMethodEx( string applicationGuid, string service, string instance, string methodIdentifier, string input ) =>
			ServiceMethodRunner != null ? ServiceMethodRunner( applicationGuid, service, instance, methodIdentifier, input ) :
			ExecuteVaultExtensionMethod( methodIdentifier, input );
	}
}
