namespace CyviRel.Common.Types.Acl
{
    /// <summary>
    /// Permissions for property definitions that apply to all types of property definitions.
    /// </summary>
    public class PropertyDefPermissions
    {
        /// <summary>
        /// Permission to see the property def.
        /// </summary>
        public AccessControlPermission See { get; set; }

        /// <summary>
        /// Permission to edit the values of the property def.
        /// </summary>
        public AccessControlPermission EditValues { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var that = obj as PropertyDefPermissions;
            if (that == null)
                return false;

            // Both permissions must match, consistent with GetHashCode.
            return this.See == that.See && this.EditValues == that.EditValues;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Computed as (391 + See) * 23 + EditValues.
            return ((((23 * 17) + this.See.GetHashCode()) * 23) + this.EditValues.GetHashCode());
        }
    }
}
