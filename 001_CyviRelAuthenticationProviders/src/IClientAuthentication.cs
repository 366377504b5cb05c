using System;
using System.Linq;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// Client-side role of a provider. All settings cross the COM boundary as IStringDictionary, so
    /// every value is a string and key lookup is case-insensitive when StringDictionary is used.
    /// Authenticate returns null on failure, so callers must check for null and must not treat it
    /// as an empty result. cancelledByUser is an out parameter and must therefore be assigned on
    /// every return path, including failure. The Supports* methods are meant to be checked against
    /// the same configuration before the matching call: SupportsLogout before LogOut, and
    /// SupportsServerSideAuthentication or SupportsClientSideAuthentication before choosing where
    /// Authenticate runs. A configuration passed on the client is the client-localised copy, not
    /// the full server configuration.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("B03AF9D7-C905-5119-B3D0-DFE50DFE6534")]
    public interface IClientAuthentication
    {
        /// <summary>
        /// Indicates if the authenticator needs to interact with the desktop or web interface.
        /// If this is true then the <see cref="Authenticate(IStringDictionary, IStringDictionary, out bool)"/> method will primarily
        /// be used with the <see cref="AuthenticationSide.Client"/>.
        /// </summary>
        bool RequiresInteraction { get; }

        /// <summary>
        /// Authenticates an object with the given credentials and configuration. This will return an IStringDictionary
        /// containing the results of such an authentication attempt.
        /// </summary>
        /// <param name="credentials">The credentials to use as the basis of the authentication attempt.</param>
        /// <param name="configuration">The configuration to use as the basis of the authentication attempt.</param>
        /// <param name="cancelledByUser">Assigned as a side-effect if the result of <see cref="RequiresInteraction"/> is true and
        /// the user chose to cancel the login attempt.</param>
        /// <returns>The results of the authentication attempt, or null if the attempt failed.</returns>
        /// <remarks>
        /// When called on the client, the configuration will be localised to the client.
        /// </remarks>
        /// <seealso cref="IServerAuthentication.Validate(IStringDictionary, IStringDictionary)"/>
        IStringDictionary Authenticate(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser);

        /// <summary>
        /// A special case method intended to only be used if an Azure AD Authenticator is being used;
        /// will present a webpage to a user, prompting them to agree to basic info permissions for the application to save information about
        /// connections to the application and M-Files vault.
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="configuration"></param>
        /// <param name="cancelledByUser"></param>
        void GetAdminConsent(IStringDictionary credentials, IStringDictionary configuration, out bool cancelledByUser);

        /// <summary>
        /// Determines if the configuration provided contains the necessary data to perform server side authentication through
        /// this authenticator.
        /// </summary>
        /// <param name="configuration">The configuration to check.</param>
        /// <returns>True, if the configuration would be able to support server side authentication.</returns>
        /// <remarks>
        /// When called on the client, the configuration will be localised to the client.
        /// </remarks>
        bool SupportsServerSideAuthentication(IStringDictionary configuration);

        /// <summary>
        /// Determines if the configuration provided contains the necessary data to perform client side authentication through
        /// this authenticator.
        /// </summary>
        /// <param name="configuration">The configuration to check.</param>
        /// <returns>True, if the configuration would be able to support client side authentication.</returns>
        /// <remarks>
        /// When called on the client, the configuration will be localised to the client.
        /// </remarks>
        bool SupportsClientSideAuthentication(IStringDictionary configuration);

        /// <summary>
        /// Determines if the configuration provided supports the ability to log out of an authenticator.
        /// </summary>
        /// <param name="configuration">The configuration to check.</param>
        /// <returns>True, if the configuration would be able to support client side logout.</returns>
        bool SupportsLogout(IStringDictionary configuration);

        /// <summary>
        /// Logs out from the configured authentication provider on the client side.
        /// </summary>
        /// <param name="configuration">The local configuration.</param>
        /// <param name="idToken">The OpenId connect ID token to log out from.</param>
        void LogOut(IStringDictionary configuration, string idToken);
    }
}
