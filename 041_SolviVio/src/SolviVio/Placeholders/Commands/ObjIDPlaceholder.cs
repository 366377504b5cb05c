/*
 * Produces each object's display ID as text. The objects are first resolved through the read cache
 * using the settings' user session, and then their object information is read.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class ObjIDPlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.NormalText;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            TextContext newContext = new TextContext();
            // The loop walks the resolved sequence rather than the raw context, so the texts
            // follow whatever Resolve returns for these objects.
            foreach (ObjVerEx current in cache.Resolve(context as ObjectContext, Settings.UserSession))
            {
                newContext.Add(current.Info.DisplayID);
            }
            return new ExpandedLevel(Level, context, newContext);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
