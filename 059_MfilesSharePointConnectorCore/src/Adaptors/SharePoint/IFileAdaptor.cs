using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.Factories;
using System;
using System.IO;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// Represents a SharePoint file.
    /// More info: https://docs.microsoft.com/en-us/previous-versions/office/sharepoint-csom/ee540606(v=office.15)#properties
    /// </summary>
    public interface IFileAdaptor : IPermissionHolder, IObjectInfoCarrier, IFileInfoCarrier
    {
        /// <summary>
        /// Gets a value that specifies the user who has checked out the file.
        /// </summary>
        IPrincipalAdaptor CheckedOutByUser { get; }

        /// <summary>
        /// Gets a value that specifies as the file name extension (1) of the file.
        /// The value does not include the leading dot (.).
        /// (1) A string of characters that are appended to the end of a file name after a period (.). The file name extension is used to indicate the type of a file.
        /// </summary>
        string Extension { get; }

        /// <summary>
        /// Gets a value that specifies the canonical URL path (4) of the parent folder for the file.
        /// The URL MUST be an absolute URL path (4.5.1).
        /// </summary>
        string FileDirRef { get; }

        /// <summary>
        /// Gets or sets a value that specifies the full name and extension of the file. The value consists of only file name
        /// and file name extension of the file, NOT other path details such as folder path and server relative URL.
        /// • Full file name format: "<file-name-without-extension>.<file-extension>"
        ///     Example: "myfile.txt"
        /// </summary>
        string FileLeafRef { get; set; }

        /// <summary>
        /// Gets a Boolean value that specifies whether the document library file this adapter is wrapping is checked out.
        /// </summary>
        bool IsCheckedOut { get; }

        /// <summary>
        /// Gets a value that specifies the list item all fields for this file.
        /// </summary>
        IListItemAdaptor ListItemAllFields { get; }

        /// <summary>
        /// Gets or sets a value that specifies the display name of this file.
        /// The display name is generally the same as the file name but without the file extension e.g. filename.txt.
        /// The change to this property does not take effect until it is persisted to the database.
        /// To do this, set the Microsoft.SharePoint.Client.File.SaveBinary method.
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Checks in the document library file that this adapter is wrapping. The adapter must be checked out.
        /// </summary>
        /// <param name="comment">User-supplied comment about the current version of the document library file that this adapter is wrapping.</param>
        /// <param name="checkInType">Check-in type for the check-in of the document library file.</param>
        void CheckIn(string comment, CheckinType checkInType);

        /// <summary>
        /// Checks out the document library file that this adapter is wrapping to the currently logged-in user.
        /// </summary>
        void CheckOut();

        /// <summary>
        /// Destroy/Permanent delete the given file.
        /// </summary>
        void DeleteObject();

        /// <summary>
        /// Generates a new identifier for the document library file that this adapter is wrapping.
        /// This identifier allows you to copy the document library file between document libraries without close or continual changes to the URL of the document library file. 
        /// </summary>
        /// <returns></returns>
        Guid GetNewRecycleItemId();

        /// <summary>
        /// Gets the document library file that this adapter is wrapping as a stream.
        /// </summary>
        /// <returns></returns>
        Stream GetStream();

        /// <summary>
        /// Prepares this file so its content can be streamed.
        /// </summary>
        void SetupForStreaming();

        /// <summary>
        /// Sets the document library file that this adapter is wrapping so recycling marks are in place.
        /// </summary>
        void SetupUpForRecycling();

        /// <summary>
        /// Removes the checked-out status from this file, and undoes any changes to this file since it was checked out.
        /// </summary>
        void UndoCheckOut();

        /// <summary>
        /// Moves the document library file that this adapter is wrapping according to an accepted set of paths.
        /// </summary>
        /// <param name="newUrl">The new URL for the document library file.</param>
        /// <param name="moveOperations">Flags that indicate allowed operations for moving the document library file.</param>
        void MoveTo(string newUrl, MoveOperationType moveOperations);
    }
}
