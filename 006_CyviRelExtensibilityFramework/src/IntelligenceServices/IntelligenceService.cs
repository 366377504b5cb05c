using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.Extensibility.Terminologies;
using SolviVio.Configuration;
using ClientDirective = SolviVio.Configuration.Domain.ClientDirective;
using static SolviVio.Configuration.Domain.ConfigurationDomain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    /// <summary>
    /// Intelligence service abstract base class.
    /// This Class is responsible for instantiating Intelligence Providers,
    /// providing registration in configurations, validation of configurations,
    /// instantiation of providers, default configurations etc.
    /// </summary>
    /// <typeparam name="TConfig">The Intelligence Provider configuration type.</typeparam>
    public abstract class IntelligenceService<TConfig> : ConfigurableService<TConfig>, IIntelligenceService where TConfig : IntelligenceServiceConfiguration, new()
    {
        /// <summary>
        /// Constructor for the Intelligence Service.
        /// Calls some initializing methods.
        /// </summary>
        /// <param name="operationContext">Operation Context</param>
        /// <param name="vaultApplication">Vault Application</param>
        public IntelligenceService(IOperationContext operationContext, VaultApplication vaultApplication) : base(operationContext, vaultApplication)
        {
            // Any failure here is logged rather than thrown, so the service is still constructed
            // even when its configurations cannot be read; the provider list may then be empty.
            try
            {
                // Initialize the supported providers and their current configurations.
                var configs = vaultApplication.ConfigurationManager.GetAvailableConfigurations(operationContext, this);
                // The list is filled before the default check below, so an existing default
                // configuration is found and not added a second time.
                supportedProviderIds.AddRange(configs);

                // Make sure we always have a default provider configuration in the service.
                if (!supportedProviderIds.Contains(this.GetServiceConfigurationId()))
                {
                    // No it doesn't, let's create it.
                    AddInitialProviderConfiguration(operationContext);
                }
            }
            catch (Exception e)
            {
                // Logged under the service name; the constructor never rethrows, so callers cannot
                // tell that setup failed.
                this.ApplicationContext.ServerAccess.Log.WriteToEventLog(this.Name, e);
            }
        }

        /// <summary>
        /// Ids of the provider configurations this service knows of. Guarded by locking the list
        /// itself wherever it is read or added to after construction.
        /// </summary>
        List<string> supportedProviderIds = new List<string>();

        /// <summary>
        /// Create initial (synchronized) configuration for provider supported by this service.
        /// </summary>
        /// <param name="operationContext">Operation context.</param>
        protected virtual void AddInitialProviderConfiguration(IOperationContext operationContext)
        {
            // The default configuration is stored under the service's own id, so every service has
            // at least one provider configuration.
            this.ConfigurationManager.AddConfiguration(operationContext, this, this.GetServiceConfigurationId(),
                 this.GetDefaultConfigurationString(operationContext, this.GetServiceConfigurationId()));

            // Track the configuration.
            lock (supportedProviderIds)
            {
                // Kept under the lock because GetConfiguredInstances may copy the list at the same
                // time.
                this.supportedProviderIds.Add(this.GetServiceConfigurationId());
            }
        }

        /// <summary>
        /// Define associated configuration editor route.
        /// </summary>
        /// <param name="operationContext">Operation Context.</param>
        public override void RegisterToConfigurationsEditor(IOperationContext operationContext)
        {
            // Register with the configuration editor.
            ConfigurationDomain.Capabilities capabilities = 
                ConfigurationDomain.Capabilities.Validate
                | ConfigurationDomain.Capabilities.Save
                | ConfigurationDomain.Capabilities.Status
                | ConfigurationDomain.Capabilities.Schema;

            // Validate and Save make the editor call the validation and save methods below; Status
            // asks for GetServiceSubDomainStatus; Schema asks for GetSchemaExtensionMethodImpl.
            this.RegisterServiceConfigurationDomain(capabilities,
                ConfigurationDomain.DefaultNamespaces.ProviderDomains);
        }

        /// <summary>
        /// Must use the same namespace as the registration, or the domain stays registered.
        /// </summary>
        public override void UnregisterFromConfigurationsEditor(IOperationContext operationContext)
        {
            // Unregister from the configuration editor.
            this.UnregisterServiceConfigurationDomain(ConfigurationDomain.DefaultNamespaces.ProviderDomains);
        }

        /// <summary>
        /// The default provider id is the component Guid in "N" form, 32 hex digits with no
        /// hyphens, which is the id added by AddInitialProviderConfiguration.
        /// </summary>
        public override string GetServiceConfigurationId()
        {
            // Every instance of this class returns the same id, so only one default configuration
            // exists per service Guid.
            return this.Guid.ToString("N");
        }

        /// <summary>
        /// Returns configuration namespace.
        /// </summary>
        protected override string ConfigurationEditorNamespace
        {
            // Matches the namespace used in register and unregister, so the editor finds the
            // domain.
            get { return ConfigurationDomain.DefaultNamespaces.ProviderDomains; }
        }

        /// <summary>
        /// Overriding this method in sub class to use a custom provider factory.
        /// </summary>
        public abstract IIntelligenceProvider Construct(string instanceName, TConfig configuration, bool hasConfigurationErrors);

        /// <summary>
        /// Return list of the configuration ids.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<string> GetConfiguredInstances()
        {
            // We track the configurations ourselves, since the default implementation is kinda stupid.
            var instanceIds = new List<string>();
            // The copy is taken under the lock, so callers can enumerate it while the tracked list
            // keeps changing.
            lock (supportedProviderIds)
            {
                instanceIds.AddRange(supportedProviderIds);
            }

            return instanceIds;
        }

        /// <summary>
        /// Returns is provider enabled.
        /// </summary>
        /// <param name="operationContext">Operation Context.</param>
        /// <param name="providerId">Provider configuration ID.</param>
        /// <returns></returns>
        public virtual bool IsProviderEnabled(IOperationContext operationContext, string providerId)
        {
            // Any load failure, such as a missing or unreadable configuration, counts as disabled
            // rather than an error.
            try
            {
                // Get configuration.
                var configuration = this.ConfigurationManager.LoadConfiguration<TConfig>(
                    operationContext, this, providerId);

                // Return it's enabled state.
                return configuration.Declaration.Enabled;
            }
            catch (Exception) { }

            // Reached only when loading failed.
            return false;
        }

        /// <summary>
        /// Constructs the intelligence provider.
        /// </summary>
        /// <param name="operationContext">Operation Context.</param>
        /// <param name="providerId">The provider configuration ID.</param>
        public virtual IIntelligenceProvider CreateProvider(IOperationContext operationContext, string providerId)
        {
            // Warnings count as errors here too; the provider is still constructed and is told
            // through the flag.
            bool hasConfigurationErrors = false;
            var configuration = this.LoadAndValidateProviderConfiguration(operationContext, providerId, out hasConfigurationErrors);
            return this.Construct(providerId, configuration, hasConfigurationErrors);
        }


        /// <summary>
        /// Return a default configuration string which will be used as the default part of the schema.
        /// This Method is called when a new Intelligence Configuration is added to the configurations.
        /// </summary>
        /// <param name="operationContext">Operation Context.</param>
        /// <param name="instance">Instance Id</param>
        public override string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
        {
            // A fresh TConfig with its default values; the instance argument is not used, so every
            // instance starts the same.
            return this.ConfigurationManager.SerializeConfiguration(this, new TConfig());
        }


        /// <summary>
        /// Returns the configuration domain commands.
        /// </summary>
        public override List<IConfigurationDomainCommand> GetServiceCommands(IOperationContext operationContext)
        {
            // Get the base commands.
            var commands = base.GetServiceCommands(operationContext);
            // The base may return null; a list is made so the restore command can always be added.
            if (commands == null)
                commands = new List<IConfigurationDomainCommand>();

            // Add the "Restore" command.
            // leaving this as-it-was for compatibility.
            commands.Add(GetLoadDefaultConfigurationCommand(null));

            // Return the created commands.
            return commands;
        }

        /// <summary>
        /// Returns the provider JSON schema.
        /// </summary>
        public override string GetSchemaExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // The context lets the generator reach the vault while the schema is built.
            var schema = new SchemaGenerator
            {
                ConfigurationRequestContext =
                new CyviRel.Extensibility.Framework.Applications.ConfigurableServiceConfigurationRequestContext(
                    operationContext, this.ApplicationContext)
            }.GenerateSchema(typeof(TConfig));

            // Create an options dictionary for the editor.
            schema.Options = new Dictionary<string, object>();

            // Indicate that it's an IML editor
            schema.Options["imlApplicationInstance"] = new
            {
                serviceId = this.ApplicationContext.Guid.ToString("D"),
                componentId = this.Guid.ToString("D"),
                providerId = instance
            };

            // Return its JSON.
            return schema.ToJson();
        }

        /// <summary>
        /// Validates, registers and saves the provider configuration.
        /// Returns the new status summary as a JSON string.
        /// </summary>
        public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            // Get the incoming configuration data.
            var text = inputs["text"] as string;

            // Load up the configuration.
            var configuration = this.ConfigurationManager.LoadConfigurationFromData<TConfig>(this, text);

            // Validate that the configuration is OK.
            if (configuration.Declaration.Enabled)
            {
                // Check that all's well.
                var validationStatus = this.ValidateConfiguration(operationContext, instance, configuration);
                // Any single error or warning rejects the whole save. A disabled configuration
                // skips validation, so it can be saved even when invalid.
                foreach (var validationFinding in validationStatus)
                {
                    // Warnings block saving as hard errors do.
                    if (validationFinding.Type == ValidationFindingType.Error ||
                        validationFinding.Type == ValidationFindingType.Warning)
                    {
                        // Not good. We'll cancel the save.
                        throw new ApplicationException(
                            ErrorStrings.ConfigurationErrorsForIntelligenceProvider);
                    }
                }
            }

            // Save the configuration.
            base.SaveConfigurationExtensionMethodImpl(operationContext, instance, inputs);

            // Notify core about the change.
            this.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instance);

            // Create the response.
            var ret = new ConfigurationDomainCommandResponse();
            // The client replaces the shown status with the summary worked out after the save.
            ret.Directives = new List<IClientDirective>();

            // Recalculate the status.
            var statusSummary = this.GetServiceSubDomainStatus(operationContext, instance);

            // Add a directive to update the status.   
            ret.Directives.Add(new ClientDirective.UpdateStatusSummary { StatusSummary = statusSummary });

            // Serialize the result.
            return this.ConfigurationManager.SerializeObject(this, ret);
        }

        /// <summary>
        /// Loads the stored configuration and reports through the flag whether validation found any
        /// error or warning. The configuration is returned either way.
        /// </summary>
        protected virtual TConfig LoadAndValidateProviderConfiguration(IOperationContext operationContext, string providerId, out bool hasConfigurationErrors)
        {
            // Set before loading, so the out value is assigned even when loading throws.
            hasConfigurationErrors = false;
            var configuration = this.ConfigurationManager.LoadConfiguration<TConfig>(
                    operationContext, this, providerId);

            // Validate that the configuration is OK.
            var validationStatus = this.ValidateConfiguration(operationContext, providerId, configuration);
            foreach (var validationFinding in validationStatus)
            {
                if (validationFinding.Type == ValidationFindingType.Error ||
                    validationFinding.Type == ValidationFindingType.Warning)
                {
                    // No early exit; the loop only records that at least one finding was an error
                    // or warning.
                    hasConfigurationErrors = true;
                }
            }

            return configuration;
        }

        /// <summary>
        /// Returns service sub-domain status.
        /// </summary>
        public override DomainStatusSummary GetServiceSubDomainStatus(IOperationContext operationContext, string instance)
        {
            // Create a new status summary.
            var statusSummary = new DomainStatusSummary();

            // If the provider instance (or the IML) is not enabled, it's a failure.
            if (!this.IsProviderEnabled(operationContext, instance))
            {
                // The disabled check comes first, so a disabled provider is never validated for
                // its status.
                statusSummary.Status = DomainStatus.Disabled;
                statusSummary.Label = "Disabled";
                statusSummary.Description = "The intelligence provider is disabled.";
            }
            else
            {
                // Load up the configuration and set any validation error state.
                bool hasValidationErrors = false;
                // Only the flag is used; the loaded configuration is thrown away.
                this.LoadAndValidateProviderConfiguration(operationContext, instance, out hasValidationErrors);

                // Update the state and messages based on validation results.
                if (hasValidationErrors)
                {
                    // Errors and warnings both lead to the Error status, in the same way as in
                    // SaveConfigurationExtensionMethodImpl.
                    statusSummary.Status = DomainStatus.Error;
                    statusSummary.Label = "Error";
                    statusSummary.Description = "The metadata provider is not active due to one or more configuration issues.";
                }
                else
                {
                    // Enabled and free of findings.
                    statusSummary.Status = DomainStatus.Enabled;
                    statusSummary.Label = "Active";
                    statusSummary.Description = "The metadata provider is active.";
                }
            }

            return statusSummary;
        }

        /// <summary>
        /// Calculate the extension name to be sent in the schema.
        /// </summary>
        protected override string GetDisplayName(IOperationContext operationContext, string instanceName, bool acceptsCachedName = true)
        {
            // The instance name is ignored, so every instance is shown under the service name.
            return this.Name;
        }

        /// <summary>
        /// Add Intelligence Provider specific validation.
        /// </summary>
        /// <param name="operationContext">OperationContext</param>
        /// <param name="instance">Instance ID</param>
        /// <param name="newConfiguration">The new configuration.</param>
        /// <returns></returns>
        public override IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, TConfig newConfiguration)
        {
            // The base findings come before the provider's own ones in the returned list.
            var list = new List<ValidationFinding>();

            // Run the VAF's default service validations first.
            var serviceValidations = base.RunCustomValidation(operationContext, instance, newConfiguration);
            // The base may return null, and DeclarationData may be null; both are left out rather
            // than failing.
            if (serviceValidations != null)
                list.AddRange(serviceValidations);

            // Run the providers custom validation next.
            var providerValidations = newConfiguration.DeclarationData?.RunCustomValidation(operationContext);
            // A null DeclarationData gives no provider findings.
            if (providerValidations != null)
                list.AddRange(providerValidations);

            // An empty list means the configuration passed.
            return list;
        }

        /// <summary>
        /// Returns terminology for the provider.
        /// </summary>
        /// <param name="operationContext">Operation context.</param>
        /// <param name="providerId">Provider ID.</param>
        /// <returns>Terminology.</returns>
        public abstract ITerminology GetTerminology(IOperationContext operationContext, string providerId);
    }
}
