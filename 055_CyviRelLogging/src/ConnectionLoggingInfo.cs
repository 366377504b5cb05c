using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Logging
{
    /// <summary>
    /// Holds connection information used in loggin. This structure is used to create and
    /// configure connection specific loggers.
    /// </summary>
    public struct ConnectionLoggingInfo
    {
        /// <summary>
        /// The name of the connection to be logged.
        /// </summary>
        public string ConnectionName { get; }

        /// <summary>
        /// The authentication status. This is assigned to an event context that this connetion
        /// is associated to log any events that happen during the connection.
        /// </summary>
        public AuthenticationReason? AuthenticationReason { get; }

        /// <summary>
        /// The associated authentication provider name. Also assigned to the event context.
        /// </summary>
        public string AuthProviderName { get; }

        /// <summary>
        /// Username of the connected external user. Also assigned to the event context.
        /// </summary>
        public string ExternalUsername { get; }

        /// <summary>
        /// The client identifier for app-only client.
        /// </summary>
        public string ClientId { get; }

        /// <summary>
        /// The only constructor that sets every field. The public factories pick which fields are
        /// filled, so the user fields and ClientId are never set together.
        /// </summary>
        private ConnectionLoggingInfo(string connectionName, AuthenticationReason? authenticationReason, string authProviderName, string externalUsername, string clientId)
        {
            ConnectionName = connectionName;
            AuthenticationReason = authenticationReason;
            AuthProviderName = authProviderName;
            ExternalUsername = externalUsername;
            ClientId = clientId;
        }

        /// <summary>
        /// Create a simple connection logging information that has only the connection's
        /// name.
        /// </summary>
        /// <param name="connectionName">Connection name that is used for the file names
        /// that are created for the connection.</param>
        public ConnectionLoggingInfo(string connectionName)
            : this(connectionName, null, null, null, null)
        {
        }

        /// <summary>
        /// Create a logging information object for authenticated user's user session.
        /// </summary>
        /// <param name="connectionName">Connection name that is used for the file names
        /// that are created for the connection.</param>
        /// <param name="authenticationReason">Authentication reason.</param>
        /// <param name="authProviderName">Authentication provider name.</param>
        /// <param name="externalUserName">Username of the connected external user.</param>
        /// <returns></returns>
        public static ConnectionLoggingInfo? CreateForUserAuthorizedSession(string connectionName, AuthenticationReason authenticationReason, string authProviderName, string externalUserName)
        {
            // Null instead of an exception. The connection name becomes a log folder and file
            // name, so an empty one must not reach logger setup.
            if (string.IsNullOrEmpty(connectionName))
            {
                return null;
            }
            // All three values are needed for user session context; any missing one gives null,
            // not a partial record.
            if (string.IsNullOrEmpty(authProviderName))
            {
                return null;
            }
            if (string.IsNullOrEmpty(externalUserName))
            {
                return null;
            }
            return new ConnectionLoggingInfo(connectionName, authenticationReason, authProviderName, externalUserName, null);
        }

        /// <summary>
        /// Create a logging information object for app-only client's user session.
        /// </summary>
        /// <param name="connectionName">Connection name that is used for the file names
        /// that are created for the connection.</param>
        /// <param name="authenticationReason">Authentication reason.</param>
        /// <param name="clientId">Client identifier.</param>
        public static ConnectionLoggingInfo? CreateForAppOnlyPrincipalAuthorizedSession(string connectionName, AuthenticationReason authenticationReason, string clientId)
        {
            if (string.IsNullOrEmpty(connectionName))
            {
                return null;
            }
            // The client id is what the session info layout shows when user info is empty, so an
            // empty id yields null.
            if (string.IsNullOrEmpty(clientId))
            {
                return null;
            }
            return new ConnectionLoggingInfo(connectionName, authenticationReason, null, null, clientId);
        }

        /// <summary>
        /// If more detaisl are required from user authentication or when authenticating an app-only client, use
        /// 'CreateForUserAuthorizedSession' or 'CreateForAppOnlyPrincipalAuthorizedSession' instead.
        /// </summary>
        /// <param name="connectionName">Connection name that is used for the file names
        /// that are created for the connection.</param>
        [System.Obsolete("Use 'CreateForUserAuthorizedSession' instead.")]
        public static ConnectionLoggingInfo FromSessionInfo(string connectionName, RepositorySessionInformation info, string externalUsername = null)
        {
            // Unlike the factories, this never returns null. Missing authentication data leaves
            // the provider and username fields null.
            return new ConnectionLoggingInfo(
                connectionName,
                info.AuthenticationReason,
                info.AuthenticationData?.AuthenticationProvider,
                string.IsNullOrEmpty(externalUsername) ? GetUsername(info.AuthenticationData) : externalUsername,
                null);
        }

        /// <summary>
        /// Returns null when the data is null or has no "username" key. Note the lookup
        /// dereferences Data without a null check.
        /// </summary>
        private static string GetUsername(AuthenticationData authenticationData)
        {
            string username = null;

            if (authenticationData?.Data.ContainsKey("username") == true)
            {
                username = authenticationData?.Data["username"];
            }

            return username;
        }
    }
}
