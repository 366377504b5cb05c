/*
 * Loads a logging configuration from a vault document keyed by the application's GUID, hands it to
 * the shared LogManager, and later saves edits and reloads it. The constructor must run first: it
 * builds the secure configuration manager that every load, save and schema call goes through, then
 * initializes LogManager with the loaded configuration. Saving and reloading both replace
 * LogManager's configuration while holding the same lock, so within one controller they never
 * interleave.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.Logging;
using static SolviVio.Configuration.SecurityAttribute;
using MFilesAPI;
using System;
using System.Resources;

namespace CyviRel.Extensibility.Framework.Diagnostics
{
    public class LogController<TLoggingConfiguration>
        where TLoggingConfiguration : class, ILoggingConfiguration, new()
    {
        private readonly IVaultApplicationDiagnostics diagnostics;
        private readonly object logConfLock = new object();

        private SecureConfigurationManager<TLoggingConfiguration> ConfManager { get; }

        public TLoggingConfiguration Configuration
        {
            get
            {
                // Yields null when LogManager has no current logger or when its configuration is
                // not a TLoggingConfiguration.
                return SolviVio.Configuration.Logging.LogManager.Current?.Configuration as TLoggingConfiguration;
            }
        }

        public LogController(IOperationContext operationContext, IVaultApplicationDiagnostics diagnostics)
        {
            // Store the things.
            this.diagnostics = diagnostics;

            // Create the configuration manager.
            var t_documentIdentifier = "CyviRel.Extensibility.Framework.Logging." + diagnostics.Application.ApplicationContext.Guid.ToString("D");
            // When the application's configuration manager is not a vault source, null storage is
            // passed to the secure configuration manager.
            var t_vaultSource = diagnostics.Application.ConfigurationManager as IConfigurationVaultSource;
            this.ConfManager = new SecureConfigurationManager<TLoggingConfiguration>(t_vaultSource?.ConfigurationStorageInVault, t_documentIdentifier, "configuration", SecurityAttribute.UserLevel.SystemAdmin, null);

            // Load the configuration.
            TLoggingConfiguration t_config = LoadConfiguration(operationContext);
            // This check runs only after the configuration has been read from the vault, and
            // Initialize is reached only when a real logger is already in place.
            if (SolviVio.Configuration.Logging.LogManager.Current == null || SolviVio.Configuration.Logging.LogManager.Current is NullLogger)
                throw new ApplicationException("LogManager.Current is not set.");
            SolviVio.Configuration.Logging.LogManager.Initialize(this.diagnostics.Application.ApplicationContext.PermanentVault, t_config);
        }

        #region Configuration Loading/Saving.

        /// <summary>
        /// Blank stored text is replaced with "{}", so a vault with nothing saved yet deserializes
        /// to the class defaults. Errors while reading the text are not caught here; only
        /// deserialization errors are.
        /// </summary>
        private TLoggingConfiguration LoadConfiguration(IOperationContext operationContext)
        {
            // Load the contents from the server.
            var t_loadedJSON = ConfManager.LoadText(GetConfigurationVault(operationContext));

            // If we don't have configuration, then use an empty one.
            if (string.IsNullOrWhiteSpace(t_loadedJSON))
                t_loadedJSON = "{}";

            // Try to deserialize.
            try
            {
                return ConfManager.Deserialize(t_loadedJSON);
            }
            catch (Exception t_deserializationException)
            {
                // A stored document that fails to deserialize is written to the server event log
                // under the application's name and replaced by a new default instance, so logging
                // can still start.
                diagnostics.Application.ApplicationContext.ServerAccess.Log.WriteToEventLog(diagnostics.Application.ApplicationContext.Name, t_deserializationException);
                return new TLoggingConfiguration();
            }
        }

        public string LoadRedactedText(IConfigurationRequestContext context)
        {
            return ConfManager.LoadRedactedText(context);
        }

        public TLoggingConfiguration Deserialize(string configJson)
            => ConfManager.Deserialize(configJson);

        /// <summary>
        /// The restart request and the LogManager update both happen inside the lock, so a
        /// concurrent reload from the vault cannot replace the configuration between the save and
        /// the update.
        /// </summary>
        public void SaveRedactedConfiguration(IConfigurationRequestContext context, string configJson)
        {
            // Create a lock for changing the log configuration.
            lock (logConfLock)
            {
                // Store the configuration.
                var t_newConfiguration = ConfManager.SaveRedactedText(GetConfigurationVault(context), ResolveUserLevel(context), configJson);

                // Restart vault application.
                diagnostics.Application.ApplicationContext.ServerAccess.RequestVaultApplicationRestart();

                // Tell the logger to load up the configuration.
                SolviVio.Configuration.Logging.LogManager.UpdateConfiguration(t_newConfiguration);
            }
        }


        public Schema GetConfigurationSchema(IConfigurationRequestContext context)
        {
            return ConfManager.GetSchema(context);
        }
        #endregion Configuration Loading/Saving.

        #region LogManager Methods

        public void UpdateConfigurationFromVault(IOperationContext operationContext)
        {
            try
            {
                // Create a lock for changing the log configuration.
                lock (logConfLock)
                    SolviVio.Configuration.Logging.LogManager.UpdateConfiguration(LoadConfiguration(operationContext));
            }
            catch (Exception t_deserializationException)
            {
                // Any failure, including a failed vault read, is written to the event log and
                // swallowed, leaving LogManager on its previous configuration.
                diagnostics.Application.ApplicationContext.ServerAccess.Log.WriteToEventLog(diagnostics.Application.ApplicationContext.Name, t_deserializationException);
            }
        }

        public void Shutdown()
        {
            SolviVio.Configuration.Logging.LogManager.Shutdown();
        }

        #endregion LogManager Methods

        #region Vault Resolution Helpers.

        /// <summary>
        /// Prefers the configuration manager's own vault, then the operation's transaction vault,
        /// then the application's permanent vault; a null operation context skips the middle
        /// choice.
        /// </summary>
        protected Vault GetConfigurationVault(IOperationContext operationContext)
            =>
                (diagnostics.Application.ConfigurationManager as IConfigurationVaultSource)?.ConfigurationVault ??
                operationContext?.TransactionVault ??
                diagnostics.Application.ApplicationContext.PermanentVault;


        /// <summary>
        /// Same order as the overload above, with the request context's vault as the middle choice.
        /// </summary>
        protected Vault GetConfigurationVault(IConfigurationRequestContext context)
            =>
                (diagnostics.Application.ConfigurationManager as IConfigurationVaultSource)?.ConfigurationVault ??
                context?.Vault ??
                diagnostics.Application.ApplicationContext.PermanentVault;


        #endregion Vault Resolution Helpers.
    }
}
