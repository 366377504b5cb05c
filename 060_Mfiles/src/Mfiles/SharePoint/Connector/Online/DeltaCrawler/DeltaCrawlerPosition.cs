using System.Collections.Generic;
using CyviRel.Extensibility.ExternalRepositories;
using System.Linq;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using CyviRel.Logging;
using System;

namespace Mfiles.SharePoint.Connector.Online.DeltaCrawler
{
    /// <summary>
    ///     Location inside a Sharepoint repository tree for delta crawling.
    /// </summary>
    /// <remarks>This is a mutable class. Avoid passing around references to instances!</remarks>
    public class DeltaCrawlerPosition
    {
        /// <summary>
        /// Positions older than this window are pulled forward into it when parsed, see
        /// GetPositionWithinRetentionPeriod.
        /// </summary>
        private TimeSpan _changeRetentionPeriod;
        private readonly string _siteId;
        private readonly Func<string> _getFolderCrawlerPosition;
        private readonly INodesToCrawlCollector _nodesToCrawlCollector;
        private HashSet<FolderIdentityWrapper> _nodesToCrawl;


        /// <summary>
        ///     Absolute position in retained changes where to resume crawler.
        /// </summary>
        /// <remarks>Does not have to be valid change token. Using a timestamp is allowed.</remarks>
        public string LastChangeToken { get; private set; }

        /// <summary>
        ///     Handles FolderCrawler position absolutely.
        /// </summary>
        /// <remarks>
        ///     FolderCrawler has no data ranges, therefore there isn't a "Start" position.
        ///     Folder Crawler has no "Last" position.
        /// </remarks>
        public string FolderCrawlerPosition { get => _getFolderCrawlerPosition.Invoke(); }

        /// <summary>
        /// Null means nothing has been collected yet, while an empty set means collection ran and
        /// found nothing; callers rely on telling these apart.
        /// </summary>
        public bool HasNodesToCrawlCollected => _nodesToCrawl != null;

        public bool HasAnyNodeToCrawl => _nodesToCrawl?.Count > 0;

        /// <summary>
        /// Null when nothing has been collected; HashSet order is not insertion order, so "first"
        /// is only stable while the set is unchanged.
        /// </summary>
        public FolderIdentityWrapper First => _nodesToCrawl?.First();

        /// <summary>
        ///     Drops the first node in the buffer, until it's depleted.
        /// </summary>
        /// <returns>Removed item when true. False when the buffer is empty.</returns>
        public bool DropFirst() => HasAnyNodeToCrawl && _nodesToCrawl.Remove(_nodesToCrawl.First());

        public IEnumerable<FolderIdentityWrapper> NodesToCrawl {
            get => _nodesToCrawl;
            // Null resets to the "not collected" state; otherwise an existing set is refilled in
            // place rather than replaced, and duplicates by folder identity collapse.
            set {
                if (value == null)
                {
                    _nodesToCrawl = null;
                } 
                else
                {
                    if (HasNodesToCrawlCollected)
                    {
                        _nodesToCrawl.Clear();
                        _nodesToCrawl.UnionWith(value);
                    } else
                    {
                        _nodesToCrawl = new HashSet<FolderIdentityWrapper>(value);
                    }
                }
            } 
        }

        /// <summary>
        /// Collects nodes to crawl.
        /// <para>
        /// When NodesToCrawlCollected is false and ShouldCollectNodesToCrawl is true, reads changes and collects nodes to crawl. 
        /// </para>
        /// </summary>
        public void CollectNodesToCrawl()
        {
            // Starts as an empty list so that when collection is switched off, NodesToCrawl
            // becomes empty (collected, nothing to crawl) rather than null.
            IEnumerable<FolderIdentityWrapper> nodesToCrawl = new List<FolderIdentityWrapper>();
            if (ShouldCollectNodesToCrawl)
            {
                // Reads role changes between the resume token and the end token; the collector's
                // file-change flags are reset and refilled by this call, so they are read only
                // after it.
                nodesToCrawl = _nodesToCrawlCollector.CollectNodesToCrawl(LastChangeToken, LastChangeTokenEnd);
                // Once we have reported no differences between consecutive runs, there is no reason to continue collecting changes.
                if (!nodesToCrawl.Any() && !_nodesToCrawlCollector.HasFileItemRoleAssignmentChanges && !_nodesToCrawlCollector.HasFileRoleAssignmentChanges)
                {
                    ShouldCollectNodesToCrawl = false;
                }
            }

            // Assigned before the flag checks below, which read collector state set by the call
            // above.
            NodesToCrawl = nodesToCrawl;
            // Collect all changes if file role assignment changes or file item role assignment changes have been found in any of the processed changes.
            // Otherwise, we use 'Normal' value to not collect unnecessary changes.
            if (_nodesToCrawlCollector.HasFileItemRoleAssignmentChanges || _nodesToCrawlCollector.HasFileRoleAssignmentChanges)
            {
                ChangesToCollect = ChangeKind.All;
            } 
            else
            {
                ChangesToCollect = ChangeKind.Normal;
            }
        }

