using Mfiles.Connectors.Functional.Structures;
using Mfiles.Connectors.Wrapping;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using Mfiles.SharePoint.Connector.Core.Factories;
using Mfiles.SharePoint.Connector.Online.ConnectorOperations;
using Mfiles.SharePoint.Connector.Online.DeltaCrawler.FolderCrawler;
using CyviRel.Extensibility.ExternalRepositories;
using CyviRel.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    /// <summary>
    /// Implements an external repository crawler for SharePoint Online version 2.0.
    /// </summary>
    public sealed class SharePointDeltaCrawler
        : MarshalByRefObject, IDeltaCrawler, IConnectorCrawler
    {
        private ISharePointClientOnline _client;
        private IGraphClient _graphClient;
        private readonly IObjectVersionDataCollector _objectVersionDataCollector;
        private readonly IChangeCollector _changeCollector;
        private readonly INodesToCrawlCollector _nodesToCrawlCollector;
        private readonly TimeSpan _coolDownPeriod;
        private readonly NamedAclUsage _namedAclUsage;
        private IFactoryComplex _factoryComplex;

        /// <summary>
        /// Used to inform the user about the authorization process if needed.
        /// </summary>
        public AuthorizationInformation AuthorizationInformation => _client.AuthorizationInformation;

        /// <summary>
        /// Fixed value which states that the crawler cannot return
        /// information about removed objects.
        /// </summary>
        public bool CanReturnRemovedObjects => false;

        /// <summary>
        /// Indicates whether more objects are available.
        /// <para> Normally this property is evaluated to determine whether the IndexingJob 
        /// should call GetNextBatch method again to get more objects for indexing. However, 
        /// when PhysicalFilesIteration property of the CrawlerResponse object returned from the 
        /// GetNextBatch is set to PhysicalFilesIteration.InternalIterationInProgress, the indexing 
        /// job will call GetNextBatch method before answering to HasMoreObjects property. In that way 
        /// potentially long internal crawler iteration over objects that don't return 
        /// any object versions to the indexing job can be avoided.</para>
        /// </summary>
        public bool HasMoreObjects => TimeSinceLastChangeCollection > _coolDownPeriod || MoreObjectsMightBeAvailable;

        /// <summary>
        /// True while phase 2 may still have changes, or while phase 3 still has nodes or a live
        /// folder crawler with objects left. When false, GetNextBatchWithClientAttached resets the
        /// change state.
        /// </summary>
        private bool MoreObjectsMightBeAvailable => _moreChangesMightBeAvailable || HasObjectsFromFolderCrawling;
        
        private bool _moreChangesMightBeAvailable;

        /// <summary>
        /// Checks the node list before the folder crawler. Nodes can be queued before any folder
        /// crawler exists, and a crawler can still hold objects after its node is dropped.
        /// </summary>
        private bool HasObjectsFromFolderCrawling => CrawlerPosition.HasAnyNodeToCrawl || _folderCrawler?.HasMoreObjects == true;

        private FolderCrawler.SharePointFolderCrawler _folderCrawler;
        /// <summary>
        /// A non-empty saved folder position means phase 3 is under way. While it is,
        /// GetNextBatchWithClientAttached skips phases 1 and 2.
        /// </summary>
        private bool IsFolderCrawlingOngoing => !string.IsNullOrEmpty(CrawlerPosition.FolderCrawlerPosition);
        private Func<ISharePointClientOnline, FolderCrawler.IFolderContentsForIndexing> _createFolderContentSource;

        /// <summary>
        /// The time of the last change collection comes from the change token itself, so it
        /// survives a save and restore of the position.
        /// </summary>
        private DateTime LastChangeCollection => ChangeTokenUtils.ExtractDateTimeFromChangeToken(CrawlerPosition.LastChangeToken);

        private TimeSpan TimeSinceLastChangeCollection => DateTime.UtcNow - LastChangeCollection;

        private DeltaCrawlerPosition CrawlerPosition { get; }

        #region Constructors

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="client">Client to use.</param>
        /// <param name="graphClient"></param>
        /// <param name="changeRetentionPeriod">The limited period of time object changes can be retrieved.</param>
        /// <param name="objectVersionDataCollector">Logic for collecting object version data during a delta crawl iteration based on changes</param>
        /// <param name="changeCollector">Logic for collecting changes during a delta crawl iteration</param>
        /// <param name="coolDownPeriod">How long to wait after last change collection before ending the delta crawler.</param>
        /// <param name="namedAclUsage">Value of NamedAclUsage that can be returned to the delta crawler calling code</param>
        /// <paramref name="factoryComplex">Used for requesting other factory interfaces</paramref>
        /// <param name="createFolderContentSource">Factory method for creating the content source for the folder crawling, leave empty for default</param>
        /// <param name="nodesToCrawlCollector">Logic for collecting nodes to crawl during delta crawling phase 1</param>
        public SharePointDeltaCrawler(
            ISharePointClientOnline client,
            IGraphClient graphClient,
            TimeSpan changeRetentionPeriod,
            IObjectVersionDataCollector objectVersionDataCollector,
            IChangeCollector changeCollector,
            TimeSpan coolDownPeriod,
            NamedAclUsage namedAclUsage,
            IFactoryComplex factoryComplex,
            INodesToCrawlCollector nodesToCrawlCollector,
            Func<ISharePointClientOnline, IFolderContentsForIndexing> createFolderContentSource = null)
        {
            MfLog.Debug("Instantiating delta crawler");
            _client = client;
            _graphClient = graphClient;
            _namedAclUsage = namedAclUsage;
            _factoryComplex = factoryComplex;
            _objectVersionDataCollector = objectVersionDataCollector;
            _changeCollector = changeCollector;
            _coolDownPeriod = coolDownPeriod;
            _nodesToCrawlCollector = nodesToCrawlCollector;

            // The lambda reads the _folderCrawler field on each call rather than capturing its
            // current value. The saved position therefore follows whichever folder crawler exists
            // at save time, and it is empty when there is none.
            Func<string> nodeFilterPositionGetter = () => _folderCrawler != null ? _folderCrawler.GetCurrentPositionAsString() : string.Empty;

            // To make sure that possible shadow changes are not missed.
            var initialChangeTokenLimit = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(2));

            // The site id goes into the position, and the initial token limit lies two minutes in
            // the past. A fresh position therefore starts a little earlier than now.
            CrawlerPosition = new DeltaCrawlerPosition(
                changeRetentionPeriod,
                client.SiteId.ToString(),
                nodeFilterPositionGetter,
                _nodesToCrawlCollector,
                initialChangeTokenLimit);
            _createFolderContentSource = createFolderContentSource ?? (onlineClient => new FolderContentSource(onlineClient.GetNewOperationContext(_graphClient, _factoryComplex), _namedAclUsage));
        }

        #endregion

        /// <summary>
        /// Disposes the resources used by the crawler.
        /// </summary>
        public void Dispose()
        {
            (_client as IDisposable)?.Dispose();

            _folderCrawler?.Dispose();
        }

        /// <summary>
        /// Returns the current position from the point of view of a user of the instance.
        /// From any instance crawler point of view, the crawler position is the position
        /// the next object would be returned from.
        /// </summary>
        /// <returns>Current position as a formatted string.</returns>
        public string GetCurrentPositionAsString()
        {
            return CrawlerPosition.GetCurrentPositionAsString();
        }

        /// <summary>
        /// Returns the next batch of objects from the external repository.
        /// If object version on an object has already been returned to the indexing job again.
        /// </summary>
        /// <param name="preferredBatchSize">Number of object versions the indexing job expects to receive. 
        /// Default value is 10 per thread assigned to background indexing job.</param>
        /// <returns>Collection of object versions from the crawler.</returns>
        public CrawlerResponse GetNextBatch(int preferredBatchSize)
        {
            return CallWithClientAttached(
                () => GetNextBatchWithClientAttached(preferredBatchSize));
        }

        /// <summary>
        /// Returns the next batch of objects from the external repository.
        /// If object version on an object has already been returned to the indexing job again.
        /// </summary>
        /// <param name="preferredBatchSize">Number of object versions the indexing job expects to receive. 
        /// Default value is 10 per thread assigned to background indexing job.</param>
        /// <returns>Collection of object versions from the crawler.</returns>
        private CrawlerResponse GetNextBatchWithClientAttached(int preferredBatchSize)
        {
            const int WaitTimeSecondsForChangeTokenEnd = 1;

            // Wait 1 second before continuing to minimize possibility of a shadow change. 
            var currentTime = DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(WaitTimeSecondsForChangeTokenEnd));
            // Batch sizes of zero or below become 1. This keeps the requested count positive and
            // keeps the phase 3 loop's "fewer than preferred" test meaningful.
            preferredBatchSize = Math.Max(preferredBatchSize, 1);
            var response = new CrawlerResponse();
            ChangeCollectionResult changeResult = null;

            // Phases 1 and 2 run only when no folder crawl is in progress. A restored phase 3
            // position resumes folder crawling directly.
            if (!IsFolderCrawlingOngoing)
            {
                if (!CrawlerPosition.HasNodesToCrawlCollected)
                {
                    MfLog.Debug("Starting phase 1.");

                    // The end token is fixed before nodes are collected. Phase 1 and phase 2 then
                    // cover the same window, ending one second before now.
                    CrawlerPosition.InitializeLastChangeTokenEnd(currentTime);
                    CrawlerPosition.CollectNodesToCrawl();

                    MfLog.Debug("Finished phase 1.");
                }

                // A role definition change, or a role assignment change at the root, can affect
                // permissions anywhere. Phase 2 is skipped, the intermediate token jumps straight
                // to the end token, and the queued folder nodes are left to cover the content.
                if (_nodesToCrawlCollector.HasRoleDefinitionChanges || _nodesToCrawlCollector.HasRoleAssignmentChangesInRoot)
                {
                    MfLog.Debug("Skipping phase 2.");

                    _moreChangesMightBeAvailable = false;
                    CrawlerPosition.MoveIntermediateLastChangeToken(CrawlerPosition.LastChangeTokenEnd);
                }
                else
                {
                    // Locations already queued for folder crawling are passed to the collector to
                    // skip, so the same content is not fetched twice.
                    var locationsToSkip = CollectorHelper.GetLocationIdsIfAvailable(CrawlerPosition.NodesToCrawl);

                    MfLog.Debug("Starting or continuing phase 2.");

                    // The loop keeps reading change pages while a page had changes, yielded no
                    // objects, and more changes may follow. For example, a page of 10 changes that
                    // all fall under queued folders yields nothing and another page is read. This
                    // avoids returning empty batches.
                    do
                    {
                        changeResult = CollectChanges(CrawlerPosition.IntermediateLastChangeToken, CrawlerPosition.LastChangeTokenEnd, preferredBatchSize, CrawlerPosition.ChangesToCollect);
                        if (changeResult.Count > 0)
                        {
                            // Role assignment and definition changes are left out here. The two
                            // blocks below handle them separately.
                            var results = CollectObjectData(changeResult.Where(c => !c.IsRoleAssignmentOrDefinitionChange), locationsToSkip);
                            var numberOfObjectsBefore = response.NewAndModifiedObjects.Count;
                            AddToResponse(results, response);
                            MfLog.Debug($"Added {response.NewAndModifiedObjects.Count - numberOfObjectsBefore} " +
                                $"objects from normal changes to the response.");

                            if (_nodesToCrawlCollector.HasFileItemRoleAssignmentChanges)
                            {
                                // Only item role changes that the node collector filtered out for
                                // files are collected here. Other item role changes are left to
                                // folder crawling.
                                var fileItemRoleAssignmentChanges = changeResult.Where(c => c.IsRoleAssignmentOrDefinitionChange &&
                                    c is ItemChange &&
                                    _nodesToCrawlCollector.FilteredOutItemRoleChangesForFiles.Contains((c as ItemChange).ObjectIdentifier));

                                results = CollectObjectData(fileItemRoleAssignmentChanges, locationsToSkip);
                                numberOfObjectsBefore = response.NewAndModifiedObjects.Count;
                                AddToResponse(results, response);
                                MfLog.Debug($"Added {response.NewAndModifiedObjects.Count - numberOfObjectsBefore} " +
                                    $"objects from file item role assignment or definition changes to the response.");
                            }

                            results = CollectObjectData(changeResult.FileRoleAssignmentChanges, locationsToSkip);
                            numberOfObjectsBefore = response.NewAndModifiedObjects.Count;
                            AddToResponse(results, response);
                            if (response.NewAndModifiedObjects.Count - numberOfObjectsBefore > 0)
                            {
                                MfLog.Debug($"Added {response.NewAndModifiedObjects.Count - numberOfObjectsBefore} " +
                                    $"objects from file role assignment or definition changes to the response.");
                            }
                        }

                        // The intermediate token advances even when the page was empty. This stops
                        // the same range from being re-read on the next call.
                        CrawlerPosition.MoveIntermediateLastChangeToken(changeResult.LastChangeToken);
                    }
                    while (changeResult.Count > 0 && response.NewAndModifiedObjects.Count == 0 && changeResult.CanHaveMoreChanges);

                    // When the skipped-phase branch leaves changeResult null, no more changes are
                    // assumed.
                    _moreChangesMightBeAvailable = changeResult?.CanHaveMoreChanges ?? false;
                    if (!_moreChangesMightBeAvailable)
                    {
                        MfLog.Debug("Finished phase 2.");
                    }
                }
            }

            // Folder crawling runs only when phase 2 produced nothing in this call. A batch never
            // mixes change results with folder results from this method.
            if (response.NewAndModifiedObjects.Count == 0 && CrawlerPosition.HasAnyNodeToCrawl)
            {
                response = GetNextBatchFromFolderCrawler(preferredBatchSize);
            }

            // Once nothing remains, the node collector state is cleared and the first change token
            // is reset. The next call then starts over at phase 1.
            if (!MoreObjectsMightBeAvailable)
            {
                ResetDeltaCrawler();

                CrawlerPosition.ResetFirstChangeToken();
            }

            return response;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null sequence. An empty sequence returns an empty
        /// list without calling the collector.
        /// </summary>
        private IReadOnlyList<Result<ObjectVersionDataWrapper>> CollectObjectData(IEnumerable<Change> changes, IEnumerable<Guid> locationsToSkip)
        {
            if (changes == null)
            {
                throw new ArgumentNullException(nameof(changes));
            }

            if (!changes.Any())
            {
                return new List<Result<ObjectVersionDataWrapper>>();
            }

            return _objectVersionDataCollector.CollectObjectVersionDataForChangedObjects(changes, locationsToSkip);
        }

        private CrawlerResponse GetNextBatchFromFolderCrawler(int preferredBatchSize)
        {
            if (!CrawlerPosition.HasAnyNodeToCrawl)
            {
                return new CrawlerResponse();
            }

            if (_folderCrawler == null)
            {
                _folderCrawler = new FolderCrawler.SharePointFolderCrawler(_client, _createFolderContentSource, true);
                MfLog.Debug("Created folder crawler for phase 3.");

                // Overlapping nodes are removed before the first move, so a folder nested in
                // another queued folder is not crawled twice. If nothing remains, phase 3 ends
                // immediately.
                CrawlerPosition.RemoveOverlappingNodes();
                if (!CrawlerPosition.HasAnyNodeToCrawl)
                {
                    MfLog.Debug("No nodes after optimization. Finished phase 3.");

                    return new CrawlerResponse();
                }

                _folderCrawler.MoveToFirstPosition(CrawlerPosition.First.FolderIdentity.Id);
            }

            var compResponse = new CrawlerResponse();
            do
            {
                MfLog.Debug("Starting or continuing phase 3.");

                // Asks only for the slots still free. For example, with a preferred size of 10 and
                // 4 objects already gathered, it asks for 6.
                var response = _folderCrawler.GetNextBatchWithClientAttached(preferredBatchSize - compResponse.NewAndModifiedObjects.Count);
                // When the current node's folder is exhausted, the folder object itself is added,
                // the node is dropped, and the crawler moves to the next node.
                if (!_folderCrawler.HasMoreObjects)
                {
                    var first = CrawlerPosition.First;
                    if (first?.ObjectVersionDataWrapper == null)
                    {
                        // The root pseudo-node has no object version data of its own, so it is
                        // skipped without a log entry.
                        if (first.FolderIdentity.Id != "__ROOT__|__ROOT__|F")
                        {
                            // Object version data missing, this means that the folder was not a new one. 

                            // This can occur if the Crawler was initialized in folder crawling phase 3
                            // after restoring it from saved position.
                            MfLog.Debug($"Object version data for the {first.FolderIdentity.Id} missing, skipping.");
                        }
                    }
                    else
                    {
                        // If only the change was stored for the node, the data is collected now.
                        // No locations are skipped for this.
                        var collectionResults =
                            first.ObjectVersionDataWrapper.ObjectVersionData == null ?
                            CollectObjectData(new[] { first.ObjectVersionDataWrapper.Change as Change }, new List<Guid>()) :
                            new List<Result<ObjectVersionDataWrapper>> { Result<ObjectVersionDataWrapper>.Success(first.ObjectVersionDataWrapper) };

                        AddToResponse(collectionResults, response);
                    }

                    CrawlerPosition.DropFirst();
                    if (CrawlerPosition.HasAnyNodeToCrawl)
                    {
                        _folderCrawler.MoveToFirstPosition(CrawlerPosition.First.FolderIdentity.Id);
                        // More data is reported as available so the caller keeps asking while
                        // nodes remain.
                        response.MoreDataAvailable = CrawlerResponse.DataAvailability.Available;
                    }
                }

                // Set IndexingInfo.LastChange to the moment when this phase was executed.
                // Item crawler will set this to correct value and update the database later.
                var currentTime = DateTime.UtcNow;
                // Every object from this round gets the same timestamp.
                foreach (var objectVersionData in response.NewAndModifiedObjectsData)
                {
                    objectVersionData.IndexingInfo = new IndexingInfo { LastChange = currentTime };
                }

                compResponse.NewAndModifiedObjects = compResponse.NewAndModifiedObjects.Concat(response.NewAndModifiedObjects).ToList();
                compResponse.NewAndModifiedObjectsData = compResponse.NewAndModifiedObjectsData.Concat(response.NewAndModifiedObjectsData).ToList();
                // Availability and iteration take the values from the last inner round only.
                compResponse.MoreDataAvailable = response.MoreDataAvailable;
                compResponse.Iteration = response.Iteration;
            } while (compResponse.NewAndModifiedObjects.Count < preferredBatchSize && CrawlerPosition.HasAnyNodeToCrawl);

            MfLog.Debug($"{compResponse.NewAndModifiedObjects.Count} objects returned from folder crawling, " +
                $"{CrawlerPosition.NodesToCrawl.Count()} nodes yet to be crawled.");

            // When the last node is done, the folder crawler is disposed and cleared. This also
            // empties the folder part of the saved position.
            if (!CrawlerPosition.HasAnyNodeToCrawl)
            {
                ResetFolderCrawler();
                MfLog.Debug("Finished phase 3.");
            }

            return compResponse;
        }

        private void ResetDeltaCrawler()
        {
            _moreChangesMightBeAvailable = false;

            _nodesToCrawlCollector.ClearState();
        }

        private void ResetFolderCrawler()
        {
            _folderCrawler?.Dispose();
            _folderCrawler = null;
        }

        /// <summary>
        /// Appends successful results to the response and reports failures to the event log. While
        /// folder nodes are queued, it drops objects that lie under a queued folder. Iteration is
        /// set only when the input is non-empty.
        /// </summary>
        private void AddToResponse(IEnumerable<Result<ObjectVersionDataWrapper>> collectionResults, CrawlerResponse response)
        {
            if (!collectionResults.Any())
            {
                return;
            }

            // The failures query is lazy. It is enumerated again by Any and by the reporting
            // method.
            var failures = collectionResults.Where(r => !r.Successful).Select(r => r.Error.Value);
            if (failures.Any())
            {
                ReportFailedCollectionResults(failures, GetCurrentPositionAsString());
            }

            var dataCollected = collectionResults.Where(r => r.Successful).Select(r => r.Data.Value);

            List<ObjectVersionData> newAndModifiedObjectsData = null;
            if (!CrawlerPosition.HasAnyNodeToCrawl)
            {
                // We are done with all possible folder crawling so we don't need to filter anything out.
                newAndModifiedObjectsData = dataCollected.Select(o => o.ObjectVersionData).ToList();
            }
            else
            {
                // Filter out all objects that will be handled by the folder crawler.

                newAndModifiedObjectsData = new List<ObjectVersionData>();

                var skippedObjects = 0;
                foreach (var data in dataCollected)
                {
                    // A trailing slash is appended before the prefix test, so "/a/b" does not
                    // match "/a/bc".
                    var idStr = data.ObjectVersionData.Identity.ToConnectorIdentity(_client.Root.Value).SharePointUrl.Value + "/";
                    var skip = false;
                    foreach (var node in CrawlerPosition.NodesToCrawl)
                    {
                        var nodeIdStr = node.FolderIdentity.ToConnectorIdentity(_client.Root.Value).SharePointUrl.Value + "/";
                        if (idStr.StartsWith(nodeIdStr))
                        {
                            // The queued folder itself is kept only for a role assignment or
                            // definition change. Any other change to it is left to folder
                            // crawling.
                            if (idStr == nodeIdStr)//It's the folder or its role assignment that was changed.
                            {
                                if (!data.Change.IsRoleAssignmentOrDefinitionChange)
                                {
                                    skip = true;
                                    skippedObjects++;
                                    break;
                                }
                                else
                                {
                                    skip = false;
                                    break;
                                }
                            }

                            skip = true;
                            skippedObjects++;
                            break;
                        }
                    }

                    if (!skip)
                    {
                        newAndModifiedObjectsData.Add(data.ObjectVersionData);
                    }
                }

                if (skippedObjects > 0)
                {
                    MfLog.Debug($"{skippedObjects} objects skipped because those will be returned during folder crawling.");
                }
            }

            var newAndModified = newAndModifiedObjectsData.Select(d => d.Identity).ToList();

            response.NewAndModifiedObjects = response.NewAndModifiedObjects.Concat(newAndModified).ToList();
            response.NewAndModifiedObjectsData = response.NewAndModifiedObjectsData.Concat(newAndModifiedObjectsData).ToList();
            response.Iteration = CrawlerResponse.CrawlerIteration.Iteration1;
        }

        private void ReportFailedCollectionResults(IEnumerable<Exception> exceptionsFromFailedCollections, string collectionPosition)
        {
            var webRootServerRelativeUrl = _client.WebRootServerRelativeUrl;

            // Failures are grouped by message with line endings removed. One event log entry is
            // written per distinct message, giving its count and the first stack trace.
            var errorGroups = exceptionsFromFailedCollections.GroupBy(
                e => e.Message.WithoutLineEndings());

            foreach (var group in errorGroups)
            {
                var numOfFailures = group.Count();
                var message = $"During collection of changed objects from '{webRootServerRelativeUrl}'" +
                    $" at position '{collectionPosition}' " +
                    $"{numOfFailures} objects could not be collected due to the following error:" +
                    $"\n{group.Key}" +
                    $"\n\n Stack trace for the first failure:\n{group.First().StackTrace}";

                using (var appLog = new EventLog("Application"))
                {
                    // This must be done to avoid exceptions.
                    appLog.Source = "M-Files Connector for SharePoint Online ";

                    appLog.WriteEntry(message, EventLogEntryType.Warning, 3); // Eventid 3
                }
            }
        }

        public void MoveToLatestPosition()
        {
            // Uses one minute before now, so changes made just before the move are still read.
            CrawlerPosition.SetPosition(DateTime.UtcNow.AddMinutes(-1));
        }

        public bool MoveToPosition(string position)
        {
            return CallWithClientAttached(() =>
            {
                // The change state is cleared before the position is applied, so nodes collected
                // for the old position are not reused.
                ResetDeltaCrawler();

                // The position is parsed into the change part, with the folder crawler part
                // returned separately.
                CrawlerPosition.SetPosition(position, out var folderCrawlerPos);

                SetFolderCrawlerPosition(folderCrawlerPos);

                if (IsFolderCrawlingOngoing)
                {
                    // Let's be safe and clean so that no duplicates are perhaps collected
                    _nodesToCrawlCollector.ClearState();
                }

                return true;
            });
        }

        /// <summary>
        /// An empty position, or no queued nodes, discards any folder crawler. Otherwise the
        /// crawler is created if needed and moved to the position.
        /// </summary>
        private void SetFolderCrawlerPosition(string position)
        {
            if (string.IsNullOrEmpty(position) || !CrawlerPosition.HasAnyNodeToCrawl)
            {
                ResetFolderCrawler();
                return;
            }

            if (_folderCrawler == null)
            {
                _folderCrawler = new FolderCrawler.SharePointFolderCrawler(_client, _createFolderContentSource, true);
            }

            // If the folder crawler is already at this position, it is left unmoved.
            if (_folderCrawler.ComparePositions(position))
            {
                // Nothing to change here.
            }
            else
            {
                var success = _folderCrawler.MoveToPositionWithClientAttached(position);

                var root = _folderCrawler.PositionRoot;

                // A failed move, or an unknown root, restarts the crawl at the first queued node
                // instead.
                if (string.IsNullOrEmpty(root) || !success)
                {
                    MfLog.Debug($"Folder crawler position could not be set, reset to first node.");
                    _folderCrawler.MoveToFirstPosition(CrawlerPosition.First.FolderIdentity.Id);
                    return;
                }

                // Skip the nodes until we reach the current position
                var filteredNodes = CrawlerPosition.NodesToCrawl.SkipWhile(i => i.FolderIdentity.Id != root).ToList();
                if (filteredNodes.Count == 0)
                {
                    MfLog.Debug($"Could not skip folder crawler nodes, reset to first node.");

                    _folderCrawler.MoveToFirstPosition(CrawlerPosition.First.FolderIdentity.Id);
                    return;
                }

                CrawlerPosition.NodesToCrawl = filteredNodes;
            }
        }

        public void MoveToFirstPosition()
        {
            throw new NotImplementedException("MoveToFirstPosition");
        }

        #region Helpers

        /// <summary>
        /// Returns changes between currentPositionCursor and end time of the latest available change.
        /// </summary>
        /// <returns>Change object.</returns>
        private ChangeCollectionResult CollectChanges(string startPosition, string endPosition, int preferredBatchSize, ChangeKind changesToCollect)
        {
            // Collect and preprocess changes
            MfLog.Debug($"Collecting {changesToCollect} changes. Position from {startPosition} to {endPosition}");

            var changeResult = _changeCollector.CollectChanges(startPosition, endPosition, preferredBatchSize, changesToCollect);

            MfLog.Debug("Number of changes after filtering: " + changeResult?.Count);

            return changeResult;
        }

        private static long GetCurrentMemoryUsageInMegabytes()
        {
            const int BytesPerKilobyte = 1024;
            const int KilobytesPerMegabyte = 1024;
            return GC.GetTotalMemory(false) / BytesPerKilobyte / KilobytesPerMegabyte;
        }

        #endregion Helpers

        /// <summary>
        /// The client context is attached only for the duration of the handler. The finally block
        /// detaches it even when the handler throws.
        /// </summary>
        private T CallWithClientAttached<T>(Func<T> handler)
        {
            try
            {
                var memoryUsage = GC.GetTotalMemory(false) / 1024 / 1024;

                MfLog.Debug($"Memory usage at {memoryUsage}.");

                _client.AttachClientContext();
                return handler();
            }
            finally
            {
                _client.DetachClientContext();
            }
        }

    }
}
