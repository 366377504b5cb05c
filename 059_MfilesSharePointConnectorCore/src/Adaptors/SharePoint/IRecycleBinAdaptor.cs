using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represent the overall recycle bin for a given site.
    /// More info at: https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee537761(v%3doffice.15)
    /// </summary>
    public interface IRecycleBinAdaptor
    {
        /// <summary>
        /// Gets the number of items that are not deleted but recycled.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets a recycle bin item by id.
        /// </summary>
        /// <param name="id">Id for item to get.</param>
        /// <returns>Item for the given id.</returns>
        IRecycleBinItemAdaptor GetById(Guid id);

        /// <summary>
        /// Gets all the items in the recycle bin.
        /// </summary>
        IEnumerable<IRecycleBinItemAdaptor> GetContents();
    }
}
