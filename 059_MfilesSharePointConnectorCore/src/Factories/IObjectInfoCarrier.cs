/*
 * Describes an item for the factories: server URL, container type, icon, folder flag, attached
 * file carriers, capabilities, parent folder names and field values. It also inherits display data
 * from IInfoCarrier and role assignments from IPermissionHolder.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using CyviRel.Extensibility.ExternalRepositories;

namespace Mfiles.SharePoint.Connector.Core.Factories
{
    public interface IObjectInfoCarrier : IInfoCarrier, IPermissionHolder
    {
        SharePointUrl ServerUrl { get; }

        FileContainerType FileContainerType { get; }

        IconManager.Icons Icon { get; }

        bool IsFolder { get; }

        IEnumerable<IFileInfoCarrier> AttachedFiles { get; }

        ObjectCapabilities Capabilities { get; }

        string ParentFolderDisplayName { get; }
        /// <summary>
        /// This is the only member with a setter, so the path form of the parent name can be
        /// assigned after the carrier exists.
        /// </summary>
        string ParentFolderDisplayNameAsPath { get; set; }

        IEnumerable<IFieldValueAdaptor> Properties { get; }
    }
}
