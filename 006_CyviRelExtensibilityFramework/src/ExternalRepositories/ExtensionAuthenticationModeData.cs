using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
    /// <summary>
    /// Authentication modes offered in the connector configuration; the numbers are those of <see cref="ExtensionAuthenticationMode"/>.
    /// </summary>
    internal enum ExtensionAuthenticationModeData
    {
        Anonymous = ExtensionAuthenticationMode.NoAuthentication,
        CommonAccount = ExtensionAuthenticationMode.UseCommonAuthentication,
        UserAccount = ExtensionAuthenticationMode.UseUserAuthentication
    }
}
