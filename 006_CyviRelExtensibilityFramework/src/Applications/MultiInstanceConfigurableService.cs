using CyviRel.Extensibility.Applications;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonAdaptor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using CyviRel.Extensibility.Framework.Applications;

namespace CyviRel.Extensibility.Framework.Applications
{
	/// <summary>
	/// Base class for configurable services that require multiple configurations. 
	/// Each configuration can be managed through its own dashboard.
	/// </summary>
	/// <typeparam name="TConfig"></typeparam>
	public abstract class MultiInstanceConfigurableService<TConfig> : ConfigurableService<TConfig>
			where TConfig : class, IInstanceConfiguration, new()
	{

        /// <summary>
        /// Well-known methods of the online service
        /// </summary>
        public static class MultiInstanceConfigurableServiceMethods
        {
            public const string AddConfiguration = "AddConfiguration";
            public const string RemoveConfiguration = "RemoveConfiguration";
            public static string GetRemoveConfigurationInstance(string instanceId)
            {
                // The instance id is appended to make each remove command id unique per instance,
                // for example "RemoveConfiguration_abc".
                return $"{RemoveConfiguration}_{instanceId}";
            }
        }

        /// <summary>
        /// Default display name for a new empty configuration
        /// </summary>
        protected const string DefaultGenericDisplayName = "<New Configuration>";

        private ConfigurableServiceDashboardGenerator<TConfig> configurableServiceDashboardGenerator;

        public ConfigurableServiceDashboardGenerator<TConfig> ConfigurableServiceDashboardGenerator
        {
            get
            {
                if (configurableServiceDashboardGenerator == null)
                {
                    // This lazy initialization is not synchronized, so concurrent first calls may
                    // each create a generator, and the last one assigned is kept.
                    configurableServiceDashboardGenerator = CreateDashboardGenerator();
                }
                return configurableServiceDashboardGenerator;
            }
        }
        protected virtual ConfigurableServiceDashboardGenerator<TConfig> CreateDashboardGenerator()
        {
            return new ConfigurableServiceDashboardGenerator<TConfig>(this);
        }

        /// <summary>
        /// Inherited contstructor.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="vaultApplication"></param>
        public MultiInstanceConfigurableService(IOperationContext operationContext, VaultApplication vaultApplication) : base(operationContext, vaultApplication)
        {
        }

        /// <summary>
        /// Cached configuration data for instances
        /// </summary>
        protected ConcurrentDictionary<string, string> configurationIds = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Get configuration IDs by operation context.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="refresh"></param>
        /// <returns></returns>
        public IEnumerable<string> GetConfigurationInstanceIds(IOperationContext operationContext, bool refresh)
        {
            if (refresh)
            {
                RefreshCachedConfigurationInfo(operationContext);
            }
            List<string> result = new List<string>();
            // The keys are copied into a new list, so a caller can enumerate the result while the
            // cache changes or is swapped.
            result.AddRange(this.configurationIds.Keys);
            return result;
        }

        /// <summary>
        /// Refresh cached configuration info.
        /// </summary>
        /// <param name="operationContext"></param>
        protected virtual void RefreshCachedConfigurationInfo(IOperationContext operationContext)
        {
            ConcurrentDictionary<string, string> replacementDictionary = new ConcurrentDictionary<string, string>();
            foreach (string configurationInstance in this.ConfigurationManager.GetAvailableConfigurations(operationContext, this))
            {
                // This passes false so the display name is read from the stored configuration, not
                // from the cache that is being rebuilt.
                replacementDictionary[configurationInstance] = this.GetDisplayName(operationContext, configurationInstance, false);
            }

            // A new dictionary is assigned in one step, so a reader never sees a half-filled
            // cache. Entries added by other threads while the refresh runs are lost when the swap
            // happens.
            configurationIds = new ConcurrentDictionary<string, string>(replacementDictionary);
        }

        /// <summary>
        ///  First look for cached values, secondly use original method to query configuration
        /// </summary>
        protected override String GetDisplayName(IOperationContext operationContext, string instanceId, bool acceptsCachedName = true)
        {
            if (acceptsCachedName)
            {
                if (this.configurationIds.TryGetValue(instanceId, out var displayName))
                {
                    return displayName;
                }
            }

            try
            {
                var config = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);
                if (config != null && config.DisplayName != null)
                {
                    // TryAdd never overwrites an existing entry. A name that is already cached
                    // stays as it is until a save or a refresh changes it.
                    this.configurationIds.TryAdd(instanceId, config.DisplayName);
                }
                // If LoadConfiguration returns null, this dereference throws. The catch below then
                // logs the error and the method returns the instance id.
                return config.DisplayName;
            }
            catch (Exception ex)
            {
                this.ApplicationContext.ServerAccess.Log.WriteToEventLog(this.Name, ex);
            }

            // The instance id is the fallback label when the configuration cannot be loaded, so
            // the menus and the uniqueness check still have a string to use.
            return instanceId;
        }

