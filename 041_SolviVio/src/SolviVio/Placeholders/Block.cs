using System;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// A class that holds a whole block.
    /// </summary>
    public class Block
        : PlaceholderTemplateElement
    {
        /// <inheritdoc />
        public override PlaceholderNodeType Type => PlaceholderNodeType.Block;

        /// <inheritdoc />
        public override string Text =>  string.Concat(children.Select(s => s.ToString()));

        /// <inheritdoc />
        public override PlaceholderNodeType[] ValidChildTypes => new[] { PlaceholderNodeType.Block, PlaceholderNodeType.Placeholder, PlaceholderNodeType.Text };

        /// <summary>
        /// Holds the placeholder that started this block.
        /// </summary>
        public Placeholder Start { get; private set; }

        /// <summary>
        /// Holds the placeholder that ends this block.
        /// </summary>
        public Placeholder End { get; private set; }

        /// <summary>
        /// Creates a new instance of <see cref="Block"/> to the specified parent with specified placeholder starting this block.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="blockStart"></param>
        public Block(PlaceholderTemplateNode parent, Placeholder blockStart)
            : base(parent)
        {
            // End stays null until Close is called, so a block that is never closed has no end
            // placeholder.
            Start = blockStart;
        }

        /// <summary>
        /// Closes this block.
        /// </summary>
        /// <param name="blockEnd"></param>
        public void Close(Placeholder blockEnd)
        {
            End = blockEnd;
        }

        /// <inheritdoc />
        public override ExpandedPlaceholderTemplateNode Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // Both are required because child placeholders expand with them and throw on null too.
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            // Sub-blocks do not produce output through this block. Only its direct text and
            // placeholder children expand.
            var expansions =
                children
                .Where(c => false == c is Block) // Remove any sub-blocks.
                .Select(c => c.Expand(context, cache))
                .ToList();

            return new ExpandedBlock(this, context, expansions);
        }
    }
}
