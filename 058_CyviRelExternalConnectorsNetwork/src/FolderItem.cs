using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Security.AccessControl;

using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Extensibility.ExternalRepositories.Exceptions;
using CyviRel.ExternalConnectors.NetworkFolderConnector.Configuration;
using CyviRel.Win32Api.IO;
using CyviRel.Win32Api.Security.AccessControl;

namespace CyviRel.ExternalConnectors.NetworkFolderConnector
{
	/// <summary>
	/// Represents an folderItem in the external repository.
	/// </summary>
	public class FolderItem
	{
        /// <summary>
        /// Gets the folder item specified with the provided ID using the protected folder as its source.
        /// </summary>
        /// <param name="configuration">Connector configuration.</param>
        /// <param name="locationSettings">Information about the locations of the protected folder.</param>
        /// <param name="filePathValidator">Validates that file paths target files and folders in allowed locations and with allowed names.</param>
        /// <param name="providedId">String that uniquely identifies the target folderItem.</param>
        /// <returns>The specified folder folderItem.</returns>
        /// <exception cref="InvalidOperationException">Thrown in case the provided ID has no path in a multi-location setup.</exception>
        /// <exception cref="NotFoundException">Thrown if the provided ID or its location is not recognized.</exception>
        public static FolderItem GetFolderItem
        (
            CyviRel.Extensibility.Framework.ExternalRepositories.RepositoryConnectorConfiguration<ConfigurationRoot> configuration,
            LocationSettings locationSettings,
            FilePathValidator filePathValidator,
            string providedId
        )
        {
            // An ID is "F:" plus a path for a file, "D:" plus a path for a folder, or empty for
            // the root folder. Any other form is reported as not found.
            ItemType type;
            int prefixLength = 0;
            if (providedId.StartsWith("F:"))
            {
                type = ItemType.File;
                prefixLength = 2;
            }
            else if (providedId.StartsWith(RootFolderId))
            {
                type = ItemType.Folder;
                prefixLength = 2;
            }
            else if (string.IsNullOrEmpty(providedId))
            {
                type = ItemType.Folder;
            }
            else
            {
                throw new NotFoundException();
            }
            // Strips the two-character type prefix. An empty ID keeps a prefix length of zero, so
            // "" stays "".
            string pathWithoutPrefix = providedId.Substring(prefixLength);

            string path;
            // In multi-location mode the first path segment names the location by its identity, so
            // the root itself has no path and cannot be resolved from an empty ID.
            if (locationSettings.LocationMode == LocationMode.Multiple)
            {
                if (string.IsNullOrEmpty(pathWithoutPrefix))
                    throw new InvalidOperationException();

                // Split always returns at least one element, even for an empty string, so the
                // check below only guards against an empty array.
                string[] parts = pathWithoutPrefix.Split(CanonicalPathSeparator);
                if (!parts.Any())
                    throw new ArgumentException(nameof(providedId));

                LocationInfo location = locationSettings.FindLocationByIdentity(parts.First());
                if (location == null)
                    throw new NotFoundException();

                // With "D:loc\a\b", "loc" selects the location and "a\b" is combined with that
                // location's path.
                string subPath = string.Join(Path.DirectorySeparatorChar.ToString(), parts.Skip(1).ToArray());
                path = Path.Combine(location.Path, subPath);
            }
            else
            {
                // Single mode appends the ID path to the one configured location with a separator.
                // An empty path gives the location root itself.
                path = locationSettings.LocationSingle.Path;
                if (pathWithoutPrefix.Length > 0)
                    path += Path.DirectorySeparatorChar + pathWithoutPrefix.Replace(CanonicalPathSeparator, Path.DirectorySeparatorChar);
            }

            // Validation sees both the ID path and the resolved absolute path, and it runs before
            // any file system object is built from the path.
            filePathValidator.ValidateIdentityAndPathForExistingItem(type, pathWithoutPrefix, path);

            // A file ID must end in a name part, and that name is checked on its own against the
            // allowed file names.
            if (type == ItemType.File)
            {
                // We can only validate name if it contains at least a name part.
                string name = System.IO.Path.GetFileName(pathWithoutPrefix);
                filePathValidator.EnsureAllowedFileName(name);
            }
                
            // Restore the original name for items that end with "{20}"
            if (path.EndsWith("{20}"))
            {
                var fileNameEncoder = new FileNameEncoder(true);
                path = fileNameEncoder.ToDisplayName(path);
            }

            return new FolderItem(type, GetFileSystemInfo(type, path), configuration.CustomConfiguration, locationSettings);
        }
        #region Implementation
        NativeFileSystemInfo FileSystemInfo { get; set; }

