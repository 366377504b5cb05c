/*
 * Implements an external object type service that keeps several named configurations, each treated
 * as a connection. Creating, changing or removing a configuration runs the base handling and then
 * tells the server that the vault structure for that instance changed. Dashboards show either one
 * connection's status or a summary of all of them. OpenConnection reads the "Config" part of a
 * connection string to choose a stored configuration, checks the configurability mode, existence,
 * enabled state and validation result, and passes the prepared configuration to the abstract
 * OpenConnection(TConfig) that subclasses implement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolviVio.Configuration.Domain.ConfigurationStorage;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.ExternalObjectTypes;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Domain.ConfigurationDomain;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration;
using SolviVio.Configuration.Interfaces.Domain;


namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// A base class from which External Object Type Services can be implemented.
    /// This class is to be used when multiple connections are desired.
    /// </summary>
    /// <typeparam name="TConfig">The type of configuration to use.</typeparam>
    public abstract class ExternalObjectTypeMultiConfService<TConfig> : MultiInstanceConfigurableService<TConfig>, IExternalObjectTypeService
        where TConfig : ExternalObjectTypeConfiguration, new()
    {

        #region Local variables

        /// <summary>
        /// One generator serves both the instance and the summary dashboards; the constructor sets
        /// its ApplicationContext, so an override should return the same instance on every call or
        /// later calls lose that context.
        /// </summary>
        protected virtual ExternalObjectTypeDashboardGenerator DashboardGenerator { get; } = new ExternalObjectTypeDashboardGenerator();
        /// <summary>
        /// OpenConnection and the summary dashboard branch on this mode; overriding it with Single
        /// or None changes which connection strings are accepted.
        /// </summary>
        public virtual ConfigurationMode Configurability { get; } = ConfigurationMode.Multiple;

        #endregion
        #region Setup

        public ExternalObjectTypeMultiConfService(IOperationContext operationContext, VaultApplication vaultApplication)
            : base(operationContext, vaultApplication)
        {
            // The generator needs the vault application's context before any dashboard is built.
            this.DashboardGenerator.ApplicationContext = vaultApplication.ApplicationContext;
        }

        #endregion

        #region Configurability
        protected override string ConfigurationEditorNamespace
        {
            get
            {
                // Configurations are registered in the editor under the connector domains
                // namespace.
                return ConfigurationDomain.DefaultNamespaces.ConnectorDomains;
            }
        }
        protected override ConfigurationDomain.Capabilities ServiceDomainCapabilities
        {
            get
            {
                // Autocreate is added to whatever capabilities the base class grants; none are
                // removed.
                return base.ServiceDomainCapabilities | ConfigurationDomain.Capabilities.Autocreate;
            }
        }
        public override ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities()
        {
            // Each configuration instance gains the Dashboards capability, which is what makes
            // GetDashboardContent produce per-connection content.
            return base.GetServiceSubDomainCapabilities() | ConfigurationDomain.Capabilities.Dashboards;
        }
        /// <summary>
        /// These fixed English labels and confirmation texts describe the base class's add and
        /// remove actions in terms of connections.
        /// </summary>
        public override string AddConfigurationLabel
        {
            get
            {
                return "Add Connection";
            }
        }
        public override string RemoveConfigurationLabel
        {
            get
            {
                return "Remove";
            }
        }
        public override string RemoveConfigurationInstanceLabel
        {
            get
            {
                return "Remove Connection";
            }
        }
        protected override string AddConfigurationConfirmationMessage
        {
            get
            {
                return "Are you sure you want to add a new connection?";
            }
        }
        protected override string RemoveConfigurationConfirmationMessage
        {
            get
            {
                return "Are you sure that you want to remove the connection?";
            }
        }
        protected override string RemoveConfigurationConfirmationInstanceMessage
        {
            get
            {
                return "Are you sure that you want to remove the selected configuration?";
            }
        }
        /// <summary>
        /// The base handling runs first, then the server is notified with the instance id; change
        /// and removal follow the same two-step order.
        /// </summary>
        protected override void OnConfigurationCreate(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            base.OnConfigurationCreate(operationContext, instanceId, configuration);
            this.ApplicationContext.ServerAccess.ExternalObjectTypes.NotifyVaultStructureChange(instanceId);
        }
        protected override void OnConfigurationChange(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            base.OnConfigurationChange(operationContext, instanceId, configuration);
            this.ApplicationContext.ServerAccess.ExternalObjectTypes.NotifyVaultStructureChange(instanceId);
        }
        protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
        {
            base.OnConfigurationRemove(operationContext, instanceId);
            this.ApplicationContext.ServerAccess.ExternalObjectTypes.NotifyVaultStructureChange(instanceId);
        }
        public override string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            StatusDashboard dashboard;
            // The instance argument picks the view: with available ids {"a","b"}, "a" yields the
            // dashboard for a alone, while any value not in the list, including an empty one,
            // yields a summary of both.
            if (this.ConfigurationManager.GetAvailableConfigurations(operationContext, this).Contains(instance))
            {
                // The instance dashboard is built from the loaded configuration, its domain id and
                // its validation findings.
                ExternalObjectTypeConnectionStatus cs = GetConnectionStatus(operationContext, instance);
                dashboard = DashboardGenerator.CreateInstanceDashboard(cs);
            }
            else
            {
                // The summary holds one status per available configuration, in the order the
                // configuration manager returns them.
                List<ExternalObjectTypeConnectionStatus> connections = new List<ExternalObjectTypeConnectionStatus>();
                foreach (var configField in this.ConfigurationManager.GetAvailableConfigurations(operationContext, this))
                {
                    connections.Add(GetConnectionStatus(operationContext, configField));
                }
                dashboard = DashboardGenerator.CreateSummaryDashboard(connections, this, this.Configurability);
            }
            return dashboard.ToString();
        }
        /// <summary>
        /// A configuration that fails to load is not an error here: the status carries a null
        /// configuration and an empty findings list, so a broken connection still shows up in the
        /// dashboard instead of aborting it.
        /// </summary>
        protected virtual ExternalObjectTypeConnectionStatus GetConnectionStatus(IOperationContext operationContext, string instanceId)
        {
            string domainId = GetDomainId(instanceId);
            string displayName = GetDisplayName(operationContext, instanceId);

            TConfig config;
            try
            {
                config = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);
            }
            catch
            {
                config = null;
            }

            var validationFindingsConfig = new List<ValidationFinding>();
            if (config != null)
            {
                // Validation runs only on a loaded configuration; otherwise the findings list
                // stays empty.
                validationFindingsConfig = ValidateConfiguration(operationContext, instanceId, config);
            }

            return new ExternalObjectTypeConnectionStatus(
                instanceId, domainId, config, validationFindingsConfig);
        }
        /// <summary>
        /// Defers entirely to the base implementation and exists as an override point for
        /// subclasses.
        /// </summary>
        protected override TConfig LoadAndValidateConfiguration(IOperationContext operationContext, string connectionId, out bool hasConfigurationErrors)
        {
            return base.LoadAndValidateConfiguration(operationContext, connectionId, out hasConfigurationErrors);
        }
        /// <summary>
        /// OpenConnection loads through this hook, so a subclass can override either this or
        /// LoadAndValidateConfiguration to change how connections are loaded.
        /// </summary>
        protected virtual TConfig LoadAndValidateConnectionConfiguration(IOperationContext operationContext, string connectionId, out bool hasConfigurationErrors)
        {
            return LoadAndValidateConfiguration(operationContext, connectionId, out hasConfigurationErrors);
        }

        #endregion
        #region IExternalObjectTypeService implementation
        /// <summary>
        /// Connection ids are the configuration instance ids, and the refresh flag is passed
        /// straight through.
        /// </summary>
        public IEnumerable<string> GetConnectionIds(IOperationContext operationContext, bool refresh)
        {
            return this.GetConfigurationInstanceIds(operationContext, refresh);
        }

        public IExternalObjectTypeConnection OpenConnection(IOperationContext operationContext, string connectionString, bool placeholderOnly = false)
        {
            TConfig config = new TConfig();

            string[] parts = new string[1];
            string overrideString;
            // The connection string is split on the "Config" key; its value lands in parts[0] and
            // the remaining text becomes the override string given to the connection.
            ConnectionStringHelper.Split(connectionString, new[] { "Config" }, out parts, out overrideString);
            string connectionId = parts[0];

            // Without a Config value, Single mode throws; otherwise the service-level
            // configuration is loaded if it has an id, falling back to defaults on any load
            // failure, and with no such id a fresh default TConfig is used.
            if (string.IsNullOrEmpty(connectionId))
            {
                if (this.Configurability == ConfigurationMode.Single)
                {
                    // connectorId is required
                    throw new System.Exception(string.Format(
                        "The {0} requires the \"Config\" to be defined in the connection string.",
                        this.Name));
                }
                else if (!string.IsNullOrEmpty(GetServiceConfigurationId()))
                {
                    try
                    {
                        config = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, GetServiceConfigurationId());
                    }
                    catch (Exception)
                    {
                        // we just fail silently
                        config = new TConfig();
                    }
                }
            }
            else
            {
                // Do not allow "Config" parameter with non-configurable connectors
                if (this.Configurability == ConfigurationMode.None)
                {
                    throw new System.Exception(string.Format(
                        "The {0} does not require the \"Config\" to be defined in the connection string.",
                        this.Name));
                }
                else if (!GetConnectionIds(operationContext, true).Contains(connectionId))
                {
                    throw new System.Exception(string.Format(
                        "The {0} does not have a configuration with the requested id {1}.",
                        this.Name, connectionId));
                }

                // Load a particular configuration
                bool connectionHasErrors = false;
                config = LoadAndValidateConnectionConfiguration(operationContext, connectionId, out connectionHasErrors);
                // A disabled configuration throws even when only a placeholder is requested.
                if (!config.Enabled)
                {
                    throw new System.Exception(string.Format(
                        "The requested configuration \"{0}\" ({1}) of the {2} is disabled.",
                        config.DisplayName, connectionId, this.Name));
                }
                // A configuration with errors yields null instead of a connection, unless
                // placeholderOnly is set, in which case opening goes ahead despite the errors.
                if (connectionHasErrors && !placeholderOnly)
                {
                    return null;
                }
            }

            // Whichever configuration was chosen, it receives the override string and the
            // placeholder flag before the subclass opens the connection.
            config.ConnectionStringOverride = overrideString;
            config.PlaceholderOnly = placeholderOnly;
            return OpenConnection(config);
        }


        /// <summary>
        /// Open connection.
        /// </summary>
        /// <param name="config">Configuration.</param>
        public abstract IExternalObjectTypeConnection OpenConnection(TConfig config);

        #endregion
    }
}
