namespace CyviRel.ServerBackends.Llm.Client.Summarize
{
    /// <summary>
    /// The writing style of the summary.
    /// </summary>
    public enum SummaryWritingStyle
    {
        /// <summary>
        /// Neutral writing style.
        /// </summary>
        Neutral,

        /// <summary>
        /// Professional writing style.
        /// </summary>
        Professional,

        /// <summary>
        /// Casual writing style.
        /// </summary>
        Casual,

        /// <summary>
        /// Layman writing style.
        /// </summary>
        Layman,

        /// <summary>
        /// Writing style for five year olds.
        /// </summary>
        FiveYearOld,

        /// <summary>
        /// Poetic writing style.
        /// </summary>
        Poetic
    }
}
