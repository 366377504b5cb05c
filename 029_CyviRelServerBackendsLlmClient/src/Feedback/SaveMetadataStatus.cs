namespace CyviRel.ServerBackends.Llm.Client.Feedback
{
    /// <summary>
    /// Describes the state of saving the extraction result / metadata.
    /// </summary>
    public enum SaveMetadataStatus
    {
        /// <summary>
        /// The feedback has been sent before saving.
        /// </summary>
        NotSaved = 0,

        /// <summary>
        /// The document metadata has been successfully saved.
        /// </summary>
        Saved,

        /// <summary>
        /// Saving the metadata has failed.
        /// </summary>
        Failed
    }
}
