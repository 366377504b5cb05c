using MFilesAPI;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// Interface for updating the metadata.
    /// 
    /// Used when the updating of the metadata cache must be triggered outside of the update vault modules.
    /// </summary>
    public interface IMetadataStructureCacheUpdate
    {
        /// <summary>
        /// Updates the cache from outside module updates; each removal is keyed like its lookup, by
        /// ID or account name.
        /// </summary>
        void AddOrUpdateUserAccount(UserAccount userAccount);
        void RemoveUserAccount(int userAccountId);

        void AddOrUpdateUserGroupAdmin(UserGroupAdmin userGroup);
        void RemoveUserGroup(int userGroupId);

        void AddOrUpdateLoginAccount(LoginAccount loginAccount);
        /// <summary>
        /// Login accounts are removed by account name, not by numeric ID.
        /// </summary>
        void RemoveLoginAccount(string accountName);
    }
}
