using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{

    /// <summary>
    /// An issue representing a level whose input context type isn't accepted by the preceding level.
    /// </summary>
    public class IncompatibleContextIssue
        : PlaceholderTemplateIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="IncompatibleContextIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        public IncompatibleContextIssue(PlaceholderLevel level) : 
            base(level, TextResources.PlaceholderLevelIncompatibleContextError, PlaceholderIssueType.Warning)
        {
        }
    }
}
