// Stands in for members of the document server's API (namespace MFilesAPI) that the AI assistant
// calls: the value-list item search (conditions on an item's name or deleted flag, look-up by
// display ID, whether the session may add items), named values set only if unmodified, whether a
// version has its own permissions, the licence type of a login account and the groups of a user.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
	public enum MFValueListItemPropertyDef
	{
		MFValueListItemPropertyDefID = 1,
		MFValueListItemPropertyDefName = 2,
		MFValueListItemPropertyDefOwner = 3,
		MFValueListItemPropertyDefParent = 4,
		MFValueListItemPropertyDefDeleted = 5,
		MFValueListItemPropertyDefExtID = 6
	}

	public partial class Expression
	{
		/// <summary>The item property a value-list item expression compares; null for other expressions.</summary>
		public MFValueListItemPropertyDef? DataValueListItemPropertyDef { get; private set; }

		public void SetValueListItemExpression( MFValueListItemPropertyDef propertyDef, MFParentChildBehavior parentChildBehavior, DataFunctionCall dataFunctionCall = null )
		{
			DataValueListItemPropertyDef = propertyDef;
		}
	}

	public partial class ValueListItemSearchResults : ApiCollection<ValueListItem> { }

	public partial class ObjType
	{
		/// <summary>Adding is allowed where the list allows it; the in-memory vault keeps no per-user rights on lists.</summary>
		public bool IsAddingAllowedForUser( SessionInfo sessionInfo ) => AllowAdding;
	}

	public partial class VaultValueListItemOperations
	{
		public virtual ValueListItem GetValueListItemByDisplayID( int valueList, string displayID )
		{
			var item = AllItems( valueList ).FirstOrDefault( i => !string.IsNullOrEmpty( i.DisplayID ) && string.Equals( i.DisplayID, displayID, StringComparison.OrdinalIgnoreCase ) );
			return item ?? throw Errors.NotFound( "Value list item " + valueList + "/" + displayID );
		}

		/// <summary>Items of the list that meet every condition; conditions may compare the item's name or its deleted flag.</summary>
		public virtual ValueListItemSearchResults SearchForValueListItems( int valueList, SearchConditions conditions, bool updateFromServer = false, MFExternalDBRefreshType refreshTypeIfExternalValueList = MFExternalDBRefreshType.MFExternalDBRefreshTypeNone )
		{
			var results = new ValueListItemSearchResults();
			foreach( var item in AllItems( valueList ).Where( i => conditions.Cast<SearchCondition>().All( c => Matches( i, c ) ) ) )
				results.Add( -1, item );
			return results;
		}

		private static bool Matches( ValueListItem item, SearchCondition condition )
		{
			switch( condition.Expression.DataValueListItemPropertyDef )
			{
				case MFValueListItemPropertyDef.MFValueListItemPropertyDefName:
					var name = item.Name ?? "";
					var text = Convert.ToString( condition.TypedValue.Value ) ?? "";
					switch( condition.ConditionType )
					{
						case MFConditionType.MFConditionTypeEqual: return string.Equals( name, text, StringComparison.OrdinalIgnoreCase );
						case MFConditionType.MFConditionTypeNotEqual: return !string.Equals( name, text, StringComparison.OrdinalIgnoreCase );
						case MFConditionType.MFConditionTypeStartsWith: return name.StartsWith( text, StringComparison.OrdinalIgnoreCase );
						case MFConditionType.MFConditionTypeEndsWith: return name.EndsWith( text.TrimStart( '*' ), StringComparison.OrdinalIgnoreCase );
						case MFConditionType.MFConditionTypeContains: return name.IndexOf( text, StringComparison.OrdinalIgnoreCase ) >= 0;
					}
					break;
				case MFValueListItemPropertyDef.MFValueListItemPropertyDefDeleted:
					var deleted = Convert.ToBoolean( condition.TypedValue.Value );
					if( condition.ConditionType == MFConditionType.MFConditionTypeEqual ) return item.Deleted == deleted;
					if( condition.ConditionType == MFConditionType.MFConditionTypeNotEqual ) return item.Deleted != deleted;
					break;
			}
			throw new NotSupportedException( "The in-memory vault cannot search value list items by this condition." );
		}
	}

	public partial class VaultNamedValueStorageOperations
	{
		/// <summary>Sets the values only if the stored ones still equal the given revision; otherwise another writer got there first.</summary>
		public virtual void SetNamedValuesIfUnmodified( MFNamedValueType namedValueType, string @namespace, NamedValues namedValues, NamedValues revision )
		{
			lock( vault.namedValues )
			{
				var current = GetNamedValues( namedValueType, @namespace );
				var names = current.Names.Cast<string>().Union( revision.Names.Cast<string>() );
				if( names.Any( n => !Equals( current.get_Value( n ), revision.get_Value( n ) ) ) )
					throw new InvalidOperationException( "The named values were modified by another writer." );
				SetNamedValues( namedValueType, @namespace, namedValues );
			}
		}
	}

	public partial class ObjectVersionPermissions
	{
		/// <summary>The version has its own access control list (entries of its own, not a named list's).</summary>
		public bool CustomACL => NamedACL == null && AccessControlList != null && AccessControlList.Entries.Count > 0;
	}

	public partial class LoginAccount
	{
		public MFLicenseType LicenseType { get; set; } = MFLicenseType.MFLicenseTypeNamedUserLicense;
	}

	public partial class VaultUserGroupOperations
	{
		/// <summary>The groups that hold the user (or, with isGroup, the group: a negative member ID) directly as a member.</summary>
		public virtual UserGroups GetGroupsOfUserOrGroup( int userOrGroupID, bool isGroup )
		{
			var member = isGroup ? -userOrGroupID : userOrGroupID;
			var result = new UserGroups();
			foreach( var group in vault.userGroups.Where( g => g.UserGroup.Members.Cast<int>().Contains( member ) ) )
				result.Add( -1, group.UserGroup );
			return result;
		}
	}
}
