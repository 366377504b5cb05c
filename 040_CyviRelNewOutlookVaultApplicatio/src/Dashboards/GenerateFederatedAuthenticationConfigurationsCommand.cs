/*
 * Dashboard command that rebuilds the stored Outlook scope configuration list from the current
 * vault application configuration. CreateConfigurations reads the configuration JSON from named
 * value storage and has FederatedAuthenticationScopeHelper split the configurations into mapped,
 * Outlook, stale and converted-stale lists. It merges the mapped and Outlook lists, drops the
 * converted-stale entries and writes the result back in place of the stored list. It then clears
 * the stored stale list, recomputes states and refreshes the dashboard so that the renderer shows
 * the new result. Any exception is shown to the user and logged.
 */
using Microsoft.Graph;
using CyviRel.NewOutlook.VaultApplication.Util;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Security.Policy;
using System.Collections.Generic;
using SolviVio.Common;
using Newtonsoft.Json;
using CyviRel.NewOutlook.VaultApplication.Data.FederateAuthenticationScope;
using SolviVio.Core;
using CyviRel.NewOutlook.VaultApplication.Configuration.FederatedAuthenticationConfigurations;
using CyviRel.NewOutlook.VaultApplication.Util.Enums;

namespace CyviRel.NewOutlook.VaultApplication.Dashboards
{
    /// <summary>
    /// Class for Vault Dashboard Command configuration
    /// </summary>
    internal class GenerateFederatedAuthenticationConfigurationsCommand : CustomDomainCommand
    {
        #region constants
        public const string CommandId = "cmdCreateFederatedAuthenticationScopeConfigurations";
        #endregion

        #region static methods
        /// <summary>
        /// Creates the command
        /// </summary>
        public static GenerateFederatedAuthenticationConfigurationsCommand Create()
        {
            // Blocking is set so the client waits for the command to finish.
            var cmd = new GenerateFederatedAuthenticationConfigurationsCommand()
            {
                ID = CommandId,
                DisplayName = "Update configurations",
                Blocking = true,
            };
            // Bound to the instance so that CreateConfigurations can use this command's Logger.
            cmd.Execute = cmd.CreateConfigurations;
            return cmd;
        }
        #endregion
        #region member variables
        private SolviVio.Configuration.Logging.ILogger Logger { get; } = LogManager.GetLogger(typeof(GenerateFederatedAuthenticationConfigurationsCommand));
        #endregion

        public void CreateConfigurations(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                // If the "configuration" value is missing, null is passed to
                // JsonConvert.DeserializeObject, which throws. The catch below then reports the
                // error and nothing is written.
                VaultAppConfiguration vaultAppConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<VaultAppConfiguration>(Util.NamedValueStorageHelper.GetVaultAppConfiguration(context.Vault.NamedValueStorageOperations).Value["configuration"]?.ToString());

                // These empty lists are placeholders; the out parameters of the next call replace
                // them.
                List<Data.FederateAuthenticationScope.Configuration> allMappedConfigs = new List<Data.FederateAuthenticationScope.Configuration>();
                List<Data.FederateAuthenticationScope.Configuration> outlookConfigs = new List<Data.FederateAuthenticationScope.Configuration>();
                List<Data.FederateAuthenticationScope.Configuration> convertedStaleConfigs = new List<Data.FederateAuthenticationScope.Configuration>();
                List<Tuple<String, FederatedAuthenticationConfiguration>> staleAppConfigs = new List<Tuple<String, FederatedAuthenticationConfiguration>>();
                FederatedAuthenticationScopeHelper.GetAllConfigurationsSeparate(context.Vault.NamedValueStorageOperations, vaultAppConfig, out allMappedConfigs, out outlookConfigs, out staleAppConfigs, out convertedStaleConfigs);

                List<Data.FederateAuthenticationScope.Configuration> fullConfigCollection = new List<Data.FederateAuthenticationScope.Configuration>();
                // Duplicates are decided by the Configuration type's equality. For example, mapped
                // [A, B] and Outlook [B, C] give [A, B, C].
                fullConfigCollection = fullConfigCollection.Concat(allMappedConfigs).Concat(outlookConfigs).Distinct().ToList();
                // Contains uses the same equality, so an entry is dropped only if it matches a
                // converted-stale entry.
                fullConfigCollection.RemoveAll(config => convertedStaleConfigs.Contains(config));

                // Writing the list before clearing the stale list means that a failure during the
                // clear leaves the new list stored.
                FederatedAuthenticationScopeHelper.ReplaceOutlookFederatedAuthenticationScopeConfigurations(context.Vault.NamedValueStorageOperations, fullConfigCollection);
                NamedValueStorageHelper.SetStaleConfigs(new List<Tuple<string, FederatedAuthenticationConfiguration>>(), context.Vault.NamedValueStorageOperations);

                var newStates = new List<Tuple<ConfigurationState, string>>();
                foreach(var config in fullConfigCollection)
                {
                    // Each state is computed from the four lists read before the write, not from
                    // storage.
                    var state = FederatedAuthenticationScopeHelper.DetermineConfigurationState(context.Vault.NamedValueStorageOperations, vaultAppConfig, allMappedConfigs, outlookConfigs, convertedStaleConfigs, config);
                    newStates.Add(Tuple.Create(state, config.Name));
                }
                // Recomputes states from storage after the write, so the dashboard reflects what
                // was just saved.
                FederatedAuthenticationScopeHelper.UpdateCurrentStates(context.Vault.NamedValueStorageOperations, true);


                clientOps.RefreshDashboard();
            }
            catch (Exception ex)
            {
                // The user sees only the exception message; the full exception goes to the log.
                clientOps.ShowMessage(ex.Message);
                Logger.Error(ex);
            }
        }
    }
}
