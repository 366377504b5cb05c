namespace SolviVio.Placeholders
{
    /// <summary>
    /// Parse node types.
    /// </summary>
    public enum PlaceholderNodeType
    {
        /// <summary>
        /// Undefined.
        /// </summary>
        Undefined,
        /// <summary>
        /// Root node.
        /// </summary>
        Root,
        /// <summary>
        /// Block node.
        /// </summary>
        Block,
        /// <summary>
        /// Placeholder node.
        /// </summary>
        Placeholder,
        /// <summary>
        /// Level node.
        /// </summary>
        Level,
        /// <summary>
        /// Text node.
        /// </summary>
        Text
    }
}
