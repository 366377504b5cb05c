using System.Reflection.Emit;
using System.Web;

namespace CyviRel.AuthenticationProviders
{
    /// <summary>
    /// Host callbacks that a web handler uses to complete sign-in for an attempt.
    /// </summary>
    public interface IServerCommunication
    {
        AuthenticationResult Authenticate(HttpContext httpContext, IStringDictionary authdata, string attempt);

        /// <summary>
        /// Overload that also carries the URL to return to after sign-in.
        /// </summary>
        AuthenticationResult Authenticate(HttpContext httpContext, IStringDictionary authdata, string attempt, string redirectUrl);
    }
}
