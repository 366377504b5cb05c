namespace SolviVio.Placeholders
{
    /// <summary>
    /// Provides handlers for commands that can be accessed in <see cref="PlaceholderCommand"/>
    /// processing.
    /// </summary>
    public interface IPlaceholderCommandProvider
    {
        /// <summary>
        /// Command that this provider provides.
        /// </summary>
        string Command { get; }

        /// <summary>
        /// Provider display name.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Returns a new unique instance of command handler.
        /// </summary>
        /// <returns>Command handler.</returns>
        PlaceholderCommandHandler GetHandler();
    }
}