        /// <summary>
        /// Removes nodes to crawl, which overlap (a subtree of some other node to crawl). Logging if any nodes removed.
        /// </summary>
        public void RemoveOverlappingNodes()
        {
            // Quadratic in the number of queued nodes; removal is deferred to after the loops
            // because a HashSet cannot be changed while it is enumerated.
            var overlappingNodes = new List<FolderIdentityWrapper>();
            foreach (var aNode in _nodesToCrawl)
            {
                // A trailing slash keeps a sibling with a longer name from matching as a child,
                // e.g. ".../Docs2/" does not start with ".../Docs/".
                // Only how the paths nest matters here, so they are read relative to "/" and not
                // to the site.
                string aNodeUri = aNode.FolderIdentity.ToConnectorIdentity("/").SharePointUrl.Value + "/";

                foreach (var bNode in _nodesToCrawl)
                {
                    if (aNode == bNode)
                    {
                        continue;
                    }

                    string bNodeUri = bNode.FolderIdentity.ToConnectorIdentity("/").SharePointUrl.Value + "/";

                    // StartsWith here is culture-sensitive and case-sensitive. Two nodes with the
                    // same URL would each be seen as inside the other and both removed.
                    if (aNodeUri.StartsWith(bNodeUri))
                    {
                        overlappingNodes.Add(aNode);
                        MfLog.Debug("Overlapping node found: " + aNodeUri + ". Will not be folder crawled.");
                        break;
                    }
                }
            }

            foreach (var overlappingNode in overlappingNodes)
            {
                _nodesToCrawl.Remove(overlappingNode);
            }

            if (overlappingNodes.Count > 0)
            {
                MfLog.Debug(
                    $"Removed {overlappingNodes.Count} overlapping nodes to be folder crawled, leaving {_nodesToCrawl.Count} nodes to be crawled.");
            }

            string nodes = string.Join(",", _nodesToCrawl.Select(n => n.FolderIdentity.Id));

            MfLog.Debug($"{_nodesToCrawl.Count} nodes set to be folder crawled: {nodes}.");
        }

        /// <summary>
        ///     Intermediate position for paging.
        /// </summary>
        /// <remarks>Does not have to be valid change token. Using a timestamp is allowed.</remarks>
        public string IntermediateLastChangeToken { get; private set; } = string.Empty;

        /// <summary>
        ///     Specifies where to stop change collecting.
        /// </summary>
        /// <remarks>
        ///     Allows range complete non-gap ranges to be chained together without skipping changes.
        /// </remarks>
        public string LastChangeTokenEnd { get; private set; } = string.Empty;

        /// <summary>
        /// The default before any position is parsed; Clear restores the same value.
        /// </summary>
        public ChangeKind ChangesToCollect { get; set; } = ChangeKind.RoleAssignmentOrDefinition;

        /// <summary>
        /// Should nodes to crawl be collected when all new changes are processed.
        /// </summary>
        private bool ShouldCollectNodesToCrawl { get; set; } = true;

        /// <summary>
        /// Parses the timestamp as a fresh position, so a new instance always starts with a
        /// non-empty LastChangeToken.
        /// </summary>
        public DeltaCrawlerPosition(TimeSpan changeRetentionPeriod, 
            string siteId, 
            Func<string> getFolderCrawlerPosition, 
            INodesToCrawlCollector nodesToCrawlCollector, 
            DateTime timestamp)
        {
            _changeRetentionPeriod = changeRetentionPeriod;
            _siteId = siteId;
            _getFolderCrawlerPosition = getFolderCrawlerPosition;
            _nodesToCrawlCollector = nodesToCrawlCollector;
            SetPosition(timestamp);
        }

        /// <summary>
        /// Returns every field to the state of a fresh parse; SetPosition calls this first so no
        /// value from an earlier position leaks into the new one.
        /// </summary>
        private void Clear()
        {
            LastChangeToken = string.Empty;
            LastChangeTokenEnd = string.Empty;
            IntermediateLastChangeToken = string.Empty;
            ChangesToCollect = ChangeKind.RoleAssignmentOrDefinition;
            ShouldCollectNodesToCrawl = true;
            NodesToCrawl = null;
        }

        /// <summary>
        /// A token built from a timestamp has a single element, so any folder crawler position
        /// parsed from it means the format did not round-trip.
        /// </summary>
        public void SetPosition(DateTime timestamp)
        {
            var position = ChangeTokenUtils.ConvertTimeStampToChangeToken(timestamp, _siteId);
            SetPosition(position, out var pos);
            if (!string.IsNullOrEmpty(pos))
            {
                throw new Exception("Invalid folder crawler position.");
            }
        }

