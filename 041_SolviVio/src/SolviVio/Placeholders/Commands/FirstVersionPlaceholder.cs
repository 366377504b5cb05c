using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{

    /// <summary>
    /// A command that resolves to the first version/oldest version of an object.
    /// </summary>
    /// <remarks>
    /// As object versions expand to multiple "current contexts" (versions), this can't be used as the first command right after a property value. Use it after a <see cref="CurrentContextPlaceholder"/> or <see cref="ObjOrObjVerPlaceholder"/>.
    /// </remarks>
    public class FirstVersionPlaceholder
        : PlaceholderCommandHandler
    {
        /// <inheritdoc />
        public override ExpansionContextType ContextType => ExpansionContextType.ObjectCollection;

        /// <inheritdoc />
        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.ObjectCollection };

        /// <inheritdoc />
        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        /// <inheritdoc />
        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            List<ObjVerEx> versions = new List<ObjVerEx>();

            var output = new ObjectContext();
            // Versions are numbered from 1, so version 1 is the oldest version of each object.
            const int firstVersion = 1;
            // The input must be an ObjectContext. Each object is replaced by a reference to its
            // first version, keeping type and ID.
            foreach (ObjVerEx value in context as ObjectContext)
            {
                versions.Add(new ObjVerEx(Vault, value.Type, value.ID, firstVersion));
            }

            // Ensure all are loaded
            ObjVerEx.EnsureAllLoaded(versions, true);

            // Add all the loaded ones to the cache and output.
            foreach (var val in versions)
            {
                // Versions that fail to load are dropped silently, so the output can hold fewer
                // objects than the input.
                if (val.IsLoaded)
                {
                    cache.Cache(val);
                    output.Add(val);
                }
            }

            return new ExpandedLevel(Level, context, output);
        }

        /// <inheritdoc />
        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
