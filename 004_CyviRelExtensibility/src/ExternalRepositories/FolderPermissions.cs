/*
 * Folder permissions for one subject, covering See and Read, set directly or taken from an
 * object's permissions.
 */
using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public class FolderPermissions : Permissions
    {
        public override void SetAllPermissions(PermissionType permissions)
        {
            this.See = permissions;
            this.Read = permissions;
        }

        public FolderPermissions(Subject subject) 
            : base(subject)
        {
        }

        /// <summary>
        /// Takes only Read and See and reuses the same Subject.
        /// </summary>
        public FolderPermissions(ObjectPermissions objectPermissions)
            : base(objectPermissions.Subject)
        {
            this.Read = objectPermissions.Read;
            this.See = objectPermissions.See;
        }
    }
}
