using CyviRel.NewOutlook.VaultApplication.Configuration;
using CyviRel.NewOutlook.VaultApplication.Configuration.FederatedAuthenticationConfigurations;
using CyviRel.NewOutlook.VaultApplication.Data;
using CyviRel.NewOutlook.VaultApplication.Data.FederateAuthenticationScope;
using SolviVio.Common;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.NewOutlook.VaultApplication.Util.Enums;
using CyviRel.NewOutlook.VaultApplication.Dashboards;
using System.Text.Json;
using FederateAuthenticationScope = CyviRel.NewOutlook.VaultApplication.Data.FederateAuthenticationScope;


namespace CyviRel.NewOutlook.VaultApplication.Util
{
    public static class FederatedAuthenticationScopeHelper
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static ILogger Logger { get; } = LogManager.GetLogger(typeof(FederatedAuthenticationScopeHelper));

        
        /// <summary>
        /// Recomputes states only when configuration changed, a refresh is forced, or the dashboard
        /// refresh interval has elapsed; otherwise returns the cached list, which may be stale or
        /// null until the first refresh.
        /// </summary>
        public static List<Tuple<ConfigurationState, string>> UpdateCurrentStates(IVaultNamedValueStorageOperations vaultNamedValueStorageOperations, bool forceUpdate = false )
        {
            if (VaultApplicationState.FaConfigurationUpdated ||
                forceUpdate ||
                DateTime.Now - FederatedAuthenticationScopeDashboardContentRenderer.FaLatestStateRefresh > FederatedAuthenticationScopeDashboardContentRenderer.FaRefreshInterval)
            {
                // Reads the app configuration from the "configuration" named value as JSON, by its
                // data member names; a missing value reads as an empty configuration, as the
                // framework reads it.
                var configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<VaultAppConfiguration>(NamedValueStorageHelper.GetVaultAppConfiguration(vaultNamedValueStorageOperations).Value["configuration"]?.ToString() ?? "{}");
                List<FederateAuthenticationScope.Configuration> outlookConfigs = new List<FederateAuthenticationScope.Configuration>();
                List<FederateAuthenticationScope.Configuration>  vaultAppConfigs = new List<FederateAuthenticationScope.Configuration>();
                List<FederateAuthenticationScope.Configuration> convertedStaleConfigs = new List<FederateAuthenticationScope.Configuration>();
                List<Tuple<string, FederatedAuthenticationConfiguration>> staleConfigs = new List<Tuple<string, FederatedAuthenticationConfiguration>>();
                
                GetAllConfigurationsSeparate(vaultNamedValueStorageOperations, configuration, out outlookConfigs, out vaultAppConfigs, out staleConfigs, out convertedStaleConfigs);
                // Distinct relies on Configuration equality, so a config present in several
                // sources appears once and gets one state entry.
                List<FederateAuthenticationScope.Configuration> allConfigs = outlookConfigs.Concat(vaultAppConfigs).Concat(convertedStaleConfigs).ToList().Distinct().ToList();
                
                List<Tuple<ConfigurationState, string>> configStates = new List<Tuple<ConfigurationState, string>>();

                //Calculate current states
                foreach (var config in allConfigs)
                {
                    // Each config's state depends on which of the three sources contain it, so all
                    // sources must be loaded before this loop.
                    var configState = DetermineConfigurationState(vaultNamedValueStorageOperations,configuration, outlookConfigs, vaultAppConfigs, convertedStaleConfigs, config);
                    configStates.Add(Tuple.Create(configState, config.Name));
                }

                // Clearing the flag and stamping the refresh time only after a full recomputation
                // keeps a failed refresh from being cached as current.
                VaultApplicationState.FaConfigurationUpdated = false;
                VaultApplicationState.FaConfigurationStates = configStates;
                FederatedAuthenticationScopeDashboardContentRenderer.FaLatestStateRefresh = DateTime.Now;
            }

            return VaultApplicationState.FaConfigurationStates;
        }

