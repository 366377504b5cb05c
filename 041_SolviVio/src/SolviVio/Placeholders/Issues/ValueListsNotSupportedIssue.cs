using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{

    /// <summary>
    /// An issue representing a level that does not support value lists.
    /// </summary>
    public class ValueListsNotSupportedIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="ValueListsNotSupportedIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        public ValueListsNotSupportedIssue(PlaceholderLevel level) :
            base(level, TextResources.PlaceholderIssueValueListsNotSupported, PlaceholderIssueType.Warning)
        { }
    }
}