        internal ItemType Type { get; private set; }

        /// <summary>
        /// Gets a boolean value indicating if the file exists in the external repository at the moment.
        /// </summary>
        internal bool Exists => this.FileSystemInfo.Exists;

        /// <summary>
        /// Gets the exact name of the folderItem as it appears in the protected folder.
        /// </summary>
        /// <returns>Name of the folderItem.</returns>
        internal string GetExactName() => this.FileSystemInfo.GetExactName();

        /// <summary>
        /// Gets a timestamp of when the folderItem was created.
        /// </summary>
        internal DateTime CreationTimeUtc => FileSystemInfo.CreationTimeUtc;

        /// <summary>
        /// Gets a timestamp of when the folderItem was last modified.
        /// </summary>
        internal DateTime LastModifiedTimeUtc => FileSystemInfo.LastWriteTimeUtc;

        /// <summary>
        /// Gets the full path of the protected folderItem in the external repository.
        /// </summary>
        public string FullPath => FileSystemInfo.FullName.ToLowerInvariant();

        /// <summary>
        /// Gets the connector configuration.
        /// </summary>
        ConfigurationRoot Configuration { get; set; }
        /// <summary>
        /// Gets the location settings of the connector.
        /// </summary>
        public LocationSettings LocationSettings { get; }


        /// <summary>
        /// MinValue marks the value as not yet computed, so it is read from the file system at most
        /// once per instance.
        /// </summary>
        private DateTime lastChangeTimeForIndexingUtc = DateTime.MinValue;

        /// <summary>
        /// Gets the time the folder item was last changed or created.
        /// </summary>
        internal DateTime LastChangeTimeForIndexingUtc
        {
            get
            {
                // The change time can be earlier than the creation time, for example on a copied
                // file. Taking the later of the two makes sure indexing sees the item as changed.
                if (this.lastChangeTimeForIndexingUtc == DateTime.MinValue)
                {
                    this.lastChangeTimeForIndexingUtc = this.FileSystemInfo.GetChangeTimeUtc();

                    // Use the creation time if it is later than the change time.
                    if (this.lastChangeTimeForIndexingUtc < this.FileSystemInfo.CreationTimeUtc)
                        this.lastChangeTimeForIndexingUtc = this.FileSystemInfo.CreationTimeUtc;
                }

                return this.lastChangeTimeForIndexingUtc;
            }
        }


        /// <summary>
        /// Gets the additional information about a mapped location on disc.
        /// </summary>
        RootInformation RootInfo { get; }

        /// <summary>
        /// Gets the NativeFileInfo of this item.
        /// Throws an exception if the item is not a file.
        /// </summary>
        /// <returns>An instance of <see cref="NativeFileInfo"/>.</returns>
        internal NativeFileInfo AsFile() => this.Type != ItemType.File ? throw new InvalidOperationException() : this.FileSystemInfo as NativeFileInfo;

        /// <summary>
        /// Gets the NativeDirectoryInfo of this item.
        /// Throws an exception if the item is not a folder.
        /// </summary>
        /// <returns>An instance of <see cref="NativeDirectoryInfo"/>.</returns>
        internal NativeDirectoryInfo AsDirectory() => this.Type != ItemType.Folder ? throw new InvalidOperationException() : this.FileSystemInfo as NativeDirectoryInfo;

        /// <summary>
        /// .ctor for a file.
        /// </summary>
        /// <param name="file">Fie info.</param>
        /// <param name="configuration">Connector configuration.</param>
        /// <param name="locationSettings">Information about the location/root for the protected folder.</param>
        public FolderItem(NativeFileInfo file, ConfigurationRoot configuration, LocationSettings locationSettings) :
            this(ItemType.File, file, configuration, locationSettings)
        {
        }
        /// <summary>
        /// .ctor for a directory.
        /// </summary>
        /// <param name="directory">Path of the directory.</param>
        /// <param name="configuration">Connector configuration.</param>
        /// <param name="locationSettings">Information about the location/root for the protected folder.</param>
        public FolderItem(NativeDirectoryInfo directory, ConfigurationRoot configuration, LocationSettings locationSettings) :
            this(ItemType.Folder, directory, configuration, locationSettings)
        {
        }

