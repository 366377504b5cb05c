using CyviRel.Extensibility.Framework.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.Extensibility.Terminologies;
using CyviRel.Extensibility.Applications;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonEditor;
using MFilesAPI;
using SolviVio.Configuration.Domain.Dashboards;

namespace CyviRel.Extensibility.Framework.Applications
{
    public partial class ConfigurableService<TConfig>
    {
        /// <summary>
        /// Determines if the given capability is supported.
        /// </summary>
        /// <param name="capabilities">The set of capabilities supported by the service.</param>
        /// <param name="feature">The capability to check for.</param>
        /// <returns>True if supported. False otherwise.</returns>
        protected bool IsFeatureSupported(ConfigurationDomain.Capabilities capabilities, ConfigurationDomain.Capabilities feature)
        {
            // True if any bit of feature is set in capabilities.
            return ((capabilities & feature) != 0);
        }

        #region Registration methods

        /// <summary>
        /// Registers a domain with the information and functionality the service provides as an entry
        /// in the list of configurations with the defined namespace
        /// </summary>
        /// <param name="serviceCapabilities">Service's feature support</param>
        /// <param name="registrationNamespace">Namespace to register the service's configuration domain under.</param>
        public virtual void RegisterServiceConfigurationDomain(ConfigurationDomain.Capabilities serviceCapabilities, string registrationNamespace)
        {
            // Create the configuration domain
            var configurationDomain = CreateConfigurationDomain(serviceCapabilities);

            // Register the configuration domain
            ConfigurationDomain.RegisterDomain(GetRegistrationVault(), registrationNamespace, configurationDomain);
        }

        /// <summary>
        /// Creates the configuration domain.
        /// </summary>
        /// <param name="serviceCapabilities">Service's ability to communicate with the config editor</param>
        /// <returns></returns>
        private ConfigurationDomain CreateConfigurationDomain(ConfigurationDomain.Capabilities serviceCapabilities)
        {
            // The service-level domain ID has no instance part, giving "app.service".
            var configurationDomain = new ConfigurationDomain();
            configurationDomain.DisplayName = Name;
            configurationDomain.ID = GetDomainId(null);
            configurationDomain.Initializers = new List<IClientDirective>();

            if (IsFeatureSupported(serviceCapabilities, ConfigurationDomain.Capabilities.SubDomains))
            {
                // Sub-domains are listed on demand through GetAvailableConfigurations, not fixed
                // at registration.
                var ventAvailableConfigurations = new ExtendedVaultExtensionMethodSource();
                ventAvailableConfigurations.Read = this.GetExtendedVaultExtensionMethodCall(
                    "",
                    ConfigurationMethods.GetAvailableConfigurations,
                    input: null);

                configurationDomain.SubDomains = new ConfigurationDomainsOrSource
                {
                    Source = new SourceDefinition(ventAvailableConfigurations)
                };
            }

            if (IsFeatureSupported(serviceCapabilities, ConfigurationDomain.Capabilities.MetadataManagement))
            {
                var ventMethodGetConfiguration = new ExtendedVaultExtensionMethodSource();
                ventMethodGetConfiguration.Read = this.GetExtendedVaultExtensionMethodCall(
                    instance: this.GetServiceConfigurationId(),
                    method: ConfigurationMethods.GetConfiguration,
                    input: null);

                var saveInput = new Dictionary<string, object>();
                // A null placeholder under "text" tells the editor where to put the configuration
                // when writing.
                saveInput[InputArrayKeys.Configuration] = null;
                ventMethodGetConfiguration.Write = this.GetExtendedVaultExtensionMethodCall(
                    instance: this.GetServiceConfigurationId(),
                    method: ConfigurationMethods.SaveConfiguration,
                    input: saveInput);

                // Read and write share one source, so loading goes to GetConfiguration and saving
                // to SaveConfiguration.
                configurationDomain.Configuration = new SourceDefinition(ventMethodGetConfiguration);
            }

            if (IsFeatureSupported(serviceCapabilities, ConfigurationDomain.Capabilities.DomainLevelCommands))
            {
                var ventExtension = new ExtendedVaultExtensionMethodSource();
                // The empty instance makes GetCommands return the service-level commands.
                ventExtension.Read = GetExtendedVaultExtensionMethodCall("", ConfigurationMethods.GetCommands, null);
                configurationDomain.Commands = new SourceDefinition(ventExtension);
            }

            if (IsFeatureSupported(serviceCapabilities, ConfigurationDomain.Capabilities.Schema))
            {
                var ventMethodGetSchema = new SchemaOrSource();
                var ventMethodGetConfigurationSchema = new ExtendedVaultExtensionMethodSource();
                ventMethodGetConfigurationSchema.Read = this.GetExtendedVaultExtensionMethodCall(this.GetServiceConfigurationId(), ConfigurationMethods.GetSchema, null);

                ventMethodGetSchema.Source = new SourceDefinition(ventMethodGetConfigurationSchema);
                configurationDomain.Schema = ventMethodGetSchema;
            }
            
            if (IsFeatureSupported(serviceCapabilities, ConfigurationDomain.Capabilities.Validation))
            {
                var ventMethodValidateConfiguration = new ExtendedVaultExtensionMethodSource();
                ventMethodValidateConfiguration.Read =
                    this.GetExtendedVaultExtensionMethodCall(
                        this.GetServiceConfigurationId(),
                        ConfigurationMethods.ValidateConfiguration,
                        input: null);

                configurationDomain.Validation = new SourceDefinition(ventMethodValidateConfiguration);
            }

            if (IsFeatureSupported(serviceCapabilities, ConfigurationDomain.Capabilities.Dashboard))
            {
                var ventMethodDashboard = new ExtendedVaultExtensionMethodSource();
                ventMethodDashboard.Read =
                    this.GetExtendedVaultExtensionMethodCall(
                        this.GetServiceConfigurationId(),
                        ConfigurationMethods.GetDashboard,
                        input: null);

                configurationDomain.StatusDashboard = new SourceDefinition(ventMethodDashboard);
            }

            if (IsFeatureSupported(serviceCapabilities, ConfigurationDomain.Capabilities.StatusSummary))
            {
                var ventMethodStatusSummary = new ExtendedVaultExtensionMethodSource();
                ventMethodStatusSummary.Read =
                    this.GetExtendedVaultExtensionMethodCall(
                        this.GetServiceConfigurationId(),
                        ConfigurationMethods.GetStatusSummary,
                        input: null);

                configurationDomain.StatusSummary = new SourceDefinition(ventMethodStatusSummary);
            }

            return configurationDomain;
        }


