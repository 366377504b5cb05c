namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represents a high-level set of permissions on a WebPart Pages document library. 
    /// </summary>
    /// <remarks>
    /// Limits possible values of permissions to those that are relevant to SharePoint object (folders, files) model.
    /// This list is not complete but should be sufficient for MFC to work.
    /// https://learn.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee541916(v=office.15)#FIELD_EFFECTIVE_MASK
    /// </remarks>
    public enum PermissionKind
    {
        /// <summary>
        /// Has no permissions assigned.
        /// </summary>
        EmptyMask = 0,
        /// <summary>
        /// Has permissions to view items in lists, documents in document libraries, and Web discussion comments.
        /// </summary>
        ViewListItems = 1,
        /// <summary>
        /// Has permissions to add items to lists, documents to document libraries, and Web discussion comments.
        /// </summary>
        AddListItems = 2,
        /// <summary>
        /// Has permissions to edit items in lists, edit documents in document libraries, edit Web discussion comments in documents, and customize Web Part Pages in document libraries.
        /// </summary>
        EditListItems = 3,
        /// <summary>
        /// Has permissions to delete items from a list, documents from a document library, and Web discussion comments in documents.
        /// </summary>
        DeleteListItems = 4,
        /// <summary>
        /// Has permissions to open items.
        /// </summary>
        OpenItems = 6,
        /// <summary>
        /// Has permissions to create and delete lists, add or remove columns in a list, and add or remove public views of a list.
        /// </summary>
        ManageLists = 12,
        /// <summary>
        /// Has permissions to open a Web site, list, or folder to access items inside that container.
        /// </summary>
        Open = 17,
        /// <summary>
        /// Has permissions to create subsites such as team sites, Meeting Workspace sites, and Document Workspace sites.
        /// </summary>
        ManageSubwebs = 24,
        /// <summary>
        /// Has permissions to manage permissions on the site.
        /// </summary>
        ManagePermissions = 26,

        /// <summary>
        /// Has permissions to manage the site.
        /// </summary>
        ManageWeb = 31
    }
}
