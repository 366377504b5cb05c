/*
 * Builds the record returned for a folder. Folder info is always included; permissions only when
 * the request marks them as required; and the folder's own object data only when it is asked for
 * and the folder is not the connector root.
 */
namespace Mfiles.SharePoint.Connector.Core.Factories
{
    using ConnectorOperations;
    using CyviRel.Extensibility.ExternalRepositories;

    public class FolderDataFactory : IFolderDataFactory
    {
        private readonly IObjectDataFactory _objectDataFactory;
        private readonly IFolderInfoFactory _folderInfoFactory;
        private readonly IPermissionsFactory _permissionsFactory;

        private IConnectorIdentityFactory
            _connectorIdentityFactory;

        public FolderDataFactory(IObjectDataFactory objectDataFactory,
            IFolderInfoFactory folderInfoFactory,
            IPermissionsFactory permissionsFactory,
            IConnectorIdentityFactory connectorIdentityFactory)
        {
            _objectDataFactory = objectDataFactory;
            _folderInfoFactory = folderInfoFactory;
            _permissionsFactory = permissionsFactory;
            _connectorIdentityFactory = connectorIdentityFactory;
        }

        public FolderData CreateFolderData(IObjectInfoCarrier objectInfoCarrier, FolderDataRequest folderDataRequest, ConnectorIdentity identity)
        {
            // One carrier and one identity feed every part, so the folder info, permissions and
            // object data all describe the same item.
            var folderData = new FolderData(_folderInfoFactory.CreateFolderInfo(objectInfoCarrier, identity));

            if (ArePermissionsNeeded(folderDataRequest))
                folderData.Permissions = _permissionsFactory.CollectFolderPermissions(objectInfoCarrier);
            else
                folderData.Permissions = null;

            // The root check matters because ObjectVersionInfoFactory throws for the root
            // identity. A null request also stops here, after permissions have already been set to
            // null.
            if (folderDataRequest == null || folderDataRequest.ObjectData.Usage == RequestPartUsage.None || identity.IsRoot)
                return folderData;

            ObjectVersionData data = _objectDataFactory.CreateObjectData(objectInfoCarrier, identity, folderDataRequest.ObjectData.Request);
            folderData.ObjectData = data;

            return folderData;
        }

        /// <summary>
        /// A null request, or any usage other than Required (Optional included), means no
        /// permissions are collected.
        /// </summary>
        private bool ArePermissionsNeeded(FolderDataRequest request)
        {
            if (request == null)
                return false;

            return request.Permissions.Usage == RequestPartUsage.Required;
        }
    }
}
