namespace CyviRel.NewOutlook.VaultApplication.Data.EmailPropertyMappings
{
    /// <summary>
    /// Enum to know the type of the fields from property mapping
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// Mirrors the mapping properties in EmailPropertyMapping, apart from the conversation ID.
        /// </summary>
        To,
        From,
        Cc,
        Subject,
        Received,
        Sent,
        Sensitivity,
        Importance
    }
}
