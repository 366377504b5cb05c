using SolviVio.Placeholders.Commands;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// The default placeholder environment with the default set of command providers.
    /// </summary>
    public class DefaultPlaceholderEnvironment
        : PlaceholderEnvironment<TemplateContext>
    {
        /// <summary>
        /// Retrieve the default command providers.
        /// </summary>
        /// <param name="context">(Unused in this implementation)</param>
        protected override CommandProviders GetCommandProviders(TemplateContext context) => 
            CommandProviders.GetDefaultProviders();
    }
}
