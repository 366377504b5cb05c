using System;
using System.Runtime.Serialization;
using CyviRel.Common.Types.Attributes;

namespace CyviRel.Common.Types
{
    /// <summary>
    /// Provides some information about an object's file
    /// </summary>
    [DataContract]
    [NativeType("CMF_File")]
    public class ObjectFile
    {
        public ObjectFile()
        {
        }

        /// <summary>
        /// The file name is split at its last dot. For "report.v2.docx" this gives title
        /// "report.v2" and extension "docx". fileName must not be null.
        /// </summary>
        public ObjectFile(string fileName, FileVer fileVersion, long logicalSize, FileSizePrecision sizePrecision, DateTime createdUtc, DateTime lastWriteUtc, DateTime changeTimeUtc, DateTime lastAccessedAtUtc, bool contentIsVolatile)
        {
            string fileWithoutExtension = string.Empty;
            string extension = string.Empty;
            this.GetFileNameAndExtension(fileName, out fileWithoutExtension, out extension);

            this.FileVersion = fileVersion;
            this.Title = fileWithoutExtension;
            this.Extension = extension;
            // The leading dot is removed only when something follows it. An extension that is just
            // "." would stay as it is, although the splitter never produces one.
            if (this.Extension.Length > 1)
            {
                // Removes first character which is '.'
                this.Extension = this.Extension.Substring(1);
            }
            this.Size = logicalSize;
            this.CreationTime = createdUtc;
            this.LastWriteTime = lastWriteUtc;
            this.ChangeTime = changeTimeUtc;
            this.LastAccessTime = lastAccessedAtUtc;
            this.SizePrecision = sizePrecision;
            this.ContentIsVolatile = contentIsVolatile;
        }

        /// <summary>
        /// Scans backwards for the last dot. When there is no dot, or the dot is the last
        /// character, the whole name becomes the title and the extension is empty. So "notes."
        /// gives title "notes." and no extension, and ".gitignore" gives an empty title and
        /// ".gitignore" as the extension.
        /// </summary>
        private void GetFileNameAndExtension(string originalFileName, out string fileNameWithoutExtension, out string extension)
        {
            int i = originalFileName.Length - 1;
            for (; i >= 0; --i)
            {
                if (originalFileName[i] == '.')
                {
                    break;
                }
            }

            string fileWithoutExtension = originalFileName;
            string exten = string.Empty;
            if (i >= 0 && i != fileWithoutExtension.Length - 1)
            {
                fileWithoutExtension = originalFileName.Substring(0, i);
                exten = originalFileName.Substring(i);
            }

            fileNameWithoutExtension = fileWithoutExtension;
            extension = exten;
        }

        /// <summary>
        /// Class of the FileVer, defines whether
        /// the file is external file or an CyviRel file
        /// </summary>
        [DataMember(Name = "fileVer")]
        [NativeMember(Name = "FileVer")]
        public FileVer FileVersion { get; set; } = new FileVer();

        /// <summary>
        /// Title of the file.
        /// </summary>
        [DataMember(Name = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Extension of the file (without '.')
        /// </summary>
        [DataMember(Name = "extension")]
        public string Extension { get; set; }

        /// <summary>
        /// Size, in bytes.
        /// </summary>
        [DataMember(Name = "size")]
        [NativeMember(FieldName = "liLogicalSize")]
        public long Size { get; set; }

        /// <summary>
        /// Precision of the size. The size might only be approximate, and this field shows the
        /// exact or at least a specific amount of digits precision.
        /// </summary>
        [DataMember(Name = "sizePrecision")]
        [NativeMember(FieldName = "efspSizePrecision")]
        public FileSizePrecision SizePrecision { get; set; }

        /// <summary>
        /// Converted creation time. If the file was created on a filesystem with a different timezone than this computer, the timezone conversion might fail, throwing InvalidTimeZoneException
        /// </summary>
        [DataMember(Name = "createdAtUtc")]
        [NativeMember(Type = "FILETIME")] // CreationTimeLo, HiField
        public System.DateTime CreationTime { get; set; }

        /// <summary>
        /// Converted last access. If the file was created on a filesystem with a different timezone than this computer, the timezone conversion might fail, throwing InvalidTimeZoneException
        /// </summary>
        [DataMember(Name = "lastAccessedAtUtc")]
        [NativeMember(Type = "FILETIME")] // LastAccessLo, HiField
        public System.DateTime LastAccessTime { get; set; }

        /// <summary>
        /// Converted last write. If the file was created on a filesystem with a different timezone than this computer, the timezone conversion might fail, throwing InvalidTimeZoneException
        /// </summary>
        [DataMember(Name = "lastWrittenAtUtc")]
        [NativeMember(Type = "FILETIME")] // LastWriteLo, HiField
        public System.DateTime LastWriteTime { get; set; }

        /// <summary>
        /// Converted change time. If the file was created on a filesystem with a different timezone than this computer, the timezone conversion might fail, throwing InvalidTimeZoneException
        /// </summary>
        [DataMember(Name = "changedAtUtc")]
        [NativeMember(Type = "FILETIME")] // ChangeTimeLo, HiField
        public System.DateTime ChangeTime { get; set; }

        /// <summary>
        /// GUID of the file.
        /// </summary>
        [DataMember(Name = "fileGuid")]
        [NativeMember(Name = "File")]
        public Guid FileGuid { get; set; }

        /// <summary>
        /// MD5 checksum of the file
        /// </summary>
        [DataMember(Name = "checksumMD5")]
        public string ChecksumMD5 { get; set; }

        /// <summary>
        /// Set true, if the content of this file is volatile, so that it must not be checked for changes.
        /// This is useful for files that do not change but yield checksum values.
        /// For example, modified word documents do not yield the same checksum, even if no changes were
        /// made.
        /// </summary>
        [DataMember(Name = "contentIsVolatile")]
        [NativeMember(Name = "VolatileContent")]
        public bool ContentIsVolatile { get; set; }
    }
}
