/*
 * Holds one SharePoint web in a display-name cache tree. A node built from a Web first queues a
 * Title load through LoadTitle. After the load, PrepareForCaching copies the title, drops the Web
 * reference and marks the node prepared. CreateRoot builds a node that is prepared at once with a
 * given title. Children are kept by server-relative URL, and RemoveUnPreparedNodes prunes the tree
 * from a prepared node downward.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;

namespace Mfiles.SharePoint.Connector.Online.ConnectorOperations.DisplayNameCache
{
    public class WebNode : ICacheableNode
    {
        private bool hasPrepared = false;

        private Microsoft.SharePoint.Client.Web Web { get; set; }

        public NodeKind NodeKind { get { return NodeKind.Web; } }
        public string Title { get; private set; }
        public bool HasPrepared { get { return hasPrepared; } }
        /// <summary>
        /// Uses the default string comparer, so URLs that differ only in case are separate keys.
        /// </summary>
        private Dictionary<string, ICacheableNode> ChildrenByServerRelativeUrl { get; } = new Dictionary<string, ICacheableNode>();
        public string ServerRelativeUrl { get; }

        /// <summary>
        /// Only the final two assignments in PrepareForCaching take this lock.
        /// </summary>
        object preparelock = new object();

        public WebNode(string serverRelativeUrl, Microsoft.SharePoint.Client.Web web)
        {
            this.Web = web;
            this.ServerRelativeUrl = serverRelativeUrl;
        }

        private WebNode(string serverRelativeUrl, string title)
        {
            this.Web = null;
            this.hasPrepared = true;
            this.ServerRelativeUrl = serverRelativeUrl;
            this.Title = title;
        }

        public static WebNode CreateRoot(string serverRelativeUrl, string title)
        {
            return new WebNode(serverRelativeUrl, title);
        }

        /// <summary>
        /// Returns false once the Web has been released, which happens for roots and prepared
        /// nodes. The title must be loaded before PrepareForCaching reads it.
        /// </summary>
        public bool LoadTitle(ISharePointClientOnline client)
        {
            if (Web == null)
                return false;

            client.Load(Web, w => w.Title);
            return true;
        }

        public void PrepareForCaching()
        {
            // A released node that has a title returns early, so calling this a second time
            // changes nothing.
            if (Web == null && !string.IsNullOrEmpty(Title))
                return;

            var title = Web?.Title;

            // A null Web with no title cannot supply one and throws.
            if (title == null)
                throw new Exception("Web property is set to null.");


            this.Title = title;

            lock (preparelock)
            {
                // Dropping the Web reference leaves the node holding only strings once it is
                // cached.
                this.Web = null;
                this.hasPrepared = true;
            }
        }

        public bool AddChild(ICacheableNode child)
        {
            // For a duplicate URL the first child is kept and false is returned.
            if (this.ChildrenByServerRelativeUrl.ContainsKey(child.ServerRelativeUrl))
                return false;

            this.ChildrenByServerRelativeUrl.Add(child.ServerRelativeUrl, child);
            return true;
        }

        public bool TryGetChild(string serverRelativeUrl, out ICacheableNode child)
        {
            return ChildrenByServerRelativeUrl.TryGetValue(serverRelativeUrl, out child);
        }

        /// <summary>
        /// Does nothing unless this node is prepared. Keys are collected first because removing
        /// from a dictionary while enumerating it throws.
        /// </summary>
        public void RemoveUnPreparedNodes()
        {
            var childrenToprepare = new List<string>();
            var removechildren = new List<string>();
            if (HasPrepared)
            {
                foreach (var ch in this.ChildrenByServerRelativeUrl)
                {
                    if (ch.Value.HasPrepared)
                    {
                        // Prepared children that are not lists are recursed into after the
                        // removals, so nodes deeper in the tree are pruned as well.
                        if (ch.Value.NodeKind != NodeKind.List)
                            childrenToprepare.Add(ch.Key);
                    }
                    else
                        removechildren.Add(ch.Key);
                }

                foreach (var r in removechildren)
                {
                    ChildrenByServerRelativeUrl.Remove(r);
                }

                foreach (var pr in childrenToprepare)
                {
                    ChildrenByServerRelativeUrl[pr].RemoveUnPreparedNodes();
                }
            }
        }
    }
}