        /// <summary>
        /// .ctor for a folderItem with a provided <see cref="NativeFileSystemInfo"/> object.
        /// </summary>
        /// <param name="fsinfo"></param>
        /// <param name="configuration">Connector configuration.</param>
        /// <param name="locationSettings">Information about the location/root for the protected folder.</param>
        private FolderItem(ItemType type, NativeFileSystemInfo fsinfo, ConfigurationRoot configuration, LocationSettings locationSettings)
        {
            // All members read FileSystemInfo, and RootInfo is derived from its full path, so the
            // item type must match the kind of info passed in. AsFile and AsDirectory depend on
            // that match.
            this.Type = type;
            this.FileSystemInfo = fsinfo;
            Configuration = configuration;

            this.LocationSettings = locationSettings;
            // In multi-location mode this throws when the path lies in no configured location, so
            // a FolderItem cannot exist outside the configured locations.
            RootInfo = new RootInformation(fsinfo.FullName, locationSettings);
        }


        /// <summary>
        /// Gets info about the external object wrt to the internal which this external
        /// folderItem is representing right now in the external repository.
        /// </summary>
        /// <returns>The object info.</returns>
        internal ObjectVersionInfo GetObjectInfo(FileNameEncoder fileNameEncoder)
        {
            // The identity is built first, so a missing or inaccessible item surfaces as NotFound
            // or AccessDenied before any other work.
            var identity = GetObjectVersionIdentity();

            DateTime? deletedAt = default;
            // In the hidden-file delete mode, a hidden file is reported as deleted, and its last
            // change time serves as the deletion time.
            if (Configuration.DeleteBehaviorMode == DeleteBehavior.HiddenFile && this.Type == ItemType.File && AsFile().Attributes.HasFlag(FileAttributes.Hidden))
                deletedAt = this.LastChangeTimeForIndexingUtc;

            // In DisplayNameCodingMode, because files can be different only by letter case, file system uses ~ to add uniqueness
            string filesystemName = GetExactName();
            // Folders keep their full name. File names lose the extension, except in the special
            // cases for dot-files and trailing dots below.
            string decodedName = Path.GetFileNameWithoutExtension(filesystemName);
            if (this.Type == ItemType.Folder)
            {
                decodedName = filesystemName;
            }

            else if (filesystemName.Length > 0 && filesystemName.Substring(0, 1) == ".")
            {
                if (filesystemName.EndsWith("."))
                {
                    decodedName += ".";
                }

                else if (filesystemName.Length > 1 && !filesystemName.Substring(1).Contains("."))
                {
                    decodedName = filesystemName;
                }
            }

            else if (filesystemName.EndsWith("."))
            {
                decodedName += ".";
            }
            
            string modifiedName = fileNameEncoder.ToDisplayName(decodedName);

            // Each file name goes through the same display-name decoding as the object name, so
            // the two agree.
            var files = new ObjectFileInfoCollection(GetFiles());
            foreach (var file in files)
            {
                file.Name = fileNameEncoder.ToDisplayName(file.Name);
            }

            return new ObjectVersionInfo()
            {
                Identity = identity,

                // The name of the object.
                Name = modifiedName,

                // Display ID of the object, normally some string-based identifier for the object.
                DisplayId = identity.Id,

                // Timestamp
                CreatedAt = CreationTimeUtc, // MinValue = not supported
                ModifiedAt = LastModifiedTimeUtc, // MinValue = not supported

                // Hidden files are treated as deleted when the delete behavior is configured so.
                IsDeleted = deletedAt.HasValue,
                DeletedAt = deletedAt,

                // Does this item have relationships to other items?
                // This is used to optimize the client-side performance. If you don't know, return true.
                HasRelationships = false,

                // File container type (None, Single, Folder)
                FileContainerType = GetFileContainerType(),

                // Identity of the parent of the item.
                ParentFolderId = GetParent().GetFolderIdentity(),

                // List of files used by the external object.
                Files = files,

                // Flag to indicate whether the item is a folder or file.
                // This affects how M-Files handles moving the item, for example.
                IsFolder = this.Type == ItemType.Folder,

                // The ID of the relevant icon in the external connection's icon set.
                IconId = GetIconId(),

                // Implement single-version support.
                ObjectCapabilities = new ObjectCapabilities()
            };
        }

