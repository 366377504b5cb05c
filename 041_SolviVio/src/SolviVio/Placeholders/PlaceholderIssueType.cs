namespace SolviVio.Placeholders
{
    /// <summary>
    /// Reports issue type.
    /// </summary>
    public enum PlaceholderIssueType
    {
        /// <summary>
        /// Undefined.
        /// </summary>
        Undefined,
        /// <summary>
        /// Exception occured while expanding the <see cref="PlaceholderTemplate"/>.
        /// </summary>
        Warning,
        /// <summary>
        /// Issue occured while parsing the <see cref="PlaceholderTemplate"/>.
        /// </summary>
        Invalid
    }
}
