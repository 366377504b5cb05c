/*
 * Builds the root of a placeholder template tree: the constructor stores the vault and settings,
 * fills in default command providers when none are set, and parses the template text into child
 * nodes. Expansion starts either from one object version, which is cached and wrapped in an object
 * context, or from a given context. Top-level children other than blocks are each expanded with
 * that context and one shared read cache, and the results are wrapped in an expanded template.
 */
using System;
using System.Linq;
using SolviVio.Configuration;
using SolviVio.Common;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// A tree node that represents the root of a placeholder template.
    /// </summary>
    public class PlaceholderTemplate
        : PlaceholderTemplateNode
    {
        /// <summary>
        /// Served through the Vault property and used to build a read cache when none is supplied.
        /// </summary>
        MFilesAPI.Vault vault;
        PlaceholderTemplateSettings settings;

        /// <inheritdoc />
        public override MFilesAPI.Vault Vault => vault;

        /// <inheritdoc />
        public override PlaceholderNodeType Type => PlaceholderNodeType.Root;

        /// <inheritdoc />
        public override PlaceholderTemplate Root => this;

        /// <inheritdoc />
        public override PlaceholderTemplateNode Parent => null;

        /// <inheritdoc />
        public override PlaceholderNodeType[] ValidChildTypes => new[] { PlaceholderNodeType.Block, PlaceholderNodeType.Placeholder, PlaceholderNodeType.Text };

        /// <inheritdoc />
        public override string Text => string.Concat(children.Select(c => c.Text));

        /// <inheritdoc />
        public override PlaceholderTemplateSettings Settings => settings;

        /// <summary>
        /// Creates a new instance of <see cref="PlaceholderTemplate"/>.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="template"></param>
        /// <param name="settings"></param>
        public PlaceholderTemplate(MFilesAPI.Vault vault, string template, PlaceholderTemplateSettings settings = null)
        {
            this.vault = vault;
            this.settings =
                settings == null
                    ? new PlaceholderTemplateSettings()
                    : settings;

            // The settings object passed in is not copied, so when its command providers are null
            // the caller's object gains the defaults.
            if (this.settings.CommandProviders == null)
                this.settings.CommandProviders = CommandProviders.GetDefaultProviders();

            // Parsing comes last because it reads the command providers and parsing options
            // through Settings, which must be complete by then.
            PlaceholderTemplateParser.ParseTemplate(this, Settings.CommandProviders, template, Settings.GetParsingOptions());
        }

        /// <summary>
        /// Expands this using the provided values as context.
        /// </summary>
        /// <param name="objVerEx"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        public ExpandedPlaceholderTemplate Expand(ObjVerEx objVerEx, ObjVerExReadCache cache = null)
        {
            if (cache == null)
                cache = new ObjVerExReadCache(Vault, null);

            // The starting version is placed in the cache before expansion, and every child then
            // shares this cache.
            cache.Cache(objVerEx);

            var context = new ObjectContext();
            context.Add(objVerEx);

            // The cast holds because the override below always returns an
            // ExpandedPlaceholderTemplate.
            return (ExpandedPlaceholderTemplate)Expand(context, cache);
        }

        /// <inheritdoc />
        public override ExpandedPlaceholderTemplateNode Expand(IExpansionContext context, ObjVerExReadCache cache)
        {
            if(context == null) throw new ArgumentNullException("context");
            if (cache == null)
                cache = new ObjVerExReadCache(Vault, null);

            // Blocks are skipped here, as Block.Expand also drops its nested blocks.
            var expansions =
                children
                .Where(c => false == c is Block)
                .Select(c => c.Expand(context, cache))
                .ToList();

            return new ExpandedPlaceholderTemplate(this, context, expansions);
        }
    }
}
