using CyviRel.Extensibility.ExternalRepositories;
using SolviVio.Configuration;
using ClientDirective = SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Applications;
using System.Collections.Generic;
using System;
using System.Linq;
using SolviVio.Configuration.Interfaces.Domain;
using CyviRel.Extensibility.Authentication;

namespace CyviRel.Extensibility.Framework.ExternalRepositories
{
    /// <summary>
    /// Base class for all repository connector services.
    /// </summary>
    /// <typeparam name="TConfig">The configuration class.</typeparam>
    public abstract class RepositoryConnectorService<TConfig> :
        MultiInstanceConfigurableService<TConfig>,
        IRepositoryConnectorService
        where TConfig : RepositoryConnectorConfiguration, new()
    {
        /// <summary>
        /// Creates the connection.
        /// </summary>
        /// <param name="connectionParameters">The connection parameters.</param>
        public abstract IRepositoryConnection CreateRepositoryConnection(RepositoryConnectionParameters<TConfig> connectionParameters);

        /// <summary>
        /// Generator to generate repository connector dashboards.
        /// </summary>
        protected virtual RepositoryDashboardGenerator RepositoryDashboardGenerator { get; } = new RepositoryDashboardGenerator();


        /// <summary>
        /// Initializes.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="vaultApplication">The owner application.</param>
        public RepositoryConnectorService(
            IOperationContext operationContext,
            VaultApplication vaultApplication)
            : base(operationContext, vaultApplication)
        {
            // Runs in the constructor, so an override of the generator property must already
            // return its instance by now; a property that builds a new generator on each read
            // would lose this context.
            this.RepositoryDashboardGenerator.ApplicationContext = vaultApplication.ApplicationContext;
        }

        #region Overridden from ConfigurableService<TConfig>

        protected override string ConfigurationEditorNamespace => ConfigurationDomain.DefaultNamespaces.ConnectorDomains;

        /// <summary>
        /// Requires a dashboard.
        /// </summary>
        protected override ConfigurationDomain.Capabilities ServiceDomainCapabilities =>
			base.ServiceDomainCapabilities |
			ConfigurationDomain.Capabilities.Dashboard;
    
        #endregion Overridden From ConfigurableService<TConfig>

        #region Repository Connector Service Interface Method Implementations

        public IRepositoryConnection CreateRepositoryConnection(IOperationContext operationContext, string connectionId)
		{
            bool hasConfigurationErrors;
            // The error flag travels with the configuration into the parameters, so the derived
            // factory decides how to handle a configuration with errors instead of this method
            // refusing it.
            TConfig configuration = LoadAndValidateConnectionConfiguration(operationContext, connectionId, out hasConfigurationErrors);
            // Every call creates a new connection from freshly loaded configuration; nothing is
            // cached here, so repeated status or dashboard requests each pay for a load and
            // validation.
            return this.CreateRepositoryConnection(
				new RepositoryConnectionParameters<TConfig>(
                    configuration, hasConfigurationErrors, this.VaultApplication.ApplicationContext.TempPath, connectionId));
		}

        public IEnumerable<string> GetRepositoryConnectionIds(IOperationContext operationContext, bool refresh) => GetConfigurationInstanceIds(operationContext, refresh);

        #endregion Repository Connector Service Interface Method Implementations

        /// <summary>
		/// Refreshes the cached repository connection info.
		/// </summary>
		/// <param name="operationContext">The operation context.</param>
		protected virtual void RefreshCachedRepositoryConnectionInfo(IOperationContext operationContext) => RefreshCachedConfigurationInfo(operationContext);

		#region Convenience Methods

		/// <summary>
		/// Controls the general capabilities of the service subdomain.
		/// </summary>
		/// <remarks>This is defined to control the general capabilities of the connector instances, for example if they have dashboards.</remarks>
		public override ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities() => base.GetServiceSubDomainCapabilities() | ConfigurationDomain.Capabilities.Custom;

        public override string AddConfigurationLabel => "Add Connection";

        public override string RemoveConfigurationLabel => "Remove";

        public override string RemoveConfigurationInstanceLabel => "Remove Connection";

        protected override string AddConfigurationConfirmationMessage => "Are you sure you want to add a new connection?";

        protected override string RemoveConfigurationConfirmationMessage => "Are you sure that you want to remove the connection?";
        protected override string RemoveConfigurationConfirmationInstanceMessage => "Are you sure that you want to remove the selected configuration?";

        #endregion Convenience Methods

        /// <summary>
        /// Identifiers of the special users that can be authenticated for a connection.
        /// </summary>
        public static class ConnectorSpecialUsers
        {
            public const string Common = "common";
            public const string Indexer = "indexer";
            public const string Permissions = "permissions";
        }
        #region Utilities
        /// <summary>
        /// Gets subdomain commands for repository connectors.
        /// </summary>
        /// <param name="instance">The instance to retrieve commands for.</param>
        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            List<IConfigurationDomainCommand> commands = base.GetServiceSubDomainCommands(instance);

            var authCommonSource = new ExtendedVaultExtensionMethodSource();
            authCommonSource.Read = GetExtendedVaultExtensionMethodCall(instance, "AuthenticateCommon", null);
            var commonCommand = new ConfigurationDomainCommand()
            {
                ID = "AuthenticateCommon",
                ExtensionMethod = new MethodSourceDefinition(authCommonSource),
                DisplayName = "Authenticate Common User",
                HelpText = "",
                ConfirmMessage = "",
                Locations = new List<ICommandLocation>()
                {
                    new DomainMenuCommandLocation(82, "key", true, false)
                }
            };
            var authIndexerSource = new ExtendedVaultExtensionMethodSource();
            authIndexerSource.Read = GetExtendedVaultExtensionMethodCall(instance, "AuthenticateIndexer", null);
            var indexerCommand = new ConfigurationDomainCommand()
            {
                ID = "AuthenticateIndexer",
                ExtensionMethod = new MethodSourceDefinition(authIndexerSource),
                DisplayName = "Authenticate Indexer User",
                HelpText = "",
                ConfirmMessage = "",
                Locations = new List<ICommandLocation>()
                {
                    new DomainMenuCommandLocation(81, "key", false, false)
                }
            };
            var authPermissionsSource = new ExtendedVaultExtensionMethodSource();
            authPermissionsSource.Read = GetExtendedVaultExtensionMethodCall(instance, "AuthenticatePermissions", null);

            var permissionsCommand = new ConfigurationDomainCommand()
            {
                ID = "AuthenticatePermissions",
                ExtensionMethod = new MethodSourceDefinition(authPermissionsSource),
                DisplayName = "Authenticate Permissions Retriever",
                HelpText = "",
                ConfirmMessage = "",
                Locations = new List<ICommandLocation>()
                {
                    new DomainMenuCommandLocation(80, "key", false, false)
                }
            };

            // The base list may be null; it is replaced so the three authentication commands are
            // always returned.
            if (commands == null)
            {
                commands = new List<IConfigurationDomainCommand>();
            }
            commands.Add(commonCommand);
            commands.Add(indexerCommand);
            commands.Add(permissionsCommand);
            return commands;
        }

