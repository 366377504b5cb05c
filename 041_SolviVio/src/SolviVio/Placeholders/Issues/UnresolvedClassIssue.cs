using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{
    /// <summary>
    /// An issue representing when the parser failed to resolve a class name, ID or GUID.
    /// </summary>
    public class UnresolvedClassIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="UnresolvedClassIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="reference"></param>
        public UnresolvedClassIssue(PlaceholderLevel level, string reference) :
            base(level, string.Format(TextResources.PlaceholderIssueClassNotFound, reference), PlaceholderIssueType.Warning)
        {

        }
    }
}
