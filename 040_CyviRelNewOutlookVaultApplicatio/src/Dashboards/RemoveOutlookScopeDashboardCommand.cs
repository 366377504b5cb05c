/*
 * Dashboard command that rewrites the stored Outlook scope configuration list so that it keeps
 * only entries the helper reports as NotManaged. RemoveScope reads the vault application
 * configuration JSON and has FederatedAuthenticationScopeHelper split the configurations into four
 * lists. It merges three of those lists and asks the helper for each entry's state. It then writes
 * back only the surviving entries, clears the stored stale list, recomputes states and refreshes
 * the dashboard. Exceptions are shown to the user and logged.
 */
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Logging;
using SolviVio.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using CyviRel.NewOutlook.VaultApplication.Util;
using CyviRel.NewOutlook.VaultApplication.Configuration.FederatedAuthenticationConfigurations;
using CyviRel.NewOutlook.VaultApplication.Data.FederateAuthenticationScope;
using CyviRel.NewOutlook.VaultApplication.Util.Enums;

namespace CyviRel.NewOutlook.VaultApplication.Dashboards
{
    /// <summary>
    /// Class for configuring Remove Scope Dashboard Command.
    /// </summary>
    internal class RemoveOutlookScopeDashboardCommand : CustomDomainCommand
    {
        #region constants
        public const string CommandId = "cmdRemoveOutlookScope";
        #endregion
        #region static methods
        /// <summary>
        /// Creates the command
        /// </summary>
        public static RemoveOutlookScopeDashboardCommand Create()
        {
            // Blocking is set so the client waits until the rewrite is done.
            var cmd = new RemoveOutlookScopeDashboardCommand()
            {
                ID = CommandId,
                DisplayName = "Remove Configurations",
                Blocking = true,
            };

            // Bound to the instance so that RemoveScope can use this command's Logger.
            cmd.Execute = cmd.RemoveScope;
            return cmd;
        }
        #endregion
        #region member variables
        private SolviVio.Configuration.Logging.ILogger Logger { get; } = LogManager.GetLogger(typeof(RemoveOutlookScopeDashboardCommand));
        #endregion
        public void RemoveScope(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            try
            {
                MFilesAPI.NamedValues namedValues = Util.NamedValueStorageHelper.GetVaultAppConfiguration(context.Vault.NamedValueStorageOperations);
                // A missing "configuration" value leads to a null argument, and deserialization
                // then throws into the catch below before anything is changed.
                VaultAppConfiguration vaultAppConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<VaultAppConfiguration>(namedValues.Value["configuration"]?.ToString());

                List<Data.FederateAuthenticationScope.Configuration> outlookConfigs = new List<Data.FederateAuthenticationScope.Configuration>();
                List<Data.FederateAuthenticationScope.Configuration> allMappedConfigs = new List<Data.FederateAuthenticationScope.Configuration>();
                List<Data.FederateAuthenticationScope.Configuration> convertedAppConfigs = new List<Data.FederateAuthenticationScope.Configuration>();
                List<Tuple<String, FederatedAuthenticationConfiguration>> staleAppConfigs = new List<Tuple<String, FederatedAuthenticationConfiguration>>();
                FederatedAuthenticationScopeHelper.GetAllConfigurationsSeparate(context.Vault.NamedValueStorageOperations, vaultAppConfig, out outlookConfigs, out allMappedConfigs, out staleAppConfigs, out convertedAppConfigs);


                List<Data.FederateAuthenticationScope.Configuration> fullConfigCollection = new List<Data.FederateAuthenticationScope.Configuration>();
                // Unlike the update command, converted entries are included in the union;
                // duplicates are removed by the Configuration type's equality.
                fullConfigCollection = fullConfigCollection.Concat(allMappedConfigs).Concat(outlookConfigs).Concat(convertedAppConfigs).Distinct().ToList();

                List<Tuple<ConfigurationState, string>> newStates = new List<Tuple<ConfigurationState, string>>();
                // RemoveAll drops entries for which the predicate returns true, so every state
                // except NotManaged is removed. For example, [A InSync, B NotManaged] becomes [B].
                // The state of every entry is recorded while the list is filtered.
                fullConfigCollection.RemoveAll(config => {
                    var configState = FederatedAuthenticationScopeHelper.DetermineConfigurationState(context.Vault.NamedValueStorageOperations, vaultAppConfig, outlookConfigs, allMappedConfigs, convertedAppConfigs, config);
                    newStates.Add(Tuple.Create(configState, config.Name));
                    return configState != ConfigurationState.NotManaged;
                });

                // The filtered list replaces the stored one, so an empty result leaves no stored
                // configurations.
                FederatedAuthenticationScopeHelper.ReplaceOutlookFederatedAuthenticationScopeConfigurations(context.Vault.NamedValueStorageOperations, fullConfigCollection);
                NamedValueStorageHelper.SetStaleConfigs(new List<Tuple<string, FederatedAuthenticationConfiguration>>(), context.Vault.NamedValueStorageOperations);

                // States are read again from storage after the write, so the dashboard shows the
                // stored result.
                FederatedAuthenticationScopeHelper.UpdateCurrentStates(context.Vault.NamedValueStorageOperations, true);

                clientOps.RefreshDashboard();
            }
            catch (Exception ex)
            {
                // Only the message reaches the user, while the full exception is logged; any
                // writes made before the failure stay in place.
                clientOps.ShowMessage(ex.Message);
                Logger.Error(ex);
            }
        }
    }
}
