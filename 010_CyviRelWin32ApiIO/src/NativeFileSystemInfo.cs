/*
 * Base for the file and directory types, holding the absolute path, the attribute snapshot and the
 * Exists flag that subclasses read and refresh. An object is built from a path, which is only
 * resolved here and left to the subclass constructor to Refresh. It can also be built from a
 * parent directory's find entry, which fills the snapshot and marks the entry present without
 * touching the disk. Subclasses supply names, attribute writes and the existence check that guards
 * the cached time properties.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CyviRel.Win32Api.IO
{
    public abstract class NativeFileSystemInfo : IDisposable
    {
        /// <summary>
        /// Null when the last Refresh did not find the path; guarded reads call VerifyExistence
        /// first.
        /// </summary>
        protected FileAttributeData attributeData;
        protected string fullPath;

        protected string originalName;
        private bool disposedValue;

        protected SafeHandle Handle { get; set; }

        /// <summary>
        /// The value comes from the snapshot, so changes made on disk need a Refresh to appear.
        /// </summary>
        public System.DateTime CreationTimeUtc
        {
            get
            {
                VerifyExistence();
                return attributeData.CreationTimeUtc;
            }
        }
        public abstract System.IO.FileAttributes Attributes { get; set; }
        public bool Exists { get; protected set; }
        public string Extension
        {
            get
            {
                // For a directory this throws when the directory is missing, because its Name
                // checks existence first.
                return System.IO.Path.GetExtension(this.Name);
            }
        }

        public System.DateTime LastAccessTimeUtc
        {
            get
            {
                VerifyExistence();
                return attributeData.LastAccessTimeUtc;
            }
        }
        public abstract System.DateTime LastWriteTimeUtc { get; set; }
        public string FullName
        {
            get
            {
                return this.fullPath;
            }
        }
        public abstract string Name { get; }

        protected NativeFileSystemInfo(string originalName)
        {
            this.originalName = originalName;
            // Only resolves the path; Exists and attributeData stay unset until the subclass calls
            // Refresh.
            fullPath = FileApiWrapper.GetFullPathName(originalName);
        }
        internal NativeFileSystemInfo(NativeDirectoryInfo parentDirectory, FileApi.WIN32_FIND_DATA findData)
        {
            // The parent's full name is joined with the entry name, so the result is already
            // absolute and needs no resolution.
            originalName = FileApiWrapper.CombinePath(parentDirectory.FullName, findData.cFileName);
            fullPath = originalName;
            attributeData = new FileAttributeData(findData);
            Exists = true;
        }

        public abstract void Delete();
        public abstract System.DateTime GetChangeTimeUtc();
        public abstract string GetExactName();
        public abstract void Refresh();
        protected abstract void VerifyExistence();

        protected static string NormalizeDirectoryFullName(string directoryNameWithBackslash)
        {
            // Walks back over trailing / or \ characters and cuts them off, unless the last
            // remaining character is at index 0 or is the volume separator. So C:\Dir\ becomes
            // C:\Dir, while C:\ and \ come back unchanged.
            int searchStartIndex = directoryNameWithBackslash.Length - 1;
            for (; searchStartIndex >= 0; searchStartIndex--)
            {
                var c = directoryNameWithBackslash[searchStartIndex];
                if (c != Path.AltDirectorySeparatorChar && c != Path.DirectorySeparatorChar)
                    break;
            }

            return searchStartIndex > 0 && directoryNameWithBackslash[searchStartIndex] != Path.VolumeSeparatorChar ? 
                directoryNameWithBackslash.Substring(0, searchStartIndex + 1) : 
                directoryNameWithBackslash;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs once. The Handle is disposed only when disposing is true, and later calls do
            // nothing.
            if (!disposedValue)
            {
                if (disposing)
                    if (Handle != null)
                        Handle.Dispose();

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
