namespace SolviVio.Placeholders
{
    /// <summary>
    /// Provides encoding related functionality.
    /// </summary>
    public interface IEncodingPlaceholderCommand : IPlaceholderCommandHandler
    {
        /// <summary>
        /// Encodes an English value.
        /// </summary>
        /// <param name="value">Value in culture.</param>
        /// <returns>Value in English.</returns>
        string Encode(string value);
    }
}
