/*
 * Options for a summary request: length, writing style and format, each an enum.
 */
namespace CyviRel.ServerBackends.Llm.Client
{
    public enum SummaryLength
    {
        Short,
        Medium,
        Long
    }

    public enum SummaryWritingStyle
    {
        Neutral,
        Professional,
        Casual,
        Layman,
        FiveYearOld,
        Poetic
    }

    public enum SummaryFormat
    {
        Paragraph,
        Bullets,
        ShortBullets
    }

    public class SummarizeRequest : OpenAiRequest
    {
        /// <summary>
        /// Defaults to Medium; style and format fall back to their first members, Neutral and
        /// Paragraph.
        /// </summary>
        public SummaryLength SummaryLength { get; set; } = SummaryLength.Medium;
        public SummaryWritingStyle SummaryWritingStyle { get; set; }
        public SummaryFormat SummaryFormat { get; set; }
    }
}
