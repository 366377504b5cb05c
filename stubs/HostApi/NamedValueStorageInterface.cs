// Stands in for the document server's named-value storage interface (MFilesAPI.IVaultNamedValueStorageOperations),
// which the in-memory vault's named-value storage operations implement.
namespace MFilesAPI
{
	public interface IVaultNamedValueStorageOperations
	{
		NamedValues GetNamedValues( MFNamedValueType namedValueType, string @namespace );
		void SetNamedValues( MFNamedValueType namedValueType, string @namespace, NamedValues namedValues );
		void RemoveNamedValues( MFNamedValueType namedValueType, string @namespace, Strings namedValueNames );
	}

	public partial class VaultNamedValueStorageOperations : IVaultNamedValueStorageOperations
	{
	}
}
