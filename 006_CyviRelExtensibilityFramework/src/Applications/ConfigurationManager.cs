using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.GroundLink;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Manages the configurations of multiple instances.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager, IAlternateVaultConfigurable, IConfigurationVaultSource
    {
        /// <summary>
        /// The vault application with the permanent vault object.
        /// </summary>
        private VaultApplication VaultApplication { get; set; }
        // Where to store the settings
        private MFNamedValueType storageType = MFNamedValueType.MFConfigurationValue;
        /// <summary>
        /// Defaults to object version storage; SetConfigurationVault replaces both the storage type
        /// and this helper together.
        /// </summary>
        private ConfigurationStorageInVault storage = new ConfigurationStorageInVault();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="vaultApplication">The vault application to use when connecting to the permanent vault.</param>
        public ConfigurationManager(VaultApplication vaultApplication)
        {
            this.VaultApplication = vaultApplication;
        }

        #region Configuration management

        /// <summary>
        /// Adds a new configuration.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="service">The service to configure.</param>
        /// <param name="name">The configuration name.</param>
        /// <param name="configurationData">Initial value.</param>
        public void AddConfiguration(IOperationContext operationContext, IService service, string name, string configurationData)
        {
            // Names are limited to 1 through 32 characters because they become part of the storage
            // namespace.
            if (string.IsNullOrEmpty(name) || name.Length > 32)
                throw new ArgumentException("The parameter must consist of at least one character and cannot be longer than 32 characters.", nameof(name));

            var vault = this.GetConfigurationVault(operationContext);
            string ns = "";
            string key = "";
            // The empty instance gives the service level namespace that holds one entry per
            // configuration name.
            this.GetConfigurationNamespaceAndKey(service, "", out ns, out key);
            LogManager.GetLogger<ConfigurationManager>().Debug(
            $"Adding configuration for instance '{name}'. Ns: '{ns}', key: {name} ");

            // Create value, tiny anything
            this.storage.SaveConfigurationData(vault, ns, "", name);

            // Save the configuration data next
            this.SaveConfigurationData(operationContext, service, name, configurationData);
        }

        /// <summary>
        /// Removes a configuration.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="service">The service.</param>
        /// <param name="name">The configuration name.</param>
        public void RemoveConfiguration(IOperationContext operationContext, IService service, string name)
        {
            if (service == null)
                throw new ArgumentException(nameof(service));

            // Get the namespace and keys for the configuration
            string ns = "";
            string key = "";
            this.GetConfigurationNamespaceAndKey(service, name, out ns, out key);

            // Get the vault
            var vault = this.GetConfigurationVault(operationContext);

            // Remove. 
            Strings rem = new StringsClass();
            // Index -1 appends to the COM Strings collection.
            rem.Add(-1, key);
            vault.NamedValueStorageOperations.RemoveNamedValues(this.storageType, ns, rem);

            // Remove the configuration key from the namespace.
            this.GetConfigurationNamespaceAndKey(service, "", out ns, out key);
            Strings rem2 = new StringsClass();
            rem2.Add(-1, name);
            vault.NamedValueStorageOperations.RemoveNamedValues(this.storageType, ns, rem2);
        }

        /// <summary>
        /// Returns the available configuration instances.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="service">The service object.</param>
        /// <returns></returns>
        public IEnumerable<string> GetAvailableConfigurations(IOperationContext operationContext, IService service)
        {
            if (service == null)
                throw new ArgumentException(nameof(service));

            var vault = this.GetConfigurationVault(operationContext);

            string ns = "";
            string key = "";
            // A null instance, like an empty one, selects the service namespace that holds the
            // names.
            this.GetConfigurationNamespaceAndKey(service, null, out ns, out key);
            var items = vault.NamedValueStorageOperations.GetNamedValues(this.storageType, ns);

            List<string> list = new List<string>();
            // Find the configurations.
            for (int i = 1; i <= items.Names.Count; i++)
            {
                list.Add(items.Names[i]);
            }
            return list;
        }

        /// <summary>
        /// Loads a configuration data data.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="service">The service.</param>
        /// <param name="instance">Instance id.</param>
        /// <returns>Configuration string data.</returns>
        public virtual string LoadConfigurationData<TConfig>(IOperationContext operationContext, IService service, string instance)
            where TConfig : class, new()
        {
            if (service == null)
                throw new ArgumentException(nameof(service));

            var vault = this.GetConfigurationVault(operationContext);

            string ns = "";
            string key = "";
            this.GetConfigurationNamespaceAndKey(service, instance, out ns, out key);

            LogManager.GetLogger<ConfigurationManager>().Debug(
            $"Loading configuration data string for instance '{instance}'. Ns: '{ns}', key: {key} ");
            return this.storage.ReadConfigurationData(vault, ns, key);
        }

        /// <summary>
        /// Checks whether the configuration data is valid
        /// </summary>
        /// <typeparam name="TConfig"></typeparam>
        /// <param name="service"></param>
        /// <param name="configurationData"></param>
        public void ValidateConfigurationSyntax<TConfig>(IService service, string configurationData)
            where TConfig : class, new()
        {
            if (service == null)
                throw new ArgumentException(nameof(service));


            // Attempt to deserialize based on namespace.
            // Do not catch errors - they are returned as errors to the config UI.
            var result = (TConfig)this.storage.Deserialize<TConfig>(configurationData);
        }

        /// <summary>
        /// Loads a configuration.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="service">The service.</param>
        /// <param name="instance">Instance id.</param>
        /// <returns></returns>
        public virtual TConfig LoadConfiguration<TConfig>(IOperationContext operationContext, IService service, string instance)
            where TConfig : class, new()
        {
            if (service == null)
                throw new ArgumentException(nameof(service));

            var vault = this.GetConfigurationVault(operationContext);

            string ns = "";
            string key = "";
            this.GetConfigurationNamespaceAndKey(service, instance, out ns, out key);
            LogManager.GetLogger<ConfigurationManager>().Debug(
            $"Loading configuration data for instance '{instance}'. Ns: '{ns}', key: {key} ");
            return (TConfig)this.storage.Load<TConfig>(vault, ns, key);
        }

        /// <summary>
        /// Loads a configuration object from a JSON.
        /// </summary>
        /// <typeparam name="TConfig"></typeparam>
        /// <param name="service"></param>
        /// <param name="configurationData"></param>
        /// <returns></returns>
        public TConfig LoadConfigurationFromData<TConfig>(IService service, string configurationData)
            where TConfig : class, new()
            => (TConfig)this.storage.Deserialize<TConfig>(configurationData);

        /// <summary>
        /// Called to save the configuration into permanent storage.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        /// <param name="service">The service.</param>
        /// <param name="instance">Instance id.</param>
        /// <param name="configurationData">The configuration data to write.</param>
        public virtual void SaveConfigurationData(IOperationContext operationContext, IService service, string instance, string configurationData)
        {
            if (service == null)
                throw new ArgumentException(nameof(service));

            var vault = this.GetConfigurationVault(operationContext);

            string ns = "";
            string key = "";
            this.GetConfigurationNamespaceAndKey(service, instance, out ns, out key);
            LogManager.GetLogger<ConfigurationManager>().Debug(
            $"Saving configuration data for instance '{instance}'. Ns: '{ns}', key: {key} ");
            this.storage.SaveConfigurationData(vault, ns, configurationData, key);
        }

        /// <summary>
        /// Validates a configuration.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="instanceDisplayName">Display name, if any.</param>
        /// <param name="configurationData">The configuration data (json).</param>
        /// <returns>An enumeration of validation findings.</returns>
        /// <typeparam name="TConfig"></typeparam>
        public IEnumerable<ValidationFinding> ValidateConfiguration<TConfig>(IService service, string instanceDisplayName, string configurationData) where TConfig : class, new()
        {
            if (service == null)
                throw new ArgumentException(nameof(service));

            // Attempt to deserialize based on namespace.
            var configuration = this.storage.Deserialize<TConfig>(configurationData) as TConfig;
            return this.ValidateAndResolveConfiguration(service, instanceDisplayName, configuration);
        }

        /// <summary>
        /// Validates and resolves a configuration.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="instanceDisplayName">Display name, if any.</param>
        /// <param name="configuration">The configuration (json).</param>
        /// <returns>An enumeration of validation findings.</returns>
        /// <typeparam name="TConfig"></typeparam>
        public IEnumerable<ValidationFinding> ValidateAndResolveConfiguration<TConfig>(IService service, string instanceDisplayName, TConfig configuration) where TConfig : class, new()
        {
            List<System.Reflection.Assembly> assemblies = new List<System.Reflection.Assembly>();
            // Add Configuration Framework assembly
            assemblies.Add(this.GetType().Assembly);
            // Add TConfig type assemblies
            assemblies.Add(configuration.GetType().Assembly);
            foreach (var type in configuration.GetType().GetGenericArguments())
            {
                assemblies.Add(type.Assembly);
            }
            var instance = new MetadataStructureValidator();
            var result = new ValidationResultForValidation();
            // If we're configuring the vault, use the permanent vault here. The validation shouldn't be using the conconfiguration vault.
            instance.ValidateItem(this.VaultApplication.ApplicationContext.PermanentVault, instanceDisplayName, configuration, result, assemblies.ToArray());
            var findings = new List<ValidationFinding>();
            foreach (var finding in result.SearchResults.Details)
            {
                string message = finding.Message;
                ValidationFindingType findingType = ValidationFindingType.Info;
                if (finding.Error)
                {
                    findingType = ValidationFindingType.Error;
                }
                else if (finding.Missing)
                {
                    findingType = ValidationFindingType.Warning;
                    if (string.IsNullOrEmpty(finding.Message))
                    {
                        message = "Unresolved reference.";
                    }
                }
                else if (finding.Id != 0 && string.IsNullOrEmpty(finding.Message))
                {
                    message = string.Format(" ID: {0}", finding.Id);
                }
                findings.Add(new ValidationFinding(
                    findingType,
                    instanceDisplayName,
                    finding.Reference,
                    finding.Type,
                    message));
            }
            return findings;
        }

        /// <summary>
        /// Returns serialized representation of a configuration object
        /// </summary>
        /// <typeparam name="TConfig"></typeparam>
        /// <param name="service"></param>
        /// <param name="configurationObject"></param>
        /// <returns></returns>
        public string SerializeConfiguration<TConfig>(IService service, TConfig configurationObject) where TConfig : class, new()
        {
            if (service == null)
                throw new ArgumentException(nameof(service));

            // A null configuration serializes as an empty JSON object, not as null.
            if (configurationObject == null)
                return "{}";

            return this.storage.Serialize<TConfig>(configurationObject);
        }

        /// <summary>
        /// Serializes an object for configuration storing (as a string).
        /// </summary>
        /// <param name="service"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string SerializeObject(IService service, object obj)
            => JsonConvert.SerializeObject(obj);

        /// <summary>
        /// Deserializes an object from a string.
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <param name="service"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public TType DeserializeObject<TType>(IService service, string data)
            => JsonConvert.DeserializeObject<TType>(data);

        #endregion

        #region Private methods

        private void GetConfigurationNamespaceAndKey(IService service, string instance, out string configNamespace, out string configKey)
        {
            configNamespace = "";
            configKey = "";
            if (!string.IsNullOrEmpty(instance))
            {
                // Namespaces are lower case, so instance names differing only in case map to the
                // same storage; for instance "Main" the namespace ends in ".main".
                configNamespace = this.VaultApplication.ApplicationContext.Guid.ToString("N").ToLower()
                    + "." + service.Guid.ToString("N").ToLower() +
                    "." + instance.ToLower();
            }
            else
            {
                configNamespace = this.VaultApplication.ApplicationContext.Guid.ToString("N").ToLower()
                    + "." + service.Guid.ToString("N").ToLower();
            }
            // Every namespace stores its data under the same fixed key.
            configKey = "active";
        }
        /// <summary>
        /// Gets the vault to configure with.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <returns></returns>
        protected virtual Vault GetConfigurationVault(IOperationContext operationContext)
        {
            // An alternate configuration vault wins, then the transaction vault, then the
            // permanent vault.
            return this.ConfigurationVault ?? operationContext?.TransactionVault ?? this.VaultApplication.ApplicationContext.PermanentVault;
        }
        #endregion

        public virtual bool IsAlternateVaultConfigurable => true;

        public virtual void SetConfigurationVault(MFilesAPI.Vault vault)
        {
            if (!this.IsAlternateVaultConfigurable)
                throw new AlternateVaultConfigurableNotSupportedException();

            // Switching to an alternate vault changes storage to object values with dot joined
            // namespaces, so data saved before the switch is not read afterwards.
            this.storageType = MFNamedValueType.MFConfigurationValue;
            this.storage = new ConfigurationStorageInVault(this.storageType, null, ConfigurationStorageInVault.ConfigurationIDCombiningMode.NamespaceWithDots);
            this.ConfigurationVault = vault;
        }

        public virtual ConfigurationStorageInVault ConfigurationStorageInVault => this.storage;

        /// <summary>
        /// Vault containing the configuration
        /// </summary>
        public Vault ConfigurationVault { get; protected set; }
    }
}