        /// <summary>
        /// Configurations are organized with namespaces. You can move the
        /// application elsewhere in the tree by changing this value in a
        /// derived class.
        /// </summary>
        protected override string ConfigurationEditorNamespace => ConfigurationDomain.DefaultNamespaces.ApplicationDomains;

        /// <summary>
        /// Defines the capabilities of the service domain.
        /// </summary>
        protected virtual ConfigurationDomain.Capabilities ServiceDomainCapabilities
            => ConfigurationDomain.Capabilities.HasEnabledState |
               ConfigurationDomain.Capabilities.HasStatusDashboard |
               ConfigurationDomain.Capabilities.HasStatusSummary;

        /// <summary>
		/// Registers the service domain.
		/// </summary>
		public override void RegisterToConfigurationsEditor(IOperationContext operationContext)
		{
			this.RegisterServiceConfigurationDomain(
				this.ServiceDomainCapabilities,
				this.ConfigurationEditorNamespace
			);
		}

		/// <summary>
		/// Unregisters the service domain.
		/// </summary>
		public override void UnregisterFromConfigurationsEditor(IOperationContext operationContext)
		{
			UnregisterServiceConfigurationDomain(
				this.ConfigurationEditorNamespace
			);
		}

        /// <summary>
        /// Default capabilities for a service domain are:
        /// - Refresh service
        /// - Custom status dashboard that provides a synopsis of what's going
        ///   on with the Service and configuration.
        /// - A configuration editor that provides a read-only JSON view of
        ///   the configuration.
        /// - A status update command so that the client knows to fetch the
        ///   current server status.
        /// </summary>
        /// <returns></returns>
        public override ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities()
		{
			return
				ConfigurationDomain.Capabilities.CanRefreshService |
				ConfigurationDomain.Capabilities.HasStatusDashboard |
				ConfigurationDomain.Capabilities.Configuration | ConfigurationDomain.Capabilities.Schema | ConfigurationDomain.Capabilities.Validation |
				ConfigurationDomain.Capabilities.IsCacheable |
				ConfigurationDomain.Capabilities.HasStatusSummary;
		}

        /// <summary>
        /// Returns the label to be used for the method to add new configurations.
        /// The default is acceptable for multiple configurations per Vault.
        /// </summary>
        public virtual string AddConfigurationLabel => "Add Configuration";

        /// <summary>
        /// Returns the label to be used for the instance level method to remove a configuration.
        /// The default is a good label for instance level menus.
        /// </summary>
        public virtual string RemoveConfigurationLabel => "Remove";

        /// <summary>
        /// Returns the label to be used for the method to remove configurations.
        /// The default is acceptable for multiple configurations per Vault.
        /// </summary>
        public virtual string RemoveConfigurationInstanceLabel => "Remove Configuration";

        /// <summary>
		/// Message to show when confirming adds.
		/// </summary>
		protected virtual string AddConfigurationConfirmationMessage => "Are you sure you want to add a new configuration?";

        /// <summary>
        /// Message to show when confirming removes.
        /// </summary>
        protected virtual string RemoveConfigurationConfirmationMessage => "Are you sure that you want to remove the configuration?";

        /// <summary>
        /// Message to show when confirming removes.
        /// </summary>
        protected virtual string RemoveConfigurationConfirmationInstanceMessage => "Are you sure that you want to remove the selected configuration?";

