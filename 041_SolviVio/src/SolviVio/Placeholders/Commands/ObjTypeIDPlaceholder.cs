/*
 * Maps each object in the context to its object type ID as an unformatted integer. The ID is taken
 * directly from the context's objects, with no cache lookup.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class ObjTypeIDPlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.UnformattedInteger;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            IntegerContext newContext = new IntegerContext();
            foreach (ObjVerEx current in context as ObjectContext)
            {
                // Two objects of the same type give the same integer twice. A following unique
                // step is needed if only distinct types are wanted.
                newContext.Add(current.Type);
            }
            return new ExpandedLevel(Level, context, newContext);
        }
    }
}
