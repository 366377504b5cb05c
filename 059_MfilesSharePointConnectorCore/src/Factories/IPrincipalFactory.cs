/*
 * Maps a SharePoint principal adaptor to user-group data, user data or a Subject. The first two
 * take their matching data request.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IPrincipalFactory
    {
        UserGroupData CreateUserGroupData(IPrincipalAdaptor principal, UserGroupDataRequest request);

        UserData CreateUserData(IPrincipalAdaptor principal, UserDataRequest request);

        Subject CreateSubject(IPrincipalAdaptor principal);
    }
}
