using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace CyviRel.Win32Api.IO
{
    /// <summary>
    /// The kernel32 file calls. On Windows they go to kernel32; elsewhere kernel32 is absent, so
    /// the same calls are answered from System.IO (a find handle then walks a folder listing that
    /// starts with "." and "..", as on Windows).
    /// </summary>
    internal static class FileApi
    {
        /// <summary>
        /// Emulated handles count up from 1, so they never equal this value.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            /// <summary>
            /// 260 characters for the long name and 14 for the short one, as in the Win32
            /// structure, so the layout matches what kernel32 fills in.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr FindFirstFileWNative(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", EntryPoint = "FindNextFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool FindNextFileWNative(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
        static extern bool FindCloseNative(IntPtr hFindFile);

        [DllImport("kernel32.dll", EntryPoint = "SetFileAttributesW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetFileAttributesNative(string lpFileName, uint dwFileAttributes);

        /// <summary>
        /// Only Windows NT-family systems report Win32NT; on any other platform the calls are
        /// emulated.
        /// </summary>
        static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Maps each emulated handle to its listing. The lock on this map also guards the counter.
        /// </summary>
        static readonly Dictionary<IntPtr, IEnumerator<WIN32_FIND_DATA>> findHandles = new Dictionary<IntPtr, IEnumerator<WIN32_FIND_DATA>>();
        static long lastFindHandle;

        public static IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATA lpFindFileData)
        {
            if (IsWindows)
                return FindFirstFileWNative(lpFileName, out lpFindFileData);

            var directory = Path.GetDirectoryName(lpFileName);
            // A missing directory throws DirectoryNotFoundException.
            if (!Directory.Exists(directory))
                throw ErrorHandler.GetWinIOError(SystemErrorCodes.ERROR_PATH_NOT_FOUND, directory);

            var entries = FindEntries(directory, Path.GetFileName(lpFileName)).GetEnumerator();
            // Always succeeds, since the listing starts with ".", which is therefore the first
            // entry returned.
            entries.MoveNext();
            lpFindFileData = entries.Current;
            lock (findHandles)
            {
                // Incremented inside the lock so concurrent calls get distinct handles.
                var handle = new IntPtr(++lastFindHandle);
                findHandles.Add(handle, entries);
                return handle;
            }
        }

        public static bool FindNextFileW(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData)
        {
            if (IsWindows)
                return FindNextFileWNative(hFindFile, out lpFindFileData);

            IEnumerator<WIN32_FIND_DATA> entries;
            lock (findHandles)
                entries = findHandles[hFindFile];
            var found = entries.MoveNext();
            // At the end of the listing the data is cleared and false is returned.
            lpFindFileData = found ? entries.Current : default(WIN32_FIND_DATA);
            return found;
        }

        public static bool FindClose(IntPtr hFindFile)
        {
            if (IsWindows)
                return FindCloseNative(hFindFile);

            lock (findHandles)
                return findHandles.Remove(hFindFile);
        }

        public static bool SetFileAttributes(string lpFileName, uint dwFileAttributes)
        {
            if (IsWindows)
                return SetFileAttributesNative(lpFileName, dwFileAttributes);

            // Failures throw instead of returning false, so the emulation returns only true.
            File.SetAttributes(lpFileName, (FileAttributes)dwFileAttributes);
            return true;
        }

        static IEnumerable<WIN32_FIND_DATA> FindEntries(string directory, string searchPattern)
        {
            // Both "." and ".." describe the searched directory itself, not its parent.
            yield return ToFindData(new DirectoryInfo(directory), ".");
            yield return ToFindData(new DirectoryInfo(directory), "..");
            // Lazy: each FindNextFileW call reads the next entry from disk.
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos(searchPattern))
                yield return ToFindData(entry, entry.Name);
        }

        internal static WIN32_FIND_DATA ToFindData(FileSystemInfo entry, string name)
        {
            // Directories report size 0.
            var length = entry is FileInfo ? ((FileInfo)entry).Length : 0;
            return new WIN32_FIND_DATA
            {
                dwFileAttributes = entry.Attributes,
                ftCreationTime = ToFileTime(entry.CreationTimeUtc),
                ftLastAccessTime = ToFileTime(entry.LastAccessTimeUtc),
                ftLastWriteTime = ToFileTime(entry.LastWriteTimeUtc),
                nFileSizeHigh = (uint)(length >> 32),
                nFileSizeLow = (uint)(length & 0xFFFFFFFF),
                cFileName = name
            };
        }

        static FILETIME ToFileTime(DateTime utc)
        {
            // 100-nanosecond ticks since 1601 UTC, split into halves. The int casts keep the bit
            // patterns.
            var fileTime = utc.ToFileTimeUtc();
            return new FILETIME { dwHighDateTime = (int)(fileTime >> 32), dwLowDateTime = (int)(fileTime & 0xFFFFFFFF) };
        }
    }
}