        /// <summary>
        /// Replaces the configurations of the Outlook scope with the given ones.
        /// If no configurations are given, the Outlook scope is deleted.
        /// </summary>
        /// <param name="namedValueStorageOperations">Named value storage operations.</param>
        /// <param name="idpSpecificConfigs">Idp specific configurations to place in the Outlook scope.</param>
        /// <returns>False if the Outlook scope could not be obtained, otherwise true.</returns>
        public static bool ReplaceOutlookFederatedAuthenticationScopeConfigurations(IVaultNamedValueStorageOperations namedValueStorageOperations, List<FederateAuthenticationScope.Configuration> idpSpecificConfigs)
        {
            Logger.Info($"Starting to replace Outlook scope.");
            NamedValues namedValues = NamedValueStorageHelper.GetFederatedAuthenticationSettings(namedValueStorageOperations);
           
            // An empty list removes the Outlook scope entirely instead of storing a scope with no
            // configurations.
            if (idpSpecificConfigs.Count > 0)
            {
                //First get the existing Outlook scope,
                //or create it from the FederatedAuthenticationScopeTemplate class if it does not exist yet.
                var scope = CreateOutlookFederatedAuthenticationScope(namedValueStorageOperations);

                if (scope == null)
                {
                    // A missing Outlook scope is not an accepted scenario, so it is reported as a failed call.
                    return false;
                }
               
                scope.Configurations = idpSpecificConfigs;
                // The whole scope is stored as one JSON string under the "*:Windows:Outlook" key,
                // overwriting any previous configurations.
                namedValues[@"*:Windows:Outlook"] = JsonConvert.SerializeObject(scope);
                NamedValueStorageHelper.SetFederatedAuthenticationSettings(namedValues, namedValueStorageOperations);
                Logger.Info($"Outlook scope replacement complete.");
                return true;
            }

            DeleteOutlookScope(namedValueStorageOperations);
            Logger.Info($"Outlook scope deleted, because the configs were empty.");
            return true;
        }

        /// <summary>
        /// Will get all specific configurations from one idp.
        /// </summary>
        /// <param name="idpSpecificValues">Specific idp values from the IdpSpecificValues setting.</param>
        /// <param name="tenantId">Tenant id of the existing vault app instance.</param>
        public static FederateAuthenticationScope.Configuration GetIdpSpecificConfiguration(FederatedAuthenticationConfiguration idpSpecificValues, string tenantId)
        {
            // Returns null for missing values, an unknown IdP type, or incomplete settings;
            // callers skip null results.
            if (idpSpecificValues == null)
                return null;
            FederateAuthenticationScope.Configuration config = null;
            // IdP types are matched by exact, case-sensitive string.
            if (idpSpecificValues.IdpType == "Entra ID")
            {
                if (CheckForRequiredIdpSpecificValues(idpSpecificValues, tenantId))
                {
                    config = GetEntraIdConfig(tenantId: tenantId, clientId: idpSpecificValues.EntraIdConfig?.ClientId);

                    // Name and display name are overwritten with the configuration name so
                    // equality checks compare against the admin-given name.
                    config.Name = idpSpecificValues.ConfigurationName;
                    config.Settings.Client.DisplayName = idpSpecificValues.ConfigurationName;
                }
            }

            else if (idpSpecificValues.IdpType == "OpenAM")
            {
                // OpenAM does not use a tenant, so null is passed and only OpenAM fields are
                // checked.
                if (CheckForRequiredIdpSpecificValues(idpSpecificValues, tenantId: null))
                {
                    config = GetOpenAmConfig(idpSpecificValues.OpenAmConfig?.RealmName, 
                                                idpSpecificValues.OpenAmConfig?.OpenIdClientName, 
                                                idpSpecificValues.OpenAmConfig?.Domain);

                    config.Name = idpSpecificValues.ConfigurationName;
                    config.Settings.Client.DisplayName = idpSpecificValues.ConfigurationName;
                }
            }

            return config;
        }

