// Stands in for the document server's API members that the AI vault application framework calls
// (namespace MFilesAPI): property writes with the "Ex" flags, look-ups of value lists and value
// list items by GUID, and the client-side list of workflow state transitions.
using System;
using System.Linq;

namespace MFilesAPI
{
	public partial class VaultObjectPropertyOperations
	{
		/// <summary>Replaces all properties of the version; the in-memory vault keeps no required-property rule to relax.</summary>
		public virtual ObjectVersionAndProperties SetAllPropertiesEx( ObjVer objVer, bool allowModifyingCheckedInObject, bool allowMissingRequiredProperties, PropertyValues propertyValues ) =>
			SetAllProperties( objVer, allowModifyingCheckedInObject, propertyValues );

		/// <summary>Sets the given values, keeping the others.</summary>
		public virtual ObjectVersionAndProperties SetPropertiesEx( ObjVer objVer, PropertyValues propertyValues, bool allowMissingRequiredProperties ) =>
			SetProperties( objVer, propertyValues );
	}

	public partial class VaultValueListOperations
	{
		/// <summary>Value lists and object types share one ID space.</summary>
		public virtual int GetValueListIDByGUID( string valueListGuid ) => vault.ObjectTypeOperations.GetObjectTypeIDByGUID( valueListGuid );
	}

	public partial class VaultValueListItemOperations
	{
		public virtual ValueListItem GetValueListItemByGUID( int valueList, string itemGuid, bool includeDeleted = false, bool updateFromServer = false )
		{
			var item = AllItems( valueList ).FirstOrDefault( i => string.Equals( i.ItemGUID, itemGuid, StringComparison.OrdinalIgnoreCase ) && ( includeDeleted || !i.Deleted ) );
			return item ?? throw Errors.NotFound( "Value list item " + valueList + "/" + itemGuid );
		}
	}

	public partial class StateTransitionsForClient : ApiCollection<StateTransition> { }
}

namespace MFilesAPI
{
	public partial class VaultExtensionMethodOperations
	{
		/// <summary>
		/// Runs a method of a loaded application's service (application GUID, service GUID,
		/// instance, method, input) and returns its output; set by the host that loaded the application.
		/// </summary>
		public Func<string, string, string, string, string, string> ServiceMethodRunner { get; set; }
	}
}
