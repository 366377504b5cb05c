using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{
    /// <summary>
    /// An issue representing when the parser failed to resolve an object type name, ID or GUID.
    /// </summary>
    public class UnresolvedObjTypeIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="UnresolvedObjTypeIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="reference"></param>
        public UnresolvedObjTypeIssue(PlaceholderLevel level, string reference) :
            base(level, string.Format(TextResources.PlaceholderIssueObjTypeNotFound, reference), PlaceholderIssueType.Warning)
        {

        }
    }
}
