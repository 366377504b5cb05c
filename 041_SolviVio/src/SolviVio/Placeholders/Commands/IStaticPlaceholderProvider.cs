namespace SolviVio.Placeholders.Commands
{
    /// <summary>
    /// Provides a command provider that should expose a set of "public" static data in the configuration.
    /// </summary>
    public interface IStaticPlaceholderProvider : IPlaceholderCommandProvider
    {
        /// <summary>
        /// Provides a list of values of this field to be exposed in the configuration.
        /// </summary>
        /// <returns>Enumerator of strings to be posted to the configuration.</returns>
        IExpansionContext Context { get; }
    }
}
