/*
 * Session view that exposes the adapted authentication data, its store, the CyviRel user info as
 * MFilesUser, and the reason for authentication.
 */
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.Mfiles
{
    public interface IRepositorySessionInformationAdaptor
    {
        IAuthenticationDataAdaptor AuthenticationData { get; }
        IAuthenticationDataStore AuthenticationDataStore { get; }
        CyviRelUserInfo MFilesUser { get; }
        AuthenticationReason AuthenticationReason { get; }
    }
}
