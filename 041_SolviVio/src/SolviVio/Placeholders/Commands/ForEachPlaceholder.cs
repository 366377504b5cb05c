/*
 * Repeats a block once for each object. Each object in the incoming context is expanded through
 * the opened block on its own, and the results become child nodes of this level.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class ForEachPlaceholder : BlockCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.Vault;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // Expand needs a block attached to this handler before it runs; without one it throws
            // instead of producing an empty loop.
            if (this.OpenedBlock == null)
                throw new InvalidOperationException();

            List<ExpandedPlaceholderTemplateNode> nodeContents = new List<ExpandedPlaceholderTemplateNode>();
            foreach (ObjVerEx item in context as ObjectContext)
            {
                // Each object gets a fresh single-item context, so the block sees only that
                // object. Three objects give three block expansions, in input order.
                nodeContents.Add(OpenedBlock.Expand(new ObjectContext() { item }, cache)); 
            }
            // The output context is null, so the per-object results reach the caller only as the
            // child node list.
            return new ExpandedLevel(Level, context, null, nodeContents);
        }

        public override bool OpensBlock()
        {
            return true;
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
