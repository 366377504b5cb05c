// Stands in for the metadata structure types of the document server's API (namespace MFilesAPI):
// object types, value lists and items, property definitions, classes, workflows, states,
// transitions, named access control lists, views, users, groups and login accounts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	/// <summary>Aliases of a structure item, kept as one ';'-separated text as the server does.</summary>
	public class SemanticAliases
	{
		public string Value { get; set; } = "";

		/// <summary>True when one of the ';'-separated aliases is the given one (case-insensitive, trimmed).</summary>
		public bool Has( string alias ) =>
			!string.IsNullOrWhiteSpace( alias ) &&
			( Value ?? "" ).Split( ';' ).Any( a => string.Equals( a.Trim(), alias.Trim(), StringComparison.OrdinalIgnoreCase ) );
	}

	public class SemanticAliasesClass : SemanticAliases { }

	public class AccessControlList
	{
		public bool IsFullyAuthoritative { get; set; } = true;
		public MFACLEnforcingMode EnforcingMode { get; set; } = MFACLEnforcingMode.MFACLEnforcingMode_Automatic;
	}

	public class AccessControlListClass : AccessControlList { }

	public class ObjType
	{
		public int ID { get; set; }
		public string NameSingular { get; set; } = "";
		public string NamePlural { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public bool RealObjectType { get; set; }
		public bool External { get; set; }
		public bool HasOwnerType { get; set; }
		public int OwnerType { get; set; }
		public int OwnerPropertyDef { get; set; }
		public int DefaultPropertyDef { get; set; }
		public bool Hierarchical { get; set; }
		public bool AllowAdding { get; set; } = true;
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class ObjTypeClass : ObjType { }

	public class ObjTypes : ApiCollection<ObjType> { }

	public class ObjTypeAdmin
	{
		public ObjType ObjectType { get; set; } = new ObjType();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public class ObjTypeAdminClass : ObjTypeAdmin { }

	public class ObjTypesAdmin : ApiCollection<ObjTypeAdmin> { }

	public class PropertyDef
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public MFDataType DataType { get; set; } = MFDataType.MFDatatypeText;
		public int ContentType { get; set; }
		public bool BasedOnValueList { get; set; }
		public int ValueList { get; set; }
		public int OwnerPropertyDef { get; set; }
		public bool Predefined { get; set; }
		public bool ThisIsConflictPD { get; set; }
		public MFAutomaticValueType AutomaticValueType { get; set; } = MFAutomaticValueType.MFAutomaticValueTypeNone;
		public MFValidationType ValidationType { get; set; } = MFValidationType.MFValidationTypeNone;
		public bool AllObjectTypes { get; set; } = true;
		public IDs ObjectTypes { get; set; } = new IDs();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class PropertyDefClass : PropertyDef { }

	public class PropertyDefs : ApiCollection<PropertyDef> { }

	public class PropertyDefAdmin
	{
		public PropertyDef PropertyDef { get; set; } = new PropertyDef();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public string AutomaticValueDefinition { get; set; } = "";
		public string Validation { get; set; } = "";
	}

	public class PropertyDefAdminClass : PropertyDefAdmin { }

	public class PropertyDefsAdmin : ApiCollection<PropertyDefAdmin> { }

	public class AssociatedPropertyDef
	{
		public int PropertyDef { get; set; }
		public bool Required { get; set; }
	}

	public class AssociatedPropertyDefs : ApiCollection<AssociatedPropertyDef> { }

	public class ObjectClass
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public int ObjectType { get; set; }
		public int Workflow { get; set; }
		public int NamePropertyDef { get; set; }
		public AssociatedPropertyDefs AssociatedPropertyDefs { get; set; } = new AssociatedPropertyDefs();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class ObjectClasses : ApiCollection<ObjectClass> { }

	public class ObjectClassAdmin : ObjectClass
	{
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public class ObjectClassAdminClass : ObjectClassAdmin { }

	public class ObjectClassesAdmin : ApiCollection<ObjectClassAdmin> { }

	public class ClassGroup
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public int ObjectType { get; set; }
		public IDs Members { get; set; } = new IDs();
	}

	public class ClassGroupClass : ClassGroup { }

	public class ClassGroups : ApiCollection<ClassGroup> { }

	public class ValueListItem
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string DisplayID { get; set; } = "";
		public int ValueListID { get; set; }
		public bool HasOwner { get; set; }
		public int OwnerID { get; set; }
		public bool HasParent { get; set; }
		public int ParentID { get; set; }
		public bool Deleted { get; set; }
		public string ItemGUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
	}

	public interface IValueListItem
	{
		int ID { get; }
		string Name { get; }
	}

	public class ValueListItemClass : ValueListItem { }

	public class ValueListItems : ApiCollection<ValueListItem> { }

	public class State
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
	}

	public class States : ApiCollection<State> { }

	public class StateAdmin : State
	{
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public MFAutoStateTransitionMode AutomaticStateTransitionMode { get; set; }
		public string ActionRunVBScriptDefinition { get; set; } = "";
		public bool ActionRunVBScript { get; set; }
	}

	public class StateAdminClass : StateAdmin { }

	public class StatesAdmin : ApiCollection<StateAdmin> { }

	public class StateTransition
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public int FromState { get; set; }
		public int ToState { get; set; }
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public class StateTransitionClass : StateTransition { }

	public class StateTransitions : ApiCollection<StateTransition> { }

	public class Workflow
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public int ObjectClass { get; set; }
	}

	public class WorkflowClass : Workflow { }

	public class Workflows : ApiCollection<Workflow> { }

	public class WorkflowAdmin
	{
		public Workflow Workflow { get; set; } = new Workflow();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public StatesAdmin States { get; set; } = new StatesAdmin();
		public StateTransitions StateTransitions { get; set; } = new StateTransitions();
	}

	public class WorkflowAdminClass : WorkflowAdmin { }

	public class WorkflowsAdmin : ApiCollection<WorkflowAdmin> { }

	public class NamedACL
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public class NamedACLClass : NamedACL { }

	public class NamedACLAdmin
	{
		public NamedACL NamedACL { get; set; } = new NamedACL();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public class NamedACLAdminClass : NamedACLAdmin { }

	public class NamedACLsAdmin : ApiCollection<NamedACLAdmin> { }

	public class View
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public int Parent { get; set; }
		public bool Common { get; set; } = true;
		public SearchConditions SearchConditions { get; set; } = new SearchConditions();
	}

	public class ViewClass : View { }

	public class Views : ApiCollection<View> { }

	public interface IUserAccount
	{
		int ID { get; }
		string LoginName { get; }
	}

	public class UserAccount : IUserAccount
	{
		public int ID { get; set; }
		public string LoginName { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public bool InternalUser { get; set; } = true;
		public MFUserAccountVaultRole VaultRoles { get; set; }
	}

	public class UserAccountClass : UserAccount { }

	public class UserAccounts : ApiCollection<UserAccount> { }

	public interface ILoginAccount
	{
		string AccountName { get; }
		string UserName { get; }
		string FullName { get; }
	}

	public class LoginAccount : ILoginAccount
	{
		public string AccountName { get; set; } = "";
		public string UserName { get; set; } = "";
		public string DomainName { get; set; } = "";
		public string FullName { get; set; } = "";
		public string EmailAddress { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public MFLoginServerRole ServerRoles { get; set; }
	}

	public class LoginAccountClass : LoginAccount { }

	public class LoginAccounts : ApiCollection<LoginAccount> { }

	public class LoginAccountsClass : LoginAccounts { }

	public class UserGroup
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public bool Predefined { get; set; }
		public IDs Members { get; set; } = new IDs();
	}

	public class UserGroupClass : UserGroup { }

	public class UserGroups : ApiCollection<UserGroup> { }

	public class UserGroupAdmin
	{
		public UserGroup UserGroup { get; set; } = new UserGroup();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public class UserGroupAdminClass : UserGroupAdmin { }

	public class UserGroupsAdmin : ApiCollection<UserGroupAdmin> { }

	public class UserOrUserGroupID
	{
		public int UserOrGroupID { get; set; }
		public MFUserOrUserGroupType UserOrGroupType { get; set; } = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount;
	}

	public class UserOrUserGroupIDClass : UserOrUserGroupID { }

	public class UserOrUserGroupIDs : ApiCollection<UserOrUserGroupID> { }

	public class UserOrUserGroupIDsClass : UserOrUserGroupIDs { }
}
