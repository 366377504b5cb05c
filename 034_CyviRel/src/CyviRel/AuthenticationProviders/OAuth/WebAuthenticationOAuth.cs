/*
 * Connects the OAuth provider to web authentication: it builds an OAuthHttpHandler for an
 * endpoint, offers a single login method at that endpoint's "/login" path, and gives a "/logout"
 * path only when LogoutEndpoint is configured.
 */
using CyviRel.AuthenticationProviders.Common;
using System.Collections.Generic;
using System.Web;

namespace CyviRel.AuthenticationProviders.OAuth
{
    public class WebAuthenticationOAuth : IWebAuthentication
    {

        public IHttpHandler CreateHandler(string configurationScope, IStringDictionary configuration, string endpoint, IServerCommunication server)
        {
            return new OAuthHttpHandler(endpoint, configuration, server);
		}

		public IEnumerable<AuthenticationMethod> GetAuthenticationMethods(IStringDictionary configuration, string endpoint)
		{
            // Falls back to "OAuth" when DisplayName is not set.
            var displayName = configuration.GetValueOrDefault("DisplayName", "OAuth");
            yield return new AuthenticationMethod(displayName, AuthenticationMethodType.Saml, endpoint + "/login", true);
		}

		public string GetLogoutEndpoint(IStringDictionary configuration, string endpoint)
		{
			// Both a missing and an empty LogoutEndpoint lead to null. For example, endpoint
			// "/auth" gives "/auth/logout" only when it is set.
			if (!string.IsNullOrEmpty(configuration.GetValueOrDefault("LogoutEndpoint", null)))
				return endpoint + @"/logout";
			return null;
		}
	}
}
