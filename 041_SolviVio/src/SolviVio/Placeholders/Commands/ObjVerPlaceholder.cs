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
            // Maps each object without a specific version to its output slots. If the same object
            // appears more than once unversioned, every one of its slots is mapped.
            var notSpecificOutputIndexByObjId = new Dictionary<ObjID, List<int>>(new ObjIDEqualityComparer());
            foreach (var o in context as ObjectContext)
            {
                if (o.SpecificVersion == false)
                {
                    // Need to fetch the current version as the input is unspecified.
                    List<int> indices;
                    if (!notSpecificOutputIndexByObjId.TryGetValue(o.ObjID, out indices))
                        notSpecificOutputIndexByObjId[o.ObjID] = indices = new List<int>();
                    indices.Add(output.Count);
                    // -1 is a placeholder until the current version is fetched below. Objects the
                    // cache does not return keep -1.
                    output.Add(-1);
                }
                else
                    output.Add(o.Version);
            }

            // Fetch the current versions of any unspecified objects.
            foreach (var o in cache.Resolve(notSpecificOutputIndexByObjId.Keys))
                foreach (var i in notSpecificOutputIndexByObjId[o.ObjID])
                    output[i].SetValue(MFDataType.MFDatatypeInteger, o.Version);

            return new ExpandedLevel(Level, context, output);
        }
    }
}
