using System;
using System.Collections.Concurrent;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// User group cache.
    /// </summary>
    internal class UserGroupCache
    {
        /// <summary>
        /// A concurrently accessible cache of user group properties.
        /// User group ID is the key.
        /// </summary>
        /// <remarks>This is accessed via a property to allow for easier debugging.</remarks>
        internal ConcurrentDictionary<int, MFilesAPI.UserGroup> UserGroups { get; private set; }

        /// <summary>
        /// A concurrently accessible cache of user group IDs.
        /// GUID is the key.
        /// </summary>
        /// <remarks>This is accessed via a property to allow for easier debugging.</remarks>
        private ConcurrentDictionary<Guid, int> UserGroupIdByGuid { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal UserGroupCache(MFilesAPI.Vault vault)
        {
            // Set the properties.
            this.UserGroups = new ConcurrentDictionary<int, MFilesAPI.UserGroup>();
            // Filled lazily on lookup, never in the constructor, and never evicted by
            // RemoveUserGroup.
            this.UserGroupIdByGuid = new ConcurrentDictionary<Guid, int>();

            // Populate the list of user groups.
            foreach(MFilesAPI.UserGroup userGroup in vault.UserGroupOperations.GetUserGroups())
            {
                // Add the user groups to the cache.
                this.UserGroups.AddOrUpdate(
                    userGroup.ID,
                    userGroup,
                    (id, old) =>
                    {
                        // Keep the existing value.
                        return old;
                    });
            }
        }

        /// <summary>
        /// Gets a user group from the cache.
        /// </summary>
        /// <param name="vault">The vault from which the user group is fetched.</param>
        /// <param name="groupId">The user group ID.</param>
        /// <returns>The user group.</returns>
        internal MFilesAPI.UserGroup GetUserGroup(MFilesAPI.Vault vault, int groupId)
        {
            // First, try to get the user group from the cache.
            MFilesAPI.UserGroup userGroup;
            // Groups that are not cached are fetched from the vault each time and are not added to
            // the cache.
            if(this.UserGroups.TryGetValue(groupId, out userGroup))
                return userGroup;

            // If the user group wasn't found in the cache, get the user group from the vault.
            return vault.UserGroupOperations.GetUserGroup(groupId);
        }

        /// <summary>
        /// Gets the user group ID using the user group GUID.
        /// </summary>
        /// <param name="vault">The vault from which the user group ID is fetched.</param>
        /// <param name="guid">The user group GUID.</param>
        /// <returns>The user group ID.</returns>
        internal int GetUserGroupIdByGuid(MFilesAPI.Vault vault, string guid)
        {
            // Get the ID from the cache, or read the value from the server.
            var id = this.UserGroupIdByGuid.GetOrAdd(
                Guid.Parse(guid),
                key =>
                {
                    // Get the user group by GUID from the vault.
                    // In any error cases this will throw an exception.
                    var metadataStructureItemGuidString = key.ToString("B");
                    // Guid.Parse above throws on malformed input before any server call is made; a
                    // server error thrown from here leaves nothing cached for the key.
                    return vault.UserGroupOperations.GetUserGroupIDByGUID(metadataStructureItemGuidString);
                });

            // Return the ID.
            return id;
        }

        /// <summary>
        /// Adds or updates the given user group.
        /// </summary>
        /// <param name="group">The user group to add or update.</param>
        internal void AddOrUpdateUserGroup(MFilesAPI.UserGroup group)
        {
            // Add the group to the cache.
            this.UserGroups.AddOrUpdate(
                group.ID,
                group,
                (id, old) =>
                {
                    // Replace the old value.
                    return group;
                });
        }

        /// <summary>
        /// Removes the specified user group.
        /// </summary>
        /// <param name="groupId">The ID of the user group to remove.</param>
        /// <returns>True if removed, false if not.</returns>
        internal bool RemoveUserGroup(int groupId)
        {
            // Remove the user group from the cache.
            MFilesAPI.UserGroup group = null;
            // Removes only the group entry; any GUID mapping to this ID remains cached.
            return this.UserGroups.TryRemove(groupId, out group);
        }
    }
}
