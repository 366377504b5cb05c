/*
 * A placeholder handler that cannot expand anything. Initialization always reports a single
 * UnknownCommandIssue carrying the level's text, and expansion always returns an empty context
 * without reading the input or the cache.
 */
using System.Collections.Generic;
using System.Web;

using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Commands;
using SolviVio.Placeholders.Issues;

namespace SolviVio.Placeholders.Commands
{
    public class UnknownPlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.Unexpandable;
        /// <summary>
        /// Accepts only unexpandable input, matching its own Unexpandable output type.
        /// </summary>
        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Unexpandable };
        /// <summary>
        /// An empty array means no placeholder level type is supported.
        /// </summary>
        protected override PlaceholderLevelType[] SupportedTypes => new PlaceholderLevelType[0];


        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>()
            {
                new UnknownCommandIssue(Level, this.Level.Text)
            };
        }
        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            return new ExpandedLevel(Level, context, ExpansionContext.None);
        }
    }
}
