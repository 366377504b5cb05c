namespace SolviVio.Configuration.ResourceEditor
{
    /// <summary>
    /// Describes the content type for a resource representation.
    /// </summary>
    public enum ResourceContentType
    {
        /// <summary>
        /// Unknown data type. No match.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Text content.
        /// </summary>
        Text,

        /// <summary>
        /// Base64-encoded content.
        /// </summary>
        Base64
    }
}
