using SolviVio.Resources;

namespace SolviVio.Placeholders.Issues
{

    /// <summary>
    /// An issue representing missing context (the <see cref="PlaceholderTemplate"/> tried to parse a value of the level but no <see cref="IExpansionContext"/> was provided).
    /// </summary>
    public class EmptyContextIssue 
        : PlaceholderExpansionIssue
    {
        /// <summary>
        /// Creates a new instance of <see cref="EmptyContextIssue"/>.
        /// </summary>
        /// <param name="level"></param>
        public EmptyContextIssue(PlaceholderLevel level) : 
            base(level, string.Format(TextResources.ContextIsRequiredButEmpty, level.Placeholder.Text))
        {
        }
    }
}
