/*
 * Exposes an item's role assignments as a list. IObjectInfoCarrier extends this interface and
 * IPermissionsFactory reads it.
 */
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public interface IPermissionHolder
    {
        List<IRoleAssignmentAdaptor> RoleAssignments { get; }
    }
}
