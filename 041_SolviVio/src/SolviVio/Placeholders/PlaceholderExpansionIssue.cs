namespace SolviVio.Placeholders
{
    /// <summary>
    /// An issue found while expanding a template against values, kept apart from template issues
    /// found by validation.
    /// </summary>
    public class PlaceholderExpansionIssue
    {
        /// <summary>
        /// Gets the item causing the expansion issue.
        /// </summary>
        public PlaceholderTemplateNode Source { get; private set; }

        /// <summary>
        /// Gets the issue message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaceholderExpansionIssue"/> class.
        /// </summary>
        /// <param name="source">Source of the exception.</param>
        /// <param name="message">Expansion issue message.</param>
        public PlaceholderExpansionIssue(PlaceholderTemplateNode source, string message)
        {
            this.Source = source;
            this.Message = message;
        }
    }
}