        /// <summary>
        /// Gets a <see cref="FolderInfo"/> instance for folder folderItem.
        /// </summary>
        internal FolderInfo GetAsFolderInfo()
        {
            // The identity is computed before the root check, so a path outside the location fails
            // early through GetRelativePath.
            FolderIdentity identity = GetFolderIdentity();

            // Is the target folder folderItem the root folder folderItem?

            if (RootInfo.LocationInfo.Path.Equals(FullPath, StringComparison.InvariantCultureIgnoreCase))
            {
                // See if the path contains identity of the root folderItem.
                var info = RootInfo.IsRealRoot ?
                    (FolderInfo.CreateRootFolder(identity, "network-folder")) :
                    FolderInfo.CreatePlainFolder(GetPath(), RootInfo.LocationInfo.DisplayName, "network-folder-subfolder");
                return info;
            }
            //Otherwise return information about the folder as an object folder.
            else
            {
                // The result is not used; this call makes a missing or inaccessible folder fail
                // with NotFound or AccessDenied before the folder info is created.
                GetObjectVersionIdentity();

                return FolderInfo.CreateObjectFolder(GetPath(), GetExactName(), "folder", "network-folder-subfolder");
            }
        }

        /// <summary>
        /// Gets <see cref="NativeFileSystemSecurity"/> for this folderItem.
        /// </summary>
        /// <returns><see cref="NativeFileSystemSecurity"/> for this folderItem.</returns>
        internal NativeFileSystemSecurity GetAccessControl()
        {
            // Any SystemException from reading the ACL is reported as not found. The inner
            // exception is attached only when diagnostics are enabled.
            try
            {
                // Native file folderItem info can only handle file and folder cases so we can catch the known cases and throw an exception otherwise.

                return Type == ItemType.File ?
                    AsFile().GetAccessControl() :
                    Type == ItemType.Folder ?
                    AsDirectory().GetAccessControl() :
                    throw new InvalidOperationException(ErrorStrings.UnexpectedItemType);
            }
            catch (SystemException ex)
            {
                if (Configuration.IncludeDiagnosticDataInErrors)
                    throw new NotFoundException(ex);
                else
                    throw new NotFoundException();
            }
        }

        /// <summary>
        /// Gets the identity of the current <see cref="ObjectVersionIdentity"/> instance.
        /// </summary>
        /// <returns><see cref="ObjectVersionIdentity"/> instance.</returns>
        internal ObjectVersionIdentity GetObjectVersionIdentity()
        {
            try
            {
                // Version is the last write time, so any write to the item produces a new version
                // identity.
                return new ObjectVersionIdentity(GetTypeAsString(), GetItemId(), Version);
            }
            catch (DirectoryNotFoundException ex)
            {
                if (Configuration.IncludeDiagnosticDataInErrors)
                    throw new NotFoundException(ex);
                else
                    throw new NotFoundException();
            }
            catch (FileNotFoundException ex)
            {
                if (Configuration.IncludeDiagnosticDataInErrors)
                    throw new NotFoundException(ex);
                else
                    throw new NotFoundException();
            }
            catch (UnauthorizedAccessException ex)
            {
                if (Configuration.IncludeDiagnosticDataInErrors)
                    throw new AccessDeniedException(FullPath, ex);
                else
                    throw new AccessDeniedException();

            }
        }

        /// <summary>
        /// Gets the identity of the current <see cref="FileVersionIdentity"/> instance.
        /// </summary>
        /// <returns><see cref="FileVersionIdentity"/> instance.</returns>
        internal FileVersionIdentity GetFileVersionIdentity()
        {
            return new FileVersionIdentity(GetItemId(), Version);
        }

        /// <summary>
        /// Gets the identity of the current <see cref="FolderIdentity"/> instance.
        /// </summary>
        /// <returns><see cref="FolderIdentity"/> instance.</returns>
        internal FolderIdentity GetFolderIdentity()
        {
            return new FolderIdentity(GetItemId());
        }

        /// <summary>
        /// Gets the current version to use for the item folderItem.
        /// </summary>
        internal DateTime Version => this.FileSystemInfo.LastWriteTimeUtc;

