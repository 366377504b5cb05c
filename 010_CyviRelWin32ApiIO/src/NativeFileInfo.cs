/*
 * Represents a file by its absolute path and a cached attribute snapshot. Reads of attributes,
 * times and length come from that snapshot, Refresh reloads it, and name, directory name and exact
 * name are computed on first use. Writes to attributes and last write time go to disk first and
 * then update the snapshot. Open maps a FileMode to an access level, opens a handle and wraps it
 * in a stream. MoveTo moves the file and resets every cached name before refreshing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using CyviRel.Win32Api.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace CyviRel.Win32Api.IO
{
    public sealed class NativeFileInfo : NativeFileSystemInfo
    {
        string name;
        string exactName;

        string directoryName;
        NativeDirectoryInfo directory;

        public override System.IO.FileAttributes Attributes
        {
            get
            {
                VerifyExistence();

                return attributeData.Attributes;
            }
            set
            {
                // Unlike the getter, the setter does no existence check. On failure, Win32 error
                // 87 is rethrown as UnauthorizedAccessException and any other code goes through
                // ErrorHandler. The snapshot changes only after success.
                var win32Attributes = (uint)value;

                if (!FileApi.SetFileAttributes(FileApiWrapper.PrependLongPathIdentifier(fullPath), win32Attributes))
                {
                    int error = Marshal.GetLastWin32Error();

                    if (error == 87)
                        throw new UnauthorizedAccessException();

                    throw ErrorHandler.GetWinIOError(error, fullPath);
                }

                attributeData.Attributes = value;
            }
        }

        public NativeDirectoryInfo Directory
        {
            get
            {
                // Built lazily from DirectoryName. Its constructor throws ArgumentException if
                // that path is an existing file.
                if (directory == null)
                    directory = new NativeDirectoryInfo(DirectoryName);
                return directory;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                VerifyExistence();
                return (this.attributeData.Attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly;
            }
            set
            {
                VerifyExistence();
                // The read-modify-write through Attributes keeps the other flags; for example,
                // Archive|ReadOnly set to false writes just Archive.
                System.IO.FileAttributes currentAttributes = this.Attributes;
                if (value)
                {
                    currentAttributes |= System.IO.FileAttributes.ReadOnly;
                }
                else
                {
                    currentAttributes &= ~System.IO.FileAttributes.ReadOnly;
                }
                this.Attributes = currentAttributes;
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
                if (value.Kind != System.DateTimeKind.Utc)
                    throw new System.ArgumentException();
                // The disk is written first and the snapshot updated only after the call returns.
                // Non-UTC kinds are rejected above.
                FileInformation.SetLastWriteTime(fullPath, FileApiWrapper.PathTargetType.File, value);
                attributeData.LastWriteTimeUtc = value;
            }
        }

        public override string Name
        {
            get
            {
                // Works whether or not the file exists. One GetFullPathName call fills both name
                // and directoryName, so reading either property first also caches the other.
                if (string.IsNullOrEmpty(name))
                {
                    string directoryNameWithBackslash;
                    FileApiWrapper.GetFullPathName(fullPath, out directoryNameWithBackslash, out name);
                    // Trailing separators are dropped from the directory part, except at a volume
                    // root such as C:\.
                    directoryName = NormalizeDirectoryFullName(directoryNameWithBackslash);
                }

                return name;
            }
        }
        public long Length
        {
            get
            {
                VerifyExistence();
                return attributeData.FileSize;
            }
        }
        public string DirectoryName
        {
            get
            {
                if (string.IsNullOrEmpty(directoryName))
                {
                    string directoryNameWithBackslash;
                    // Same call as in Name, so it also overwrites name with the resolved file
                    // part.
                    FileApiWrapper.GetFullPathName(fullPath, out directoryNameWithBackslash, out name);
                    directoryName = NormalizeDirectoryFullName(directoryNameWithBackslash);
                }
                return directoryName;
            }
        }

        public NativeFileInfo(string path)
            : base(path)
        {
            // A missing path is accepted with Exists false; a path that exists as a directory
            // throws ArgumentException.
            Refresh();

            if (Exists && (Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                throw new System.ArgumentException();
        }
        internal NativeFileInfo(NativeDirectoryInfo parentDirectory, FileApi.WIN32_FIND_DATA findData)
            : base(parentDirectory, findData)
        {
            // Exists is always true here because the base constructor sets it from the find data.
            if (Exists && (Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                throw new System.ArgumentException();

            // The caches are seeded from the entry and the enumerating directory, so reading them
            // needs no further system calls.
            name = findData.cFileName;
            exactName = name;
            directoryName = parentDirectory.FullName;
            directory = parentDirectory;
        }

        public NativeFileSecurity GetAccessControl()
        {
            // Opens a handle with the fixed numeric values shown plus FileShare.ReadWrite and
            // Normal, reads Access, Owner and Group, and disposes the handle on return.
            using (var handle = FileApiWrapper.GetFileHandle(fullPath,
                    0x0003,
                    0x00020000,
                    (uint)(System.IO.FileShare.ReadWrite),
                    (uint)(System.IO.FileAttributes.Normal)))
                return new NativeFileSecurity(handle, fullPath, System.Security.AccessControl.AccessControlSections.Access | System.Security.AccessControl.AccessControlSections.Owner | System.Security.AccessControl.AccessControlSections.Group);
        }
        public void SetAccessControl(NativeFileSecurity fileSecurity)
        {
            fileSecurity.Persist(FileApiWrapper.PrependLongPathIdentifier(fullPath));
        }

        public FileStream Open(FileMode mode)
        {
            FileAccess access;

            // Open reads; CreateNew, Create, Truncate and Append write; any other mode, such as
            // OpenOrCreate, gets ReadWrite.
            switch (mode)
            {
                case FileMode.Open:
                    access = FileAccess.Read;
                    break;
                case FileMode.CreateNew:
                case FileMode.Create:
                case FileMode.Truncate:
                case FileMode.Append:
                    access = FileAccess.Write;
                    break;
                default:
                    access = FileAccess.ReadWrite;
                    break;
            }

            // FileShare.Read lets other handles read, but not write, while this stream is open.
            var handle = FileApiWrapper.GetFileHandle(fullPath, mode, access, System.IO.FileShare.Read, System.IO.FileAttributes.Normal);
            try
            {
                return new FileApiWrapper.HandleFileStream(handle, access);
            }
            catch (Exception)
            {
                // If the stream constructor throws, the handle is closed before rethrowing. On
                // success the handle passes to the returned stream.
                if (!handle.IsClosed)
                    handle.Close();
                throw;
            }
        }

        public void MoveTo(string destFileName)
        {
            // The destination is resolved before the move so fullPath stays absolute.
            var newFullPath = FileApiWrapper.GetFullPathName(destFileName);
            FileApiWrapper.MoveFile(fullPath, newFullPath);
            fullPath = newFullPath;
            // Every cached name and directory is cleared so it is recomputed for the new location,
            // and Refresh then reloads the snapshot.
            name = null;
            exactName = null;
            directoryName = null;
            directory = null;
            Refresh();
        }

        public override void Refresh()
        {
            // Unlike the directory version, no separator is appended. Code 0 means found, a
            // not-found code marks the file absent and drops the snapshot, and any other code
            // throws.
            int errorCode = FileApiWrapper.TryGetFileAttributes(fullPath, out attributeData);
            if (errorCode == 0)
                Exists = true;
            else if (SystemErrorCodes.IsNotFound(errorCode))
            {
                Exists = false;
                attributeData = null;
            }
            else throw ErrorHandler.GetWinIOError(errorCode, fullPath);
        }

        [SecuritySafeCriticalAttribute()]
        public override void Delete()
        {
            try
            {
                // A Win32Exception is converted to an IO exception for the same native code, and
                // other exceptions pass through. Exists is not updated.
                FileApiWrapper.DeleteFile(fullPath);
            }
            catch (Win32Exception e)
            {
                throw ErrorHandler.GetWinIOError(e.NativeErrorCode, fullPath);
            }
        }

        public override System.DateTime GetChangeTimeUtc()
        {
            // The change time is read from disk on every call, with no existence check.
            return FileInformation.GetBasicInfoByPath(fullPath, FileApiWrapper.PathTargetType.File).ChangeTimeUtc;
        }

        public override string GetExactName()
        {
            if (exactName == null)
            {
                // The name is looked up once and cached until MoveTo clears it.
                FindData data = FileApiWrapper.FindFile(fullPath);
                exactName = data.FileName;
            }

            return exactName;
        }

        protected override void VerifyExistence()
        {
            // Checks only the cached flag and throws FileNotFoundException when the last Refresh
            // found nothing.
            if (!Exists)
                throw new FileNotFoundException();
        }
    }
}
