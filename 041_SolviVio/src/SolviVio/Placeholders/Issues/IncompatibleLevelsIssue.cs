using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{

    /// <summary>
    /// An issue representing an incorrect order of levels (level before doesn't accept this level's input).
    /// </summary>
    public class IncompatibleLevelsIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="IncompatibleLevelsIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="prevLevel"></param>
        public IncompatibleLevelsIssue(PlaceholderLevel level, PlaceholderLevel prevLevel) : 
            base(level, string.Format(TextResources.PlaceholderLevelsIncompatibleError, prevLevel.Text), PlaceholderIssueType.Warning)
        {
        }
    }
}
