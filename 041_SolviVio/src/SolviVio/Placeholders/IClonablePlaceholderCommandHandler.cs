namespace SolviVio.Placeholders
{
    /// <summary>
    /// Provides clonable functionality from <see cref="PlaceholderCommandHandler"/>.
    /// </summary>
    public interface IClonablePlaceholderCommandHandler
    {
        /// <summary>
        /// Creates a copy of command handler.
        /// </summary>
        /// <returns>Copy.</returns>
        PlaceholderCommandHandler Clone();
    }
}
