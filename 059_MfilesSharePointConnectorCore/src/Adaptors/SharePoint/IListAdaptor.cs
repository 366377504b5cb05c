using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.Factories;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Base type of the list: https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee545385(v=office.15)
    /// </summary>
    public enum ListBaseType
    {
        /// <summary>
        /// Not specified base type.
        /// </summary>
        None = -1,
        /// <summary>
        /// A list that contains items of a single type. List items can be displayed as entries in a database table.
        /// </summary>
        GenericList = 0,
        /// <summary>
        /// A list of documents or other files.
        /// </summary>
        DocumentLibrary = 1,
        /// <summary>
        /// A placeholder that fills the value 2, so the later numeric values stay in place.
        /// </summary>
        Unused = 2,
        /// <summary>
        /// A list for threaded discussions, similar to a threaded bulletin board or e-mail application.
        /// Discussion items can be displayed in a threaded view, lists, or e-mail format.
        /// </summary>
        DiscussionBoard = 3,
        /// <summary>
        /// A list for online surveys or polls.
        /// </summary>
        Survey = 4,
        /// <summary>
        /// Some kind of issues list. Views of the list are built from XSL merges. Issue lists introduce the concept of an “Issue” content type into the list which is used to render the list items.
        /// </summary>
        Issue = 5,
    }


    /// <summary>
    /// Adaptor for a SharePoint list.
    /// More info: https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee543374(v=office.15)
    /// </summary>
    public interface IListAdaptor : IObjectInfoCarrier, IPermissionHolder
    {
        /// <summary>
        /// Gets a list that specifies the base type of the list.
        /// </summary>
        ListBaseType BaseType { get; }

        /// <summary>
        /// Gets a bool value that specifies whether the list is hidden in the user interface (UI).
        /// </summary>
        bool Hidden { get; }

        /// <summary>
        /// Gets RootFolder Adaptor for the CAML scope of this list. For further info check:
        /// https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee543523(v%3doffice.15)#Scope
        /// </summary>
        IFolderAdaptor RootFolder { get; }

        /// <summary>
        /// Gets a value that specifies the display name of the list.
        /// </summary>
        string Title { get; }
    }
}
