using System;
using System.Collections.Concurrent;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// User cache.
    /// </summary>
    internal class UserCache
    {
        /// <summary>
        /// A concurrently accessible cache of user properties.
        /// User ID is the key.
        /// </summary>
        /// <remarks>This is accessed via a property to allow for easier debugging.</remarks>
        internal ConcurrentDictionary<int, MFilesAPI.UserAccount> Users { get; private set; }

        /// <summary>
        /// A concurrently accessible cache of user IDs.
        /// GUID is the key.
        /// </summary>
        /// <remarks>This is accessed via a property to allow for easier debugging.</remarks>
        private ConcurrentDictionary<Guid, int> UserIdByGuid { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        internal UserCache(MFilesAPI.Vault vault)
        {
            // Set the properties.
            this.Users = new ConcurrentDictionary<int, MFilesAPI.UserAccount>();
            // This GUID map starts empty and is filled only on lookup, one server call per new
            // GUID.
            this.UserIdByGuid = new ConcurrentDictionary<Guid, int>();

            // Populate the list of users.
            foreach(MFilesAPI.UserAccount account in vault.UserOperations.GetUserAccounts())
            {
                // Add the users to the cache.
                this.Users.AddOrUpdate(
                    account.ID,
                    account,
                    (id, old) =>
                    {
                        // Keep the existing value.
                        return old;
                    });
            }
        }

        /// <summary>
        /// Gets a user from the cache.
        /// </summary>
        /// <param name="vault">The vault from which the user is fetched.</param>
        /// <param name="userId">The user ID.</param>
        /// <returns>The user.</returns>
        internal MFilesAPI.UserAccount GetUser(MFilesAPI.Vault vault, int userId)
        {
            // Try to get the user from the cache.
            MFilesAPI.UserAccount user;
            // A miss falls through to the vault but the result is not stored, so repeated misses
            // for one ID hit the server each time.
            if(this.Users.TryGetValue(userId, out user))
                return user;

            // If the user wasn't found in the cache, get the user from the vault.
            return vault.UserOperations.GetUserAccount(userId);
        }

        /// <summary>
        /// Gets the user ID using the user GUID.
        /// </summary>
        /// <param name="vault">The vault from which the user ID is fetched.</param>
        /// <param name="guid">The user GUID.</param>
        /// <returns>The user ID.</returns>
        internal int GetUserIdByGuid(MFilesAPI.Vault vault, string guid)
        {
            // Get the ID from the cache, or read the value from the server.
            var id = this.UserIdByGuid.GetOrAdd(
                Guid.Parse(guid),
                key =>
                {
                    // Get the user by GUID from the vault.
                    // In any error cases this will throw an exception.
                    var metadataStructureItemGuidString = key.ToString("B");
                    // The GUID is formatted with braces, for example
                    // {00000000-0000-0000-0000-000000000000}. Under concurrent misses this factory
                    // may run more than once, and only one result is kept.
                    return vault.UserOperations.GetUserIDByGUID(metadataStructureItemGuidString);
                });

            // Return the ID.
            return id;
        }

        /// <summary>
        /// Adds or updates the given user account.
        /// </summary>
        /// <param name="account">The user account to add or update.</param>
        internal void AddOrUpdateUserAccount(MFilesAPI.UserAccount account)
        {
            // Add the account to the cache.
            this.Users.AddOrUpdate(
                account.ID,
                account,
                (id, old) =>
                {
                    // Replace the old value.
                    return account;
                });
        }


        /// <summary>
        /// Removes the specified user account.
        /// </summary>
        /// <param name="userId">The ID of the user account to remove.</param>
        /// <returns>True if removed, false if not.</returns>
        internal bool RemoveUserAccount(int userId)
        {
            // Remove the user from the cache.
            MFilesAPI.UserAccount account = null;
            // Only the ID cache is cleared; GUID-to-ID entries already cached stay in place.
            return this.Users.TryRemove(userId, out account);
        }
    }
}