        /// <summary>
        /// Gets an Entra ID type config with default values from FederatedAuthenticationScopeTemplates class.
        /// Then fills them with new given values.
        /// </summary>
        /// <param name="tenantId">Tenant id of the existing vault app instance.</param>
        /// <param name="clientId">Client id of the Outlook specific client.</param>
        /// <returns>The newly filled config.</returns>
        public static FederateAuthenticationScope.Configuration GetEntraIdConfig(string tenantId, string clientId)
        {
            // A new template instance is created on each call so the returned config is not shared
            // with other callers.
            var federatedAuthenticationScopeTemplate = new FederatedAuthenticationScopeTemplate();
            var config = federatedAuthenticationScopeTemplate.EntraIdConfiguration;

            config.Settings.Client.ClientID = clientId;
            config.Settings.Client.AuthorizationEndpoint = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/authorize";
            config.Settings.Client.LogoutEndpoint = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/logout";
            config.Settings.Client.TokenEndpoint = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/token";

            config.Settings.Server.IdentityProviderMetadata = $"https://login.microsoftonline.com/{tenantId}/v2.0/.well-known/openid-configuration";
            // Audience is the client id, so server-side token validation expects tokens issued for
            // this client.
            config.Settings.Server.Audience = clientId;

            return config;
        }

        /// <summary>
        /// Gets an OpenAM type config with default values from FederatedAuthenticationScopeTemplates class.
        /// Then fills them with new given values.
        /// </summary>
        /// <param name="realmName">Name of unquiely identifiable instance.</param>
        /// <param name="clientId">Client id of the client.</param>
        /// <param name="domain">Domain of the unquiely identifiable instance.</param>
        /// <returns>The newly filled config.</returns>
        public static FederateAuthenticationScope.Configuration GetOpenAmConfig(string realmName, string clientId, string domain)
        {
            var federatedAuthenticationScopeTemplate = new FederatedAuthenticationScopeTemplate();
            var config = federatedAuthenticationScopeTemplate.OpenAmConfiguration;

            config.Settings.Client.ClientID = clientId;
            config.Settings.Client.AuthorizationEndpoint = $"https://{domain}/{realmName}/oauth2/authorize";
            config.Settings.Client.TokenEndpoint = $"https://{domain}/{realmName}/oauth2/token";
            config.Settings.Client.LogoutEndpoint = $"https://{domain}/{realmName}/oauth2/logout";

            config.Settings.Server.Audience = clientId;
            config.Settings.Server.IdentityProviderMetadata = $"https://{domain}/{realmName}/.well-known/openid-configuration";

            return config;
        }

