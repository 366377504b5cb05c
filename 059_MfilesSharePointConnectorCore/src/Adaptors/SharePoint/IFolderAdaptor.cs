using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.Factories;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represents a SharePoint folder.
    /// More info: https://learn.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee557210(v=office.15)
    /// </summary>
    public interface IFolderAdaptor : IObjectInfoCarrier, IPermissionHolder
    {
        /// <summary>
        /// Gets an enumerable of folders that exist in the folder.
        /// </summary>
        IEnumerable<IFolderAdaptor> Folders { get; }

        /// <summary>
        /// Gets an enumerable of files that exist in the folder.
        /// </summary>
        IEnumerable<IFileAdaptor> Files { get; }

        /// <summary>
        /// Gets a value that specifies the name of the folder.
        /// </summary>
        string Name { get; }
    }
}