        /// <summary>
        /// Unregisters the service's configuration domain
        /// </summary>
        /// <param name="unregistrationNamespace">Namespace to unregister the service's configuration domain from.</param>
        public virtual void UnregisterServiceConfigurationDomain(string unregistrationNamespace)
        {
            // Un-register the configuration domain
            ConfigurationDomain.UnregisterDomain(GetRegistrationVault(), unregistrationNamespace, this.GetDomainId(null));
        }

        protected virtual Vault GetRegistrationVault()
        {
            // Prefers the configuration manager's vault and falls back to the permanent vault when
            // it has none.
            return (this.ConfigurationManager as ConfigurationManager)?.ConfigurationVault ?? ApplicationContext.PermanentVault;
        }
        #endregion Registration methods

        #region Methods to support domains

        /// <summary>
        /// Gets the ID for the service's configuration.
        /// </summary>
        /// <returns>ID for the service's configuration.</returns>
        public virtual string GetServiceConfigurationId()
        {
            // Empty ID means the service's single configuration; override for services that store
            // it under a named instance.
            return "";
        }

        /// <summary>
        /// This source provides references to where service subdomains can be enumerated
        /// </summary>
        public virtual ConfigurationDomainsOrSource GetServiceSubDomains(IOperationContext operationContext)
        {
            var result = new ConfigurationDomainsOrSource();
            // One sub-domain per stored configuration name.
            foreach (string configuration in this.ConfigurationManager.GetAvailableConfigurations(operationContext, this))
            {
                var subDomainCapabilities = this.GetServiceSubDomainCapabilities();
                result.Add(this.GetServiceSubDomain(operationContext, configuration, subDomainCapabilities));
            }

            return result;
        }

