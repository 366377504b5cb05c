using System;
using System.IO;

namespace CyviRel.Win32Api.IO
{
    /// <summary>
    /// What a find call tells about one entry: its name as stored on disk and its attributes.
    /// </summary>
    public class FindData
    {
        public string FileName { get; }
        public FileAttributes Attributes { get; }

        internal FindData(FileApi.WIN32_FIND_DATA findData)
        {
            FileName = findData.cFileName;
            Attributes = findData.dwFileAttributes;
        }
    }

    /// <summary>
    /// Cached attributes, times and size of a file or folder.
    /// </summary>
    public class FileAttributeData
    {
        public FileAttributes Attributes { get; set; }
        public DateTime CreationTimeUtc { get; set; }
        public DateTime LastAccessTimeUtc { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public long FileSize { get; set; }

        internal FileAttributeData(FileApi.WIN32_FIND_DATA findData)
        {
            Attributes = findData.dwFileAttributes;
            CreationTimeUtc = FromFileTime(findData.ftCreationTime);
            LastAccessTimeUtc = FromFileTime(findData.ftLastAccessTime);
            LastWriteTimeUtc = FromFileTime(findData.ftLastWriteTime);
            FileSize = ((long)findData.nFileSizeHigh << 32) | findData.nFileSizeLow;
        }

        static DateTime FromFileTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            return DateTime.FromFileTimeUtc(((long)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime);
        }
    }
}
