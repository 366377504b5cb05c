/*
 * List of folder permissions: empty, wrapping a given list, or converted from object permissions.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class FolderPermissionsCollection : Collection<FolderPermissions>
    {
        public FolderPermissionsCollection()
        { }

        public FolderPermissionsCollection(IList<FolderPermissions> permissions)
            : base(permissions)
        { }

        /// <summary>
        /// Builds one FolderPermissions per entry, in order, through the converting constructor; a
        /// null argument throws.
        /// </summary>
        public FolderPermissionsCollection(ObjectPermissionsCollection objectPermissions)
        {
            foreach(var item in objectPermissions.Select(op => new FolderPermissions(op)))
            {
                this.Add(item);
            }
        }
    }
}
