namespace CyviRel.ServerBackends.Llm.Client.Summarize
{
    /// <summary>
    /// Describes the format of the summary
    /// </summary>
    public enum SummaryFormat
    {
        /// <summary>
        /// Produce a paragraph summary.
        /// </summary>
        Paragraph,

        /// <summary>
        /// Produce a bullet point summary.
        /// </summary>
        Bullets,

        /// <summary>
        /// Produce a short bullet point summary.
        /// </summary>
        ShortBullets
    }
}
