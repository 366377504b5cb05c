// Stands in for the members of the document server's API (namespace MFilesAPI) that the SharePoint
// connector application reads through the vault and user group operation interfaces: the vault's
// named-value storage, its user groups and the containers of users and groups, and the external
// repository a user group was imported from.
namespace MFilesAPI
{
	public partial interface IVault
	{
		VaultNamedValueStorageOperations NamedValueStorageOperations { get; }
	}

	public partial interface IVaultUserGroupOperations
	{
		UserGroup GetUserGroup( int userGroupID );

		UserGroupsAdmin GetUserContainersAdmin();
	}

	public partial class VaultUserGroupOperations : IVaultUserGroupOperations
	{
	}

	/// <summary>A user group imported from an external repository names the connection and its id there.</summary>
	public partial class UserGroupAdmin
	{
		public string ExternalRepositoryName { get; set; } = "";
		public string ExternalRepositorySubjectID { get; set; } = "";
	}
}
