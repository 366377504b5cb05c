using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// A placeholder template node.
    /// </summary>
    public abstract class PlaceholderTemplateNode
    {
        /// <summary>
        /// Gets the Vault.
        /// </summary>
        public abstract MFilesAPI.Vault Vault { get; }

        /// <summary>
        /// Gets the node type.
        /// </summary>
        public abstract PlaceholderNodeType Type { get; }

        /// <summary>
        /// Gets this PlaceholderTemplate.
        /// </summary>
		public abstract PlaceholderTemplate Root { get; }

        /// <summary>
        /// Gets the parent node.
        /// </summary>
        public abstract PlaceholderTemplateNode Parent { get; }

        /// <summary>
        /// Gets child nodes.
        /// </summary>
        public IEnumerable<PlaceholderTemplateNode> Children => this.children.AsEnumerable();

        /// <summary>
        /// Gets the number of child nodes.
        /// </summary>
        public int ChildCount => this.children.Count;

        /// <summary>
        /// Gets child nodes.
        /// </summary>
        protected List<PlaceholderTemplateNode> children = new List<PlaceholderTemplateNode>();

        /// <summary>
        /// Gets a value indicating which node types are permitted as children.
        /// </summary>
		public abstract PlaceholderNodeType[] ValidChildTypes { get; }

        /// <summary>
        /// Gets the original templated text of this node.
        /// </summary>
        public abstract string Text { get; }

        /// <summary>
        /// Gets an environment settings object from the root node.
        /// </summary>
        public abstract PlaceholderTemplateSettings Settings { get; }

        /// <summary>
        /// Is this terminal node.
        /// </summary>
        public bool IsLeaf => this.ValidChildTypes.Length == 0;

        /// <summary>
        /// Expands a placholder node.
        /// </summary>
        /// <param name="context">Input context.</param>
        /// <param name="cache">Read cache.</param>
        /// <returns>Expanded placeholder node.</returns>
        public abstract ExpandedPlaceholderTemplateNode Expand(IExpansionContext context, ObjVerExReadCache cache);

        /// <summary>
        /// Add a child node.
        /// </summary>
        /// <param name="child">Child node to append.</param>
		public void AppendChild(PlaceholderTemplateNode child)
        {
            // The child must be built with this node as its parent before it is appended, so the
            // Parent and Children links always agree.
            if (child.Parent != this)
            {
                throw new ArgumentException("Cannot append child node. It has a different parent.");
            }

            // Leaf types, whose ValidChildTypes is empty, reject every child.
            if (!this.ValidChildTypes.Contains(child.Type))
            {
                throw new ArgumentException("Parent node does not support child type.");
            }

            this.children.Add(child);
        }

        /// <summary>
        /// Validates this node.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<PlaceholderTemplateIssue> Validate()
        {
            // Issues are gathered lazily through Concat, so a node added before enumeration is
            // still included.
            IEnumerable<PlaceholderTemplateIssue> issues = new PlaceholderTemplateIssue[] { };

            foreach (var child in this.children)
            {
                issues = issues.Concat(child.Validate());
            }

            return issues;
        }

        /// <summary>
        /// Gets references to structure element names on this node and its children.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<Configuration.MFIdentifier> GetResolvedStructureReferences()
        {
            IEnumerable<Configuration.MFIdentifier> refs = new Configuration.MFIdentifier[] { };

            foreach (var child in this.children)
            {
                refs = refs.Concat(child.GetResolvedStructureReferences());
            }

            return refs;
        }

        /// <summary>
        /// Get index of a child.
        /// </summary>
        /// <param name="child">Child node.</param>
        /// <returns>Index of node or -1 if node is not child.</returns>
		internal int ChildIndex(PlaceholderTemplateNode child)
        {
            // Uses reference or Equals comparison and returns -1 when the node is not a child.
            return this.children.IndexOf(child);
        }
    }
}
