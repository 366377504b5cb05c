namespace SolviVio.Module
{
    using SolviVio.Common;
    using SolviVio.Configuration;
    using MFilesAPI;

    /// <summary>
    /// Defines an interface for a module.
    /// </summary>
    public interface IModule : IMethodSource
    {
        /// <summary>
        /// The module manager that is handling this module.
        /// </summary>
        IModuleManager ModuleManager { get; set; }

        /// <summary>
        /// Configuration for this module.
        /// </summary>
        IModuleConfiguration Configuration { get; }

        /// <summary>
        /// Does this module require configuration.
        /// </summary>
        bool ConfigurationRequired { get; }

        /// <summary>
        /// The name of the assembly in which the module is implemented.
        /// </summary>
        string AssemblyName { get; set; }

        /// <summary>
        /// Get the configuration key for this module.
        /// </summary>
        /// <returns>Configuration key.</returns>
        string GetConfigKey();

        /// <summary>
        /// Get the configuration name for this module.
        /// </summary>
        /// <returns>Configuration name.</returns>
        string GetModuleName();

        /// <summary>
        /// Get a description for this module.
        /// </summary>
        /// <returns>Description.</returns>
        string GetModuleDescription();

        /// <summary>
        /// Loads the configuration for this module.
        /// </summary>
        /// <param name="vault">M-Files vault reference.</param>
        /// <exception cref="InvalidConfigurationException">Configuration data is not valid json.</exception>
        /// <exception cref="InvalidConfigurationSchemaException">Module configuration validation against JSON schema failed.</exception>
        /// <exception cref="ConfigurationNotFoundException">Configuration data is missing.</exception>
        void LoadConfiguration(Vault vault);

        /// <summary>
        /// Unloads the configuration of this module.
        /// </summary>
        void UnloadConfiguration();

        /// <summary>
        /// Attempts to validate the configuration syntax by creating a temporary configuration instance,
        /// reading the configuration data into it, and attempting to save the configuration using a temporary name.
        /// </summary>
        /// <param name="configurationData">The configuration data to validate.</param>
        /// <exception cref="InvalidConfigurationException"></exception>
        void ValidateConfigurationSyntax(string configurationData);

        /// <summary>
        /// Validates the modules configuration. Configuration should be set and it is validated using the ValidateSyntax in Configuration.
        /// Configuration validation is also checked against JSON Schema.
        /// </summary>
        /// <param name="vault">Vault connection.</param>
        /// <param name="validationResult">Validation result instance.</param>
        void ValidateConfiguration(Vault vault, Configuration.ValidationResultBase validationResult);

        /// <summary>
        /// Start any startup procedures.
        /// </summary>
        /// <param name="vault"></param>
        void Initialize(Vault vault);

        /// <summary>
        /// Add handlers to the vault or modify the environment here.
        /// </summary>
        void Start();

        /// <summary>
        /// Remove handlers from the vault or rollback any environment modifications done in the <see cref="Start()"/> phase.
        /// </summary>
        void Stop();

        /// <summary>
        /// Undo the startup procedures done in the <see cref="Initialize(Vault)"/> phase.
        /// </summary>
        void Uninitialize();
    }
}
