namespace CyviRel.Common.Types.Acl
{
    /// <summary>
    /// Common permissions that apply to many types of subjects
    /// </summary>
    public class CommonPermissions
    {
        /// <summary>
        /// Permission to read the item.
        /// </summary>
        public AccessControlPermission Read { get; set; }

        /// <summary>
        /// Permission to edit the item.
        /// </summary>
        public AccessControlPermission Edit { get; set; }

        /// <summary>
        /// Permission to change the security settings of the item.
        /// </summary>
        public AccessControlPermission ChangeSecurity { get; set; }

        /// <summary>
        /// Permission to delete the item.
        /// </summary>
        public AccessControlPermission Delete { get; set; }

        /// <summary>
        /// Permission to attach objects to the item.
        /// </summary>
        public AccessControlPermission AttachObjects { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var that = obj as CommonPermissions;
            if (that == null)
                return false;

            // All five permissions take part; AttachObjects is compared third but hashed last, and
            // the order makes no difference to the result.
            return this.Read == that.Read
                && this.Edit == that.Edit
                && this.AttachObjects == that.AttachObjects
                && this.ChangeSecurity == that.ChangeSecurity
                && this.Delete == that.Delete;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Computed as ((((391 + Read) * 23 + Edit) * 23 + ChangeSecurity) * 23 + Delete) * 23
            // + AttachObjects, wrapping on overflow.
            return ((((((((23 * 17) + this.Read.GetHashCode()) * 23) + this.Edit.GetHashCode()) * 23) + this.ChangeSecurity.GetHashCode()) * 23) + this.Delete.GetHashCode()) * 23 + this.AttachObjects.GetHashCode();
        }
    }
}
