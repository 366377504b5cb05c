// Stands in for the metadata structure types of the document server's API (namespace MFilesAPI):
// object types, value lists and items, property definitions, classes, workflows, states,
// transitions, named access control lists, views, users, groups and login accounts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	/// <summary>Aliases of a structure item, kept as one ';'-separated text as the server does.</summary>
	public partial class SemanticAliases
	{
		public string Value { get; set; } = "";

		/// <summary>True when one of the ';'-separated aliases is the given one (case-insensitive, trimmed).</summary>
		public bool Has( string alias ) =>
			!string.IsNullOrWhiteSpace( alias ) &&
			( Value ?? "" ).Split( ';' ).Any( a => string.Equals( a.Trim(), alias.Trim(), StringComparison.OrdinalIgnoreCase ) );
	}

	public partial class SemanticAliasesClass : SemanticAliases { }

	public partial class AccessControlList
	{
		public bool IsFullyAuthoritative { get; set; } = true;
		public MFACLEnforcingMode EnforcingMode { get; set; } = MFACLEnforcingMode.MFACLEnforcingMode_Automatic;
	}

	public partial class AccessControlListClass : AccessControlList { }

	public partial class ObjType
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

	public partial class ObjTypeClass : ObjType { }

	public partial class ObjTypes : ApiCollection<ObjType> { }

	public partial class ObjTypeAdmin
	{
		public ObjType ObjectType { get; set; } = new ObjType();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public partial class ObjTypeAdminClass : ObjTypeAdmin { }

	public partial class ObjTypesAdmin : ApiCollection<ObjTypeAdmin> { }

	public partial class PropertyDef
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public MFDataType DataType { get; set; } = MFDataType.MFDatatypeText;
		public int ContentType { get; set; }
		public bool BasedOnValueList { get; set; }
		public int ValueList { get; set; }
		public int OwnerPropertyDef { get; set; }
		public int ObjectType { get; set; }
		public bool Predefined { get; set; }
		public bool ThisIsConflictPD { get; set; }
		public MFAutomaticValueType AutomaticValueType { get; set; } = MFAutomaticValueType.MFAutomaticValueTypeNone;
		public MFValidationType ValidationType { get; set; } = MFValidationType.MFValidationTypeNone;
		public bool AllObjectTypes { get; set; } = true;
		public IDs ObjectTypes { get; set; } = new IDs();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public partial class PropertyDefClass : PropertyDef { }

	public partial class PropertyDefs : ApiCollection<PropertyDef> { }

	public partial class PropertyDefAdmin
	{
		public PropertyDef PropertyDef { get; set; } = new PropertyDef();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public string AutomaticValueDefinition { get; set; } = "";
		public PropertyDefValidation Validation { get; set; } = new PropertyDefValidation();
	}

	public partial class PropertyDefAdminClass : PropertyDefAdmin { }

	public partial class PropertyDefsAdmin : ApiCollection<PropertyDefAdmin> { }

	public partial class AssociatedPropertyDef
	{
		public int PropertyDef { get; set; }
		public bool Required { get; set; }
	}

	public partial class AssociatedPropertyDefs : ApiCollection<AssociatedPropertyDef> { }

	public partial class ObjectClass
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

	public partial class ObjectClasses : ApiCollection<ObjectClass> { }

	public partial class ObjectClassAdmin : ObjectClass
	{
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public partial class ObjectClassAdminClass : ObjectClassAdmin { }

	public partial class ObjectClassesAdmin : ApiCollection<ObjectClassAdmin> { }

	public partial class ClassGroup
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public int ObjectType { get; set; }
		public IDs Members { get; set; } = new IDs();
	}

	public partial class ClassGroupClass : ClassGroup { }

	public partial class ClassGroups : ApiCollection<ClassGroup> { }

	public partial class ValueListItem : IValueListItem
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
		public bool DisplayIDAvailable => !string.IsNullOrEmpty( DisplayID );
		public ObjID ObjID => new ObjID { Type = ValueListID, ID = ID };
	}


	public partial class ValueListItemClass : ValueListItem { }

	public partial class ValueListItems : ApiCollection<ValueListItem> { }

	public partial class State
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
	}

	public partial class States : ApiCollection<State> { }

	public partial class StateAdmin : State
	{
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public MFAutoStateTransitionMode AutomaticStateTransitionMode { get; set; }
		public string ActionRunVBScriptDefinition { get; set; } = "";
		public bool ActionRunVBScript { get; set; }
	}

	public partial class StateAdminClass : StateAdmin { }

	public partial class StatesAdmin : ApiCollection<StateAdmin> { }

	public partial class StateTransition
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public int FromState { get; set; }
		public int ToState { get; set; }
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public partial class StateTransitionClass : StateTransition { }

	public partial class StateTransitions : ApiCollection<StateTransition> { }

	public partial class Workflow
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public int ObjectClass { get; set; }
	}

	public partial class WorkflowClass : Workflow { }

	public partial class Workflows : ApiCollection<Workflow> { }

	public partial class WorkflowAdmin
	{
		public Workflow Workflow { get; set; } = new Workflow();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
		public StatesAdmin States { get; set; } = new StatesAdmin();
		public StateTransitions StateTransitions { get; set; } = new StateTransitions();
	}

	public partial class WorkflowAdminClass : WorkflowAdmin { }

	public partial class WorkflowsAdmin : ApiCollection<WorkflowAdmin> { }

	public partial class NamedACL
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public AccessControlList AccessControlList { get; set; } = new AccessControlList();
	}

	public partial class NamedACLClass : NamedACL { }

	public partial class NamedACLAdmin
	{
		public NamedACL NamedACL { get; set; } = new NamedACL();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public partial class NamedACLAdminClass : NamedACLAdmin { }

	public partial class NamedACLsAdmin : ApiCollection<NamedACLAdmin> { }

	public partial class View
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public int Parent { get; set; }
		public bool Common { get; set; } = true;
		public SearchConditions SearchConditions { get; set; } = new SearchConditions();
	}

	public partial class ViewClass : View { }

	public partial class Views : ApiCollection<View> { }


	public partial class UserAccount : IUserAccount
	{
		public int ID { get; set; }
		public string LoginName { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public bool InternalUser { get; set; } = true;
		public MFUserAccountVaultRole VaultRoles { get; set; }
	}

	public partial class UserAccountClass : UserAccount { }

	public partial class UserAccounts : ApiCollection<UserAccount> { }


	public partial class LoginAccount : ILoginAccount
	{
		public string AccountName { get; set; } = "";
		public string UserName { get; set; } = "";
		public string DomainName { get; set; } = "";
		public string FullName { get; set; } = "";
		public string EmailAddress { get; set; } = "";
		public bool Enabled { get; set; } = true;
		public MFLoginServerRole ServerRoles { get; set; }
	}

	public partial class LoginAccountClass : LoginAccount { }

	public partial class LoginAccounts : ApiCollection<LoginAccount> { }

	public partial class LoginAccountsClass : LoginAccounts { }

	public partial class UserGroup
	{
		public int ID { get; set; }
		public string Name { get; set; } = "";
		public string GUID { get; set; } = Guid.NewGuid().ToString( "B" ).ToUpperInvariant();
		public bool Predefined { get; set; }
		public IDs Members { get; set; } = new IDs();
	}

	public partial class UserGroupClass : UserGroup { }

	public partial class UserGroups : ApiCollection<UserGroup> { }

	public partial class UserGroupAdmin
	{
		public UserGroup UserGroup { get; set; } = new UserGroup();
		public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
	}

	public partial class UserGroupAdminClass : UserGroupAdmin { }

	public partial class UserGroupsAdmin : ApiCollection<UserGroupAdmin> { }

	public partial class UserOrUserGroupID
	{
		public int UserOrGroupID { get; set; }
		public MFUserOrUserGroupType UserOrGroupType { get; set; } = MFUserOrUserGroupType.MFUserOrUserGroupTypeUserAccount;
	}

	public partial class UserOrUserGroupIDClass : UserOrUserGroupID { }

	public partial class UserOrUserGroupIDs : ApiCollection<UserOrUserGroupID> { }

	public partial class UserOrUserGroupIDsClass : UserOrUserGroupIDs { }
}