        /// <summary>
        /// Returns the commands for the service domain: the command to add a
        /// configuration and a remove command for each configuration instance.
        /// </summary>
		public override List<IConfigurationDomainCommand> GetServiceCommands(IOperationContext operationContext)
		{
			List<IConfigurationDomainCommand> commands = base.GetServiceCommands(operationContext);
            if (commands == null)
            {
                commands = new List<IConfigurationDomainCommand>();
            }

            var vaultCfgMethodSource = new ExtendedVaultExtensionMethodSource()
            {
                Read = this.GetExtendedVaultExtensionMethodCall(String.Empty, MultiInstanceConfigurableServiceMethods.AddConfiguration)
            };

            var addConfigurationCommand = new ConfigurationDomainCommand()
            {
                ID = MultiInstanceConfigurableServiceMethods.AddConfiguration,
                ExtensionMethod = new MethodSourceDefinition(vaultCfgMethodSource),
                DisplayName = this.AddConfigurationLabel,
                HelpText = "",
                ConfirmMessage = this.AddConfigurationConfirmationMessage,
                Locations = new List<ICommandLocation>()
                {
                    new DomainMenuCommandLocation(0, "plus", true, false),
                }
            };
            commands.Add(addConfigurationCommand);

            foreach (var instanceId in this.GetConfigurationInstanceIds(operationContext, false))
            {
                var instanceCfgMethodSource = new ExtendedVaultExtensionMethodSource()
                {
                    Read = this.GetExtendedVaultExtensionMethodCall(instanceId, MultiInstanceConfigurableServiceMethods.RemoveConfiguration)
                };

                var removeConfigurationCommand = new ConfigurationDomainCommand()
                {
                    ID = MultiInstanceConfigurableServiceMethods.GetRemoveConfigurationInstance(instanceId),
                    ExtensionMethod = new MethodSourceDefinition(instanceCfgMethodSource),
                    DisplayName = this.RemoveConfigurationLabel,
                    HelpText = "",
                    ConfirmMessage = this.RemoveConfigurationConfirmationMessage,
                    Locations = new List<ICommandLocation>()
                };
                commands.Add(removeConfigurationCommand);
            }
            return commands;
		}

        /// <summary>
        /// Adds the remove and load default commands to the commands of
        /// a configuration instance.
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            List<IConfigurationDomainCommand> commands = base.GetServiceSubDomainCommands(instance);

            // Add Remove command, which will show up for each
            // configuration instance/
            var removeConfigMethod = new ExtendedVaultExtensionMethodSource()
            {
                Read = this.GetExtendedVaultExtensionMethodCall(instance, MultiInstanceConfigurableServiceMethods.RemoveConfiguration)
            };

            var removeConfigurationCommand = new ConfigurationDomainCommand()
            {
                ID = MultiInstanceConfigurableServiceMethods.RemoveConfiguration,
                ExtensionMethod = new MethodSourceDefinition(removeConfigMethod),
                DisplayName = this.RemoveConfigurationInstanceLabel,
                HelpText = "",
                ConfirmMessage = this.RemoveConfigurationConfirmationInstanceMessage,
                Locations = new List<ICommandLocation>()
                {
                    new DomainMenuCommandLocation(100, "minus", true, false),
                }
            };
            // Add load default command which allows for setting the configurable
            // to its default.
            IConfigurationDomainCommand loadDefaultConfigurationCommand = this.GetLoadDefaultConfigurationCommand(instance);

            if (commands == null)
            {
                commands = new List<IConfigurationDomainCommand>();
            }
            commands.Add(removeConfigurationCommand);
            commands.Add(loadDefaultConfigurationCommand);

