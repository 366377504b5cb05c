using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{
    /// <summary>
    /// An issue representing when the parser encountered an unknown command for an <see cref="PlaceholderLevel"/>.
    /// </summary>
    public class UnknownCommandIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="UnknownCommandIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="command"></param>
        public UnknownCommandIssue(PlaceholderLevel level, string command) :
            base(level, string.Format(TextResources.PlaceholderIssueUnrecognizedCommand, command), PlaceholderIssueType.Warning)
        {

        }
    }
}
