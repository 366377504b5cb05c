using System;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Represents an issue encountered while working with a placeholder template.
    /// </summary>
    public class PlaceholderTemplateIssue
    {
        /// <summary>
        /// Gets the originating source of the issue.
        /// </summary>
        public PlaceholderTemplateNode Source { get; protected set; }

        /// <summary>
        /// Gets the issue message.
        /// </summary>
        public string Message { get; protected set; }

        /// <summary>
        /// Gets the issue type.
        /// </summary>
        public PlaceholderIssueType Type { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaceholderTemplateIssue"/> class.
        /// </summary>
        /// <param name="source">Source.</param>
        /// <param name="message">Message.</param>
        /// <param name="type">Type.</param>
        public PlaceholderTemplateIssue(
            PlaceholderTemplateNode source,
            string message,
            PlaceholderIssueType type = PlaceholderIssueType.Warning
        ) {
            // The default type is Warning, so an issue is a warning unless the caller passes
            // another type.
            this.Source = source;
            this.Message = message;
            this.Type = type;
        }
    }
}
