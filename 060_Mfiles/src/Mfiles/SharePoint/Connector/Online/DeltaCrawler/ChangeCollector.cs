using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Logging;
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public class ChangeCollector : IChangeCollector
    {
        public ISiteChangeCollector _siteChangeCollector;
        readonly ISharePointClientOnline _client;
        readonly HashSet<Guid> _websitesOutOfScope;

        public ChangeCollector(ISharePointClientOnline client, ISiteChangeCollector siteChangeCollector, HashSet<Guid> websitesOutOfScope)
        {
            this._client = client;
            this._websitesOutOfScope = websitesOutOfScope;
            _siteChangeCollector = siteChangeCollector;
        }

        /// <summary>
        /// Collects changes between two tokens and keeps one change per object identifier. A
        /// preferredBatchSize of -1 means no cap on distinct objects, and the query then fetches
        /// 1000 changes per round trip.
        /// </summary>
        public ChangeCollectionResult CollectChanges(string startPosition, string endPosition, int preferredBatchSize, ChangeKind changesToCollect = ChangeKind.Normal)
        {
            var changesByIdentity = new Dictionary<string, Change>();
            var changeQuery = this.CreateQuery(startPosition, endPosition, preferredBatchSize, changesToCollect);
            // If the first fetch returns nothing, the end position (or the start position when no
            // end is given) is reported back as the latest token.
            var latestChangeToken = string.IsNullOrEmpty(endPosition) ? startPosition : endPosition;
            var hasMoreChanges = false;

            // The batch size counts distinct surviving objects, not raw changes. Duplicates and
            // deletes let the loop fetch more pages, and the last page can push the count past the
            // preferred size.
            while (preferredBatchSize == -1 || changesByIdentity.Count < preferredBatchSize)
            {
                var changes = this._siteChangeCollector.ExecuteChangeCollection(changeQuery);

                // A full page is taken to mean more changes may follow. A final page of exactly
                // FetchLimit changes therefore costs one extra fetch that comes back empty.
                hasMoreChanges = changes.Count >= changeQuery.FetchLimit;
                CyviRel.Logging.MfLog.Debug("Number of changes: " + changes.Count);
                if (!changes.Any())
                {
                    break;
                }

                // The token comes from the last raw change, before the scope filter. Out-of-scope
                // changes still move the position forward, so they are not fetched again.
                latestChangeToken = changes.Last().ChangeToken;

                UpdateDictionaryOfExistingChangedObjects(changes.Where(c => !this._websitesOutOfScope.Contains(c.WebId)), changesByIdentity);

                if (!hasMoreChanges)
                {
                    break;
                }

                // The next page starts at the last token seen. The end token from CreateQuery
                // stays in place.
                changeQuery.ChangeTokenStart = new ChangeToken { StringValue = latestChangeToken };
            }

            return new ChangeCollectionResult(changesByIdentity.Values, latestChangeToken, hasMoreChanges);
        }

        /// <summary>
        /// Changes are expected in log order, so a later normal change replaces an earlier one.
        /// Role definition changes outrank role assignment changes, and both outrank normal
        /// changes.
        /// </summary>
        private static void UpdateDictionaryOfExistingChangedObjects(IEnumerable<Change> changes, Dictionary<string, Change> changesByIdentity)
        {
            foreach (var changedObject in changes)
            {
                // A delete drops anything already collected for the object, and the delete itself
                // is not kept. An add followed by a delete in one batch leaves no entry.
                if (changedObject.ChangeType == ChangeType.DeleteObject)
                {
                    changesByIdentity.Remove(changedObject.ObjectIdentifier);
                    continue;
                }

                if (!changedObject.IsRoleAssignmentOrDefinitionChange)
                {
                    if (!changesByIdentity.TryGetValue(changedObject.ObjectIdentifier, out var changeInDictionary))
                    {
                        changesByIdentity[changedObject.ObjectIdentifier] = changedObject;
                        continue;
                    }

                    if (!changeInDictionary.IsRoleAssignmentOrDefinitionChange)
                    {
                        changesByIdentity[changedObject.ObjectIdentifier] = changedObject;
                        continue;
                    }

                    // Intentionally NOT replaced: more change types to an item does not overide role assignment or definition.
                    continue;
                }

                // Intentionally NOT replaced: role definition change overrides normal update changes.
                if (!changedObject.IsRoleDefinitionChange && changesByIdentity.TryGetValue(changedObject.ObjectIdentifier, out var existingChange) && existingChange.IsRoleDefinitionChange)
                {
                    // There was already a DefinitionChange, keeping that one and not overriding it ("promoting" change with lesser results in change collection)
                    continue;
                }

                // This line is reached only for role changes. A role definition change replaces
                // anything. A role assignment change replaces anything except an existing role
                // definition change.
                changesByIdentity[changedObject.ObjectIdentifier] = changedObject;
            }
        }

        /// <summary>
        /// ChangeKind picks which change types are requested. All four object kinds (file, item,
        /// list, web) are always included.
        /// </summary>
        private ChangeQuery CreateQuery(string startPosition, string endPosition, int preferredBatchSize, ChangeKind changesToCollect)
        {
            MfLog.Debug(string.Format("Creating query for collecting {0} changes from {1}", changesToCollect, startPosition));

            // This constructor call starts with every change type and object type off. Only the
            // flags set below are requested.
            var query = new ChangeQuery(false, false);
            if (changesToCollect == ChangeKind.RoleAssignmentOrDefinition || changesToCollect == ChangeKind.All)
            {
                query.RoleAssignmentAdd = true;
                query.RoleAssignmentDelete = true;
                query.RoleDefinitionAdd = true;
                query.RoleDefinitionDelete = true;
                query.RoleDefinitionUpdate = true;
            }

            if (changesToCollect == ChangeKind.Normal || changesToCollect == ChangeKind.All)
            {
                query.Add = true;
                query.DeleteObject = true;
                query.Move = true;
                query.Rename = true;
                query.Restore = true;
                query.Update = true;
            }

            query.File = true;
            query.Item = true;
            query.List = true;
            query.Web = true;

            // Without security trimming, changes come back whether or not the calling account can
            // see them.
            query.RequireSecurityTrim = false;

            // A null or empty start leaves ChangeTokenStart unset. The same applies to the end
            // position below.
            if (!string.IsNullOrEmpty(startPosition))
            {
                query.ChangeTokenStart = new ChangeToken { StringValue = startPosition };
            }

            if (!string.IsNullOrEmpty(endPosition))
            {
                query.ChangeTokenEnd = new ChangeToken { StringValue = endPosition };
            }

            // There is a possibility of hang for a some reason using "-1" as a argument, while it is normal for other batch sizes that are higher than 0
            // and come from user. Although the use of "-1" can be a bug, callers expect it to behave like before
            query.FetchLimit = preferredBatchSize == -1 ? 1000 : preferredBatchSize;

            return query;
        }
    }
}