            return commands;
        }

        /// <summary>
		/// Additional methods to the fixed ones already implemented in 
		/// the base class.
		/// </summary>
		/// <param name="method"></param>
		/// <param name="inputs"></param>
		/// <returns></returns>
		public override string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
        {
            switch (method)
            {
                case MultiInstanceConfigurableServiceMethods.AddConfiguration:
                    return this.AddConfigurationExtensionMethodImpl(operationContext, instance, inputs);
                case MultiInstanceConfigurableServiceMethods.RemoveConfiguration:
                    return this.RemoveConfigurationExtensionMethodImpl(operationContext, instance, inputs);
                default:
                    {
                        return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
                    }
            }
		}

		protected virtual void OnConfigurationCreate(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
        }

        protected virtual void OnConfigurationChange(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
        }

        protected virtual void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
        {
        }

		public virtual string AddConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, object> inputs)
        {
            // Technically, we don't pass an instance name to this method.
            if (string.IsNullOrEmpty(instanceId))
            {
                // When no id is supplied, a new GUID in "N" format (32 hex digits, no dashes) is
                // used as the instance id.
                instanceId = System.Guid.NewGuid().ToString("N");
            }

            // Ensure that this is actual a new configuration instance
            if (this.configurationIds.ContainsKey(instanceId))
            {
                throw new ArgumentException($"Configuration instance '{instanceId}' already exists.");
            }
            
            object outValue = null;
            inputs.TryGetValue("text", out outValue);
            if (string.IsNullOrEmpty(outValue as string))
            {
                // When the input has no "text" entry or it is empty, the new instance starts from
                // the default configuration string.
                outValue = this.GetDefaultConfigurationString(operationContext, null);
            }
            var newConfig = this.ConfigurationManager.LoadConfigurationFromData<TConfig>(this, (string)outValue);
            // The parsed configuration is used only for its display name and for
            // OnConfigurationCreate. The raw string is what gets stored.
            string displayName = newConfig?.DisplayName;
            if (string.IsNullOrEmpty(displayName))
            {
                displayName = DefaultGenericDisplayName;
            }

			// The configuration is stored before the cache is updated. If TryAdd fails below, the
			// stored configuration stays but the exception is still raised.
			this.ConfigurationManager.AddConfiguration(operationContext, this, instanceId, (string)outValue);

            // Add our new configuration to the set        
            if (!this.configurationIds.TryAdd(instanceId, displayName))
            {
                throw new ArgumentException($"Configuration instance '{instanceId}' already exists.");
            }

            // This hook runs only after both the store and the cache have taken the new instance.
            OnConfigurationCreate(operationContext, instanceId, newConfig);

            var response = new ConfigurationDomainCommandResponse();

            // We need a domain directive here. Fetch a domain and add it.
            // This time, we get a list of command directives for this
            // domain.
            var dashboardDomain = this.GetServiceSubDomain(
                operationContext, instanceId, this.GetServiceSubDomainCapabilities());

            var domainDirective = new AddDomain()
            {
                Domain = dashboardDomain
            };
            response.Directives.Add(domainDirective);

            // Update the current set of commands so that the UI can
            // display commands like refresh.
            response.Directives.Add(
                new UpdateCommands()
                {
                    Commands = this.GetServiceCommands(operationContext)
                });
            
            response.Directives.Add(
                new RefreshDashboard()
            );

            return this.ConfigurationManager.SerializeObject(this, response);
        }

        /// <summary>
        /// Removes a configuration instance and tells the client to
        /// remove its domain.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instanceId"></param>
        /// <param name="inputs"></param>
        /// <returns></returns>
        public virtual string RemoveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, object> inputs)
        {

            // Ensure that the configuration instance exists
            if (!this.configurationIds.ContainsKey(instanceId))
            {
                throw new ArgumentException($"Configuration instance '{instanceId}' does not exist.");
            }

			// The configuration is removed from storage and from the cache before the client
			// directives are built, so the updated commands no longer offer to remove it.
			this.ConfigurationManager.RemoveConfiguration(operationContext, this, instanceId);

			OnConfigurationRemove(operationContext, instanceId);

            // Remove our configuration from the cache.
            if (!this.configurationIds.TryRemove(instanceId, out var displayName))
            {
                throw new ArgumentException($"Configuration instance '{instanceId}' does not exist.");
            }

			// "Refresh" the service
            var response = new ConfigurationDomainCommandResponse();
            // RemoveDomain directive will remove the dashboard instance.
            string domainId = this.GetDomainId(instanceId);
            var removeDomainDirective = new RemoveDomain()
            {
                DomainId = domainId
            };
            response.Directives.Add(removeDomainDirective);

            // Update the current set of commands so that the UI can
            // display commands like add or remove without an explicit
            // refresh.
            response.Directives.Add(
                new UpdateCommands()
                {
                    Commands = this.GetServiceCommands(operationContext)
                });
            response.Directives.Add(
                new RefreshDashboard()
            );
            return this.ConfigurationManager.SerializeObject(this, response);
        }

        /// <summary>
		/// Save a configuration. 
		/// Operation will validate the data before saving it.
		/// </summary>
		/// <param name="instanceId"></param>
		/// <param name="inputs"></param>
		/// <returns></returns>
		public override string SaveConfigurationExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, Object> inputs)
        {
            // Ensure that the configuration instance exists
            if (!this.configurationIds.TryGetValue(instanceId, out var oldDisplayName))
            {
                throw new ArgumentException($"Configuration instance '{instanceId}' does not exist.");
            }

            // This throws if "text" is missing from the inputs, and newConfig is null if the text
            // does not deserialize.
            var newConfig = this.ConfigurationManager.LoadConfigurationFromData<TConfig>(this, inputs["text"] as string);
            string displayName = newConfig.DisplayName;

            // Warnings block the save in the same way errors do. Any single error or warning
            // finding stops it before anything is stored.
            foreach (var finding in this.ValidateConfiguration(operationContext, instanceId, newConfig))
            {
                if (finding.Type == ValidationFindingType.Error || finding.Type == ValidationFindingType.Warning)
                {
                    throw new ApplicationException(ErrorStrings.ConfigurationErrorsForRepositoryConnector);
                }
            }            

            // The editing dialog hints to the editor that it shouldn't
            // fall into draft mode.
            base.SaveConfigurationExtensionMethodImpl(operationContext, instanceId, inputs);

            // Update Configurations with the existing instance name and whatever was configured
            if (!this.configurationIds.TryUpdate(instanceId, displayName, oldDisplayName))
            {
                throw new ArgumentException($"Update conflict with configuration instance '{instanceId}'.");
            }

            // This probably looks odd, but we are testing that we can properly
            // deserialize. You want to do this after saving because you don't
            // want to overwrite configuration data with serialized data that
            // doesn't deserialize to what the author intended..
            var configuration = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);

            // Here is where we quietly validate or probably test our configurations
            this.ConfigurationManager.ValidateAndResolveConfiguration<TConfig>(this, displayName, configuration);

			OnConfigurationChange(operationContext, instanceId, configuration);

			// The client wants a response
			var response = new ConfigurationDomainCommandResponse();

            // The directives list is replaced with an empty one, so only the status summary and
            // the domain name below are sent.
            response.Directives = new List<IClientDirective>();

            var statusSummary = GetServiceSubDomainStatus(operationContext, instanceId);

            response.Directives.Add(
                new UpdateStatusSummary()
                {
                    StatusSummary = statusSummary
                }
            );

            response.Directives.Add(
                new UpdateDomain()
                {
                    DisplayName = displayName
                }
            );

            return this.ConfigurationManager.SerializeObject(this, response);
        }

        /// <summary>
        /// Invoked when the save operation has been executed.
        /// When the original taks invokes the method we don't want to save over with any changes over top of what it did and expect the connector
        /// status to be there.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="inputs"></param>
        /// <returns></returns>
		public override string OnSaveConfigurationExecutedExtensionMethodImpl(IOperationContext operationContext, string instanceId, Dictionary<string, Object> inputs)
        {
            // Ensure that the configuration instance exists
            if (!this.configurationIds.TryGetValue(instanceId, out var oldDisplayName))
            {
                throw new ArgumentException($"Configuration instance '{instanceId}' does not exist.");
            }

            // Unlike the save path, this reads the already stored configuration instead of the
            // inputs. A null result throws on the next line.
            var configuration = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);
            string displayName = configuration.DisplayName;            

            foreach (var finding in this.ValidateConfiguration(operationContext, instanceId, configuration))
            {
                if (finding.Type == ValidationFindingType.Error || finding.Type == ValidationFindingType.Warning)
                {
                    throw new ApplicationException(ErrorStrings.ConfigurationErrorsForRepositoryConnector);
                }
            }

            // Update Configurations with the existing instance name and whatever was configured
            if (!this.configurationIds.TryUpdate(instanceId, displayName, oldDisplayName))
            {
                throw new ArgumentException($"Update conflict with configuration instance '{instanceId}'.");
            }

            // Here is where we quietly validate or probably test our configurations
            this.ConfigurationManager.ValidateAndResolveConfiguration<TConfig>(this, displayName, configuration);
            this.OnConfigurationChange(operationContext, instanceId, configuration);

            // The client wants a response
            var response = new ConfigurationDomainCommandResponse();

            response.Directives = new List<IClientDirective>();

            var statusSummary = GetServiceSubDomainStatus(operationContext, instanceId);

            response.Directives.Add(
                new UpdateStatusSummary()
                {
                    StatusSummary = statusSummary
                }
            );

            response.Directives.Add(
                new UpdateDomain()
                {
                    DisplayName = displayName
                }
            );

            return this.ConfigurationManager.SerializeObject(this, response);
        }


        #region Configuration management

        /// <summary>
        /// Loads used configurations.
        /// </summary>
        protected virtual TConfig LoadAndValidateConfiguration(IOperationContext operationContext, string connectionId, out bool hasConfigurationErrors)
        {
            // The flag is set to true by any error or warning. The configuration is returned
            // either way so the caller can still show it.
            hasConfigurationErrors = false;
            var newConfig = this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, connectionId);
            foreach (var finding in this.ValidateConfiguration(operationContext, connectionId, newConfig))
            {
                if (finding.Type == ValidationFindingType.Error || finding.Type == ValidationFindingType.Warning)
                {
                    // Need to re-configure.
                    hasConfigurationErrors = true;
                }
            }

            return newConfig;
        }

        protected static Utilities.ValidationFindingCache<TConfig> ValidationCache { get; set; } =
            new Utilities.ValidationFindingCache<TConfig>();

        /// <summary>
        /// Validate the configuration for errors or problems
        /// </summary>
        /// <param name="configuration"></param>
        public override List<ValidationFinding> ValidateConfiguration(IOperationContext operationContext, string instance, TConfig configuration)
        {
            // Findings are cached per instance and keyed by the serialized configuration, so an
            // unchanged configuration is not revalidated. The delegate runs only when the cache
            // needs new findings.
            return ValidationCache.GetFindings(operationContext, instance, ConfigurationManager.SerializeConfiguration(this, configuration), configuration, () =>
            {
                return base.ValidateConfiguration(operationContext, instance, configuration);
            }, this.GetErrorFindingsMaxAge);
        }

        private TimeSpan? GetErrorFindingsMaxAge()
        {
            // A null maximum age is returned when the legacy behavior is requested. Otherwise
            // cached error findings expire after the shared failure retry delay.
            if (Extensibility.Framework.ExternalObjectTypes.FailedResolutionKillSwitch.LegacyBehaviorRequested(() => this.ApplicationContext))
                return null;
            else
                return Extensibility.Framework.ExternalObjectTypes.StructureCache.FailureRetryDelay;
        }

        public override IEnumerable<ValidationFinding> RunCustomValidation(IOperationContext operationContext, string instance, TConfig newConfiguration)
        {
            List<ValidationFinding> results = new List<ValidationFinding>();
            IEnumerable<ValidationFinding> baseResults = base.RunCustomValidation(operationContext, instance, newConfiguration);
            if (baseResults != null)
            {
                results.AddRange(baseResults);
            }

            // Names are lower-cased with the invariant culture, so "Sales" and "SALES" count as
            // duplicates.
            string displayName = newConfiguration.DisplayName?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(displayName))
            {
                // The comparison uses cached names where they exist, so a name taken by an
                // instance that is stored but not yet cached may go unnoticed.
                foreach (var configSet in GetConfigurationInstanceIds(operationContext, false))
                {
                    // Skip our self
                    if (configSet == instance)
                    {
                        continue;
                    }

                    // Check to see if the name is used already, indicate there is a 
                    // problem if it is
                    if (String.Compare(displayName, this.GetDisplayName(operationContext, configSet, true)?.ToLowerInvariant(), StringComparison.InvariantCulture) == 0)
                    {
                        results.Add(
                            new ValidationFinding(
                                ValidationFindingType.Error,
                                "Declaration", "Display Name", "Configuration",
                                ErrorStrings.DisplayNameMustBeUnique, null)
                        );
                        // Avoids unneeded repetitive warnings.
                        break;
                    }
                }
            }
            else
            {
                // A null, empty, or missing display name is always an error, so an instance added
                // under the default name fails validation until it is renamed.
                results.Add(
                    new ValidationFinding(
                    ValidationFindingType.Error,
                    "Declaration", "Display Name", "Configuration",
                    ErrorStrings.DisplayNameMustBeNonEmpty, null)
                );
            }
            return results;
        }

        /// <summary>
        /// Based on the valiation findings and whether or not the configuraiton is enabled,
        /// this is what you'll see in the dashboard or connections domain.
        ///  Enabled              - = Green, the configuration is active
        ///  Enabled - Error      - = Red, if there are validation findings
        ///  Disabled             - = Grey, the configuration is disabled.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public override DomainStatusSummary GetServiceSubDomainStatus(IOperationContext operationContext, string instanceId)
        {
            return GetConfiguredInstanceData(operationContext, instanceId).DomainStatusSummary;
        }

        /// <summary>
        /// We see if we can load the configuration without excepting and set the status based on the validation of the config.
        /// </summary>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public virtual ConfiguredInstanceData<TConfig> GetConfiguredInstanceData(IOperationContext operationContext, string instanceId, TConfig configuration = null)
        {
            var status = new DomainStatusSummary();
            TConfig preparedConfiguration;
            try
            {
                // A supplied configuration is used as is. Otherwise the stored one is loaded, and
                // any load exception is treated the same as a null result.
                preparedConfiguration = configuration ?? this.ConfigurationManager.LoadConfiguration<TConfig>(operationContext, this, instanceId);
            }
            catch (Exception)
            {
                // We don't do anything here, as we want to inform the user in 
                // the dash.
                preparedConfiguration = default(TConfig);
            }

            if (preparedConfiguration == null)
            {
                status.Status = DomainStatus.Error;
                status.Label = "Error";
                status.Description = "There is a syntax error in the configuration.";
                return new ConfiguredInstanceData<TConfig>(instanceId, null, status);
            }

            // If we aren't enabled.
            if (!preparedConfiguration.Enabled)
            {
                // This serves a status for a disabled service.
                status.Status = DomainStatus.Disabled;
                status.Label = "Disabled";
                status.Description = "The configuration is disabled.";
                return new ConfiguredInstanceData<TConfig>(instanceId, preparedConfiguration, status);
            }

            // If we are enabled, are we operational?
            status.Status = DomainStatus.Enabled;
            status.Label = "Active";

            var findings = this.ValidateConfiguration(operationContext, instanceId, preparedConfiguration);
            // Warnings are checked before errors, so the dashboard description shows the first
            // warning even when errors are also present. Either one turns the status red.
            var firstWarning = findings.FirstOrDefault(p => p.Type == ValidationFindingType.Warning);

            if (firstWarning != null)
            {
                status.Status = DomainStatus.Error;
                status.Label = "Error";
                status.Description = firstWarning.Description;
                return new ConfiguredInstanceData<TConfig>(instanceId, preparedConfiguration, status);
            }

            var firstError = findings.FirstOrDefault(p => p.Type == ValidationFindingType.Error);
            if (firstError != null)
            {
                status.Status = DomainStatus.Error;
                status.Label = "Error";
                status.Description = firstError.Description;
                return new ConfiguredInstanceData<TConfig>(instanceId, preparedConfiguration, status);
            }

            return new ConfiguredInstanceData<TConfig>(instanceId, preparedConfiguration, status);
        }

		#endregion

		/// <summary>
		/// Calls the generator, if available.
		/// </summary>
		/// <param name="operationContext"></param>
		/// <param name="instanceId"></param>
		/// <returns></returns>
		public override string GetDashboardContent(IOperationContext operationContext, string instanceId)
        {
            // The generator is created on first access. When it returns null, the base class
            // dashboard is shown instead.
            var dashboardContent = this.ConfigurableServiceDashboardGenerator.GetDashboard(operationContext, instanceId);
            if (dashboardContent != null)
            {
                return dashboardContent.ToString();
            }
            return base.GetDashboardContent(operationContext, instanceId);
        }
    }
}
