using System;
using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Resources;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// A class that holds a complete template placeholder and all its expansions.
    /// </summary>
    public sealed class Placeholder
        : PlaceholderTemplateElement
    {
        /// <inheritdoc />
        public override PlaceholderNodeType Type { get { return PlaceholderNodeType.Placeholder; } }

        /// <inheritdoc />
        public override string Text => $"%{string.Join(".", children.Select(l => l.Text).ToArray())}%";

        /// <inheritdoc />
        public override PlaceholderNodeType[] ValidChildTypes => new[] { PlaceholderNodeType.Level };

        /// <summary>
        /// This placeholder's <see cref="PlaceholderLevel"/>s.
        /// </summary>
        public IEnumerable<PlaceholderLevel> Levels => children.Cast<PlaceholderLevel>();

        /// <summary>
        /// The expansion context type this placeholder accepts.
        /// </summary>
        public ExpansionContextType[] AcceptsContextTypes
        {
            get
            {
                var firstLevel = Levels.FirstOrDefault();
                return firstLevel == null ? new ExpansionContextType[1] : firstLevel.AcceptsContextTypes;
            }
        }

        /// <summary>
        /// The expansion context type this placeholder expands to.
        /// </summary>
        public ExpansionContextType ContextType
        {
            get
            {
                var lastLevel = Levels.LastOrDefault();
                // A placeholder with no levels reports Empty. The validator skips the data type
                // check for Empty.
                return lastLevel == null ? ExpansionContextType.Empty : lastLevel.ContextType;
            }
        }

        /// <summary>
        /// Creates a new instance of <see cref="Placeholder"/> using the specified parent.
        /// </summary>
        /// <param name="parent"></param>
        public Placeholder(PlaceholderTemplateNode parent)
            : base(parent)
        {
        }

        /// <inheritdoc />
        public override ExpandedPlaceholderTemplateNode Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // Both are required because every level expands against the context and reads or fills
            // the shared cache.
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            // Levels form a pipeline. Each level expands against the results of the one before it,
            // so reordering levels changes what every later level receives.
            List<ExpandedPlaceholderTemplateNode> expansions = new List<ExpandedPlaceholderTemplateNode>();
            IExpansionContext inContext = context;
            foreach (var level in Levels)
            {
                var expandedLevel = (ExpandedLevel)level.Expand(inContext, cache);
                inContext = expandedLevel.Results;
                expansions.Add(expandedLevel);
            }
           
            // The original input context is passed, not the last level's results. The per-level
            // expansions carry the intermediate and final values.
            return new ExpandedPlaceholder(this, context, expansions, null, Settings.HideMissingValues, Settings.DefaultEncoder, Settings.UserSession);
        }
    }
}
