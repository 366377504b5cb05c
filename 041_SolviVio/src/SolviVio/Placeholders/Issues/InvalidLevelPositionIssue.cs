using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{

    /// <summary>
    /// An issue representing a level that cannot be indirect (but is on first position).
    /// </summary>
    public class InvalidLevelPositionIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="InvalidLevelPositionIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        public InvalidLevelPositionIssue(PlaceholderLevel level) : 
            base(level, TextResources.PlaceholderLevelCannotBeIndirectError, PlaceholderIssueType.Warning)
        {
        }
    }
}
