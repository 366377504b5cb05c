using System;
using System.IO;

namespace CyviRel.Win32Api.IO
{
    /// <summary>
    /// Basic time information of a file or folder.
    /// </summary>
    public static class FileInformation
    {
        public class BasicInfo
        {
            public DateTime CreationTimeUtc { get; set; }
            public DateTime LastAccessTimeUtc { get; set; }
            public DateTime LastWriteTimeUtc { get; set; }

            /// <summary>
            /// Last change of the content or the entry itself. System.IO tells no separate change
            /// time, so the later of the write and creation times stands for it.
            /// </summary>
            public DateTime ChangeTimeUtc { get; set; }
        }

        public static BasicInfo GetBasicInfoByPath(string path, FileApiWrapper.PathTargetType targetType)
        {
            FileSystemInfo entry = targetType == FileApiWrapper.PathTargetType.Directory ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            if (!entry.Exists)
                throw ErrorHandler.GetWinIOError(SystemErrorCodes.ERROR_FILE_NOT_FOUND, path);

            return new BasicInfo
            {
                CreationTimeUtc = entry.CreationTimeUtc,
                LastAccessTimeUtc = entry.LastAccessTimeUtc,
                LastWriteTimeUtc = entry.LastWriteTimeUtc,
                ChangeTimeUtc = entry.LastWriteTimeUtc > entry.CreationTimeUtc ? entry.LastWriteTimeUtc : entry.CreationTimeUtc
            };
        }

        public static void SetLastWriteTime(string path, FileApiWrapper.PathTargetType targetType, DateTime lastWriteTimeUtc)
        {
            if (targetType == FileApiWrapper.PathTargetType.Directory)
                Directory.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
            else
                File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }
    }
}
