using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Urls;
using Mfiles.SharePoint.Connector.Core.Factories;
using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represents a SharePoint web object.
    /// More info: https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee543653(v=office.15)
    /// </summary>
    public interface IWebAdaptor : IObjectInfoCarrier, IPermissionHolder
    {
        /// <summary>
        /// Specifies the product ID for the app that was installed to create the site, if any.
        /// Given a specific client identity, this property can be used to address backwards compatible versioning issues.
        /// </summary>
        Guid AppInstanceId { get; }

        /// <summary>
        /// Gets a value that specifies the collection of lists in the site.
        /// </summary>
        IEnumerable<IListAdaptor> Lists { get; }

        /// <summary>
        /// Gets a value that specifies the title of the site.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets a value that specifies the collection of webs in the site.
        /// </summary>
        IEnumerable<IWebAdaptor> Webs { get; }

        /// <summary>
        /// Prepares the file adaptor for given url (adaptor is loaded with all data at this point too).
        /// </summary>
        /// <param name="url">File url.</param>
        /// <param name="parentNameCollectorFunction">Function used to preload folder (parent) name if parameter is null (=empty function that returns null).</param>
        IFileAdaptor PrepareCollectionOfFileByUrl(SharePointUrl url, Func<string> parentNameCollectorFunction);

        /// <summary>
        /// Prepares the list adaptor for given url (adaptor is loaded with all data at this point too).
        /// </summary>
        /// <param name="url">List url.</param>
        IListAdaptor PrepareCollectionOfListByUrl(SharePointUrl url);

        /// <summary>
        /// Prepares the collection of folder by url (adaptor is loaded with all data at this point too).
        /// </summary>
        /// <param name="folderParentName">Folder parent name if known at this point.</param>
        /// <returns>Adaptor.</returns>
        IFolderAdaptor PrepareCollectionOfFolderByUrl(SharePointUrl url, string folderParentName);
    }
}
