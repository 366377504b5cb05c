/*
 * Turns each object in the context into its internal ID as an unformatted integer. The ID is read
 * straight from the context's objects, with no lookup through the read cache.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class InternalIDPlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.UnformattedInteger;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object, ExpansionContextType.UserReference };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            IntegerContext newContext = new IntegerContext();
            foreach (ObjVerEx current in context as ObjectContext)
            {
                // Each object adds one integer, so output count and order match the input,
                // duplicates included. An empty context yields an empty integer context.
                newContext.Add(current.ID);
            }
            return new ExpandedLevel(Level, context, newContext);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
