/*
 * Declares the contracts for a cached tree of SharePoint webs, lists and folders addressed by
 * server-relative URL, and for looking up a node's display name as a path.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Mfiles.SharePoint.Connector.Online.VaultAccess;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations.DisplayNameCache
{
    public interface INode
    {
        string Title { get; }
        // We are intentionally not defining the child relation here to allow different kinds of nodes in the tree
    }

    /// <summary>
    /// Child nodes are found by server-relative URL through TryGetChild. LoadTitle reads through an
    /// ISharePointClientOnline and returns a success flag.
    /// </summary>
    public interface ICacheableNode : INode
    {
        NodeKind NodeKind { get; }
        string ServerRelativeUrl { get; }
        void PrepareForCaching();
        bool LoadTitle(ISharePointClientOnline client);
        bool HasPrepared { get; }
        bool AddChild(ICacheableNode child);
        bool TryGetChild(string serverRelativeUrl, out ICacheableNode child);
        void RemoveUnPreparedNodes();
    }

    public interface IDisplayNameCache
    {
        /// <summary>
        /// Try-style: the bool reports success and the path arrives in the out parameter.
        /// </summary>
        bool GetDisplayNameAsPath(
            string serverRelativeUrl,
            NodeKind nodeKind,
            string nearestWebUrl,
            out string displayNameAsPath);
    }

    public enum NodeKind
    {
        Web,
        List,
        Folder
    }

}
