namespace CyviRel.Common.Types.Acl
{
    /// <summary>
    /// Permissions for workflow lifecycle states.
    /// </summary>
    public class StatePermissions
    {
        /// <summary>
        /// Permissions to move objects to the state.
        /// </summary>
        public AccessControlPermission MoveIn { get; set; }

        /// <summary>
        /// Permissions to move objects out of the state.
        /// </summary>
        public AccessControlPermission MoveOut { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var that = obj as StatePermissions;
            if (that == null)
                return false;

            // Both directions must match; swapping MoveIn and MoveOut gives an unequal object.
            return this.MoveIn == that.MoveIn
                && this.MoveOut == that.MoveOut;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Multiplication binds before addition: (391 + MoveIn) * 23 + MoveOut.
            return ((23 * 17) + this.MoveIn.GetHashCode()) * 23 + this.MoveOut.GetHashCode();
        }
    }
}
