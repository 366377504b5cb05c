using System;

namespace Mfiles.SharePoint.Connector.Core.Adaptors.SharePoint
{
    /// <summary>
    /// The values are distinct bits, so they can be combined with bitwise OR.
    /// </summary>
    [Flags]
    public enum MoveOperationType
    {
        /// <summary>
        /// No flags set means no extra move permissions.
        /// </summary>
        None = 0,
        /// <summary>
        /// User can move a file to replace an existing file that has the same URL.
        /// </summary>
        Overwrite = 1,
        /// <summary>
        /// User can move a webpage or a file and not fix links that point to it.
        /// </summary>
        AllowBrokenThickets = 8,
        /// <summary>
        /// User can move a file without pending the change for content approval.
        /// </summary>
        BypassApprovePermission = 64,
    }
}
