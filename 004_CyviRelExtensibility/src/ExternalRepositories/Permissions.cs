using System;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Base for the permission set of one subject, with See and Read levels. Each subclass defines
    /// how SetAllPermissions spreads one level over its members.
    /// </summary>
    [Serializable]
    public abstract class Permissions
    {
        public Subject Subject { get; }

        public abstract void SetAllPermissions(PermissionType permissions);

        public PermissionType See { get; set; }

        public PermissionType Read { get; set; }

        protected Permissions(Subject subject)
        {
            this.Subject = subject;
        }
    }
}
