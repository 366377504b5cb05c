/*
 * Outputs the vault's GUID as a single text value. The incoming vault context is only passed along
 * as the source of the expanded level.
 */
using SolviVio.Common;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;
using System.Collections.Generic;

namespace SolviVio.Placeholders.Commands
{
    public class VaultGuidPlaceholder : PlaceholderCommandHandler
    {
        public override ExpansionContextType ContextType => ExpansionContextType.NormalText;

        public override ExpansionContextType[] AcceptsContextTypes => new[] { ExpansionContextType.Vault };

        protected override PlaceholderLevelType[] SupportedTypes => new[] { PlaceholderLevelType.Simple };

        public override ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            // The result always holds exactly one entry, whatever the context contains, because
            // the GUID comes from the handler's vault rather than from the context.
            TextContext newContext = new TextContext
            {
                Vault.GetGUID()
            };
            return new ExpandedLevel(Level, context, newContext);
        }

        protected override List<PlaceholderTemplateIssue> Initialize()
        {
            return new List<PlaceholderTemplateIssue>();
        }
    }
}
