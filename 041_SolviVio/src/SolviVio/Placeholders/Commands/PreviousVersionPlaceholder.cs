/*
 * Steps each object back through its version history: one version by default, or the count given
 * as the indexed parameter.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class PreviousVersionPlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.Object;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple, PlaceholderLevelType.Indexed };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            ObjectContext previousVersions = new ObjectContext();
            // On an indexed level the parameter is parsed as an integer; for example, "3" walks
            // back three versions. A non-numeric parameter makes int.Parse throw FormatException.
            int numberOfPreviousVersions = Level.LevelType == PlaceholderLevelType.Indexed ? int.Parse(Parameter) : 1;
            foreach (ObjVerEx current in context as ObjectContext)
            {
                ObjVerEx currentOrPrevious = current;
                for (int i = 0; i < numberOfPreviousVersions; i++)
                {
                    // Once PreviousVersion yields null, the walk stops and null itself is added.
                    // The output therefore keeps one entry per input object.
                    if (currentOrPrevious == null)
                        break;
                    currentOrPrevious = currentOrPrevious.PreviousVersion;
                }
                previousVersions.Add(currentOrPrevious);
            }
            return new ExpandedLevel(Level, context, previousVersions);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
