// Stands in for the parts of the document server's API (namespace MFilesAPI) that the vault
// application framework's runtime reads: permissions and access control entries, the script
// slots of states, transitions and property definitions, session checks, copies of API objects
// and the lists the access helpers read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MFilesAPI
{
	public enum MFObjectAccess { MFObjectAccessNone = 0, MFObjectAccessRead = 1, MFObjectAccessEdit = 2, MFObjectAccessChangePermissions = 4 }

	/// <summary>One entry of an access control list: the permissions of a user or a group.</summary>
	public partial class AccessControlEntry
	{
		public int UserOrGroupID { get; set; }
		public bool IsGroup { get; set; }
		public MFPermission ReadPermission { get; set; } = MFPermission.MFPermissionNotSet;
		public MFPermission EditPermission { get; set; } = MFPermission.MFPermissionNotSet;
		public MFPermission DeletePermission { get; set; } = MFPermission.MFPermissionNotSet;
		public MFPermission ChangePermissionsPermission { get; set; } = MFPermission.MFPermissionNotSet;
		public MFPermission AttachObjectsPermission { get; set; } = MFPermission.MFPermissionNotSet;
	}

	public partial class AccessControlEntryData : AccessControlEntry { }

	public partial class AccessControlListComponentKey
	{
		public int ItemID { get; set; }
	}

	/// <summary>A component of a list: its entries by user or group.</summary>
	public partial class AccessControlListComponent
	{
		public List<AccessControlEntry> Entries { get; } = new List<AccessControlEntry>();

		public AccessControlEntryData GetACEByUserOrGroupID( int userOrGroupID, bool isGroup )
		{
			var e = Entries.FirstOrDefault( x => x.UserOrGroupID == userOrGroupID && x.IsGroup == isGroup )
				?? throw Errors.NotFound( "Access control entry " + userOrGroupID );
			return new AccessControlEntryData
			{
				UserOrGroupID = e.UserOrGroupID, IsGroup = e.IsGroup, ReadPermission = e.ReadPermission, EditPermission = e.EditPermission,
				DeletePermission = e.DeletePermission, ChangePermissionsPermission = e.ChangePermissionsPermission, AttachObjectsPermission = e.AttachObjectsPermission
			};
		}
	}

	public partial class AccessControlListComponentContainer
	{
		private readonly Dictionary<int, AccessControlListComponent> components = new Dictionary<int, AccessControlListComponent>();

		public IEnumerable<AccessControlListComponentKey> GetKeys() => components.Keys.Select( k => new AccessControlListComponentKey { ItemID = k } ).ToList();

		public AccessControlListComponent At( AccessControlListComponentKey key ) =>
			components.TryGetValue( key.ItemID, out var c ) ? c : throw Errors.NotFound( "Access control list component " + key.ItemID );

		public void Add( int itemID, AccessControlListComponent component ) => components[ itemID ] = component;
	}

	/// <summary>The list enumerates its entries; automatic components (from pseudo-users) are kept apart.</summary>
	public partial class AccessControlList : IEnumerable
	{
		public List<AccessControlEntry> Entries { get; } = new List<AccessControlEntry>();
		public AccessControlListComponentContainer AutomaticComponents { get; set; } = new AccessControlListComponentContainer();

		public IEnumerator GetEnumerator() => Entries.GetEnumerator();

		/// <summary>True unless an entry of the user (or, not modelled here, a group) denies the permission.</summary>
		internal bool Allows( int userID, Func<AccessControlEntry, MFPermission> permission ) =>
			!Entries.Any( e => !e.IsGroup && e.UserOrGroupID == userID && permission( e ) == MFPermission.MFPermissionDeny );
	}

	public partial class ObjectVersionPermissions
	{
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
		public NamedACL NamedACL { get; set; }
	}

	public partial class NamedACLs : ApiCollection<NamedACL> { }

	public partial class Vault
	{
		internal readonly Dictionary<Tuple<int, int>, AccessControlList> objectACLs = new Dictionary<Tuple<int, int>, AccessControlList>();
	}

	public partial class VaultObjectOperations
	{
		/// <summary>The permissions of the object; an object without its own list has an empty one.</summary>
		public virtual ObjectVersionPermissions GetObjectPermissions( ObjVer objVer )
		{
			vault.FindVersion( objVer );
			vault.objectACLs.TryGetValue( Tuple.Create( objVer.Type, objVer.ID ), out var acl );
			return new ObjectVersionPermissions { AccessControlList = acl ?? new AccessControlList() };
		}
	}

	public partial class VaultObjectOperations
	{
		public virtual bool MatchesSearchConditions( ObjVer objVer, SearchConditions searchConditions ) =>
			MatchesSearchConditionsEx( GetObjectInfo( objVer, false ), searchConditions );

		/// <summary>A link to the object or to one of its files, to the version or to the latest.</summary>
		public virtual string GetLinkURLForObjectOrFile( ObjOrFileVer objOrFileVer, bool specificVersion, MFilesURLType urlType ) =>
			GetMFilesURLForObject( objOrFileVer.ObjVer.ObjID, objOrFileVer.ObjVer.Version, specificVersion, urlType )
			+ ( objOrFileVer.IsFile ? "/" + objOrFileVer.FileVer.ID : "" );
	}

	public partial class VaultObjectPropertyOperations
	{
		public virtual PropertyValuesOfMultipleObjects GetPropertiesOfMultipleObjects( ObjVers objectVersions )
		{
			var r = new PropertyValuesOfMultipleObjects();
			foreach( var objVer in objectVersions )
				r.Add( -1, GetProperties( objVer ) );
			return r;
		}
	}

	public partial class PropertyValuesOfMultipleObjects : ApiCollection<PropertyValues> { }

	public partial class VaultValueListOperations
	{
		public virtual ObjTypes GetValueLists()
		{
			var r = new ObjTypes();
			foreach( var o in vault.objTypes )
				r.Add( -1, o.ObjectType );
			return r;
		}
	}

	public partial class VaultNamedACLOperations
	{
		public virtual NamedACLs GetNamedACLs()
		{
			var r = new NamedACLs();
			foreach( var n in vault.namedACLs )
				r.Add( -1, n.NamedACL );
			return r;
		}
	}

	public partial class SessionInfo
	{
		/// <summary>The culture of the client, or null to keep the server's.</summary>
		public string ClientCulture { get; set; }

		/// <summary>
		/// Every access other than read is checked against the edit permission, so a
		/// change-permissions check here only fails when edit is denied. The server checks the
		/// permission of the access asked for.
		/// </summary>
		public bool CheckObjectAccess( AccessControlList acl, MFObjectAccess access ) =>
			acl == null || acl.Allows( UserID, e => access == MFObjectAccess.MFObjectAccessRead ? e.ReadPermission : e.EditPermission );

		/// <summary>
		/// The access asked for is ignored, and only a denied read permission fails. The server
		/// checks the access named.
		/// </summary>
		public bool CheckObjectTypeAccess( AccessControlList acl, MFObjectTypeAccess access ) =>
			acl == null || acl.Allows( UserID, e => e.ReadPermission );

		/// <summary>
		/// As above, only read is checked, whatever access is asked for.
		/// </summary>
		public bool CheckPropertyDefAccess( AccessControlList acl, MFPropertyDefAccess access ) =>
			acl == null || acl.Allows( UserID, e => e.ReadPermission );
	}

	public partial class ObjectVersion
	{
		/// <summary>The object's ID as shown to users.</summary>
		public string DisplayID => ObjVer.ID.ToString();

		/// <summary>True when this is the latest version the user sees.</summary>
		public bool ThisVersionLatestToThisUser { get; set; } = true;
	}

	public partial class PropertyValue
	{
		public TypedValue TypedValue { get => Value; set => Value = value; }

		public string GetValueAsUnlocalizedText() => Value.GetValueAsUnlocalizedText();
	}

	/// <summary>A script slot of a state (pre- or post-conditions).</summary>
	public partial class StateConditions
	{
		public bool VBScript { get; set; }
		public string VBScriptDefinition { get; set; } = "";
	}

	public partial class StateAdmin
	{
		public StateConditions Preconditions { get; set; } = new StateConditions();
		public StateConditions Postconditions { get; set; } = new StateConditions();
	}

	public partial class StateTransition
	{
		public MFAutoStateTransitionMode TriggerMode { get; set; } = MFAutoStateTransitionMode.MFAutoStateTransitionModeNone;
		public string TriggerAllowedByVBScript { get; set; } = "";
	}

	/// <summary>The automatic value scripts of a property definition: numbering (ANV) and calculated value (CVV).</summary>
	public partial class AutomaticValue
	{
		public string ANVCode { get; set; } = "";
		public string CVVCode { get; set; } = "";
	}

	/// <summary>The validation script of a property definition.</summary>
	public partial class PropertyDefValidation
	{
		public string VBScript { get; set; } = "";
	}

	public partial class PropertyDefAdmin
	{
		public AutomaticValue AutomaticValue { get; set; } = new AutomaticValue();
	}

	public partial class ApplicationBroadcastMessage
	{
		public ApplicationBroadcastMessage Clone() => (ApplicationBroadcastMessage)MemberwiseClone();
	}

	/// <summary>Copies the public settable properties of one API object onto another of its type.</summary>
	internal static class Copier
	{
		public static void Copy( object target, object source )
		{
			foreach( var p in source.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ) )
			{
				var own = target.GetType().GetProperty( p.Name, BindingFlags.Public | BindingFlags.Instance );
				if( own != null && own.CanWrite && p.CanRead && own.GetIndexParameters().Length == 0 && own.PropertyType.IsAssignableFrom( p.PropertyType ) )
					own.SetValue( target, p.GetValue( source ) );
			}
		}
	}

	public partial class AccessControlListClass
	{
		public void CloneFrom( AccessControlList source )
		{
			Copier.Copy( this, source );
			Entries.Clear();
			Entries.AddRange( source.Entries.Select( e => (AccessControlEntry)Copier_Clone( e ) ) );
		}

		private static object Copier_Clone( AccessControlEntry e ) => new AccessControlEntry
		{
			UserOrGroupID = e.UserOrGroupID, IsGroup = e.IsGroup, ReadPermission = e.ReadPermission, EditPermission = e.EditPermission,
			DeletePermission = e.DeletePermission, ChangePermissionsPermission = e.ChangePermissionsPermission, AttachObjectsPermission = e.AttachObjectsPermission
		};
	}

	public partial class FileVer
	{
		public MFFileVerVersionType Type { get; set; } = MFFileVerVersionType.MFFileVerVersionTypeLatest;
	}

	public partial class FileVerClass { public void CloneFrom( FileVer source ) => Copier.Copy( this, source ); }
	public partial class LoginAccountClass { public void CloneFrom( LoginAccount source ) => Copier.Copy( this, source ); }
	public partial class ObjVerClass { public void CloneFrom( ObjVer source ) => Copier.Copy( this, source ); }
	public partial class ObjIDClass { public void CloneFrom( ObjID source ) => Copier.Copy( this, source ); }
	public partial class PropertyDefClass { public void CloneFrom( PropertyDef source ) => Copier.Copy( this, source ); }
	public partial class PropertyValueClass { public void CloneFrom( PropertyValue source ) { PropertyDef = source.PropertyDef; Value = source.Value.Clone(); } }
	public partial class SessionInfoClass { public void CloneFrom( SessionInfo source ) => Copier.Copy( this, source ); }
	public partial class UserAccountClass { public void CloneFrom( UserAccount source ) => Copier.Copy( this, source ); }
	public partial class UserGroupAdminClass { public void CloneFrom( UserGroupAdmin source ) => Copier.Copy( this, source ); }
	public partial class ValueListItemClass { public void CloneFrom( ValueListItem source ) => Copier.Copy( this, source ); }
	public partial class ViewClass { public void CloneFrom( View source ) => Copier.Copy( this, source ); }

	public partial class PropertyValuesClass
	{
		public void CloneFrom( PropertyValues source )
		{
			RemoveAll();
			foreach( var p in source )
				Add( -1, p.Clone() );
		}
	}
}

