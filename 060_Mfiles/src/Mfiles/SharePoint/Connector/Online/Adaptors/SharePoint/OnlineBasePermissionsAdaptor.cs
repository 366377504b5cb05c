/*
 * Answers permission checks for the connector by converting its PermissionKind to the client
 * library's enum and asking the wrapped BasePermissions.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// A modern version of <see cref="BasePermissions"/>. Checks the permissions.
    /// </summary>
    public class OnlineBasePermissionsAdaptor : IBasePermissionsAdaptor
    {
        private Microsoft.SharePoint.Client.BasePermissions _permissions;

        public OnlineBasePermissionsAdaptor(Microsoft.SharePoint.Client.BasePermissions basePermissions)
        {
            this._permissions = basePermissions;
        }

        public bool Has(Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint.PermissionKind permissionKind)
        {
            // The cast keeps the numeric value, so each member of the connector's enum must have
            // the same number as its client counterpart.
            var kind = (Microsoft.SharePoint.Client.PermissionKind)permissionKind;
            return _permissions.Has(kind);
        }
    }
}
