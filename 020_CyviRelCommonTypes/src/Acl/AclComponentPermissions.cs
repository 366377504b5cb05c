namespace CyviRel.Common.Types.Acl
{
    /// <summary>
    /// Permissions for AccessControlModules.AclComponent
    /// </summary>
    public class AclComponentPermissions
    {
        /// <summary>
        /// Permissions to not apply component security definition settings. <see cref="SecurityOverrideFlags"/>
        /// </summary>
        public AccessControlPermission CanOverride { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var that = obj as AclComponentPermissions;
            // Equality needs the exact type or a subclass, and a null argument gives false.
            if (that == null)
                return false;

            return this.CanOverride == that.CanOverride;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Kept consistent with Equals: only CanOverride takes part.
            return ((23 * 17) + this.CanOverride.GetHashCode());
        }
    }
}
