/*
 * Ends a block started by a ForEachPlaceholder. Its own expansion passes the context through with
 * no output, and it only accepts the Vault context that the loop produces.
 */
using SolviVio.Configuration.Placeholders;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders.Commands
{
    public class NextPlaceholder : BlockCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.Vault;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Vault };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            return new ExpandedLevel(Level, context, null);
        }

        public override bool ClosesBlock(Block block)
        {
            // Only the handler of the last level at the block's start is checked. A block opened
            // by any other command is therefore not closed by this one.
            return block.Start.Levels.Last().Handler is ForEachPlaceholder;
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
