using System;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represents a recycle bin item adaptor.
    /// More info: https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee543676(v=office.15)
    /// </summary>
    public interface IRecycleBinItemAdaptor
    {
        /// <summary>
        /// Gets the unique identifier of the item.
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Gets the canonical URL path of the item prior to deletion for files and folders, or the item name for list items.
        /// </summary>
        string LeafName { get; }

        /// <summary>
        /// Get the location by item type:
        ///   • For a list item, the value is the display name of the list item.
        ///   • For a list, the value is the display name of the list.
        ///   • For a folder or file, the value is the leaf name in the recycle bin.
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Restores the item to its original location on the site.
        /// </summary>
        void Restore();


    }
}
