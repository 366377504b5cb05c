using System.Collections.Generic;
using System.Linq;
using CyviRel.Aino.Helpers;
using MFilesAPI;
using static CyviRel.Aino.Chat.SemanticIndexingMetadataFields;

namespace CyviRel.Aino.Chat
{
    /// <summary>
    /// Limits a search to the documents the current user may see: the document's access list
    /// must name the user ("u{id}") or one of the user's groups ("g{id}").
    /// </summary>
    public static class AclFiltersUtils
    {
        public static string GetAclFilters(IVault vault)
        {
            var identities = new List<string> { $"u{vault.CurrentLoggedInUserID}" };
            identities.AddRange(VaultOperations.GetUserGroupsIds(vault).Select(id => $"g{id}"));
            return $"{nameof(Fields.acl)}/{ODataFiltersUtils.AnyOperator}(a: {ODataFiltersUtils.SearchInOperator}(a, '{string.Join(",", identities)}', ','))";
        }
    }
}