        /// <summary>
        /// Gets the capabilities that are supported by the service's sub-domains.
        /// </summary>
        /// <returns>The set of capabilities that are supported by the service's sub-domains.</returns>
        public virtual ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities()
        {
            // By default sub-domains expose no features.
            return ConfigurationDomain.Capabilities.None;
        }

        /// <summary>
        /// Gets a configuration domain for a particular subdomain
        /// </summary>
        /// <param name="subDomainName">Name for the particular subdomain.</param>
        /// <param name="subDomainCapabilities">Set of capabilities supported by a sub-domain.</param>
        /// <returns>Configuration domain for a particular subdomain.</returns>
        public virtual ConfigurationDomain GetServiceSubDomain(IOperationContext operationContext, string subDomainName, ConfigurationDomain.Capabilities subDomainCapabilities)
        {
            return this.CreateConfigurationSubDomain(operationContext, subDomainName, subDomainCapabilities);
        }

        /// <summary>
        /// Creates a configuration domain for a particular subdomain
        /// </summary>
        /// <param name="subDomainName">Name for the particular subdomain.</param>
        /// <param name="subDomainCapabilities">Set of capabilities supported by a sub-domain.</param>
        /// <returns>Configuration domain for a particular subdomain.</returns>
        private ConfigurationDomain CreateConfigurationSubDomain(IOperationContext operationContext, string subDomainName, ConfigurationDomain.Capabilities subDomainCapabilities)
        {
            var subDomain = new ConfigurationDomain();
            // Sub-domain IDs add the instance, e.g. "app.service.name".
            subDomain.ID = this.GetDomainId(subDomainName);
            subDomain.Initializers = new List<IClientDirective>();
            try
            {
                // A failing or empty display name falls back to the instance name, so listing
                // sub-domains never fails on it.
                subDomain.DisplayName = this.GetDisplayName(operationContext, subDomainName, acceptsCachedName: true);
            }
            catch (Exception)
            {
                subDomain.DisplayName = subDomainName;
            }
            if (string.IsNullOrEmpty(subDomain.DisplayName))
            {
                subDomain.DisplayName = subDomainName;
            }

            if (IsFeatureSupported(subDomainCapabilities, ConfigurationDomain.Capabilities.MetadataManagement))
            {
                var ventMethodGetConfiguration = new ExtendedVaultExtensionMethodSource();
                ventMethodGetConfiguration.Read = GetExtendedVaultExtensionMethodCall(
                    instance: subDomainName,
                    method: ConfigurationMethods.GetConfiguration,
                    input: null);

                var saveInput = new Dictionary<string, object>();
                // Same write placeholder as for the service domain, bound to this instance.
                saveInput[InputArrayKeys.Configuration] = null;
                ventMethodGetConfiguration.Write = GetExtendedVaultExtensionMethodCall(
                    instance: subDomainName,
                    method: ConfigurationMethods.SaveConfiguration,
                    input: saveInput);

                subDomain.Configuration = new SourceDefinition(ventMethodGetConfiguration);
            }

            if (IsFeatureSupported(subDomainCapabilities, ConfigurationDomain.Capabilities.Schema))
            {
                var ventMethodGetConfigurationSchema = new ExtendedVaultExtensionMethodSource();
                ventMethodGetConfigurationSchema.Read = GetExtendedVaultExtensionMethodCall(
                    instance: subDomainName,
                    method: ConfigurationMethods.GetSchema,
                    input: null);

                subDomain.Schema = new SourceDefinition(ventMethodGetConfigurationSchema);
            }

            if (IsFeatureSupported(subDomainCapabilities, ConfigurationDomain.Capabilities.Validation))
            {
                var ventMethodValidateConfiguration = new ExtendedVaultExtensionMethodSource();
                ventMethodValidateConfiguration.Read = GetExtendedVaultExtensionMethodCall(
                    instance: subDomainName,
                    method: ConfigurationMethods.ValidateConfiguration,
                    input: null);

                subDomain.Validation = new SourceDefinition(ventMethodValidateConfiguration);
            }

            if (IsFeatureSupported(subDomainCapabilities, ConfigurationDomain.Capabilities.SubDomainCommands))
            {
                var ventExtension = new ExtendedVaultExtensionMethodSource();
                ventExtension.Read = GetExtendedVaultExtensionMethodCall(subDomainName, ConfigurationMethods.GetCommands, null);
                subDomain.Commands = new SourceDefinition(ventExtension);
            }

            if (IsFeatureSupported(subDomainCapabilities, ConfigurationDomain.Capabilities.Dashboard))
            {
                var ventMethodDashboard = new ExtendedVaultExtensionMethodSource();
                ventMethodDashboard.Read =
                    this.GetExtendedVaultExtensionMethodCall(
                        instance: subDomainName,
                        method: ConfigurationMethods.GetDashboard,
                        input: null);

                subDomain.StatusDashboard = new SourceDefinition(ventMethodDashboard);
            }
            if (IsFeatureSupported(subDomainCapabilities, ConfigurationDomain.Capabilities.StatusSummary))
            {
                var ventMethodStatusSummary = new ExtendedVaultExtensionMethodSource();
                ventMethodStatusSummary.Read =
                    this.GetExtendedVaultExtensionMethodCall(
                        instance: subDomainName,
                        method: ConfigurationMethods.GetStatusSummary,
                        input: null);

                subDomain.StatusSummary = new SourceDefinition(ventMethodStatusSummary);

                // Execute the status summary immediately after the domain is loaded (Directive "UpdateStatusSummary").
                var summary = this.GetServiceSubDomainStatus(operationContext, subDomainName);
                subDomain.Initializers.Add(new UpdateStatusSummary()
                {
                    StatusSummary = summary
                });
            }

            return subDomain;
        }

