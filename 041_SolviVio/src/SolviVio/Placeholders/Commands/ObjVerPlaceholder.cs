using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using SolviVio.Placeholders.Commands;
using MFilesAPI;
using System;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    /// <summary>
    /// Outputs one version number per incoming object, in input order. Unspecified versions are
    /// filled with the current version.
    /// </summary>
    class ObjVerPlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType { get; } = ExpansionContextType.Objver;
        public override ExpansionContextType[] AcceptsContextTypes { get; } = new[] { ExpansionContextType.Object };

        protected override PlaceholderLevelType[] SupportedTypes => new PlaceholderLevelType[] { PlaceholderLevelType.Vaf };

        protected override List<PlaceholderTemplateIssue> Initialize()
            => new List<PlaceholderTemplateIssue>();

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // Build our output context.
            var output = new IntegerContext();
            // Maps each object without a specific version to its output slot. If the same object
            // appears twice unversioned, only its last slot is mapped and the earlier one stays
            // -1.
            var notSpecificOutputIndexByObjId = new Dictionary<ObjID, int>(new ObjIDEqualityComparer());
            foreach (var o in context as ObjectContext)
            {
                if (o.SpecificVersion == false)
                {
                    // Need to fetch the current version as the input is unspecified.
                    notSpecificOutputIndexByObjId[o.ObjID] = output.Count;
                    // -1 is a placeholder until the current version is fetched below. Objects the
                    // cache does not return keep -1.
                    output.Add(-1);
                }
                else
                    output.Add(o.Version);
            }

            // Fetch the current versions of any unspecified objects.
            foreach (var o in cache.Resolve(notSpecificOutputIndexByObjId.Keys))
                output[notSpecificOutputIndexByObjId[o.ObjID]].SetValue(MFDataType.MFDatatypeInteger, o.Version);

            return new ExpandedLevel(Level, context, output);
        }
    }
}