        /// <summary>
        /// Format is "last||collectFlag||end||intermediate||folderCrawlerPosition...", where only
        /// the first element is required. Empty or null input throws.
        /// </summary>
        public void SetPosition(string serializedPosition, out string parsedFolderCrawlerPosition)
        {
            if (string.IsNullOrEmpty(serializedPosition))
            {
                throw new ArgumentException(serializedPosition);
            }

            Clear();

            var elements = serializedPosition.Split(new[] { "||" }, StringSplitOptions.None);
            int count = elements.Count();
            // Intermediate defaults to the start token when the fourth element is absent.
            LastChangeToken = GetPositionWithinRetentionPeriod(elements[0]);
            IntermediateLastChangeToken = LastChangeToken;
            
            // A non-numeric flag leaves collection enabled; only "1" keeps it on, any other number
            // turns it off.
            if (count >= 2 && int.TryParse(elements[1], out int cnt))
            {
                ShouldCollectNodesToCrawl = cnt == 1;
            }

            if (count >= 3)
            {
                LastChangeTokenEnd = GetPositionWithinRetentionPeriod(elements[2]);
            }
            
            if (count >= 4)
            {
                IntermediateLastChangeToken = GetPositionWithinRetentionPeriod(elements[3]);
            }

            parsedFolderCrawlerPosition = string.Empty;
            // Everything from the fifth element on is kept, so "a||b" inside the folder crawler
            // position survives, e.g. 7 elements give back elements 5 to 7 joined by "||".
            if (count >= 5)
            {
                // The folder crawler position might have multiple elements because we must support field name changes in folder crawler position
                parsedFolderCrawlerPosition = string.Join("||", elements.Skip(4));
            }
            
            // A single-element position has no end token, so change collection is skipped and the
            // node set stays null.
            if (count > 1)
            {
                CollectNodesToCrawl();
            }
            
            // Overlap pruning only happens when a folder crawl is being resumed.
            if (!string.IsNullOrEmpty(parsedFolderCrawlerPosition) && HasAnyNodeToCrawl)
            {
                RemoveOverlappingNodes();
            }
        }
        
        /// <summary>
        /// Makes the previous end the new start and drops all other state; an empty end token makes
        /// SetPosition throw ArgumentException.
        /// </summary>
        public void ResetFirstChangeToken()
        {
            SetPosition(LastChangeTokenEnd, out var fp);
            if (!string.IsNullOrEmpty(fp))
            {
                throw new Exception("Invalid folder crawler position.");
            }
        }

        /// <summary>
        /// Inverse of SetPosition. Without an end token only the start token is written, which
        /// SetPosition reads back with the other fields at their defaults.
        /// </summary>
        public string GetCurrentPositionAsString()
        {
            string position = LastChangeToken;
            if (!string.IsNullOrEmpty(LastChangeTokenEnd))
            {
                position += "||" + (ShouldCollectNodesToCrawl ? "1" : "0");
                position += "||" + LastChangeTokenEnd;
                position += "||" + IntermediateLastChangeToken;
                string folderCrawlerPosition = FolderCrawlerPosition;
                if (!string.IsNullOrEmpty(folderCrawlerPosition))
                {
                    position += "||" + folderCrawlerPosition;
                }
            }
            return position;
        }

        /// <summary>
        /// Allowed once per position; SetPosition or ResetFirstChangeToken clears it so it can be
        /// set again.
        /// </summary>
        public void InitializeLastChangeTokenEnd(DateTime time)
        {
            if (!string.IsNullOrEmpty(LastChangeTokenEnd))
            {
                throw new Exception("The last change token end is already initialized.");
            }
            LastChangeTokenEnd = 
                ChangeTokenUtils.ConvertTimeStampToChangeToken(time, _siteId);
        }

        public void MoveIntermediateLastChangeToken(string changeToken)
        {
            IntermediateLastChangeToken = changeToken;
        }

        /// <summary>
        /// Adjusts position to change retention period, if outside it.
        /// </summary>
        private string GetPositionWithinRetentionPeriod(string position)
        {
            // A parsed position may be a timestamp rather than a real change token, as the
            // property remarks allow.
            var timeOfPosition = ChangeTokenUtils.ExtractDateTimeFromChangeToken(position);
            var now = DateTime.UtcNow;
            if (now - timeOfPosition <= _changeRetentionPeriod)
            {
                return position;
            }
            MfLog.Debug("Given position is outside of the change retention period. Moving position inside the retention period.");
            // Five minutes inside the edge, e.g. with a 60 day period the new start is now minus
            // 59 days 23 hours 55 minutes, so it is not outside the window again by the time it is
            // used.
            return ChangeTokenUtils.ConvertTimeStampToChangeToken(now - _changeRetentionPeriod + TimeSpan.FromMinutes(5), _siteId);
        }
    }
}