namespace MFilesAPI
{
	public interface IStrings : System.Collections.IEnumerable
	{
		int Count { get; }
		void Remove( int index );
		void Add( int index, string item );
	}

	public partial class Strings : IStrings { }

	public partial class ObjectClass
	{
		public string ItemGUID => GUID;
	}

	/// <summary>A file of an object version as a list of files shows it.</summary>
	public partial class FileClass
	{
		public int ID { get; set; }
		public string DisplayName { get; set; } = "";
	}

	/// <summary>
	/// Reads the metadata structure snapshot that the server can hand to an application. This
	/// in-memory server hands none, so there is nothing to read: the caller then reads the vault.
	/// </summary>
	public partial class DeserializerClass
	{
		public void SetJson( string json ) => throw new System.NotSupportedException( "This server hands no metadata structure snapshot." );
		public ObjTypesAdmin GetObjectTypesAdmin() => throw new System.NotSupportedException();
		public ObjectClasses GetObjectClasses() => throw new System.NotSupportedException();
		public ObjectClassesAdmin GetObjectClassesAdmin() => throw new System.NotSupportedException();
		public PropertyDefsAdmin GetPropertyDefsAdmin() => throw new System.NotSupportedException();
		public WorkflowsAdmin GetWorkflowsAdmin() => throw new System.NotSupportedException();
		public ValueListItems GetWorkflowGuids() => throw new System.NotSupportedException();
		public NamedACLsAdmin GetNaclsAdmin() => throw new System.NotSupportedException();
	}
}

