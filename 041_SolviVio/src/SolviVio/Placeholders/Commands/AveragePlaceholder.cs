using System.Collections.Generic;
using System.Linq;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Issues;

namespace SolviVio.Placeholders.Commands
{
    /// <summary>
    /// A command that calculates average value of a collection. Recommendedly placed after a collection-returning level.
    /// </summary>
    public class AveragePlaceholder
        : PlaceholderCommandHandler
    {
        /// <inheritdoc />
        public override ExpansionContextType[] AcceptsContextTypes { get { return new ExpansionContextType[] { ExpansionContextType.FloatCollection, ExpansionContextType.IntegerCollection }; } }

        /// <inheritdoc />
        public override ExpansionContextType ContextType => ExpansionContextType.FloatCollection;

        /// <inheritdoc />
        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        /// <inheritdoc />
        public override ExpandedLevel Expand(IExpansionContext input, ObjVerExReadCache cache)
        {
            // Enumerable.Average throws on an empty sequence, so an empty collection is skipped
            // and yields no value.
            FloatContext output = new FloatContext();
            List<PlaceholderExpansionIssue> issues = null;

            FloatContext asFloat = input as FloatContext;
            // Floats are checked before integers. Input that is neither produces an issue and an
            // empty output instead of an exception.
            if (asFloat != null)
            {
                // Calculate average.
                if (asFloat.SafeCast<double>().Any())
                    output.Add(asFloat.SafeCast<double>().Average());
            }
            else
            {
                IntegerContext asInteger = input as IntegerContext;
                if (asInteger != null)
                {
                    // Calculate average.
                    if (asInteger.SafeCast<int>().Any())
                        output.Add(asInteger.SafeCast<int>().Average());
                }
                else
                {
                    issues = new List<PlaceholderExpansionIssue>
                    {
                        new InvalidExpansionContextIssue(Level, input.ContextType)
                    };
                }
            }

            return new ExpandedLevel(Level, input, output, null, issues);
        }
    }
}
