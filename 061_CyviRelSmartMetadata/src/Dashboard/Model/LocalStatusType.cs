namespace CyviRel.SmartMetadata.Dashboard.Model
{
    /// <summary>
    /// Members have no explicit numbers, so their order fixes their underlying values.
    /// </summary>
    public enum LocalStatusType
    {
        Configured,
        QueuedOrTraining,
        ModelUnavailable,
        ModelAvailable,

        /// <summary>
        /// Internal rules mean this object type needs to be re-indexed before we proceed.
        /// </summary>
        AwaitingReindexing
    }
}
