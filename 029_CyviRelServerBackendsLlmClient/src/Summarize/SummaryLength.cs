namespace CyviRel.ServerBackends.Llm.Client.Summarize
{
    /// <summary>
    /// The length of the summary.
    /// </summary>
    public enum SummaryLength
    {
        /// <summary>
        /// Short summary.
        /// </summary>
        Short,

        /// <summary>
        /// Medium sized summary.
        /// </summary>
        Medium,

        /// <summary>
        /// Long summary.
        /// </summary>
        Long
    }
}
