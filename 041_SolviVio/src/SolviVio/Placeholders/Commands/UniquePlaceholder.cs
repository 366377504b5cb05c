/*
 * Reduces any kind of context to its distinct values by delegating to the context's own
 * UniqueValues. How duplicates are recognised therefore depends on each context type.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class UniquePlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.UniqueValue;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Any };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // The original context is kept as the level's source and the deduplicated one becomes
            // its result.
            return new ExpandedLevel(Level, context, context.UniqueValues());
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
