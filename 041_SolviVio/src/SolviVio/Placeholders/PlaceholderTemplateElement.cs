using System;
using System.Linq;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// A placholder element. Serves as base class for placeholders and placeholder levels.
    /// </summary>
    public abstract class PlaceholderTemplateElement : PlaceholderTemplateNode
    {
        /// <summary>
        /// Parent node.
        /// </summary>
        private PlaceholderTemplateNode parent;

        /// <summary>
        /// Gets the vault object from the root node.
        /// </summary>
        public override MFilesAPI.Vault Vault => this.parent.Vault;

        /// <summary>
        /// Gets the root object from the root node.
        /// </summary>
        public override PlaceholderTemplate Root => this.parent.Root;

        /// <summary>
        /// Gets the parent node.
        /// </summary>
        public override PlaceholderTemplateNode Parent => this.parent;

        /// <summary>
        /// Gets an environment settings object from the root node.
        /// </summary>
        public override PlaceholderTemplateSettings Settings => this.Root.Settings;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaceholderTemplateElement"/> class.
        /// </summary>
        /// <param name="parent">Parent node.</param>
        public PlaceholderTemplateElement(PlaceholderTemplateNode parent)
        {
            // Every element needs a parent because Vault, Root and Settings are read through the
            // parent chain.
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            this.parent = parent;
        }
    }
}
