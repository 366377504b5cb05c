using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Microsoft.SharePoint.Client;

namespace Mfiles.SharePoint.Connector.Online.Adaptors.SharePoint
{
    /// <summary>
    /// Implements IRoleDefinitionAdaptor based on the classes of the Client-Side Object Model (CSOM).
    /// </summary>
    internal class OnlineRoleDefinitionAdaptor : IRoleDefinitionAdaptor
    {
        private RoleDefinition _roleDefinition;
        /// <summary>
        /// A new permissions adaptor is built on every access, so BasePermissions must be loaded
        /// before reading.
        /// </summary>
        public IBasePermissionsAdaptor BasePermissions => new OnlineBasePermissionsAdaptor(_roleDefinition.BasePermissions);

        public OnlineRoleDefinitionAdaptor(RoleDefinition roleDefinition)
        {
            _roleDefinition = roleDefinition;
        }
    }
}
