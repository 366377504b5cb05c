/*
 * Implements an external object type service with exactly one configuration, stored under the
 * service's GUID. The constructor makes sure that configuration exists, creating a serialized
 * default TConfig if needed, and records known configuration ids in a list guarded by a lock.
 * Saving from the editor validates enabled configurations and rejects any with errors, then stores
 * the text, notifies the server that the vault structure changed and returns a refreshed status
 * directive. Status and dashboards are built by loading and validating the stored configuration.
 * OpenConnection always loads the service configuration and passes the whole connection string as
 * the override.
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
using SolviVio.Configuration.Interfaces;
using SolviVio.Configuration.Interfaces.Domain;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// A base class from which External Object Type Services can be implemented.
    /// This class is to be used when only one connection is desired.
    /// </summary>
    /// <typeparam name="TConfig">The type of configuration to use.</typeparam>
    public abstract class ExternalObjectTypeSingleConfService<TConfig> : ConfigurableService<TConfig>, IExternalObjectTypeService
        where TConfig : ExternalObjectTypeConfiguration, new()
    {
        /// <summary>
        /// Open connection.
        /// </summary>
        /// <param name="config">Configuration.</param>
        public abstract IExternalObjectTypeConnection OpenConnection(TConfig config);

        #region Local variables
        /// <summary>
        /// Holds the configuration ids this service knows of; the constructor fills it from
        /// storage, and AddInitialPluginConfiguration and GetConfiguredInstances use it under a
        /// lock.
        /// </summary>
        private List<string> supportedPluginIds = new List<string>();

        protected virtual ExternalObjectTypeDashboardGenerator DashboardGenerator { get; } = new ExternalObjectTypeDashboardGenerator();
        /// <summary>
        /// With None, the summary dashboard gets this mode passed in unless a subclass overrides
        /// it.
        /// </summary>
        public virtual ConfigurationMode Configurability { get; } = ConfigurationMode.None;

        #endregion

        #region Setup

        public ExternalObjectTypeSingleConfService(IOperationContext operationContext, VaultApplication vaultApplication)
            : base(operationContext, vaultApplication)
        {
            // Any failure while listing or creating configurations is written to the event log and
            // swallowed, so construction succeeds even when nothing is stored.
            try
            {
                var configurations = vaultApplication.ConfigurationManager.GetAvailableConfigurations(operationContext, this);

                this.supportedPluginIds.AddRange(configurations);
                // The default configuration is created only if no stored configuration has the
                // service's own id.
                if (!this.supportedPluginIds.Contains(GetServiceConfigurationId()))
                {
                    AddInitialPluginConfiguration(operationContext);
                }
            }
            catch (System.Exception e)
            {
                ApplicationContext.ServerAccess.Log.WriteToEventLog(this.Name, e);
            }
        }
        /// <summary>
        /// Adds an initial plugin configuration.
        /// This will be a new configuration using the plugin GUID
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        protected virtual void AddInitialPluginConfiguration(IOperationContext operationContext)
        {
            // The stored default is the serialized form of a new TConfig, saved under the service
            // id; the id is recorded in the list only after the add call returns.
            this.ConfigurationManager.AddConfiguration(
                operationContext,
                this,
                GetServiceConfigurationId(),
                GetDefaultConfigurationString(operationContext, GetServiceConfigurationId()));

            lock (this.supportedPluginIds)
            {
                this.supportedPluginIds.Add(GetServiceConfigurationId());
            }
        }
        #endregion

        #region Configurability
        protected virtual string ConfigurationEditorNamespace
        {
            get
            {
                return ConfigurationDomain.DefaultNamespaces.ConnectorDomains;
            }
        }
        protected virtual ConfigurationDomain.Capabilities ServiceDomainCapabilities
        {
            get
            {
                // The full capability set is given explicitly here and not combined with any base
                // value.
                return ConfigurationDomain.Capabilities.Load | ConfigurationDomain.Capabilities.Save | ConfigurationDomain.Capabilities.Autocreate | ConfigurationDomain.Capabilities.Remove | ConfigurationDomain.Capabilities.Dashboards;
            }
        }
        public override void RegisterToConfigurationsEditor(IOperationContext operationContext)
        {
            // Registration and unregistration use the same namespace, so they always address the
            // same domain.
            this.RegisterServiceConfigurationDomain(this.ServiceDomainCapabilities, ConfigurationEditorNamespace);
        }
        public override void UnregisterFromConfigurationsEditor(IOperationContext operationContext)
        {
            this.UnregisterServiceConfigurationDomain(ConfigurationEditorNamespace);
        }
        public override string GetServiceConfigurationId()
        {
            // The "N" format gives 32 hexadecimal digits with no hyphens, and it is used as the
            // single configuration id.
            return this.Guid.ToString("N");
        }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it while other threads add
        /// ids.
        /// </summary>
        public virtual IEnumerable<string> GetConfiguredInstances()
        {
            List<string> instances = new List<string>();
            lock (this.supportedPluginIds)
            {
                instances.AddRange(this.supportedPluginIds);
            }

            return instances;
        }

        /// <summary>
        /// The instance argument is ignored; every request gets a summary of all available
        /// configurations.
        /// </summary>
        public override string GetDashboardContent(IOperationContext operationContext, string instance)
        {
            List<ExternalObjectTypeConnectionStatus> connections = new List<ExternalObjectTypeConnectionStatus>();
            foreach (var configField in this.ConfigurationManager.GetAvailableConfigurations(operationContext, this))
            {
                connections.Add(GetConnectionStatus(operationContext, configField));
            }
            StatusDashboard dashboard = DashboardGenerator.CreateSummaryDashboard(connections, this, this.Configurability);
            return dashboard.ToString();
        }
        /// <summary>
        /// Any load failure, including a missing configuration, is reported as disabled instead of
        /// throwing.
        /// </summary>
        public virtual bool IsPluginEnabled(IOperationContext operationContext, string pluginId)
        {
            try
            {
                return this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, pluginId).Enabled;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The instance is ignored; every default is the serialized form of a new TConfig.
        /// </summary>
        public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
        {
            var configuration = new TConfig();
            return this.ConfigurationManager.SerializeConfiguration<TConfig>(this, configuration);
        }

        /// <summary>
        /// The "text" entry must be present, or the dictionary lookup throws; an enabled
        /// configuration with any Error or Fatal finding is rejected before the base save runs,
        /// while a disabled one is saved without validation.
        /// </summary>
        public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            var newConfigurationText = inputs["text"] as string;

            var configuration = this.ConfigurationManager.LoadConfigurationFromData<TConfig>(this, newConfigurationText);

            if (configuration.Enabled)
            {
                var findings = ValidateConfiguration(operationContext, instance, configuration);
                foreach (var finding in findings)
                {
                    if (finding.Type == ValidationFindingType.Error || finding.Type == ValidationFindingType.Fatal)
                        throw new System.ApplicationException(ErrorStrings.ConfigurationErrorsForObjectTypePlugin);
                }
            }

            var returnValue = base.SaveConfigurationExtensionMethodImpl(operationContext, instance, inputs);

            // The server is notified only after the base save has returned.
            this.ApplicationContext.ServerAccess.ExternalObjectTypes.NotifyVaultStructureChange(instance);

            var response = new ConfigurationDomainCommandResponse();
            response.Directives = new List<IClientDirective>();
            // Update the status summary.
            var statusSummary = GetServiceSubDomainStatus(operationContext, instance);
            response.Directives.Add(new ClientDirective.UpdateStatusSummary()
            {
                StatusSummary = statusSummary,
            });

            return this.ConfigurationManager.SerializeObject(this, response);
        }

        /// <summary>
        /// Loads the plugin configuration.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="pluginId">The plugin id.</param>
        protected virtual TConfig LoadAndValidatePluginConfiguration(IOperationContext operationContext, string pluginId, out bool hasConfigurationErrors)
        {
            // Only Error and Fatal findings set the flag; a configuration with warnings alone
            // still comes back with false, and load exceptions propagate to the caller.
            hasConfigurationErrors = false;
            var configuration = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, pluginId);

            var findings = ValidateConfiguration(operationContext, pluginId, configuration);
            foreach (var finding in findings)
            {
                if (finding.Type == ValidationFindingType.Error || finding.Type == ValidationFindingType.Fatal)
                {
                    hasConfigurationErrors = true;
                }
            }
            return configuration;
        }

        /// <summary>
        /// Three outcomes: Disabled when the configuration cannot be loaded or is not enabled,
        /// Error when validation reports an Error or Fatal finding, and Active otherwise, so an
        /// enabled configuration with a single Warning counts as Active.
        /// </summary>
        public override DomainStatusSummary GetServiceSubDomainStatus(IOperationContext operationContext, string instance)
        {
            DomainStatusSummary status = new DomainStatusSummary();
            if (!this.IsPluginEnabled(operationContext, instance))
            {
                status.Status = DomainStatus.Disabled;
                status.Label = "Disabled";
                status.Description = "The plugin is disabled.";
            }
            else
            {
                bool hasConfigurationErrors = false;
                this.LoadAndValidatePluginConfiguration(operationContext, instance, out hasConfigurationErrors);
                if (hasConfigurationErrors)
                {
                    status.Status = DomainStatus.Error;
                    status.Label = "Error";
                    status.Description = "The plugin is not active due to one or more configuration issues.";
                }
                else
                {
                    status.Status = DomainStatus.Enabled;
                    status.Label = "Active";
                    status.Description = "The plugin is active.";
                }
            }

            return status;
        }



        protected override string GetDisplayName(IOperationContext operationContext, string instanceName, bool acceptsCachedName = true)
        {
            // Every instance is shown under the service's own name.
            return this.Name;
        }

        public override List<IConfigurationDomainCommand> GetServiceCommands(IOperationContext operationContext)
        {
            // The base list may be null, in which case a new list is started so that the
            // load-default command can still be appended.
            var commands = base.GetServiceCommands(operationContext);
            if (commands == null)
                commands = new List<IConfigurationDomainCommand>();

            commands.Add(this.GetLoadDefaultConfigurationCommand(null));

            return commands;
        }
        #endregion

        #region IExternalObjectTypeService implementation
        /// <summary>
        /// A configuration that fails to load produces a status with a null configuration and no
        /// findings, so the summary dashboard can still list it.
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
                validationFindingsConfig = ValidateConfiguration(operationContext, instanceId, config);
            }
            return new ExternalObjectTypeConnectionStatus(
                instanceId, domainId, config, validationFindingsConfig);
        }
        /// <summary>
        /// As an iterator, this yields the one fixed literal "ignore" whatever is stored and
        /// whatever refresh says.
        /// </summary>
        public IEnumerable<string> GetConnectionIds(IOperationContext operationContext, bool refresh)
        {
            // We only have a single connection. We're not interested in any current or future configurations.
            yield return "ignore";
        }



        public IExternalObjectTypeConnection OpenConnection(IOperationContext operationContext, string connectionString, bool placeholderOnly = false)
        {
            // The service-level configuration is loaded by its GUID id, load exceptions propagate,
            // and the entire connection string, not just part of it, becomes the override.
            TConfig config = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, this.GetServiceConfigurationId());
            config.ConnectionStringOverride = connectionString;
            config.PlaceholderOnly = placeholderOnly;
            return OpenConnection(config);
        }
        #endregion
    }
}
