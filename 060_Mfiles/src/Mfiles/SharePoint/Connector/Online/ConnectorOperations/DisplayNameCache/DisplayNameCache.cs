/*
 * Resolves a SharePoint server-relative URL into a path of display titles, such as
 * "/Team/Documents/Reports", by walking its URL segments down from the site root. DisplayNameCache
 * keeps a shared tree of web and list nodes under one lock and creates missing nodes on demand.
 * DisplayNamePathBuilder collects the nodes met on the walk and, when turned into a string, loads
 * every title not yet fetched in one ExecuteQuery batch. ListNode holds a client list object only
 * until its title is copied, and NonCacheableNode carries raw segments found below a list. Any
 * failure makes the lookup report false, so the caller can fall back to the raw URL.
 */
using Microsoft.SharePoint.Client;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations.DisplayNameCache
{
    public sealed class DisplayNameCache : IDisplayNameCache
    {
        #region Private Fields

        /// <summary>
        /// Root of the shared node tree, built from the client's root web URL and title, so the
        /// client must already know both when this cache is constructed.
        /// </summary>
        private WebNode Cache { get; }
        private ISharePointClientOnline Client { get; set; }
        /// <summary>
        /// Serializes every lookup, because the walk both reads and adds nodes in the shared tree
        /// and ends by pruning it.
        /// </summary>
        private object updateLock = new object();

        #endregion Private Fields

        public DisplayNameCache(ISharePointClientOnline client)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
            Cache = WebNode.CreateRoot(client.WebRootServerRelativeUrl, client.WebRootTitle);
        }

        /// <summary>
        /// Never throws: it returns false with an empty path on bad input or any error, and true
        /// with the title path otherwise. The root web itself maps to an empty path.
        /// </summary>
        public bool GetDisplayNameAsPath(string serverRelativeUrl, NodeKind nodeKind, string nearestWebUrl, out string displayNameAsPath)
        {
            displayNameAsPath = string.Empty;
            if (string.IsNullOrEmpty(serverRelativeUrl))
            {
                return false;
            }
            if (string.IsNullOrEmpty(nearestWebUrl))
            {
                // Scenario #1
                // This causes the connector to not be able to get user permissions
                // The issue is most probable that the connector runs as a user that
                // does not have enough permissions to fetch new webs, sites or data.
                return false;
            }
            if (!serverRelativeUrl.Contains(nearestWebUrl))
            {
                // Scenario #2
                // The sharepoint id nearest web does not point to a web that
                // the object in question belongs to.
                return false;
            }

            lock (updateLock)
            {
                try
                {
                    var rootUrl = Client.WebRootServerRelativeUrl;
                    // Case-insensitive match with the root web, which has no segments below it.
                    if (string.Compare(rootUrl, serverRelativeUrl, true) == 0)
                    {
                        displayNameAsPath = string.Empty;
                        return true;
                    }
                    // Cuts the root prefix off, so with root "/sites/a" the URL "/sites/a/b/Docs"
                    // gives "/b/Docs". A root of "/" is kept whole so the remainder still begins
                    // with a slash.
                    var relativeWithinRootWeb = serverRelativeUrl.Substring(rootUrl == "/" ? 0 : rootUrl.Length);
                    // A URL like "/sites/ab/x" under root "/sites/a" leaves "b/x", which shares
                    // only a text prefix with the root. The exception is caught below and yields
                    // false.
                    if (!relativeWithinRootWeb.StartsWith("/"))
                    {
                        throw new ArgumentException($" The object with url {serverRelativeUrl} does not belong to site {rootUrl}");
                    }

                    var pathBuilder = new DisplayNamePathBuilder(Client);

                    var pathSegments = relativeWithinRootWeb.TrimStart('/').Split('/');
                    var currentNode = (ICacheableNode)Cache;
                    var pathSegmentCount = pathSegments.Count();
                    // Rebuilt one segment at a time to give each node its full URL. Starting empty
                    // for a "/" root avoids a doubled slash.
                    string nodeUrlAtLocation = "";
                    if (rootUrl != "/")
                    {
                        nodeUrlAtLocation = rootUrl;
                    }
                    for (int i = 0; i < pathSegmentCount; i++)
                    {
                        var pathSegment = pathSegments[i];
                        nodeUrlAtLocation += "/" + pathSegment;

                        // Segments below a list, such as folders, are neither cached nor loaded,
                        // and their raw URL text becomes the title.
                        if (currentNode.NodeKind == NodeKind.List)
                        {
                            pathBuilder.AppendNode(new NonCacheableNode(pathSegment));
                        }
                        else
                        {
                            if (!currentNode.TryGetChild(nodeUrlAtLocation, out var child))
                            {
                                // On a cache miss the kind is chosen here. A requested web makes
                                // every level a web, and a requested list makes the last level a
                                // list. Otherwise a level is a web only while it is a prefix of
                                // the nearest web URL: with nearest web "/sites/a/b", "/sites/a/b"
                                // is a web and "/sites/a/b/Docs" is a list.
                                NodeKind? kindAtLocation = null;
                                if (nodeKind == NodeKind.Web)
                                {
                                    kindAtLocation = NodeKind.Web;
                                }
                                else if (nodeKind == NodeKind.List && i == pathSegmentCount - 1)
                                {
                                    kindAtLocation = NodeKind.List;
                                }
                                else if (IsWeb(nodeUrlAtLocation, nearestWebUrl))
                                {
                                    kindAtLocation = NodeKind.Web;
                                }
                                else
                                {
                                    kindAtLocation = NodeKind.List;
                                }

                                if (kindAtLocation == NodeKind.Web)
                                {
                                    var resourcePath = ResourcePath.FromDecodedUrl(nodeUrlAtLocation);
                                    var web = Client.OpenWebUsingPath(resourcePath);
                                    child = new WebNode(nodeUrlAtLocation, web);
                                }
                                else
                                {
                                    // A list is opened through its parent web, which is the
                                    // current node's URL.
                                    var webResourcePath = ResourcePath.FromDecodedUrl(currentNode.ServerRelativeUrl);
                                    var web = Client.OpenWebUsingPath(webResourcePath);
                                    var resourcePath = ResourcePath.FromDecodedUrl(nodeUrlAtLocation);
                                    var list = web.GetListUsingPath(resourcePath);
                                    child = new ListNode(nodeUrlAtLocation, list);
                                }

                                // A failed insert aborts the whole lookup through the catch below.
                                if (!currentNode.AddChild(child))
                                {
                                    throw new Exception("Could not add child node to cache.");
                                }
                            }

                            pathBuilder.AppendNode(child);
                            currentNode = child;
                        }
                    }

                    // Building the string performs the server round trip for titles not yet
                    // loaded.
                    displayNameAsPath = pathBuilder.ToString();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    // Runs after success and failure alike, still under the lock, so nodes whose
                    // titles were never prepared do not stay in the tree.
                    Cache.RemoveUnPreparedNodes();
                }
            }
        }

        private bool IsWeb(string serverRelativeUrl, string nearestWebUrl)
        {
            bool isWeb = false;
            // Prefix test after trimming a trailing slash, so "/sites/a/" and "/sites/a" give the
            // same answer.
            if (nearestWebUrl.StartsWith(serverRelativeUrl.TrimEnd('/')))
            {
                isWeb = true;
            }
            return isWeb;
        }
    }

    /// <summary>
    /// Keeps the nodes in walk order. ToString joins their titles with a leading slash each, so
    /// "Team" and "Docs" give "/Team/Docs".
    /// </summary>
    public class DisplayNamePathBuilder
    {
        #region Private Fields

        private ISharePointClientOnline client;
        private List<INode> nodes = new List<INode>();

        #endregion Private Fields

        public DisplayNamePathBuilder(ISharePointClientOnline client)
        {
            this.client = client;
        }

        public void AppendNode(INode node)
        {
            nodes.Add(node);
        }

        public override string ToString()
        {
            LoadTitle(nodes.Where(n => n is ICacheableNode).Select(n => n as ICacheableNode));
            StringBuilder sb = new StringBuilder();
            foreach (var node in nodes)
            {
                sb.Append("/");
                sb.Append(node.Title);
            }
            return sb.ToString();
        }

        private void LoadTitle(IEnumerable<ICacheableNode> cacheableNodes)
        {
            // Materialized once so both loops below work on the same nodes, whereas the lazy query
            // would re-read HasPrepared on each pass.
            var nodesNotLoadedYet = cacheableNodes.Where(n => !n.HasPrepared).ToList();
            if (nodesNotLoadedYet.Any())
            {
                foreach (var node in nodesNotLoadedYet)
                {
                    // Only queues the request. The single ExecuteQuery that follows fetches all
                    // titles at once, and PrepareForCaching must come after it because it reads
                    // the titles from the loaded objects.
                    node.LoadTitle(client);
                }
                client.ExecuteQuery();
                foreach (var node in nodesNotLoadedYet)
                {
                    node.PrepareForCaching();
                }
            }
        }
    }

    /// <summary>
    /// Leaf of the tree. It keeps the client list object until PrepareForCaching copies its title
    /// and drops the object.
    /// </summary>
    public class ListNode : ICacheableNode
    {
        #region Private Fields

        private bool hasPrepared = false;
        private object preparelock = new object();

        #endregion Private Fields

        #region Public Constructors

        public ListNode(string serverRelativeUrl, Microsoft.SharePoint.Client.List list)
        {
            List = list;
            this.ServerRelativeUrl = serverRelativeUrl;
        }

        #endregion Public Constructors

        #region Private Properties

        private Microsoft.SharePoint.Client.List List { get; set; }

        #endregion Private Properties

        #region Public Properties

        public NodeKind NodeKind => NodeKind.List;

        #endregion Public Properties

        #region Public Methods

        public bool LoadTitle(ISharePointClientOnline client)
        {
            if (List == null)
            {
                return false;
            }

            client.Load(List, l => l.Title);

            return true;
        }

        public void PrepareForCaching()
        {
            // Already prepared, so a second call returns without touching the server object.
            if (this.List == null && !string.IsNullOrEmpty(Title))
            {
                return;
            }
            // Throws when the list object is gone but no title was stored.
            var title = List?.Title;
            if (title == null)
            {
                throw new Exception("List property is set to null.");
            }
            Title = title;
            lock (preparelock)
            {
                List = null;
                hasPrepared = true;
            }
        }

        public string Title { get; private set; }

        public bool HasPrepared => hasPrepared;

        public string ServerRelativeUrl { get; }

        /// <summary>
        /// Never reached from the walk, which stops descending once the current node is a list.
        /// </summary>
        public bool AddChild(ICacheableNode child)
        {
            throw new NotSupportedException("This is a leaf node. No children are available.");
        }

        public bool TryGetChild(string serverRelativeUrl, out ICacheableNode child)
        {
            throw new NotSupportedException("This is a leaf node. No children are available.");
        }
        public void RemoveUnPreparedNodes()
        {
            throw new NotSupportedException("This is a leaf node. No children are available.");
        }
        #endregion Public Methods
    }

    /// <summary>
    /// Its title is the raw URL segment given at construction, and nothing is loaded from the
    /// server.
    /// </summary>
    public class NonCacheableNode : INode
    {
        #region Public Constructors

        public NonCacheableNode(string title)
        {
            this.Title = title;
        }

        #endregion Public Constructors

        #region Public Properties

        public string Title { get; }

        #endregion Public Properties
    }
}
