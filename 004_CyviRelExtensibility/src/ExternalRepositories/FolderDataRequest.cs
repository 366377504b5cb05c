using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Requested information about a folder.
    /// </summary>
    [Serializable]
    public class FolderDataRequest
    {
        /// <summary>
        /// Request for information related to the folder (optional).
        /// </summary>
        public FolderInfoRequest FolderInfo { get; } = new FolderInfoRequest();

        /// <summary>
        /// Request for information related to permissions of the folder (optional).
        /// </summary>
        public FolderPermissionsRequest Permissions { get; } = new FolderPermissionsRequest();

        /// <summary>
        /// Request for information related to the folder's matching M-Files object (optional).
        /// </summary>
        public FolderObjectDataRequest ObjectData { get; } = new FolderObjectDataRequest();

        /// <summary>
        /// Only the framework creates this; each sub-request exists from the start.
        /// </summary>
        protected internal FolderDataRequest()
        {
        }
    }
}
