using System;
using System.Collections.Concurrent;

namespace SolviVio.MetadataCache
{
    /// <summary>
    /// Login cache.
    /// </summary>
    internal class LoginCache
    {
        /// <summary>
        /// A concurrently accessible cache of logins.
        /// Account name (in lower case) is the key.
        /// </summary>
        /// <remarks>This is accessed via a property to allow for easier debugging.</remarks>
        private ConcurrentDictionary<string, MFilesAPI.LoginAccount> Logins { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="vault">The vault from which to populate the login cache.</param>
        internal LoginCache(MFilesAPI.Vault vault)
        {
            // Set the properties.
            this.Logins = new ConcurrentDictionary<string, MFilesAPI.LoginAccount>();

            // Get the existing logins.
            var loginAccounts = default(MFilesAPI.LoginAccounts);
            // Only an access denied error is absorbed here; any other failure propagates and the
            // cache is never constructed.
            try
            {
                // If this call is denied, the cache starts empty and every later GetLogin falls
                // through to the per-user fetch from the vault.
                loginAccounts = vault.UserOperations.GetLoginAccounts();
            }
            catch (Exception ex)
            {
                // Ensure that this is an access denied exception.
                if (!Common.MFUtils.IsMFilesAccessDeniedError(ex))
                    throw;

                // Only create an empty collection to allow for privilege evaluation.
                loginAccounts = new MFilesAPI.LoginAccountsClass();
            }

            // Populate the list of logins.
            foreach(MFilesAPI.LoginAccount loginAccount in loginAccounts)
            {
                // Add the accounts to the cache.
                this.Logins.AddOrUpdate(
                    loginAccount.AccountName.ToLowerInvariant(),
                    loginAccount,
                    (accountName, old) =>
                    {
                        // Keep the existing value.
                        return old;
                    });
            }
        }

        /// <summary>
        /// Gets a login from the cache.
        /// </summary>
        /// <param name="vault">The vault from which the login data is fetched.</param>
        /// <param name="userId">The user ID of the login.</param>
        /// <param name="accountName">The account name of the login.</param>
        /// <returns>The login.</returns>
        /// <remarks>Under certain circumstances, inheriting operations may call this with empty login account names.</remarks>
        internal MFilesAPI.LoginAccount GetLogin(MFilesAPI.Vault vault, int userId, string accountName)
        {
            // Try to get the login from the cache.
            MFilesAPI.LoginAccount loginAccount;
            // Keys are stored lower-cased with the invariant culture, so lookups must lower-case
            // the same way; a null account name throws here rather than falling back to the
            // server.
            if (this.Logins.TryGetValue(accountName.ToLowerInvariant(), out loginAccount))
                return loginAccount;

            // Fetch and return the login.
            return vault.UserOperations.GetLoginAccountOfUser(userId);
        }

        /// <summary>
        /// Adds or updates the given login account.
        /// </summary>
        /// <param name="account">The login account to add or update.</param>
        internal void AddOrUpdateLoginAccount(MFilesAPI.LoginAccount account)
        {
            // Add the account to the cache.
            this.Logins.AddOrUpdate(
                account.AccountName.ToLowerInvariant(),
                account,
                (id, old) =>
                {
                    // Replace the old value.
                    return account;
                });
        }

        /// <summary>
        /// Removes the specified login account.
        /// </summary>
        /// <param name="accountName">The account name of the login account to remove.</param>
        /// <returns>True if removed, false if not.</returns>
        internal bool RemoveLoginAccount(string accountName)
        {
            // Remove the login from the cache.
            MFilesAPI.LoginAccount account = null;
            // The key is lower-cased to match how entries were added, so removal is
            // case-insensitive; a missing account just returns false.
            return this.Logins.TryRemove(accountName.ToLowerInvariant(), out account);
        }
    }

}
