/*
 * Represents a directory by its absolute path and a cached attribute snapshot. Attribute, time and
 * name reads come from that snapshot once the cached Exists flag has been checked. Refresh reloads
 * the snapshot, and MoveTo moves the directory, clears the derived path caches and refreshes.
 * Parent, Root, Name and the exact name are computed on first use and then cached. The three
 * Enumerate methods each open a find handle over every entry in the directory, yield child objects
 * built straight from the find data, and close the handle in a finally block.
 */
using CyviRel.Win32Api.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace CyviRel.Win32Api.IO
{
    public sealed class NativeDirectoryInfo : NativeFileSystemInfo
    {
        /// <summary>
        /// The separator as a one-character string, which EndsWith uses to decide whether a
        /// separator must be appended.
        /// </summary>
        static readonly string DirectorySeparator = string.Format("{0}", Path.DirectorySeparatorChar);

        /// <summary>
        /// Lazily filled names. Null or empty means not yet computed, and Refresh clears name
        /// whenever the directory is found.
        /// </summary>
        string name;
        string exactName;

        /// <summary>
        /// parentDirectoryName is null until computed and empty once computed with no parent.
        /// parent and root hold the lazily created objects for those names.
        /// </summary>
        string parentDirectoryName;
        NativeDirectoryInfo parent;

        string rootDirectoryName;
        NativeDirectoryInfo root;

        private string ParentDirectoryName
        {
            get
            {
                // An empty string is cached as a real result meaning no parent, so Parent returns
                // null without repeating the lookup.
                if (parentDirectoryName == null)
                {
                    string directoryName;
                    string _;
                    // The trailing separator is trimmed first so the directory part resolved is
                    // that of the containing directory. A null directory part is stored as empty.
                    FileApiWrapper.GetFullPathName(fullPath.TrimEnd(Path.DirectorySeparatorChar), out directoryName, out _);
                    parentDirectoryName = directoryName == null ? "" : NormalizeDirectoryFullName(directoryName);
                }
                return parentDirectoryName;
            }
        }
        private string RootDirectoryName
        {
            get
            {
                // Tested with IsNullOrEmpty, so an empty result from the volume lookup is not kept
                // and is looked up again on the next read.
                if (string.IsNullOrEmpty(rootDirectoryName))
                {
                    rootDirectoryName = FileApiWrapper.GetVolumePathName(GetFullPathWithBackslash());
                }
                return rootDirectoryName;
            }
        }

        public override System.IO.FileAttributes Attributes
        {
            get
            {
                // The value comes from the snapshot taken by Refresh or the find data, not from
                // the disk.
                VerifyExistence();
                return attributeData.Attributes;
            }
            set
            {
                VerifyExistence();
                var win32Attributes = (uint)value;

                // The long-path prefix is added before the call. On failure the last Win32 error
                // becomes an IO exception and the cached value is left unchanged.
                if (!FileApi.SetFileAttributes(FileApiWrapper.PrependLongPathIdentifier(fullPath), win32Attributes))
                    throw ErrorHandler.GetWinIOError(Marshal.GetLastWin32Error(), fullPath);

                attributeData.Attributes = value;
            }
        }

        public override System.DateTime LastWriteTimeUtc
        {
            get
            {
                VerifyExistence();
                return attributeData.LastWriteTimeUtc;
            }
            set
            {
                VerifyExistence();
                // Only UTC values are accepted; Local or Unspecified kinds throw before anything
                // is written.
                if (value.Kind != System.DateTimeKind.Utc)
                    throw new System.ArgumentException();
                FileInformation.SetLastWriteTime(fullPath, FileApiWrapper.PathTargetType.Directory, value);
                // The cache is updated only after the write returns, so the getter shows the new
                // time without a Refresh.
                attributeData.LastWriteTimeUtc = value;
            }
        }

        public override string Name
        {
            get
            {
                // Reading the name requires the directory to exist, even when name was already
                // seeded from find data.
                VerifyExistence();
                if (string.IsNullOrEmpty(name))
                {
                    string _;
                    // The path is passed without its trailing separator so that the name part
                    // resolved is the directory's own last segment.
                    FileApiWrapper.GetFullPathName(GetFullPathWithoutBackslash(), out _, out name);
                }
                return name;
            }
        }
        public NativeDirectoryInfo Parent
        {
            get
            {
                if (string.IsNullOrEmpty(ParentDirectoryName))
                    return null;

                if (parent == null)
                    parent = new NativeDirectoryInfo(ParentDirectoryName);

                return parent;
            }
        }
        public NativeDirectoryInfo Root
        {
            get
            {
                // The root is built lazily from the volume path name. Constructing it refreshes
                // it, which touches the disk.
                if (root == null)
                    root = new NativeDirectoryInfo(RootDirectoryName);
                return root;
            }
        }

        public NativeDirectoryInfo(string path)
            : base(path)
        {
            // Refresh must fill Exists and the snapshot before the type check below reads
            // Attributes.
            Refresh();

            // A path naming an existing file is rejected. A missing path is allowed and yields an
            // object with Exists false.
            if (Exists && (Attributes & System.IO.FileAttributes.Directory) == 0)
                throw new System.ArgumentException();
        }

        internal NativeDirectoryInfo(NativeDirectoryInfo parentDirectory, FileApi.WIN32_FIND_DATA findData)
            : base(parentDirectory, findData)
        {
            // The base constructor has already set Exists to true and loaded attributes from
            // findData, so this check always runs.
            if (Exists && (Attributes & System.IO.FileAttributes.Directory) == 0)
                throw new System.ArgumentException();

            // Name, exact name and parent are seeded from the entry and the enumerating directory,
            // so reading them needs no further system calls.
            name = findData.cFileName;
            exactName = findData.cFileName;
            parentDirectoryName = parentDirectory.FullName;
            parent = parentDirectory;
        }

        public IEnumerable<NativeDirectoryInfo> EnumerateDirectories()
        {
            // As an iterator, nothing runs until enumeration starts. The handle is then opened on
            // the long-path form of the path plus a * wildcard, so a missing directory throws on
            // the first MoveNext rather than at this call.
            IntPtr findHandle = FileApi.FindFirstFileW(FileApiWrapper.PrependLongPathIdentifier(FileApiWrapper.CombinePath(GetFullPathWithBackslash(), "*")), out FileApi.WIN32_FIND_DATA findData);

            if (findHandle == FileApi.INVALID_HANDLE_VALUE)
                throw ErrorHandler.GetWinIOError(Marshal.GetLastWin32Error(), fullPath);

            try
            {
                do
                {
                    // Only directory entries other than . and .. are yielded. The loop ends as
                    // soon as FindNextFileW returns false, and finally closes the handle whether
                    // enumeration completes or the enumerator is disposed early.
                    if ((findData.dwFileAttributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory
                        && findData.cFileName != "."
                        && findData.cFileName != "..")
                        yield return new NativeDirectoryInfo(this, findData);
                } while (FileApi.FindNextFileW(findHandle, out findData));
            }
            finally
            {
                FileApi.FindClose(findHandle);
            }
        }
        public NativeDirectoryInfo[] GetDirectories()
        {
            // ToArray drains the iterator, so the find handle is closed before the array is
            // returned.
            return EnumerateDirectories().ToArray();
        }

        public IEnumerable<NativeFileInfo> EnumerateFiles()
        {
            var findHandle = FileApi.FindFirstFileW(FileApiWrapper.PrependLongPathIdentifier(FileApiWrapper.CombinePath(GetFullPathWithBackslash(), "*")), out FileApi.WIN32_FIND_DATA findData);

            if (findHandle == FileApi.INVALID_HANDLE_VALUE)
                throw ErrorHandler.GetWinIOError(Marshal.GetLastWin32Error(), fullPath);

            try
            {
                do
                {
                    // Every entry without the Directory attribute is yielded as a file. The . and
                    // .. entries carry that attribute, so they need no separate filter here.
                    if ((findData.dwFileAttributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
                        yield return new NativeFileInfo(this, findData);
                } while (FileApi.FindNextFileW(findHandle, out findData));
            }
            finally
            {
                FileApi.FindClose(findHandle);
            }
        }

        public IEnumerable<NativeFileSystemInfo> EnumerateFileSystemInfos()
        {
            var findHandle = FileApi.FindFirstFileW(FileApiWrapper.PrependLongPathIdentifier(FileApiWrapper.CombinePath(GetFullPathWithBackslash(), "*")), out FileApi.WIN32_FIND_DATA findData);

            if (findHandle == FileApi.INVALID_HANDLE_VALUE)
                throw ErrorHandler.GetWinIOError(Marshal.GetLastWin32Error(), fullPath);

            try
            {
                do
                {
                    // A single pass yields both kinds, using the same . and .. filter and the same
                    // handle cleanup as the other enumerators.
                    if ((findData.dwFileAttributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                    {
                        if (findData.cFileName != "." &&
                            findData.cFileName != "..")
                            yield return new NativeDirectoryInfo(this, findData);
                    }
                    else
                        yield return new NativeFileInfo(this, findData);
                } while (FileApi.FindNextFileW(findHandle, out findData));
            }
            finally
            {
                FileApi.FindClose(findHandle);
            }

        }

        public NativeFileInfo[] GetFiles()
        {
            return EnumerateFiles().ToArray();
        }

        public NativeDirectorySecurity GetAccessControl()
        {
            // Opens a handle with the fixed numeric arguments shown, reads the Access, Owner and
            // Group sections into the security object, and disposes the handle on return.
            using (SafeFileHandle handle = FileApiWrapper.GetFileHandle(fullPath, 0x0003, 0x00020000, 0x03, 0x02000000 | 0x00000010))
                return new NativeDirectorySecurity(handle, fullPath, System.Security.AccessControl.AccessControlSections.Access | System.Security.AccessControl.AccessControlSections.Owner | System.Security.AccessControl.AccessControlSections.Group);
        }

        [SecuritySafeCriticalAttribute()]
        public override void Delete()
        {
            // Exists and the snapshot are not updated here; call Refresh to observe the removal.
            FileApiWrapper.DeleteDirectory(fullPath);
        }

        public void MoveTo(string destDirName)
        {
            // The destination is resolved before the move so fullPath keeps holding a full path.
            var newFullPath = FileApiWrapper.GetFullPathName(destDirName);
            FileApiWrapper.MoveFile(fullPath, newFullPath);
            fullPath = newFullPath;
            // The path-derived caches are cleared so Parent, Root and GetExactName recompute for
            // the new location. Refresh then clears name if the new path exists.
            exactName = parentDirectoryName = rootDirectoryName = null;
            parent = root = null;
            Refresh();
        }

        public override void Refresh()
        {
            // The path is queried with a trailing separator. Code 0 means found, a not-found code
            // marks the directory absent and drops the snapshot, and any other code throws.
            int errorCode = FileApiWrapper.TryGetFileAttributes(GetFullPathWithBackslash(), out attributeData);
            if (errorCode == 0)
            {
                Exists = true;
                name = null;
            }
            else if (SystemErrorCodes.IsNotFound(errorCode))
            {
                Exists = false;
                attributeData = null;
            }
            else throw ErrorHandler.GetWinIOError(errorCode, fullPath);
        }

        public override System.DateTime GetChangeTimeUtc()
        {
            // The change time is read from disk on every call, with no existence check.
            return FileInformation.GetBasicInfoByPath(fullPath, FileApiWrapper.PathTargetType.Directory).ChangeTimeUtc;
        }

        public override string GetExactName()
        {
            if (exactName == null)
            {
                // The name is looked up once using the path without its trailing separator, then
                // cached until MoveTo clears it.
                FindData data = FileApiWrapper.FindFile(GetFullPathWithoutBackslash());
                exactName = data.FileName;
            }

            return exactName;
        }

        private string GetFullPathWithBackslash()
        {
            // A separator is appended only when missing, e.g. C:\Dir becomes C:\Dir\ while C:\Dir\
            // is returned unchanged.
            return fullPath.EndsWith(DirectorySeparator) ? fullPath : fullPath + Path.DirectorySeparatorChar;
        }
        private string GetFullPathWithoutBackslash()
        {
            // TrimEnd removes every trailing separator, so C:\Dir\ becomes C:\Dir and C:\ becomes
            // C:.
            return fullPath.TrimEnd(Path.DirectorySeparatorChar);
        }
        protected override void VerifyExistence()
        {
            // Checks only the cached flag set by Refresh or the find data, without looking at the
            // disk.
            if (!Exists)
                throw new System.IO.DirectoryNotFoundException();
        }
    }
}
