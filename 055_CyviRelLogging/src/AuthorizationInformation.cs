using System;
using CyviRel.Extensibility.Authentication;
using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Logging
{
	/// <summary>
	/// Contains authorization related information that is passed to external repository API
	/// methods that require a connection.
	/// </summary>
	public class AuthorizationInformation
	{
		/// <summary>
		/// The user who the operation is executed as.
		/// </summary>
		public UserInfo UserInfo { get; }
		
	    /// <summary>
	    /// The authentication provider's name that authenticated the user.
	    /// </summary>
	    public string AuthProviderName { get; }

		/// <summary>
		/// Short status information about the authentication process.
		/// </summary>
		public AuthenticationReason AuthenticationReason { get; }
		
		/// <summary>
		/// Indicates whether the session is created for an app-only client.
		/// </summary>
		public bool IsAppOnlyClient { get; }

		/// <summary>
		/// The client identifier for app-only client.
		/// </summary>
		public string ClientId { get; }

		/// <summary>
		/// Only the fields for the chosen kind are checked and set; the others stay null. An
		/// app-only instance has no UserInfo or AuthProviderName, and a user instance has no
		/// ClientId.
		/// </summary>
		private AuthorizationInformation(AuthenticationReason authenticationReason, bool isAppOnlyClient, UserInfo userInfo, string authProviderName, string clientId)
		{
			AuthenticationReason = authenticationReason;
			IsAppOnlyClient = isAppOnlyClient;
			if (isAppOnlyClient)
			{
				// App-only sessions are identified by client id alone, so a null id fails here
				// instead of later in ToConnectionLoggingInfo.
				ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
			}
			else
			{
				// UserInfo is dereferenced in ToConnectionLoggingInfo, so it must not be null for
				// a user session.
				UserInfo = userInfo ?? throw new ArgumentNullException(nameof(userInfo));
				AuthProviderName = authProviderName ?? throw new ArgumentNullException(nameof(authProviderName));
			}
		}

		/// <summary>
		/// Create a logging information object for app-only client.
		/// </summary>
		/// <param name="authenticationReason">Authentication reason.</param>
		/// <param name="clientId">The client identifier</param>
		public static AuthorizationInformation CreateForAppOnlyPrincipal(AuthenticationReason authenticationReason, string clientId)
		{
			return new AuthorizationInformation(authenticationReason, true, null, null, clientId);
		}

		/// <summary>
		/// Create a logging information object for authenticated user's user session.
		/// </summary>
		/// <param name="authenticationReason">Authentication reason.</param>
		/// <param name="userInfo"></param>
		/// <param name="authProviderName"></param>
		public static AuthorizationInformation CreateForAuthenticatedUser(AuthenticationReason authenticationReason, UserInfo userInfo, string authProviderName)
		{
			return new AuthorizationInformation(authenticationReason, false, userInfo, authProviderName, null);
		}

		/// <summary>
		/// Returns null when the connection name is null or empty, or when the required identity
		/// text is empty, because the ConnectionLoggingInfo factories reject empty values.
		/// </summary>
		public ConnectionLoggingInfo? ToConnectionLoggingInfo(string connectionName)
		{
			if (IsAppOnlyClient)
			{
				return ConnectionLoggingInfo.CreateForAppOnlyPrincipalAuthorizedSession(connectionName, AuthenticationReason, ClientId);
			}
			else
			{
				// An empty AuthProviderName or user name passes the constructor's null checks but
				// still makes this return null.
				return ConnectionLoggingInfo.CreateForUserAuthorizedSession(connectionName, AuthenticationReason, AuthProviderName, UserInfo.UserName);
			}
		}
	}
}
