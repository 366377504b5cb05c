/*
 * Read-only view of authentication data: provider name, token values, username and password, plus
 * the raw AuthenticationProperties collection for entries not surfaced as named properties.
 */
using CyviRel.Extensibility.Authentication;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles
{
    public interface IAuthenticationDataAdaptor
    {
        string AccessToken { get; }

        string AuthorizationCode { get; }

        string AuthenticationProvider { get; }

        string Password { get; }

        string RefreshToken { get; }

        string Username { get; }

        AuthenticationProperties Properties { get; }
    }
}
