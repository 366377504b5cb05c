/*
 * Holds fixed string constants: identity segments named for the security-group, O365-group,
 * everyone and sharing-link kinds, a group-name segment for sharing links, and the name of the
 * limited-access system group.
 */
namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations
{
    public class SharePointOnlineConstants
    {
        public const string SecurityGroupADGSegment = "c:0t.c|tenant|";
        public const string O365GroupADGSegment = "c:0o.c|federateddirectoryclaimprovider|";
        public const string EveryoneADGSegment = "c:0(.s|true";
        public const string EveryoneExceptExternalUsersADGSegment = "c:0-.f|rolemanager|spo-grid-all-users/";

        public const string SharingLinksSPGSegment = "SharingLinks";
        public const string SharingLinksADGSegment = "c:0u.c|tenant|";

        public const string LimitedAccessSystemGroup = "Limited Access System Group";
    }
}
