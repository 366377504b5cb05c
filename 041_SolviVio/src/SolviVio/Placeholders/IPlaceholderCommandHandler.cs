namespace SolviVio.Placeholders
{
    using SolviVio.Configuration;
    using SolviVio.Configuration.Placeholders;
    using MFilesAPI;
    using System.Collections.Generic;

    /// <summary>
    /// Handles a single placeholder command.
    /// </summary>
    public interface IPlaceholderCommandHandler
    {
        /// <summary>
        /// Placeholder level the handler is bound to.
        /// </summary>
        PlaceholderLevel Level { get; }

        /// <summary>
        /// Vault.
        /// </summary>
        Vault Vault { get; }

        /// <summary>
        /// Template settings.
        /// </summary>
        PlaceholderTemplateSettings Settings { get; }

        /// <summary>
        /// Command name.
        /// </summary>
        string Command { get; }

        /// <summary>
        /// Command parameter.
        /// </summary>
        string Parameter { get; }

        /// <summary>
        /// Type of the context that the handler produces.
        /// </summary>
        ExpansionContextType ContextType { get; }

        /// <summary>
        /// Context types that the handler accepts as input.
        /// </summary>
        ExpansionContextType[] AcceptsContextTypes { get; }

        /// <summary>
        /// Issues reported by the handler.
        /// </summary>
        IEnumerable<PlaceholderTemplateIssue> Issues { get; }

        /// <summary>
        /// Initializes the handler for a level.
        /// </summary>
        /// <param name="level">Placeholder level.</param>
        void Init(PlaceholderLevel level);

        /// <summary>
        /// Expands the command in the given context.
        /// </summary>
        /// <param name="context">Input context.</param>
        /// <param name="cache">Object version read cache.</param>
        /// <returns>Expanded level.</returns>
        ExpandedLevel Expand(IExpansionContext context, ObjVerExReadCache cache);

        /// <summary>
        /// Returns the structure references resolved by the handler.
        /// </summary>
        /// <returns>Resolved identifiers.</returns>
        IEnumerable<MFIdentifier> GetResolvedStructureReferences();
    }
}
