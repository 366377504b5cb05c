namespace SolviVio.Common
{
    /// <summary>
    /// Reports the change type for a property value.
    /// </summary>
    public enum PropertyValueChangeType
    {
        /// <summary>
        /// Not changed.
        /// </summary>
        None = 0,
        /// <summary>
        /// Added.
        /// </summary>
        Added,
        /// <summary>
        /// Modified.
        /// </summary>
        Modified,
        /// <summary>
        /// Removed.
        /// </summary>
        Removed,
        // Other names callers use for the members above.
        Unchanged = None
    }
}