        /// <summary>
        /// Routes the authentication commands to the authenticate extension method.
        /// </summary>
        /// <param name="operationContext">The current operation context</param>
        /// <param name="instanceId">The instance the command was executed for.</param>
        /// <param name="method">The name of the extension method.</param>
        /// <param name="inputs">The inputs of the extension method.</param>
        public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instanceId, string method, Dictionary<string, object> inputs)
        {
            // Method names must match the command IDs registered in GetServiceSubDomainCommands;
            // any other name goes to the base implementation.
            switch (method)
            {
                case "AuthenticateCommon":
                    return AuthenticateExtensionMethodImpl(operationContext, instanceId, inputs, ConnectorSpecialUsers.Common);
                case "AuthenticateIndexer":
                    return AuthenticateExtensionMethodImpl(operationContext, instanceId, inputs, ConnectorSpecialUsers.Indexer);
                case "AuthenticatePermissions":
                    return AuthenticateExtensionMethodImpl(operationContext, instanceId, inputs, ConnectorSpecialUsers.Permissions);
                default:
                    return base.ExecuteCustomExtensionMethod(operationContext, instanceId, method, inputs);
            }
        }

        /// <summary>
        /// This method implements the authenticate extension method
        /// </summary>
        /// <param name="operationContext">The current operation context</param>
        /// <param name="instance">Instance to retrieve authentication from.</param>
        /// <param name="specialUser">The special user to query authentications for</param>
        public virtual string AuthenticateExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs, string specialUser)
        {
            // Create a response
            var response = new ConfigurationDomainCommandResponse();

            // Add an authenticate directive
            var authDirective = new ClientDirective.AuthenticateUser();
            // The directive is added to the response before its options are filled; the options
            // are added to the same directive object later, so it serializes with them.
            response.Directives.Add(authDirective);

            // Query for the supported authentications
            var repo = this.CreateRepositoryConnection(operationContext, instance);
            AuthenticationInfoCollection authentications = null;
            // Each special user maps to one authentication reason; an unknown value throws before
            // any options are built.
            switch (specialUser)
            {
                case ConnectorSpecialUsers.Common:
                    authentications = repo.GetSupportedAuthentications(AuthenticationReason.CommonAccountUse);
                    break;
                case ConnectorSpecialUsers.Indexer:
                    authentications = repo.GetSupportedAuthentications(AuthenticationReason.Indexing);
                    break;
                case ConnectorSpecialUsers.Permissions:
                    authentications = repo.GetSupportedAuthentications(AuthenticationReason.Permissions);
                    break;
                default:
                    throw new NotImplementedException($"String constants for specifying the special user \"{specialUser}\" have not been implemented.");
            }

            var authOptions = new AuthenticationRequest();
            authOptions.RepositoryId = instance;
            authOptions.RepositoryDiplayName = GetDisplayName(operationContext, instance, true);
            authOptions.AccountIdentifier = specialUser;

            // Check if there are any results:
            if (authentications != null && authentications.Count > 0)
            {
                // There might be multiple if the configuration uses NTLM/Windows / Basic
                // Simplify this to the default using first if we found one.
                AuthenticationInfo selectedInfo;
                // With several options, the first one marked default wins, otherwise the first in
                // the list; for example, with options A, B marked default and C marked default, B
                // is chosen.
                if (authentications.Count > 1)
                {
                    // Look for defaults
                    var defaults = authentications.Where(i => i.IsDefault);
                    if (defaults.Count() == 0)
                    {
                        // None defined as default, take the first one on the list
                        selectedInfo = authentications[0];
                    }
                    else
                    {
                        // At least one listed as default
                        selectedInfo = defaults.First();
                    }
                }
                else
                {
                    // Take the first one from the list
                    selectedInfo = authentications[0];
                }

                // Set the data from single entry
                authOptions.Name = selectedInfo.Name;
                authOptions.AssemblyName = selectedInfo.ProviderName;
                authOptions.IsDefault = selectedInfo.IsDefault;
                authOptions.IsScopeIndependent = false;
                // All authentications use the same bridge, only the configuration stored on the server differs
                authOptions.BridgeClassName = "CyviRel.AuthenticationProviders.AuthenticationBridges.AuthenticationBridge";

                // Configuration
                if (selectedInfo.Configuration != null)
                {
                    // Adding uses the dictionary Add, so a key that is already present in the
                    // request configuration would throw.
                    foreach (KeyValuePair<string, string> pair in selectedInfo.Configuration)
                    {
                        authOptions.Configuration.Add(pair.Key, pair.Value);
                    }
                }
            }

            authDirective.AuthenticationOptions.Add(authOptions);

            // Serialize for output
            return ConfigurationManager.SerializeObject(this, response);
        }
        #endregion Utilities


        #region Overridden Methods Related to Setting/Getting Configuration

        /// <summary>
		/// Called when a configuration instance has been created.
		/// </summary>
		protected override void OnConfigurationCreate(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            base.OnConfigurationCreate(operationContext, instanceId, configuration);
            // The structure change is reported after the base handling, so it follows the created,
            // saved or removed configuration; the same order is used on change and on removal.
            this.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// Called when a new configuration instance has been saved.
        /// </summary>
        protected override void OnConfigurationChange(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            base.OnConfigurationChange(operationContext, instanceId, configuration);
            this.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// Called when a new configuration instance has been removed.
        /// </summary>
        protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
        {
            base.OnConfigurationRemove(operationContext, instanceId);
            this.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }
        #endregion Overridden Methods Related to Setting/Getting Configuration
        #region Overridden Methods Related to Dashboards

        /// <summary>
        /// Gets the dashboard content.
        /// </summary>
        public override string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            StatusDashboard dashboard;
            // Checks if the instanceId is a configured instance.
            if (this.ConfigurationManager.GetAvailableConfigurations(operationContext, this).Contains(instance))
            {
                var status = this.GetRepositoryConnectionStatus(operationContext, instance);
                dashboard = this.RepositoryDashboardGenerator.CreateInstanceDashboard(status);
            }
            else
            {
                List<RepositoryConnectionStatus> statuses = new List<RepositoryConnectionStatus>();
                // Each connection is loaded and validated in turn, so the summary costs one status
                // lookup per configured connection.
                foreach (var id in this.ConfigurationManager.GetAvailableConfigurations(operationContext, this))
                {
                    statuses.Add(this.GetRepositoryConnectionStatus(operationContext, id));
                }
                dashboard = this.RepositoryDashboardGenerator.CreateSummaryDashboard(statuses);
            }

            return dashboard.ToString();
        }

        #endregion Overridden Methods Related to Dashboards

        #region Overridden Methods Related to Configuration

        /// <summary>
        /// Extend to restore the default bindings after connection configuration has been loaded.
        /// </summary>
        /// <param name="connectionId">The id of the connection to verify configuration for.</param>
        /// <param name="hasConfigurationErrors">Boolean indicating if the returned configuration has errors.</param>
        protected override TConfig LoadAndValidateConfiguration(IOperationContext operationContext, string connectionId, out bool hasConfigurationErrors)
        {
            TConfig configuration = base.LoadAndValidateConfiguration(operationContext, connectionId, out hasConfigurationErrors);

            // Mappings are built only for a configuration that passed validation, so callers must
            // check the error flag before relying on mappings in the returned configuration.
            if (!hasConfigurationErrors)
            {
                configuration.DeclarationData.BuildMappings();
            }

            return configuration;
        }

        /// <summary>
        /// Loads and validates the configuration of a connection.
        /// </summary>
        /// <param name="connectionId">The id of the connection to verify configuration for.</param>
        /// <param name="hasConfigurationErrors">Boolean indicating if the returned configuration has errors.</param>
        protected virtual TConfig LoadAndValidateConnectionConfiguration(IOperationContext operationContext, string connectionId, out bool hasConfigurationErrors)
        {
            // This is a convenience method that redirects to the base implementation, but this serves as a hook for derived classes.
            return LoadAndValidateConfiguration(operationContext, connectionId, out hasConfigurationErrors);
        }
        /// <summary>
        /// Runs extra validation on the repository connector configuration.
        /// </summary>
        /// <param name="instance">The instance of the service to validate.</param>
        /// <param name="newConfiguration">The configuration to verify.</param>
        public override IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, TConfig newConfiguration)
        {
            var result = new List<ValidationFinding>();

            var baseResult = base.RunCustomValidation(operationContext, instance, newConfiguration);
            // The base may return null, so its findings are added only when present.
            if (baseResult != null)
            {
                result.AddRange(baseResult);
            }

            // The cast and pattern match skip declaration validation when the configuration or its
            // declaration data is null or of another type.
            object deserializedDeclarations = ((RepositoryConnectorConfiguration)newConfiguration)?.DeclarationData;
            if (deserializedDeclarations is RepositoryConnectorDeclarationData declarations)
            {
                result.AddRange(declarations.Validate(operationContext));
            }

            #region Authentication Validation

            // For the authentication, we need to pass the configuration, but we can't use VaultApplication.CreateRepositoryConnection
            // because the configuration has not yet been saved. Therefore we use an alternative method defined by this class to 
            // create a connection to validation purposes. (See the implementation of CreateRepositoryConnection(RepositoryConnectionParameters<TConfig>)).
            try
            {
                // The connection is built straight from the unsaved configuration, so the check
                // sees the values being validated rather than the stored ones; the error flag is
                // passed as false because validation is still in progress.
                RepositoryConnectionParameters<TConfig> connectionParameters = new RepositoryConnectionParameters<TConfig>(newConfiguration, false, this.VaultApplication.ApplicationContext.TempPath, instance);
                var dummyConnection = this.CreateRepositoryConnection(connectionParameters);

                var connectionInfo = dummyConnection.GetConnectionInfo();

                // Check we are either using a permissions account or we have permissions for everyone.
                if (!connectionInfo.AccountCapabilities.AnyAccountCanFetchAllPermissions && !this.ApplicationContext.ServerAccess.RepositoryConnectors.IsExtensionAuthenticationSet(instance, ExtensionAuthenticationSpecialUserType.PermissionsAccount))
                {
                    result.Add(
                        new ValidationFinding(
                            ValidationFindingType.Warning,
                            "",
                            "Configuration",
                            "Authorization",
                            ErrorStrings.PermissionsAccountNotConfigured,
                            null));
                }
            }
            catch (Exception)
            {
                // Ignore this loader exception here. It should have been handled by
                // BasicValidation(), and we already have better messages for the user.
            }

            #endregion Authentication Validation

            return result;
        }

        #endregion Overridden Methods Related to Configuration


        #region Overridden Methods Related to DomainStatus

        public override DomainStatusSummary GetServiceSubDomainStatus(IOperationContext operationContext, string instance)
        {
            DomainStatusSummary status = new DomainStatusSummary();

            IRepositoryConnection tempConnection = null;
            CyviRel.Extensibility.ExternalRepositories.ConnectionInfo connectionInfo = null;
            try
            {
                tempConnection = this.CreateRepositoryConnection(operationContext, instance);
                connectionInfo = tempConnection.GetConnectionInfo();
            }
            catch (Exception)
            {
                // Ignore this loader exception here. It should have been handled by
                // BasicValidation(), and we already have better messages for the user.
            }

            // A null connection means creation threw, which is reported as a configuration error;
            // a connection without info means creation succeeded but the host gave no details.
            if (tempConnection == null)
            {
                // Service failed to load, we are not likely to be running
                status.Status = DomainStatus.Error;
                status.Label = "Error";
                status.Description = "There is a syntax error in the configuration.";
            }
            else if (connectionInfo == null)
            {
                // The connection info is acquired from the host if it is running,
                // or from the test connection if the host is not running
                // Null value means that the host is not running.
                status.Status = DomainStatus.Error;
                status.Label = "Error";
                status.Description = ErrorStrings.ConnectionInfoUnavailable;
            }
            // Check we are either using a permissions account or we have permissions for everyone.
            else if (!connectionInfo.AccountCapabilities.AnyAccountCanFetchAllPermissions 
            && !this.ApplicationContext.ServerAccess.RepositoryConnectors.IsExtensionAuthenticationSet(instance, ExtensionAuthenticationSpecialUserType.PermissionsAccount))
            {
                status.Status = DomainStatus.Error;
                status.Label = "Error";
                status.Description = ErrorStrings.PermissionsAccountNotConfigured;
            }
            else if (tempConnection.CanOpenSessions)
            {
                // Active (can sync)
                status = GetSummaryForConnectionFromHost(instance);
            }
            else if (tempConnection.Declaration.Enabled == false)
            {
                // Connection disabled.
                status.Status = DomainStatus.Disabled;
                status.Label = "Disabled";
                status.Description = "The connection is disabled.";
            }
            else
            {
                // Impossible to open sessions?!
                status.Status = DomainStatus.Error;
                status.Label = "Error";
                status.Description = ErrorStrings.ConnectionNotActive;
            }

            return status;
        }

        /// <summary>
        /// Gets the repository connection status. If the dashboard gets generated using this status, and the connection is enabled, make sure to call this method while the connection is running. 
        /// Otherwise the report that the connection never connected to the host is useless.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="instanceId">The instance id.</param>
        /// <returns>The <see cref="RepositoryConnectionStatus"/>.</returns>
        protected virtual RepositoryConnectionStatus GetRepositoryConnectionStatus(IOperationContext operationContext, string instanceId)
        {
            string name = GetDomainId(instanceId);
            string displayName = GetDisplayName(operationContext, instanceId, true);

            TConfig configuration;
            try
            {
                // A configuration that fails to load becomes null and yields no validation
                // findings, so the status still reports the account flags and host state.
                configuration = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);
            }
            catch
            {
                configuration = null;
            }
            List<ValidationFinding> configurationValidationResults = new List<ValidationFinding>();
            if (configuration != null)
            {
                configurationValidationResults = this.ValidateConfiguration(operationContext, instanceId, configuration);
            }

            var indexer = this.ApplicationContext.ServerAccess.RepositoryConnectors.IsExtensionAuthenticationSet(instanceId, ExtensionAuthenticationSpecialUserType.IndexAccount);
            var common = this.ApplicationContext.ServerAccess.RepositoryConnectors.IsExtensionAuthenticationSet(instanceId, ExtensionAuthenticationSpecialUserType.CommonAccount);
            var permissions = this.ApplicationContext.ServerAccess.RepositoryConnectors.IsExtensionAuthenticationSet(instanceId, ExtensionAuthenticationSpecialUserType.PermissionsAccount);

            return new RepositoryConnectionStatus(
                instanceId,
                name,
                configuration,
                this.GetConnectionStatusInHost(instanceId),
                configurationValidationResults,
                common,
                indexer,
                permissions,
                false);
        }
        #endregion Overridden Methods Related to DomainStatus

        #region Private methods

        /// <summary>
        /// Returns the status summary response for a connection that is being tracked by the host.
        /// </summary>
        /// <param name="connectionId">The id of the connection.</param>
        /// <returns>The resulting status summary response.</returns>
        private DomainStatusSummary GetSummaryForConnectionFromHost(string connectionId)
        {
            ConnectionStatus result = GetConnectionStatusInHost(connectionId);
            DomainStatusSummary summary = new DomainStatusSummary();
            // Unresponsive is checked before the generic reason branch so that it gets its own
            // message even when a reason is present.
            if (result.State == ConnectionState.Enabled)
            {
                summary.Status = DomainStatus.Enabled;
                summary.Label = "Active";
                summary.Description = "The connection is active.";
            }
            else if (result.State == ConnectionState.Unresponsive)
            {
                summary.Status = DomainStatus.Error;
                summary.Label = "Error";
                summary.Description = string.Format(ErrorStrings.HostDisabledUnresponsiveConnectionWithReason, result.Reason);
            }
            else if (result.HasReason)
            {
                summary.Status = DomainStatus.Error;
                summary.Label = "Error";
                summary.Description = string.Format(ErrorStrings.HostDisabledConnectionWithReason, result.Reason);
            }
            else
            {
                summary.Status = DomainStatus.Error;
                summary.Label = "Error";
                summary.Description = ErrorStrings.ConnectionNotActive;
            }

            return summary;
        }

        /// <summary>
        /// Retrieves connection status for a given user. Host versions which doesn't support this feature will return an "enabled" status.
        /// </summary>
        /// <param name="connectionId">The id of the connection to get the status for.</param>
        /// <returns>The connection status.</returns>
        private ConnectionStatus GetConnectionStatusInHost(string connectionId)
        {
            // Check if server capabilities are supported.
            if (this.ApplicationContext.ServerAccess is IServerCapabilities capabilities &&
				capabilities.RepositoryConnectors.HostCanReportConnectionStatus)
            {
                return GetConnectionStatusSupported(connectionId);
            }
            else
            {
                return GetConnectionStatusUnsupported(connectionId);
            }
        }

        /// <summary>
        /// Retrieve status from the host as supported by this host version.
        /// </summary>
        /// <param name="connectionId">The id of the connection to get the status for.</param>
        /// <returns>The connection status.</returns>
        private ConnectionStatus GetConnectionStatusSupported(string connectionId)
        {
            // The host supports the connection status fetching API.
            return this.ApplicationContext.ServerAccess.RepositoryConnectors.GetConnectionStatus(connectionId);
        }

        /// <summary>
        /// Creates a status for a host version that does not support the host status feature.
        /// </summary>
        /// <param name="connectionId">The id of the connection to get the status for.</param>
        /// <returns>The connection status.</returns>
        private ConnectionStatus GetConnectionStatusUnsupported(string connectionId)
        {
            // If manually started version of the connection than we return it as enabled.
            return ConnectionStatus.CreateEnabled(connectionId);
        }
        #endregion Private methods
    }
}