        /// <summary>
        /// Gets the files a file returns when retrieving additional info about it.
        /// For folderItems the return value is an empty list.
        /// </summary>
        /// <returns>The files.</returns>
        internal IEnumerable<ObjectFileInfo> GetFiles()
        {
            var identity = GetFileVersionIdentity();

            return GetFiles(identity);
        }
        internal string GetTypeAsString()
        {
            switch (Type)
            {
                case ItemType.File:
                    return "file";
                case ItemType.Folder:
                    return "folder";
            }
            throw new InvalidOperationException(ErrorStrings.UnexpectedItemType);
        }
        /// <summary>
        /// Gets the files a file returns when retrieving additional info about it.
        /// For folderItems the return value is an empty list.
        /// </summary>
        /// <returns>The files.</returns>
        internal IEnumerable<ObjectFileInfo> GetFiles(FileVersionIdentity identity)
        {
            // Folders yield no files. Because this is an iterator, nothing runs until the result
            // is enumerated.
            if (Type != ItemType.File)
                yield break;

            yield return new ObjectFileInfo()
            {
                // The file version identity for the item file.
                Identity = identity,

                // Reference to the file name.
                Name = GetExactName(),

                // The creation and modification times of the file.
                CreatedAt = this.CreationTimeUtc,
                ModifiedAt = this.LastModifiedTimeUtc,

                // Size of the file. Determines the query mode used by M-Files to decide
                // how to obtain the remaining information about the file.
                Size = AsFile().Length,
                SizePrecision = FileSizePrecision.Exact
            };
        }

        /// <summary>
        /// Gets the folderItem identity of the parent folderItem.
        /// </summary>
        /// <returns>Identity of this folderItem's parent folder.</returns>
        /// <exception cref="NotFoundException">Thrown if the parent folderItem does not exist.</exception>
        public FolderIdentity GetParentFolderIdentity()
        {
            var parent = GetParent();
            return parent.GetFolderIdentity();
        }

        /// <summary>
        /// Gets the full <see cref="RepositoryPath"/> of this folderItem.
        /// </summary>
        /// <returns>The full <see cref="RepositoryPath"/> for this folderItem.</returns>
        internal RepositoryPath GetPath()
        {
            // Identities are collected from this item up to the location root, then reversed so
            // the path reads from the root down.
            var folders = new List<FolderIdentity>();

            // Recursively get the parent folders. 
            FolderItem curItem = this;
            while (!curItem.IsLocationRoot())
            {
                folders.Add(curItem.GetFolderIdentity());
                curItem = curItem.GetParent();
            }
            // Add the location root item.
            folders.Add(curItem.GetFolderIdentity());

            // the rootitem is the location root
            string relativePath;
            // In multi-location mode a synthetic "D:" root sits above every location, and the
            // relative path is prefixed with the location identity. TrimEnd removes the separator
            // left behind when the item is the location root itself.
            if (!RootInfo.IsRealRoot)
            {
                folders.Add(new FolderIdentity(RootFolderId));
                relativePath = $"{RootInfo.LocationInfo.Identity}{CanonicalPathSeparator}{GetRelativePath()}";
                relativePath = relativePath.TrimEnd(CanonicalPathSeparator);
            }
            else
            {
                relativePath = GetRelativePath();
            }

            return RepositoryPath.ToFolder(relativePath, folders.Reverse<FolderIdentity>());
        }

        /// <summary>
        /// Gets the relative path for this folderItem.
        /// </summary>
        /// <returns>Relative path.</returns>
        private string GetRelativePath()
        {
            // FullPath and the location path (lower-cased when the location is built) are both
            // lower case, so this prefix match is case-sensitive.
            string folderRootDir = RootInfo.LocationInfo.Path;
            folderRootDir = folderRootDir + Path.DirectorySeparatorChar;
            string folderItemFullPath = FullPath;
            if (folderItemFullPath.StartsWith(folderRootDir))
                return folderItemFullPath.Substring(folderRootDir.Length);

            // The location root itself has an empty relative path. Any path outside the location
            // is reported as not found.
            if (folderRootDir.Equals(folderItemFullPath + Path.DirectorySeparatorChar))
                return "";

            throw new NotFoundException();
        }

        /// <summary>
        /// Gets the file container type setting for this folderItem.
        /// </summary>
        /// <returns>Selected option.</returns>
        private FileContainerType GetFileContainerType()
        {
            switch (this.Type)
            {
                case ItemType.File:
                    return FileContainerType.None;
                case ItemType.Folder:
                    return FileContainerType.Folder;

                default:
                    throw new ArgumentException(ErrorStrings.UnexpectedItemType);
            }
        }

