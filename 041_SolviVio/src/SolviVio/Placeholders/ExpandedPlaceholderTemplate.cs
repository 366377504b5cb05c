using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Represents a expanded placeholder template.
    /// </summary>
    public class ExpandedPlaceholderTemplate : ExpandedPlaceholderTemplateNode
    {
        /// <summary>
        /// Gets the expanded text.
        /// </summary>
        public override string Text => string.Concat(this.children.Select(n => n.Text));

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandedPlaceholderTemplate"/> class.
        /// </summary>
        /// <param name="source">Source template.</param>
        /// <param name="context">Expansion context.</param>
        /// <param name="expandedChildNodes">Expanded child nodes.</param>
        /// <param name="issues">Issues.</param>
        public ExpandedPlaceholderTemplate(
            PlaceholderTemplate source,
            IExpansionContext context,
            List<ExpandedPlaceholderTemplateNode> expandedChildNodes,
            List<PlaceholderExpansionIssue> issues = null
        )
            : base(source, context, expandedChildNodes, issues)
        { }
    }
}
