/*
 * Assembles the version data for one repository object from an info carrier: version info and
 * identity, text properties and last-change indexing info, plus, when asked for, the
 * containing-folder location and permissions. The request-based overload only turns the request
 * into two flags; the flag-based overload does the actual work, so callers without a request
 * object can pass the flags directly.
 */
namespace Mfiles.SharePoint.Connector.Core.Factories
{
    using ConnectorOperations;
    using CyviRel.Extensibility.ExternalRepositories;
    using CyviRel.Logging;
    using System;

    public class ObjectDataFactory : IObjectDataFactory
    {
        private IPermissionsFactory _objectPermissionsFactory;
        private readonly IPropertyExtractor _propertyExtractor;
        private readonly IObjectVersionInfoFactory _objectVersionInfoFactory;
        private IConnectorIdentityFactory _connectorIdentityFactory;

        public ObjectDataFactory(
            IPermissionsFactory objectPermissionsFactory,
            IPropertyExtractor propertyExtractor,
            IObjectVersionInfoFactory objectVersionInfoFactory,
            IConnectorIdentityFactory connectorIdentityFactory)
        {
            _objectPermissionsFactory = objectPermissionsFactory;
            _propertyExtractor = propertyExtractor;
            _objectVersionInfoFactory = objectVersionInfoFactory;
            _connectorIdentityFactory = connectorIdentityFactory;
        }

        public ObjectVersionData CreateObjectData(IObjectInfoCarrier objectInfoCarrier, ConnectorIdentity connectorIdentity, ObjectVersionDataRequest request)
        {
            // A null request asks for neither part. Permissions need Required usage, but a
            // location is built for any usage other than None, so an Optional location is still
            // produced.
            bool permissionsAreRequested = request != null ? request.Permissions.Usage.Equals(RequestPartUsage.Required) : false;
            bool locationIsRequested = request != null ? !request.Location.Usage.Equals(RequestPartUsage.None) : false;

            return CreateObjectData(objectInfoCarrier, connectorIdentity, permissionsAreRequested, locationIsRequested);
        }

        public ObjectVersionData CreateObjectData(IObjectInfoCarrier objectInfoCarrier, ConnectorIdentity connectorIdentity, bool permissionsAreRequested, bool locationIsRequested)
        {
            // Null arguments fail here, before the version info factory runs; that factory itself
            // throws for the root identity.
            if (objectInfoCarrier == null) throw new ArgumentNullException(nameof(objectInfoCarrier));
            if (connectorIdentity == null) throw new ArgumentNullException(nameof(connectorIdentity));

            ObjectVersionInfo objectVersionInfo = _objectVersionInfoFactory.CreateObjectVersionInfo(objectInfoCarrier, connectorIdentity);
            ObjectVersionIdentity identity = objectVersionInfo.Identity;

            // The location stays null unless requested. When built, its path combines the
            // connector identity, the parent folder's display-name path and the version identity,
            // and it uses the generic folder icon.
            Location containingFolder = null;
            if (locationIsRequested)
            {
                string containingFolderInfo = objectInfoCarrier.ParentFolderDisplayName;
                string containingFolderPath = objectInfoCarrier.ParentFolderDisplayNameAsPath;
                containingFolder = new Location(
                    connectorIdentity.GetPathToObject(containingFolderPath, identity),
                    containingFolderInfo, 
                    IconManager.Icons.FolderIcon.ToString());
            }

            PropertyValueCollection properties = _propertyExtractor.ExtractProperties(objectInfoCarrier.Properties);
            // LastChange mirrors the modification time that also versions the identity in
            // ObjectVersionInfoFactory.
            var indexingInfo = new IndexingInfo
            {
                LastChange = objectInfoCarrier.TimeLastModified
            };
            // The culture-dependent short date and short time are joined by a colon for the trace
            // line only; with no LastChange the text is just ":".
            string indexingInfoString = indexingInfo.LastChange?.ToShortDateString() + ":" + indexingInfo.LastChange?.ToShortTimeString();
            MfLog.Trace(
                "Object identity:" + identity.Id + ", indexingInfo:" + indexingInfoString);

            var objectVersionData = new ObjectVersionData(identity)
            {
                ObjectVersionInfo = objectVersionInfo, // This implicitly contains the object name.
                Properties = properties,
                IndexingInfo = indexingInfo,
                Location = containingFolder,
            };

            // When permissions are not requested they are left null, not set to an empty
            // collection.
            if (permissionsAreRequested)
            {
                objectVersionData.Permissions = _objectPermissionsFactory.CollectObjectPermissions(objectInfoCarrier);
            }
            else
            {
                objectVersionData.Permissions = null;
            }

            return objectVersionData;
        }
    }
}