        /// <summary>
        /// Will create the empty Outlook scope or retrieve it if it already exists.
        /// </summary>
        /// <param name="namedValueStorageOperations">Named value storage operations.</param>
        /// <returns>The already existing scope if present or a new one if not.</returns>
        /// <exception cref="Exception">Rethrowing an exception for debugging purposes.</exception>
        public static FederatedAuthenticationScope CreateOutlookFederatedAuthenticationScope(IVaultNamedValueStorageOperations namedValueStorageOperations)
        {
            try
            {
                Logger.Info($"Starting to create the empty Outlook scope.");
                var namedValues = NamedValueStorageHelper.GetFederatedAuthenticationSettings(namedValueStorageOperations);
                // An absent scope reads as DBNull.Value; any other value is taken as existing
                // scope JSON and returned without rewriting storage.
                if (namedValues[@"*:Windows:Outlook"] != DBNull.Value)
                {
                    return JsonConvert.DeserializeObject<FederatedAuthenticationScope>(namedValues[@"*:Windows:Outlook"].ToString());
                }

                var federatedAuthenticationScopeTemplate = new FederatedAuthenticationScopeTemplate();
            
                // The template is persisted before returning, so an empty scope exists in storage
                // even if the caller later fails.
                namedValues[@"*:Windows:Outlook"] = JsonConvert.SerializeObject(federatedAuthenticationScopeTemplate.Template);
                NamedValueStorageHelper.SetFederatedAuthenticationSettings(namedValues, namedValueStorageOperations);
                Logger.Info($"Completed creating empty Outlook scope.");
                return federatedAuthenticationScopeTemplate.Template;
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to create Outlook specific federated authentication scope: {e.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// Checks if all necessery values are there in the idp specific configuration.
        /// </summary>
        /// <param name="idpConfig">Deserialized FederatedAuthenticationConfiguration object.</param>
        /// <param name="tenantId">Tenant id of the existing vault app instance.</param>
        /// <returns>True if has required values, false if details are missing.</returns>
        public static bool CheckForRequiredIdpSpecificValues(FederatedAuthenticationConfiguration idpConfig, string tenantId)
        {
            // Name and type are required for every IdP type; an unknown type always fails.
            if (idpConfig == null || string.IsNullOrEmpty(idpConfig?.IdpType) || string.IsNullOrEmpty(idpConfig?.ConfigurationName))
                return false;

            if (idpConfig.IdpType == "Entra ID")
            {
                // Entra ID additionally needs the tenant id, which comes from the vault app
                // configuration or stale entry, not from this object.
                if (idpConfig?.EntraIdConfig != null &&
                    !string.IsNullOrEmpty(idpConfig?.EntraIdConfig?.ClientId) &&
                    !string.IsNullOrEmpty(tenantId))
                    return true;

                return false;
            }
            else if (idpConfig.IdpType == "OpenAM")
            {
                if (idpConfig?.OpenAmConfig != null &&
                    !string.IsNullOrEmpty(idpConfig?.OpenAmConfig?.RealmName) &&
                    !string.IsNullOrEmpty(idpConfig?.OpenAmConfig?.OpenIdClientName) &&
                    !string.IsNullOrEmpty(idpConfig?.OpenAmConfig?.Domain))
                    return true;

                return false;
            }

            return false;
        }

        /// <summary>
        /// It will get remove the Outlook scope.
        /// </summary>
        /// <param name="namedValueStorageOperations">Named value storage operations.</param>
        /// <exception cref="Exception">Rethrowing an exception for debugging purposes.</exception>
        public static void DeleteOutlookScope(IVaultNamedValueStorageOperations namedValueStorageOperations)
        {
            try
            {
                Logger.Info($"Starting to delete the Outlook scope.");
                var namedValues = NamedValueStorageHelper.GetFederatedAuthenticationSettings(namedValueStorageOperations);

                // Removal is attempted only when the key exists, so deleting an absent scope is a
                // no-op.
                if (namedValues.Names.FirstIndexOf("*:Windows:Outlook") != -1)
                {
                    // If Outlook client exists, delete it.
                    NamedValueStorageHelper.RemoveFederatedAuthenticationScope(@"*:Windows:Outlook", namedValueStorageOperations);
                    Logger.Info($"Removed Outlook scope.");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to delete the Outlook scope: {e.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// Will check is specified idp config is found in the existing Outlook scope.
        /// </summary>
        /// <param name="scope">Scope that we are finding it in.</param>
        /// <param name="idpConfig">The config that we are finding.</param>
        /// <param name="vaultAppConfig">The vault app configuration used for getting tenantId.</param>
        /// <returns>True if the config was found, false if it was not in the fed auth scope.</returns>
        public static bool FindConfigurationInOutlookScope(FederateAuthenticationScope.FederatedAuthenticationScope scope, FederatedAuthenticationConfiguration idpConfig, VaultAppConfiguration vaultAppConfig)
        {
            // The idp config is rebuilt into a full Configuration so equality compares the
            // generated endpoints, not the raw settings.
            var config = GetIdpSpecificConfiguration(idpConfig, vaultAppConfig.TenantId);

            if (scope?.Configurations == null)
                return false;

            return scope.Configurations.Exists(configInFedAuth =>
            {
                return configInFedAuth.Equals(config);
            });
        }

        /// <summary>
        /// Gets the Outlook specific FederatedAuthenticationScope.
        /// </summary>
        /// <param name="namedValueStorageOperations">Named value storage operations.</param>
        /// <returns>Null or Outlook specific FederatedAuthenticationScope.</returns>
        /// <exception cref="Exception">Rethrowing an exception for debugging purposes.</exception>
        public static FederatedAuthenticationScope GetOutlookScope(IVaultNamedValueStorageOperations namedValueStorageOperations)
        {
            FederatedAuthenticationScope outlookScope = null;
            try
            {
                Logger.Info($"Starting to get the Outlook scope.");
                var namedValues = NamedValueStorageHelper.GetFederatedAuthenticationSettings(namedValueStorageOperations);
                // A missing key yields a null string, which deserializes to a null scope; callers
                // treat null as no Outlook configurations.
                outlookScope = JsonConvert.DeserializeObject<FederatedAuthenticationScope>(namedValues[@"*:Windows:Outlook"]?.ToString());
                Logger.Info($"Finished getting the Outlook scope.");
                return outlookScope;
            }
            catch (Exception e)
            {
                Logger.Error($"Error with getting the federated authentication settings: {e.ToString()}");
                throw;
            }
        }

        public static List<FederateAuthenticationScope.Configuration> GetAllConfigurations(IVaultNamedValueStorageOperations namedValueStorageOperations, VaultAppConfiguration vaultAppConfig)
        {
            List<FederateAuthenticationScope.Configuration> outlookConfigs = new List<FederateAuthenticationScope.Configuration>();
            List<FederateAuthenticationScope.Configuration> vaultAppConfigs = new List<FederateAuthenticationScope.Configuration>();
            List<FederateAuthenticationScope.Configuration> convertedStaleConfigs = new List<FederateAuthenticationScope.Configuration>();
            List<Tuple<string, FederatedAuthenticationConfiguration>> staleConfigs = new List<Tuple<string, FederatedAuthenticationConfiguration>>();
            GetAllConfigurationsSeparate(namedValueStorageOperations, vaultAppConfig, out outlookConfigs, out vaultAppConfigs, out staleConfigs, out convertedStaleConfigs);
            // Same merged, de-duplicated list that the state refresh builds.
            return outlookConfigs.Concat(vaultAppConfigs).Concat(convertedStaleConfigs).ToList().Distinct().ToList();
        }

        public static List<FederateAuthenticationScope.Configuration> GetVaultAppConfigurations(VaultAppConfiguration vaultAppConfig)
        {
            try
            {
                Logger.Info($"Starting to get vault app federated authentication configurations.");

                var vaultAppConfigs = new List<FederateAuthenticationScope.Configuration>();
                var federatedAuthenticationConfigurations = vaultAppConfig?.FederatedAuthenticationConfigurations;

                foreach (var idpConfig in federatedAuthenticationConfigurations ?? Enumerable.Empty<FederatedAuthenticationConfiguration>())
                {
                    // Incomplete or unknown entries produce null and are silently dropped, so they
                    // never get a state.
                    var config = GetIdpSpecificConfiguration(idpConfig, vaultAppConfig.TenantId);
                    if (config != null)
                        vaultAppConfigs.Add(config);
                }

                Logger.Info($"Finished getting vault app federated authentication config with {vaultAppConfigs.Count} found.");
                return vaultAppConfigs;
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to get vault app federated authentication configurations: {e.ToString()}");
                throw;
            }
        }

        /// <summary>
        /// State rules: in Outlook scope and vault app settings is InSync; in scope and stale is
        /// Stale; in settings only is NotInSync; in scope only is NotManaged; anything else, such
        /// as stale only, is Invalid. Order matters because a config both in settings and stale
        /// counts as InSync.
        /// </summary>
        public static ConfigurationState DetermineConfigurationState(
                IVaultNamedValueStorageOperations namedValueStorageOperations,
                VaultAppConfiguration vaultAppConfig,
                List<FederateAuthenticationScope.Configuration> outlookConfigs,
                List<FederateAuthenticationScope.Configuration> vaultAppConfigs,
                List<FederateAuthenticationScope.Configuration> staleConfigs,
                FederateAuthenticationScope.Configuration config)
        {      
            Logger.Debug($"Determining the state of config with name: {config.Name}.");

            bool configInOutlookScope = outlookConfigs?.Exists(fedAuthConfig => fedAuthConfig?.Equals(config) ?? false) ?? false;

            // Unlike the other two checks, this list must not be null.
            bool configInVaultAppSelection = vaultAppConfigs.Exists(fedAuthConfig =>
            {
                return fedAuthConfig.Equals(config);
            });

            bool configInNVSStaleConfigs = staleConfigs?.Exists(staleConfig =>
            {
                return staleConfig.Equals(config);
            }) ?? false;

            Logger.Debug($"Config match results: Outlook scope - {configInOutlookScope},",
                         $" vault app configs - {configInVaultAppSelection}, NVS - {configInNVSStaleConfigs}.");

            // Checked first so a config still in settings is never reported as stale.
            if (configInOutlookScope && configInVaultAppSelection)
            {
                // Found in fed auth scope of vault app.
                return ConfigurationState.InSync;
            }
            else if (configInOutlookScope && configInNVSStaleConfigs)
            {
                // Config found only in fed auth scope of vault app, and in NVS stale configs.
                return ConfigurationState.Stale;
            }
            else if (configInVaultAppSelection && !configInOutlookScope)
            {
                // We determined, that is config not in sync, if its state is inactive.
                // For this knowledge, we check if the given config is from vault app settings and not in the Outlook scope.
                return ConfigurationState.NotInSync;
            }
            else if (configInOutlookScope && !configInNVSStaleConfigs && !configInVaultAppSelection)
            {
                return ConfigurationState.NotManaged;
            }
            return ConfigurationState.Invalid;
        }

        // Purpose: Will get all configurations.
        // Parameters: It gets all the configurations from vault app, Fed Auth Settings and NVS stale configs.
        // Return type: None, the results are returned through the out parameters.
        // Additional notes: OutlookConfigs come straight from the Outlook scope. VaultAppConfigs and StaleConfigs are converted to the Configuration type. 
        public static void GetAllConfigurationsSeparate(IVaultNamedValueStorageOperations namedValueStorageOperations,
                                                                VaultAppConfiguration vaultAppConfig,
                                                                out List<FederateAuthenticationScope.Configuration> outlookConfigs,
                                                                out List<FederateAuthenticationScope.Configuration> vaultAppConfigs,
                                                                out List<Tuple<string, FederatedAuthenticationConfiguration>> staleConfigs,
                                                                out List<FederateAuthenticationScope.Configuration> convertedStaleConfigs)
        {
            // Missing sources become empty lists so callers can concatenate without null checks.
            outlookConfigs = GetOutlookScope(namedValueStorageOperations)?.Configurations ?? new List<FederateAuthenticationScope.Configuration>();
            vaultAppConfigs = GetVaultAppConfigurations(vaultAppConfig) ?? new List<FederateAuthenticationScope.Configuration>();
            staleConfigs = NamedValueStorageHelper.GetStaleConfigs(namedValueStorageOperations) ?? new List<Tuple<string, FederatedAuthenticationConfiguration>>();
            
            var converted = new List<FederateAuthenticationScope.Configuration>();
            staleConfigs?.ForEach(staleConfig =>
            {
                if (staleConfig != null)
                {
                    // Item1 is used as the tenant id for the stale entry, so stale Entra ID
                    // entries rebuild with their own tenant.
                    var conv = GetIdpSpecificConfiguration(staleConfig.Item2, staleConfig.Item1);
                    if (conv != null)
                        converted.Add(conv);
                }
            });
            convertedStaleConfigs = converted;
        }
    }
}
