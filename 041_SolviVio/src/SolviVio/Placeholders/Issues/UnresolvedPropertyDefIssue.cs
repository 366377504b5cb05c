using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{
    /// <summary>
    /// An issue representing when the parser failed to resolve a property name, ID or GUID.
    /// </summary>
    public class UnresolvedPropertyDefIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="UnresolvedPropertyDefIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="reference"></param>
        public UnresolvedPropertyDefIssue(PlaceholderLevel level, string reference) :
            base(level, string.Format(TextResources.PlaceholderIssuePropertyNotFound, reference), PlaceholderIssueType.Warning)
        {

        }
    }
}
