using System;
using System.Linq;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// A structure to manage path information to a location inside a repository.
    /// </summary>
    [Serializable]
    public class RepositoryPath
    {
        /// <summary>
        /// Returns a repository path that points to the root of the repository.
        /// </summary>
        /// <param name="rootFolder">Root folder of the external repository.</param>
        /// <returns>Repository path to the root folder of the external repository.</returns>
        public static RepositoryPath ToRoot( FolderIdentity rootFolder )
        {
            // Root path with an empty display name and a single folder.
            var result = new RepositoryPath
            {
                DisplayName = "",
                Folders = { rootFolder }
            };
            return result;
        }

        /// <summary>
        /// Returns a repository path to a folder.
        /// </summary>
        /// <param name="displayName">Display name of the location.</param>
        /// <param name="folders">Folders to the subfolder location.</param>
        /// <returns>Returns a folder path that points to a location other than the root in the folder structure.</returns>
        public static RepositoryPath ToFolder( string displayName, params FolderIdentity[] folders )
        {
            // Keeps the folders in the given order, root first; an empty array gives a path that
            // fails IsValid.
            var result = new RepositoryPath();
            result.DisplayName = displayName;

            foreach (var folder in folders)
            {
                result.Folders.Add( folder );
            }

            return result;
        }


        /// <summary>
        /// Returns a repository path to a folder.
        /// </summary>
        /// <param name="displayName">Display name of the location.</param>
        /// <param name="folders">Folders to the subfolder location.</param>
        /// <returns>Returns a folder path that points to a location other than the root in the folder structure.</returns>
        public static RepositoryPath ToFolder( string displayName, IEnumerable<FolderIdentity> folders )
        {
            // Same as the array overload; the sequence is enumerated once.
            var result = new RepositoryPath();
            result.DisplayName = displayName;

            foreach ( var folder in folders )
            {
                result.Folders.Add( folder );
            }

            return result;
        }


        /// <summary>
        /// Returns a repository path that points to the object.
        /// </summary>
        /// <param name="displayName">Given display name of the object.</param>
        /// <param name="folders">Folders the object lies in inside the repository.</param>
        /// <param name="objectId">Identity of the object inside the repository.</param>
        /// <returns>Returns a folder path that points to a specific object in the folder structure.</returns>
        public static RepositoryPath ToObject( string displayName, IEnumerable<FolderIdentity> folders, ObjectVersionIdentity objectId )
        {
            // The object id is stored separately from Folders, which stay the folder chain only.
            var result = new RepositoryPath();
            result.DisplayName = displayName;
            foreach ( var folder in folders )
            {
                result.Folders.Add( folder );
            }
            result.Object = objectId;
            return result;
        }

        /// <summary>
        /// The display name of the last folder or object in the <see cref="Folders"/> collection or the <see cref="Object"/>, if any.
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// Null unless the path was built by ToObject.
        /// </summary>
        public ObjectVersionIdentity Object { get; private set; }

        /// <summary>
        /// Needs at least one folder; the folder ids are not checked.
        /// </summary>
        public bool IsValid()
        {
            if (Folders.Count == 0)
                return false;
            return true;
        }

        /// <summary>
        /// The hierarchy of folders from the root folder to the specific folder in the directory tree structure; <see cref="DisplayName"/> includes the name of the last folder or object in the collection or the <see cref="Object"/>.
        /// </summary>
        public FolderIdentityCollection Folders { get; } = new FolderIdentityCollection();
    }
}
