namespace CyviRel.ServerBackends.Llm.Client.Extract
{
    /// <summary>
    /// Describes a reason why the enhanced mode/models were skipped.
    /// </summary>
    public enum EnhancedModeSkipReason
    {
        /// <summary>
        /// Enhanced models were not skipped.
        /// </summary>
        None,

        /// <summary>
        /// The source file is not a PDF.
        /// </summary>
        NotPdf,

        /// <summary>
        /// The file would get too large when processed in the enhanced mode.
        /// </summary>
        OverSizeLimit,

        /// <summary>
        /// Can not process the file right now.
        /// </summary>
        RequestFailed,

        /// <summary>
        /// Not possible to process the file right now because of rate limiting.
        /// </summary>
        RateLimited
    }
}
