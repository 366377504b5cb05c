/*
 * Declares collecting version data for changed objects, one Result each, while skipping the given
 * locations. The filtering variant also returns the item changes for files it left out, and
 * UpdateClient replaces the client in use.
 */
using Mfiles.Connectors.Functional.Structures;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    public interface IObjectVersionDataCollector
    {
        IReadOnlyList<Result<ObjectVersionDataWrapper>> CollectObjectVersionDataForChangedObjects(
            IEnumerable<IChange> changes,
            IEnumerable<Guid> locationsToSkip);
        IReadOnlyList<Result<ObjectVersionDataWrapper>> CollectObjectVersionDataForChangedObjectsWithFiltering(
            IEnumerable<IChange> changes,
            IEnumerable<Guid> locationsToSkip,
            bool filterOutItemChangesForFiles,
            out List<string> filteredOutItemChangesForFiles);
        void UpdateClient(ISharePointClientOnline client);
    }
}
