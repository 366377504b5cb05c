using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Represents an expanded placholder template node.
    /// </summary>
    public abstract class ExpandedPlaceholderTemplateNode
    {
        /// <summary>
        /// Gets the the expanded text representation of the node.
        /// </summary>
        public abstract string Text { get; }

        /// <summary>
        /// Gets the source node.
        /// </summary>
        public PlaceholderTemplateNode Source { get; private set; }

        /// <summary>
        /// Gets the context.
        /// </summary>
        public IExpansionContext Context { get; private set; }

        /// <summary>
        /// Gets the child nodes.
        /// </summary>
        public IEnumerable<ExpandedPlaceholderTemplateNode> Children { get => this.children; }

        /// <summary>
        /// Gets expansion issues.
        /// </summary>
        public IEnumerable<PlaceholderExpansionIssue> Issues
        {
            get
            {
                // Issues of child nodes come first, depth first, before this node's own issues.
                if (this.children != null)
                {
                    foreach (var node in this.children)
                    {
                        foreach (var issue in node.Issues)
                        {
                            yield return issue;
                        }
                    }
                }

                if (this.issues != null)
                {
                    foreach (var issue in this.issues)
                    {
                        yield return issue;
                    }
                }
            }
        }

        /// <summary>
        /// Gets child nodes.
        /// </summary>
        protected List<ExpandedPlaceholderTemplateNode> children = new List<ExpandedPlaceholderTemplateNode>();

        /// <summary>
        /// Expansion issues.
        /// </summary>
        private List<PlaceholderExpansionIssue> issues;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpandedPlaceholderTemplateNode"/> class.
        /// </summary>
        /// <param name="source">Source node.</param>
        /// <param name="context">Expansion context.</param>
        /// <param name="expandedChildNodes">Expanded child nodes.</param>
        /// <param name="issues">Expansion issues.</param>
        public ExpandedPlaceholderTemplateNode(
            PlaceholderTemplateNode source,
            IExpansionContext context,
            List<ExpandedPlaceholderTemplateNode> expandedChildNodes,
            List<PlaceholderExpansionIssue> issues = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            this.Source = source;
            this.Context = context;
            // The lists are stored by reference, so later changes to them show up here.
            this.children = expandedChildNodes;
            this.issues = issues;
        }

        /// <summary>
        /// Gets expanded typed values from child nodes.
        /// </summary>
        public virtual IEnumerable<T> GetExpandedValues<T>()
        {
            // By default a node yields only values from its children; nodes that produce values
            // override this method.
            IEnumerable<T> values = new T[] { };

            if (children != null)
            {
                foreach (var child in this.children)
                {
                    values = values.Concat(child.GetExpandedValues<T>());
                }
            }

            return values;
        }
    }
}
