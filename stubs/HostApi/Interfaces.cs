// Stands in for the interfaces of the document server's API (namespace MFilesAPI) that the code
// names (log sensitivity filters work on these); the value classes implement them.
using System.Collections;

namespace MFilesAPI
{
	public partial interface IVault
	{
		VaultUserOperations UserOperations { get; }
		VaultUserGroupOperations UserGroupOperations { get; }
		VaultApplicationTaskOperations ApplicationTaskOperations { get; }
		void DisconnectDevice( string deviceToken );
		string DetachSession();
		int GetMetadataStructureItemIDByAlias( MFMetadataStructureItem metadataStructureItemType, string alias, bool raiseErrorIfMultipleMatchesFound );
	}

	public interface IObjID
	{
		int Type { get; }
		int ID { get; }
		string ExternalRepositoryName { get; }
		string ExternalRepositoryObjectID { get; }
		bool IsUnmanaged();
	}

	public interface IObjVer
	{
		int Type { get; }
		int ID { get; }
		int Version { get; }
		ObjID ObjID { get; }
	}

	public interface ILookup
	{
		int Item { get; }
		int ObjectType { get; }
		int Version { get; }
		string DisplayValue { get; }
		string DisplayID { get; }
		bool DisplayIDAvailable { get; }
		MFSpecialObjectFlag ObjectFlags { get; }
		string ExternalRepositoryName { get; }
		string ExternalRepositoryObjectID { get; }
		bool IsUnmanagedReference();
		string GetFormattedDisplayValue( bool includeDisplayID, bool includeVersion, bool includeDeletedMark );
	}

	public interface ILookups : IEnumerable
	{
		int Count { get; }
	}

	public interface ITypedValue
	{
		MFDataType DataType { get; }
		object Value { get; }
		bool IsNULL();
		bool IsUninitialized();
		Lookup GetValueAsLookup();
		Lookups GetValueAsLookups();
		string GetValueAsLocalizedText();
		void SetValueToLookup( Lookup lookup );
	}

	public interface IPropertyValue
	{
		int PropertyDef { get; }
		TypedValue Value { get; }
	}

	public interface IValueListItem
	{
		int ID { get; }
		string Name { get; }
		string DisplayID { get; }
		bool DisplayIDAvailable { get; }
		int ValueListID { get; }
		ObjID ObjID { get; }
	}

	public interface IUserAccount
	{
		int ID { get; }
		string LoginName { get; }
	}

	public interface ILoginAccount
	{
		string AccountName { get; }
		string UserName { get; }
		string FullName { get; }
	}

	public interface IObjectVersion
	{
		ObjVer ObjVer { get; }
		string Title { get; }
	}

	public interface IObjectVersionAndProperties
	{
		ObjectVersion VersionData { get; }
		PropertyValues Properties { get; }
	}
}
