using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    /// <summary>
    /// This class is the base class for all placeholders that can simply expand the placeholder when there's a simple object context containing object version information.
    /// </summary>
    public abstract class SimpleObjectToTextPlaceholderBase : PlaceholderCommandHandler
    {
        /// <summary>
        /// Determines if the placeholder needs the full <see cref="ObjVerEx"/> object or if the ObjVers are enough.
        /// </summary>
        public abstract bool LoadObjects { get; }

        /// <summary>
        /// Produces plain text from an object context. Subclasses supply only the per-object text.
        /// </summary>
        public override ExpansionContextType ContextType => ExpansionContextType.NormalText;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            TextContext newContext = new TextContext();

            // Figure out whether we need the full objver or if the ObjVer is enough
            IEnumerable<ObjVerEx> contextObjects = !LoadObjects ? context as IEnumerable<ObjVerEx> : cache.Resolve(context as ObjectContext, Settings.UserSession);

            foreach (ObjVerEx current in contextObjects)
            {
                newContext.Add(GetObjectText(current));
            }
            return new ExpandedLevel(Level, context, newContext);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }

        /// <summary>
        /// Gets the text to render from an <see cref="ObjVerEx"/>.
        /// </summary>
        /// <param name="objVerEx">The object.</param>
        /// <returns>The text that should be rendered.</returns>
        public abstract string GetObjectText(ObjVerEx objVerEx);
    }
}
