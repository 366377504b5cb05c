using System;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace CyviRel.Win32Api.IO
{
    /// <summary>
    /// Path and file operations the wrappers build on, answered through System.IO (which handles
    /// long paths itself); the long path prefix is used only where Windows needs it.
    /// </summary>
    public static class FileApiWrapper
    {
        const string LongPathPrefix = @"\\?\";

        public enum PathTargetType
        {
            File,
            Directory
        }

        static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        static bool IsMono => Type.GetType("Mono.Runtime") != null;

        public static string GetFullPathName(string path)
        {
            return MatchCase(Path.GetFullPath(path));
        }

        /// <summary>
        /// Off Windows, gives each part of the full path the letter case of the existing entry it
        /// names without regard to case, as the Windows file system finds it; parts that name no
        /// entry stay as given.
        /// </summary>
        static string MatchCase(string fullPath)
        {
            if (IsWindows)
                return fullPath;
            var matched = Path.GetPathRoot(fullPath);
            foreach (var part in fullPath.Substring(matched.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = Path.Combine(matched, part);
                if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(matched))
                    next = Directory.EnumerateFileSystemEntries(matched).FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase)) ?? next;
                matched = next;
            }
            return fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !matched.EndsWith(Path.DirectorySeparatorChar.ToString()) ? matched + Path.DirectorySeparatorChar : matched;
        }

        /// <summary>
        /// Splits the full path into its folder, with a trailing separator, and its last part; the
        /// folder is null for a root.
        /// </summary>
        public static string GetFullPathName(string path, out string directoryNameWithBackslash, out string fileName)
        {
            if (string.IsNullOrEmpty(path))
            {
                directoryNameWithBackslash = null;
                fileName = "";
                return path;
            }

            var fullPath = MatchCase(Path.GetFullPath(path));
            fileName = Path.GetFileName(fullPath);
            directoryNameWithBackslash = Path.GetDirectoryName(fullPath) == null ? null : fullPath.Substring(0, fullPath.Length - fileName.Length);
            return fullPath;
        }

        public static string PrependLongPathIdentifier(string path)
        {
            if (!IsWindows || path.StartsWith(LongPathPrefix))
                return path;
            return path.StartsWith(@"\\") ? LongPathPrefix + @"UNC\" + path.Substring(2) : LongPathPrefix + path;
        }

        public static string CombinePath(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public static string GetVolumePathName(string path)
        {
            return Path.GetPathRoot(Path.GetFullPath(path));
        }

        /// <summary>
        /// Returns 0 and the data when the file or folder exists, else the system error code.
        /// </summary>
        public static int TryGetFileAttributes(string path, out FileAttributeData attributeData)
        {
            FileSystemInfo entry = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path.TrimEnd(Path.DirectorySeparatorChar));
            if (!entry.Exists)
            {
                attributeData = null;
                return Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path.TrimEnd(Path.DirectorySeparatorChar)))) ? SystemErrorCodes.ERROR_FILE_NOT_FOUND : SystemErrorCodes.ERROR_PATH_NOT_FOUND;
            }

            attributeData = new FileAttributeData(FileApi.ToFindData(entry, entry.Name));
            return 0;
        }

        public static int TryFindFile(string path, out FindData data)
        {
            FileAttributeData attributeData;
            int errorCode = TryGetFileAttributes(path, out attributeData);
            if (errorCode != 0)
            {
                data = null;
                return errorCode;
            }

            var fullPath = Path.GetFullPath(path.TrimEnd(Path.DirectorySeparatorChar));
            var entry = Directory.Exists(fullPath) ? (FileSystemInfo)new DirectoryInfo(fullPath) : new FileInfo(fullPath);
            data = new FindData(FileApi.ToFindData(entry, entry.Name));
            return 0;
        }

        public static FindData FindFile(string path)
        {
            FindData data;
            int errorCode = TryFindFile(path, out data);
            if (errorCode != 0)
                throw ErrorHandler.GetWinIOError(errorCode, path);
            return data;
        }

        public static void MoveFile(string sourcePath, string destinationPath)
        {
            if (Directory.Exists(sourcePath))
                Directory.Move(sourcePath, destinationPath);
            else
                File.Move(sourcePath, destinationPath);
        }

        public static void DeleteFile(string path)
        {
            if (!File.Exists(path))
                throw ErrorHandler.GetWinIOError(SystemErrorCodes.ERROR_FILE_NOT_FOUND, path);
            File.Delete(path);
        }

        /// <summary>
        /// Removes an empty folder.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            Directory.Delete(path, false);
        }

        public static void CopyFile(string sourcePath, string destinationPath, bool failIfExists)
        {
            File.Copy(sourcePath, destinationPath, !failIfExists);
        }

        public static SafeFileHandle GetFileHandle(string path, FileMode mode, FileAccess access, FileShare share, FileAttributes attributes)
        {
            var stream = new FileStream(path, mode, access, share);

            // The caller owns the handle from here on; the stream must not close it. Mono's
            // stream handle does not own its descriptor, so there the caller gets one that does.
            GC.SuppressFinalize(stream);
            return IsMono ? new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true) : stream.SafeFileHandle;
        }

        /// <summary>
        /// A stream over a handle from GetFileHandle that closes the handle when it is closed, as a
        /// stream over a handle does on .NET (Mono's leaves the handle open).
        /// </summary>
        public sealed class HandleFileStream : FileStream
        {
            readonly SafeFileHandle handle;

            public HandleFileStream(SafeFileHandle handle, FileAccess access) : base(handle, access)
            {
                this.handle = handle;
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                if (disposing)
                    handle.Dispose();
            }
        }

        /// <summary>
        /// Opens an existing file or folder to read its security (creation disposition 3 is "open
        /// existing"). Folders cannot be opened as streams here, so they get no handle.
        /// </summary>
        public static SafeFileHandle GetFileHandle(string path, uint creationDisposition, uint desiredAccess, uint shareMode, uint flagsAndAttributes)
        {
            if (Directory.Exists(path))
                return new SafeFileHandle(IntPtr.Zero, false);
            if (!File.Exists(path))
                throw ErrorHandler.GetWinIOError(SystemErrorCodes.ERROR_FILE_NOT_FOUND, path);
            return GetFileHandle(path, (FileMode)creationDisposition, FileAccess.Read, (FileShare)shareMode, FileAttributes.Normal);
        }
    }
}
