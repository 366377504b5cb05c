using System.Collections.Generic;
using System.Web;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// Web-side provider entry point: builds sign-in handlers and lists the methods offered.
    /// </summary>
    public interface IWebAuthentication
    {
        /// <summary>
        /// The handler reports its result back to the host through server.
        /// </summary>
        IHttpHandler CreateHandler(string configurationScope, IStringDictionary configuration, string endpoint, IServerCommunication server);

        /// <summary>
        /// Gets the possible authentication methods.
        /// </summary>
        /// <returns>The <see cref="AuthenticationMethod"/>s.</returns>
        IEnumerable<AuthenticationMethod> GetAuthenticationMethods(IStringDictionary configuration, string endpoint);

        /// <summary>
        /// Returns the logout address for the given configuration and base endpoint.
        /// </summary>
        string GetLogoutEndpoint(IStringDictionary configuration, string endpoint);
    }
}
