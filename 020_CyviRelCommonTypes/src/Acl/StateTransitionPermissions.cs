namespace CyviRel.Common.Types.Acl
{
    /// <summary>
    /// Permissions that apply to workflow lifecycle state transitions.
    /// </summary>
    public class StateTransitionPermissions
    {
        /// <summary>
        /// Permissions to transition.
        /// </summary>
        public AccessControlPermission CauseTransition { get; set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var that = obj as StateTransitionPermissions;
            if (that == null)
                return false;

            // The single permission decides equality, the same field that the hash below uses.
            return this.CauseTransition == that.CauseTransition;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Computed as 391 + the CauseTransition hash.
            return ((23 * 17) + this.CauseTransition.GetHashCode());
        }
    }
}
