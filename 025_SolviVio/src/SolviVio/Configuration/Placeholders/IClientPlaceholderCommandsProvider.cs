using System.Collections.Generic;
using SolviVio.Configuration.AdminConfigurations;

namespace SolviVio.Configuration.Placeholders
{
    /// <summary>
    /// A provider that supplies contents for ClientCommands.
    /// </summary>
    public interface IClientPlaceholderCommandsProvider
    {
        /// <summary>
        /// Gets all the <see cref="ClientPlaceholderCommand"/>s.
        /// </summary>
        /// <param name="context">The configuration request context.</param>
        /// <returns>All the <see cref="ClientPlaceholderCommand"/>s.</returns>
        IEnumerable<ClientPlaceholderCommand> GetPlaceholderCommands(IConfigurationRequestContext context);
    }
}
