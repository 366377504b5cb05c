/*
 * Builds SharePoint Online client contexts that sign in with a username and password. Each context
 * gets a rate limiter keyed by "user|" plus the username and by the tenant. The builder keeps an
 * uppercase hex SHA-256 hash of the password. UpdatePrincipalAuthorization compares that hash and
 * the username with new authentication data, replaces the credentials only when either differs,
 * and reports the change through its out flag so the caller can clean principal pools.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling;
using Mfiles.SharePoint.Connector.Core.Pools;
using Mfiles.SharePoint.Connector.Online.HelperClasses;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    internal class ClientContextBuilderWithCredentials : IClientContextBuilder<ClientContextWithThrottlingSupport>
    {
        /// <summary>
        /// Hash of the current password; it is null after UpdatePrincipalAuthorization receives
        /// null data.
        /// </summary>
        private string _passwordHash;
        private string _siteUrl;
        private readonly string tenantId;
        /// <summary>
        /// Replaced or cleared by UpdatePrincipalAuthorization. Build reads the value current at
        /// that time, so later calls to Build use the new credentials.
        /// </summary>
        SharePointOnlineCredentials _credentials;


        #region Properties from IClientContextBuilder interface

        /// <summary>
        /// Always true for credential-based contexts.
        /// </summary>
        public bool HasStorageToVaultSyncSupported => true;

        #endregion

        public ClientContextBuilderWithCredentials(string username, string password, string siteUrl, string tenantId)
        {
            _credentials = CreateSharePointOnlineCredentials(username, password);
            // The password is hashed after the credentials are built, and an empty password makes
            // CreateHashString throw ArgumentNullException.
            _passwordHash = CreateHashString(password);
            _siteUrl = siteUrl;
            this.tenantId = tenantId;
        }

        #region Methods from IClientContextBuilder interface

        public ClientContextBuilderInformation GetClientContextBuilderInformation()
        {
            return new ClientContextBuilderInformation()
            {
                IsApplicationPrincipal = false,
                ClientId = null
            };
        }

        /// <summary>
        /// Basic credentials keep nothing in storage, so there is no authentication data to return.
        /// </summary>
        public IDictionary<string, string> GetAuthenticationDataFromStorage()
            => null;

        /// <summary>
        /// Builds a new client context.
        /// </summary>
        /// <returns>New client context</returns>
        public ClientContextWithThrottlingSupport Build()
        {
            ClientContextWithThrottlingSupport clientContext = null;
            try
            {
                // Build needs credentials to be set. After they have been cleared, reading
                // UserName here throws, and the catch rethrows that exception.
                var rateLimiter = RateLimiterGlobalStorage.GetRateLimiter("user|" + _credentials.UserName, this.tenantId);

                clientContext = 
                    new ClientContextWithThrottlingSupport(_siteUrl, rateLimiter)
                    {
                        Credentials = _credentials
                    };

                clientContext.ExecutingWebRequest += ClientContextBuilderHelper.InsertUserAgentInfo;

                ClientContextBuilderHelper.StoreBasicSiteAndCurrentUserInfoToClientContext(clientContext);

                return clientContext;
            }
            catch (Exception)
            {
                // A partly built context is disposed before rethrowing, and the bare throw keeps
                // the original stack trace.
                clientContext?.Dispose();
                throw;
            }
        }

        public void UpdatePrincipalAuthorization(IAuthenticationDataAdaptor authenticationData, out bool forcePrincipalPoolCleaning)
        {
            forcePrincipalPoolCleaning = false;

            bool propertyPoolCleaningIsNeeded = false;
            // Null data clears both the credentials and the hash and always requests pool
            // cleaning.
            if (authenticationData == null)
            {
                propertyPoolCleaningIsNeeded = true;
                _credentials = null;
                _passwordHash = null;
            }
            else
            {
                // Only the "SharePoint Basic" provider with a non-empty username and a non-empty
                // password is accepted; anything else fails authentication.
                if (authenticationData.AuthenticationProvider != "SharePoint Basic"
                    || String.IsNullOrEmpty(authenticationData?.Username) || String.IsNullOrEmpty(authenticationData?.Password))
                {
                    throw new AuthenticationFailedException();
                }

                // The comparison is case-sensitive, so "User" and "user" count as different users.
                // A null current username never equals a non-empty one.
                if (String.Compare(_credentials?.UserName, authenticationData.Username, ignoreCase: false) != 0)
                {
                    propertyPoolCleaningIsNeeded = true;
                }

                var passwordHash = CreateHashString(authenticationData.Password);
                // A changed password is detected by comparing hashes, so the same password yields
                // no cleaning.
                if (_passwordHash != passwordHash)
                {
                    propertyPoolCleaningIsNeeded = true;
                }

                if (propertyPoolCleaningIsNeeded)
                {
                    _credentials = CreateSharePointOnlineCredentials(authenticationData.Username, authenticationData.Password);
                    _passwordHash = passwordHash;
                }
            }

            forcePrincipalPoolCleaning = propertyPoolCleaningIsNeeded;
        }

        #endregion

        #region HelperMethods.
        /// <summary>
        /// Returns 64 uppercase hex characters. BitConverter produces "AB-CD-…" for the 32-byte
        /// digest, and the dashes are removed. The salt defaults to empty, so the hash covers the
        /// text alone.
        /// </summary>
        private static string CreateHashString(string text, string salt = "")
        {
            if (String.IsNullOrEmpty(text)) throw new ArgumentNullException(nameof(text));
            using (var hash = new System.Security.Cryptography.SHA256Managed())
            {
                byte[] textWithSaltBytes = Encoding.UTF8.GetBytes(text + salt);
                return BitConverter.ToString(hash.ComputeHash(textWithSaltBytes)).Replace("-", String.Empty);
            }
        }

        private static SharePointOnlineCredentials CreateSharePointOnlineCredentials(string username, string password)
        {
            // The password is copied into a SecureString one character at a time, because
            // SharePointOnlineCredentials takes a SecureString.
            var secureString = new SecureString();
            foreach (char c in password.ToCharArray())
                secureString.AppendChar(c);

            return new SharePointOnlineCredentials(username, secureString);
        }

        #endregion
    }
}
