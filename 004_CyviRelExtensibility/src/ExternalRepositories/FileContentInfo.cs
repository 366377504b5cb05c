using System;
using System.IO;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// File content information including file as stream.
    /// </summary>
    [Serializable]
    public class FileContentInfo
    {
        /// <summary>
        /// Identity of the file/file version that is represented by this information.
        /// </summary>
        public FileVersionIdentity FileVersionIdentity { get; set; }

        /// <summary>
        /// Information (path and version) about the object containing this file version.
        /// </summary>
        public ObjectVersionInfo ObjectVersion { get; set; }

        /// <summary>
        /// Size in bytes.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// The file's content as a stream.
        /// </summary>
        public Stream Content { get; set; }

        /// <summary>
        /// Whether <see cref="Content"/> supports seeking.
        /// </summary>
        public bool CanSeek { get; set; }
    }
}
