/*
 * Describes a container through its identity, ContainerType and object info carrier, and through
 * the sub-sites, lists, folders and files it exposes, plus a flag reporting whether it is null on
 * the server.
 */
using Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Core.HelperClasses;
using CyviRel.Extensibility.ExternalRepositories;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations
{
    public interface IContainer
    {
        /// <summary>
        /// Sub-sites are a type of container (if item type is folder).
        /// </summary>
        IEnumerable<IWebAdaptor> Websites { get; }
        IEnumerable<IListAdaptor> Lists { get; }
        IEnumerable<IFolderAdaptor> Folders { get; }
        IEnumerable<IFileAdaptor> Files { get; }
        ConnectorIdentity Identity { get; }
        ContainerType Type { get; }
        IObjectInfoCarrier ObjectInfoCarrier { get; }

        bool IsNullOnServer { get; }
    }
}
