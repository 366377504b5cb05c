namespace SolviVio.Placeholders
{
    /// <summary>
    /// Represents a static text after expansion.
    /// </summary>
    public class ExpandedText
        : ExpandedPlaceholderTemplateNode
    {
        /// <summary>
        /// The expanded/rendered text.
        /// </summary>
        public override string Text => Source.Text;

        /// <summary>
        /// Creates a new instance of <see cref="ExpandedText"/>.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="context"></param>
        public ExpandedText(StaticPlaceholderText source, IExpansionContext context)
            : base(source, context, null)
        {
        }
    }
}