namespace MFilesAPI
{
	public interface IVaultClassOperations
	{
		ObjectClassAdmin AddObjectClassAdmin( ObjectClassAdmin objectClass );
		ObjectClasses GetAllObjectClasses();
		ObjectClassesAdmin GetAllObjectClassesAdmin();
		ObjectClasses GetObjectClasses( int objectType );
		ObjectClassesAdmin GetObjectClassesAdmin( int objectType );
		void RemoveObjectClassAdmin( int objectClassID );
		void UpdateObjectClassAdmin( ObjectClassAdmin objectClass );
		void UpdateObjectNames( int objectClassID );
	}

	public interface IVaultObjectPropertyOperations { }
	public interface IVaultObjectTypeOperations { }
	public interface IVaultPropertyDefOperations { }
	public partial interface IVaultUserGroupOperations { }
	public interface IVaultUserOperations { }
	public interface IVaultWorkflowOperations { }

	public partial class VaultClassOperations : IVaultClassOperations
	{
		public virtual ObjectClassesAdmin GetObjectClassesAdmin( int objectType )
		{
			var r = new ObjectClassesAdmin();
			foreach( var c in vault.classes.Where( c => c.ObjectType == objectType ) )
				r.Add( -1, c );
			return r;
		}

		public virtual void RemoveObjectClassAdmin( int objectClassID )
		{
			if( vault.classes.RemoveAll( c => c.ID == objectClassID ) == 0 )
				throw Errors.NotFound( "Class " + objectClassID );
			vault.StructureChanged();
		}