        private string GetItemId()
        {
            string prefix = null;
            switch (Type)
            {
                case ItemType.File:
                    prefix = "F:";
                    break;

                case ItemType.Folder:
                    prefix = RootFolderId;
                    break;

                default:
                    throw new ArgumentException(ErrorStrings.UnexpectedItemType);
            }

            string relativePath = GetRelativePath();

            // In multi-location mode the location identity becomes the first segment, which
            // mirrors how GetFolderItem parses IDs.
            if (!RootInfo.IsRealRoot)
                relativePath = Path.Combine(RootInfo.LocationInfo.Identity, relativePath);

            // IDs are lower-cased, so two paths that differ only in letter case map to the same
            // ID.
            string idPath = relativePath
                .Replace(Path.DirectorySeparatorChar, CanonicalPathSeparator)
                .ToLowerInvariant();

            // Trailing spaces are encoded, so an ID never ends in a space. GetFolderItem reverses
            // this for paths ending in "{20}".
            if (idPath.EndsWith(" "))
            {
                var FileNameEncoder = new FileNameEncoder(true);
                idPath = FileNameEncoder.ToFileSystemName(idPath, true);
            }

            return prefix + idPath;
        }

        /// <summary>
        /// Gets the parent item of this item.
        /// </summary>
        /// <returns>Parent item of this item.</returns>
        /// <exception cref="InvalidOperationException">Thrown if this item is not a file or a folder.</exception>
        /// <exception cref="NotFoundException">Thrown if the parent item does not exist.</exception>
        private FolderItem GetParent()
        {
            switch (this.Type)
            {
                case ItemType.File:
                    // The parent is always built as a folder. For a drive root, Parent is null and
                    // construction fails, so walking upward must stop at the location root.
                    return new FolderItem(AsFile().Directory, Configuration, this.LocationSettings);
                case ItemType.Folder:
                    return new FolderItem(AsDirectory().Parent, Configuration, this.LocationSettings);

                default:
                    throw new InvalidOperationException(ErrorStrings.UnexpectedItemType);
            }
        }

        /// <summary>
        /// Gets an ID string that the connection's icon set contains.
        /// </summary>
        /// <returns>Icon ID string.</returns>
        internal string GetIconId()
        {
            if (Type == ItemType.Folder)
            {
                return RootInfo.IsRealRoot ? "network-folder" : "network-folder-subfolder";
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not this folderItem is the root folderItem of the configured data folderItem.
        /// </summary>
        /// <returns>Boolean value indicating if this is the root folderItem.</returns>
        internal bool IsLocationRoot()
        {
            if (this.Type == ItemType.Folder)
            {
                // Trailing separators are trimmed on both sides so that "c:\data\" and "c:\data"
                // match. The comparison is case-sensitive; both paths are lower case.
                string folderPath = FullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string rootPath = RootInfo.LocationInfo.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                return folderPath.Equals(rootPath);
            }

            return false;
        }
        #endregion // Implementation



        private static NativeFileSystemInfo GetFileSystemInfo(ItemType type, string validatedPath)
        {
            switch (type)
            {
                case ItemType.File:
                    return new NativeFileInfo(validatedPath);

                case ItemType.Folder:
                    return new NativeDirectoryInfo(validatedPath);

                 default: 
                    throw new InvalidOperationException(ErrorStrings.UnexpectedItemType);
            }
        }


        /// <summary>
        /// Root ID.
        /// </summary>
        internal const string RootFolderId = "D:";
        /// <summary>
        /// Path separator character to use after resolving.
        /// </summary>
        internal const char CanonicalPathSeparator = '\\';

        /// <summary>
        /// Represents information related to the root of of the sent path.
        /// </summary>
        /// <remarks>
        /// The term root here can also be a normal subfolder,
        /// if that folder is a location in a multi-location setup,
        /// otherwise it's a drive root (ie. c:\)
        /// </remarks>
        private class RootInformation
        {
            /// <summary>
            /// Single mode always counts as a real root. Any other mode needs a configured location
            /// that contains the path.
            /// </summary>
            public RootInformation(string absolutePath, LocationSettings locationSettings)
            {
                switch (locationSettings.LocationMode)
                {
                    case LocationMode.Single:
                        LocationInfo = locationSettings.LocationSingle;
                        IsRealRoot = true;
                        return;

                    default:
                        var info = locationSettings.FindLocationByPath(absolutePath);
                        if (info == null)
                            throw new InvalidOperationException();
                        LocationInfo = info;
                        IsRealRoot = false;
                        return;
                }
            }

            /// <summary>
            /// Gets a value indicating whether this path's root is a root of a drive.
            /// </summary>
            public bool IsRealRoot { get; }

            /// <summary>
            /// Gets the information about the location root this item resides in.
            /// </summary>
            /// <remarks>
            /// This is translated from /, it can be a drive root or a subfolder configured in multi-location mode.
            /// </remarks>
            public LocationInfo LocationInfo { get; }
        }


        public enum ItemType
        {
            Unknown = 0,
            File,
            Folder,
        }
    }
}
