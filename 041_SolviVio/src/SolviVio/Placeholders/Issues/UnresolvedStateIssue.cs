using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{
    /// <summary>
    /// An issue representing when the parser failed to resolve a state name, ID or GUID.
    /// </summary>
    public class UnresolvedStateIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="UnresolvedStateIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="reference"></param>
        public UnresolvedStateIssue(PlaceholderLevel level, string reference) :
            base(level, string.Format(TextResources.PlaceholderIssueStateNotFound, reference), PlaceholderIssueType.Warning)
        {

        }
    }
}