		public virtual void UpdateObjectClassAdmin( ObjectClassAdmin objectClass )
		{
			var i = vault.classes.FindIndex( c => c.ID == objectClass.ID );
			if( i < 0 ) throw Errors.NotFound( "Class " + objectClass.ID );
			vault.classes[ i ] = objectClass;
			vault.StructureChanged();
		}

		/// <summary>Object names are kept as set; nothing is derived from the class's name property here.</summary>
		public virtual void UpdateObjectNames( int objectClassID ) => GetObjectClass( objectClassID );
	}
}

namespace MFilesAPI
{
	public partial class Vault
	{
		/// <summary>Devices are not connected to this in-process vault.</summary>
		public virtual void DisconnectDevice( string deviceToken ) => throw new NotSupportedException( "No devices are connected to the in-memory vault." );

		/// <summary>Sessions of this in-process vault cannot be detached.</summary>
		public virtual string DetachSession() => throw new NotSupportedException( "Sessions of the in-memory vault cannot be detached." );

		/// <summary>The ID of the structure item with the alias, or -1.</summary>
		public virtual int GetMetadataStructureItemIDByAlias( MFMetadataStructureItem metadataStructureItemType, string alias, bool raiseErrorIfMultipleMatchesFound )
		{
			switch( metadataStructureItemType )
			{
				case MFMetadataStructureItem.MFMetadataStructureItemObjectType:
				case MFMetadataStructureItem.MFMetadataStructureItemValueList: return ObjectTypeOperations.GetObjectTypeIDByAlias( alias );
				case MFMetadataStructureItem.MFMetadataStructureItemPropertyDef: return PropertyDefOperations.GetPropertyDefIDByAlias( alias );
				case MFMetadataStructureItem.MFMetadataStructureItemClass: return ClassOperations.GetObjectClassIDByAlias( alias );
				case MFMetadataStructureItem.MFMetadataStructureItemWorkflow: return WorkflowOperations.GetWorkflowIDByAlias( alias );
				case MFMetadataStructureItem.MFMetadataStructureItemState: return WorkflowOperations.GetWorkflowStateIDByAlias( alias );
				case MFMetadataStructureItem.MFMetadataStructureItemStateTransition: return WorkflowOperations.GetWorkflowStateTransitionIDByAlias( alias );
				case MFMetadataStructureItem.MFMetadataStructureItemNamedACL: return NamedACLOperations.GetNamedACLIDByAlias( alias );
				case MFMetadataStructureItem.MFMetadataStructureItemUserGroup: return UserGroupOperations.GetUserGroupIDByAlias( alias );
				default: return -1;
			}
		}
	}
}
