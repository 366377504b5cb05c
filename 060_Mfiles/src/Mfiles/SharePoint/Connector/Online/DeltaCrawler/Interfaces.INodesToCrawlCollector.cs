/*
 * Declares collecting the folders to crawl between two change positions. The collector also
 * exposes role-change flags and a list of filtered-out item role changes for files, and a
 * ClearState method.
 */
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public interface INodesToCrawlCollector
    {
        IEnumerable<FolderIdentityWrapper> CollectNodesToCrawl(string startPosition, string endPosition);
        void ClearState();
        List<string> FilteredOutItemRoleChangesForFiles { get; }
        bool HasRoleDefinitionChanges { get; }
        bool HasRoleAssignmentChangesInRoot { get; }
        bool HasFileItemRoleAssignmentChanges { get; }
        bool HasFileRoleAssignmentChanges { get; }
    }
}
