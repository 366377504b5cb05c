/*
 * Passes its input context through unchanged: it accepts only an object context, reports an object
 * context, supports only the simple level format and raises no template issues.
 */
using System.Collections.Generic;
using SolviVio.Configuration.Placeholders;

namespace SolviVio.Placeholders.Commands
{
    /// <summary>
    /// A command that resolves to the existing current context - retains the context.
    /// </summary>
    public class CurrentContextPlaceholder
        : PlaceholderCommandHandler
    {
        /// <inheritdoc />
        public override ExpansionContextType ContextType => ExpansionContextType.Object;

        /// <inheritdoc />
        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Object};

        /// <inheritdoc />
        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        /// <inheritdoc />
        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // Returning the input as the results means the next level in the placeholder receives
            // exactly what this level received.
            return new ExpandedLevel(Level, context, context);
        }

        /// <inheritdoc />
        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
