namespace CyviRel.Common.Types.Acl
{
    /// <summary>
    /// Permissions for object types.
    /// </summary>
    public class ObjectTypePermissions
    {
        /// <summary>
        /// Permissions to list the object type is listed in the vault's object type or class lists.
        /// </summary>
        public AccessControlPermission SeeName { get; set; }

        /// <summary>
        /// Permissions to add new items (objects for document types, object versions for document object types)
        /// </summary>
        public AccessControlPermission AddNewItems { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var that = obj as ObjectTypePermissions;
            if (that == null)
                return false;

            // Both permissions must match; these are the same two fields that GetHashCode uses.
            return this.SeeName == that.SeeName && this.AddNewItems == that.AddNewItems;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // 23 * 17 = 391 is the seed, then each field is mixed in by multiplying by 23.
            return ((((23 * 17) + this.SeeName.GetHashCode()) * 23) + this.AddNewItems.GetHashCode());
        }
    }
}
