using System;
using SolviVio.Configuration;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// A type of text that also describes the static text true to its origins in the template text.
    /// </summary>
    /// <remarks>
    /// Because in variable text blocks, "static" text can instead lead to placeholder parsing errors.
    /// </remarks>
    public class StaticPlaceholderText
        : PlaceholderTemplateElement
    {
        /// <summary>
        /// The static text.
        /// </summary>
        protected string staticText;
     
        /// <inheritdoc />
        public override PlaceholderNodeType Type => PlaceholderNodeType.Text;

        /// <inheritdoc />
        public override PlaceholderNodeType[] ValidChildTypes => new PlaceholderNodeType[] { };

        /// <inheritdoc />
        public override string Text => staticText;

        /// <summary>
        /// Creates a new instance of <see cref="StaticPlaceholderText"/>.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="staticText"></param>
        public StaticPlaceholderText(PlaceholderTemplateNode parent, string staticText)
            : base(parent)
        {
            // Only null is rejected. An empty string is kept as valid static text.
            if (staticText == null)
                throw new NullReferenceException("staticText");

            this.staticText = staticText;
        }

        /// <inheritdoc />
        public override ExpandedPlaceholderTemplateNode Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // Static text ignores the context and cache. Its output is always the source text.
            return new ExpandedText(this, context);
        }
    }

}
