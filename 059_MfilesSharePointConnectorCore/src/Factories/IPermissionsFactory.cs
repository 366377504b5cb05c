/*
 * Turns a permission holder into either a folder or an object permissions collection, with one
 * method for each kind.
 */
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IPermissionsFactory
    {
        FolderPermissionsCollection CollectFolderPermissions(IPermissionHolder item);

        ObjectPermissionsCollection CollectObjectPermissions(IPermissionHolder item);
    }
}