        /// <summary>
        /// Helper method for getting the associated commands the service provides for the service as it is.
        /// </summary>
        /// <returns>List of commands associated with the service.</returns>
        public List<object> GetServiceCommandsAsObjects(IOperationContext operationContext)
        {
            return GetServiceCommands(operationContext)
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Helper method for getting the associated commands the service provides for the sub-instance as it is.
        /// </summary>
        /// <returns>List of commands associated with the service instance.</returns>
        public List<object> GetServiceSubDomainCommandsAsObjects(string instance)
        {
            return GetServiceSubDomainCommands(instance)
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Gets the associated commands the service provides for the service as it is.
        /// Commands returned here are associated with the service itself and not specific instances.
        /// </summary>
        /// <returns>List of commands associated with the service.</returns>
        public virtual List<IConfigurationDomainCommand> GetServiceCommands(IOperationContext operationContext)
        {
            List<IConfigurationDomainCommand> commands = new List<IConfigurationDomainCommand>();

            // If the application is configured to support diagnostics, add the option to view the details
            // in an expanded modal
            if(VaultApplication.Diagnostics?.IsRegistedToUiNamespace == false)
            {
                commands.Add(new ConfigurationDomainCommand
                {
                    ID = ConfigurationMethods.ShowDiagnostics,
                    DisplayName = this.ShowApplicationdiagnosticsLabel,
                    Locations = new List<ICommandLocation>()
                    {
                        new DomainMenuCommandLocation(priority: -100, icon: null, separatorBefore: false, noSeparatorAfter: false),
                    },
                    ExtensionMethod = new MethodSourceDefinition(
                        new ExtendedVaultExtensionMethodSource()
                        {
                            Read = GetExtendedVaultExtensionMethodCall(
                                "",
                                ConfigurationMethods.ShowDiagnostics,
                                null)
                        })
                });
            }

            return commands;
        }

        /// <summary>
        /// Gets the associated commands the service provides for the sub-instance as it is.
        /// Commands returned here are associated with the subservice and not the service itself.
        /// </summary>
        /// <returns>List of commands associated with the service instance.</returns>
        public virtual List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            return new List<IConfigurationDomainCommand>();
        }
        #endregion Methods to support domains

        #region Utility functions

        /// <summary>
        /// Gets the extension method call which is pre-configured with the plug-in application GUID and the 
        /// service guid.
        /// </summary>
        /// <param name="instance">Instance to get the extension method for</param>
        /// <param name="method">Method to get the extension method for</param>
        /// <param name="input">Input values to pass to the extension method</param>
        /// <returns></returns>
        public virtual ExtendedVaultExtensionMethodCall GetExtendedVaultExtensionMethodCall(string instance, string method, Dictionary<string, object> input = null)
        {
            return new ExtendedVaultExtensionMethodCall()
            {
                ApplicationGuid = ApplicationContext.Guid.ToString("D"),
                Service = Guid.ToString("D"),
                Instance = instance ?? "",
                Method = method ?? "",
                Input = input ?? new Dictionary<string, object>(),
            };
        }

        /// <summary>
        /// Gets the unique domain ID consisting of the guid of the vault application and a secondary guid
        /// created for each service.
        /// </summary>
        /// <param name="instance">Instance to be used in the domain</param>
        /// <returns>Unique domain ID consisting of the guid of the vault application and a secondary guid
        /// created for each service.</returns>
        [Obsolete("Use 'GetDomainId' instead.")]
        protected string GetDomainID(string instance)
        {
            return GetDomainId(instance);
        }

        /// <summary>
        /// Gets the unique domain ID consisting of the service guid and instance name
        /// </summary>
        /// <param name="instance">Instance to be used in the domain</param>
        /// <returns>Unique domain ID consisting of the guid of the vault application and a secondary guid
        /// created for each service.</returns>
        public string GetDomainId(string instance)
        {
            var applicationGuid = ApplicationContext.Guid.ToString("N");
            var serviceGuid = Guid.ToString("N");

            // Null or empty instance gives the service domain ID; this must match what
            // UnregisterServiceConfigurationDomain removes.
            if (string.IsNullOrEmpty(instance))
            {
                return string.Format("{0}.{1}", applicationGuid, serviceGuid);
            }
            else
            {
                return string.Format("{0}.{1}.{2}", applicationGuid, serviceGuid, instance);
            }
        }
        #endregion Utility functions

        #region Load Default Configuration command
        /// <summary>
        /// Returns the load default configuration command (does not include the implementation just the command)>.
        /// Most services will want to return this command.
        /// Override GetDefaultConfigurationString to manage which values the admin sees when loading the default configuration.
        /// </summary>
        /// <param name="instance">Instance to get the command to</param>
        /// <returns>Load default configuration command</returns>
        public virtual ConfigurationDomainCommand GetLoadDefaultConfigurationCommand(string instance)
        {
            var ventMethodValidateConfiguration = new ExtendedVaultExtensionMethodSource();
            ventMethodValidateConfiguration.Read = this.GetExtendedVaultExtensionMethodCall(
                instance,
                ConfigurationMethods.LoadDefaultConfiguration,
                null);

            return new ConfigurationDomainCommand()
            {
                ID = ConfigurationMethods.LoadDefaultConfiguration,
                ExtensionMethod = new MethodSourceDefinition(ventMethodValidateConfiguration),
                DisplayName = "Load Default Configuration",
                Locations = new List<ICommandLocation>()
                {
                    new ConfigurationMenuCommandLocation(priority: 71, icon:"arrowreturnthick-1-w", separatorBefore: true, noSeparatorAfter:true)
                }
            };
        }

        /// <summary>
        /// Implementation for LoadDefaultConfiguration extension method.
        /// </summary>
        /// <param name="operationContext">Context where the operation is performed.</param>
        /// <param name="instance">Instance to load the configuration for.</param>
        /// <param name="inputs">Given inputs. Not used.</param>
        /// <returns></returns>
        public virtual string LoadDefaultConfigurationImpl(IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            var returnVal = new ConfigurationDomainCommandResponse();

            var defaultString = this.GetDefaultConfigurationString(operationContext, instance);

            // Invoke a directive to load the configuration
            var loadConfigurationDirective = new SolviVio.Configuration.Domain.ClientDirective.LoadConfiguration()
            {
                Configuration = defaultString
            };
            returnVal.Directives.Add(loadConfigurationDirective);

            return this.ConfigurationManager.SerializeObject(this, returnVal);
        }

        /// <summary>
        /// Get default configuration string.
        /// </summary>
        /// <param name="operationContext">Context where the operation is performed.</param>
        /// <param name="instance">Instance to get default configuration string to.</param>
        /// <returns></returns>
        public virtual string GetDefaultConfigurationString(IOperationContext operationContext, string instance)
        {
            // Default is an empty object, i.e. all settings at their type defaults.
            return "{}";
        }
        #endregion Load Default Configuration command
    }
}
