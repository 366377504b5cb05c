/*
 * Turns role assignment and role definition changes between two change positions into folder nodes
 * to crawl. A role definition change, or any collected change on the root web, yields one root
 * node covering the whole tree. Otherwise web, list and item role changes are resolved to object
 * data in that order. Change location IDs from nodes found so far are passed to each later step as
 * locations to skip. The collector also keeps flags for file role assignment changes and a list of
 * item changes for files that were filtered out. DeltaCrawlerPosition reads these after each
 * CollectNodesToCrawl call, which resets them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.ExternalRepositories;
using Mfiles.Connectors.Functional.Structures;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public class NodesToCrawlCollector : INodesToCrawlCollector
    {
        private readonly IChangeCollector _changeCollector;
        private readonly IObjectVersionDataCollector _objectVersionDataCollector;
        public bool HasRoleDefinitionChanges { get; private set; }
        public bool HasRoleAssignmentChangesInRoot { get; private set; }
        public List<string> FilteredOutItemRoleChangesForFiles { get; private set; } = new List<string>();
        /// <summary>
        /// True when the item pass filtered out at least one item role change that belongs to a
        /// file.
        /// </summary>
        public bool HasFileItemRoleAssignmentChanges => FilteredOutItemRoleChangesForFiles.Any();
        public bool HasFileRoleAssignmentChanges { get; private set; }
        private readonly Guid _rootWebId = Guid.Empty;
        public NodesToCrawlCollector(IChangeCollector changeCollector, IObjectVersionDataCollector objectVersionDataCollector, Guid rootWebId)
        {
            _changeCollector = changeCollector ?? throw new ArgumentNullException(nameof(changeCollector));
            _objectVersionDataCollector = objectVersionDataCollector ?? throw new ArgumentNullException(nameof(objectVersionDataCollector));
            _rootWebId = rootWebId;
        }

        /// <summary>
        /// Only file-related state is reset here; the role definition and root flags are
        /// overwritten on each collect instead.
        /// </summary>
        public void ClearState()
        {
            HasFileRoleAssignmentChanges = false;
            FilteredOutItemRoleChangesForFiles.Clear();
        }

        public IEnumerable<FolderIdentityWrapper> CollectNodesToCrawl(string startPosition, string endPosition)
        {
            ClearState();
            var changes = _changeCollector.CollectChanges(startPosition, endPosition, -1, ChangeKind.RoleAssignmentOrDefinition);

            HasRoleDefinitionChanges = changes.RoleDefinitionChanges.Any();
            // Any collected change whose web is the root web counts, whatever object it is on.
            HasRoleAssignmentChangesInRoot = changes.Any(r => _rootWebId == r.WebId);
            HasFileRoleAssignmentChanges = changes.FileRoleAssignmentChanges.Any();

            var nodesToCrawl = new HashSet<FolderIdentityWrapper>();
            
            // Detection of root-level changes
            if (HasRoleDefinitionChanges || HasRoleAssignmentChangesInRoot)
            {
                // A single root node stands for the whole tree, so no per-object resolution runs
                // and the filtered-out list stays empty.
                nodesToCrawl.Add(new FolderIdentityWrapper(new FolderIdentity("__ROOT__|__ROOT__|F")));
            }
            else if (changes.Count > 0)
            {
                // The set is still empty here, so the web pass skips no locations; the list pass
                // then skips IDs taken from web results, and the item pass skips IDs from both.
                var collectionResults = CollectObjectDataWithFiltering(changes.WebRoleAssignmentOrDefinitionChanges,
                    CollectorHelper.GetLocationIdsIfAvailable(nodesToCrawl));
                nodesToCrawl.UnionWith(GetIdentitiesForSuccessfulFolderResults(collectionResults));

                collectionResults = CollectObjectDataWithFiltering(changes.ListRoleAssignmentChanges,
                    CollectorHelper.GetLocationIdsIfAvailable(nodesToCrawl));
                nodesToCrawl.UnionWith(GetIdentitiesForSuccessfulFolderResults(collectionResults));

                // We filter folder changes for files. 
                collectionResults = CollectObjectDataWithFiltering(changes.ItemRoleAssignmentChanges,
                    CollectorHelper.GetLocationIdsIfAvailable(nodesToCrawl), filterOutItemChangesForFiles: true);
                nodesToCrawl.UnionWith(GetIdentitiesForSuccessfulFolderResults(collectionResults));

            }
            return nodesToCrawl;
        }

        /// <summary>
        /// Failed results are dropped, as are results that are neither web, list nor folder
        /// changes, such as item changes on files.
        /// </summary>
        private static IEnumerable<FolderIdentityWrapper> GetIdentitiesForSuccessfulFolderResults(
            IReadOnlyList<Result<ObjectVersionDataWrapper>> collectionResults)
        {
            return collectionResults
                .Where(r => r.Successful)
                .Where(r => r.Data.Value.IsWebRoleChange || r.Data.Value.IsListRoleChange || r.Data.Value.IsFolderRoleChange)
                .Select(r => r.Data.Value.ToFolderIdentityWrapper()).ToList();
        }

        private IReadOnlyList<Result<ObjectVersionDataWrapper>> CollectObjectDataWithFiltering(
            IEnumerable<Change> changes, 
            IEnumerable<Guid> locationsToSkip, 
            bool filterOutItemChangesForFiles = false)
        {
            if (changes == null)
            {
                throw new ArgumentNullException(nameof(changes));
            }
            // Returns early without calling the data collector, so an empty item pass leaves
            // FilteredOutItemRoleChangesForFiles as ClearState left it.
            if (!changes.Any())
            {
                return new List<Result<ObjectVersionDataWrapper>>();
            }
            var results = _objectVersionDataCollector
                .CollectObjectVersionDataForChangedObjectsWithFiltering(changes, locationsToSkip, filterOutItemChangesForFiles, out var filteredOutFolderChanges);
            if (filterOutItemChangesForFiles)
            {
                // Only the item pass sets this list, and it replaces the previous list instead of
                // appending to it.
                FilteredOutItemRoleChangesForFiles = filteredOutFolderChanges;
            }
            return results;
        }
    }
}
