using SolviVio.Configuration.Placeholders;
using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{
    /// <summary>
    /// An issue representing when the <see cref="PlaceholderLevel"/> couldn't accept the provided expansion context.
    /// </summary>
    public class InvalidExpansionContextIssue
        : PlaceholderExpansionIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="InvalidExpansionContextIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="contextType"></param>
        public InvalidExpansionContextIssue(
            PlaceholderLevel level, 
            ExpansionContextType contextType)
            : base(
                  level,
                  string.Format(TextResources.PlaceholderExpansionIssueInvalidContextType, level.Text, contextType.ToString()))
        {

        }
    }
}
