using System;
using System.Collections.Generic;
using SolviVio.Configuration;
using SolviVio.Configuration.Placeholders;
using MFilesAPI;

namespace SolviVio.Placeholders
{
    /// <summary>
    /// Top-level MF class for custom environments.
    /// </summary>
    /// <typeparam name="TTemplateContext">The type of the template context that should be used as the default.</typeparam>
    public abstract class PlaceholderEnvironment<TTemplateContext>
        : IClientPlaceholderCommandsProvider
        where TTemplateContext : TemplateContext
    {

        /// <summary>
        /// Loads the placeholder settings that should be associated with a certain template context,
        /// which supplies details for expanding templates in a specific manner.
        /// </summary>
        /// <param name="context">The context, if any, the settings are being requested on behalf of.</param>
        /// <returns>The collection of settings.</returns>
        public virtual PlaceholderTemplateSettings GetSettings(TTemplateContext context)
        {
            // A new settings object per call; only the command providers are filled in.
            return new PlaceholderTemplateSettings()
            {
                CommandProviders = GetCommandProviders(context)
            };
        }

        /// <summary>
        /// Loads the command providers that should be associated with a certain template context,
        /// which supplies details for expanding templates in a specific manner.
        /// </summary>
        /// <param name="context">The context, if any, the providers are being requested on behalf of.</param>
        /// <returns></returns>
        protected virtual CommandProviders GetCommandProviders(TTemplateContext context)
        {
            // Override to restrict or extend the commands available in a given context.
            return CommandProviders.GetDefaultProviders();
        }

        /// <summary>
        /// Retrieves the placeholder commands available to clients.
        /// </summary>
        /// <param name="context">The request context the placeholders are requested in.</param>
        /// <returns></returns>
        public virtual IEnumerable<ClientPlaceholderCommand> GetClientCommandDefinitions(Configuration.AdminConfigurations.IConfigurationRequestContext context)
        {
            // Note that we're passing null as context; Implementing classes can override this method
            // to get a specific context.
            foreach (var provider in this.GetCommandProviders(null).Values)
            {
                // A new handler instance is created per provider, and it is never initialized for
                // a level here.
                var definitions = provider.GetHandler().GetClientDefinitions(provider.Command, provider.DisplayName);
                // A null result means the handler offers no client definitions, so it is skipped.
                if (definitions != null)
                    foreach (var def in definitions)
                        yield return def;
            }
        }

        /// <summary>
        /// Explicit interface implementation routes through the virtual method so overrides also
        /// apply here.
        /// </summary>
        IEnumerable<ClientPlaceholderCommand> IClientPlaceholderCommandsProvider.GetPlaceholderCommands(Configuration.AdminConfigurations.IConfigurationRequestContext context)
        {
            return GetClientCommandDefinitions(context);
        }
    }

    /// <summary>
    /// Top-level entry class for custom MF environments.
    /// </summary>
    [Obsolete("Use PlaceholderEnvironment<TTemplateContext> as it supports safe casting to templates and vaults.")]
    public abstract class PlaceholderEnvironment
        : PlaceholderEnvironment<TemplateContext>
    {

    }
}
