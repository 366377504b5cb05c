using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Represents an expanded part of a block expansion.
    /// </summary>
    /// <remarks>
    /// This doesn't really hold anything interesting except for block relationships that we can already see in the source.
    /// </remarks>
    public class ExpandedBlock : ExpandedPlaceholderTemplateNode
    {
        /// <summary>
        /// Expanded text of this block.
        /// </summary>
        public override string Text => String.Concat(children.Select(n => n.Text));

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="source">Source block expanded.</param>
        /// <param name="context">Context block expanded.</param>
        /// <param name="expandedChildNodes">Expanded child nodes.</param>
        /// <param name="issues">Issues encountered during expansion.</param>
        public ExpandedBlock(
            Block source,
            IExpansionContext context,
            List<ExpandedPlaceholderTemplateNode> expandedChildNodes,
            List<PlaceholderExpansionIssue> issues = null
        ) : base(source, context, expandedChildNodes, issues)
        {
        }
    }
}
