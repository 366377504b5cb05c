using CyviRel.Extensibility.Applications;
using SolviVio.Configuration;
using MFilesAPI;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Keeps the configurations of the services of an application.
    /// </summary>
    public interface IConfigurationManager
    {
        void AddConfiguration(IOperationContext operationContext, IService service, string name, string configurationData);

        void RemoveConfiguration(IOperationContext operationContext, IService service, string name);

        IEnumerable<string> GetAvailableConfigurations(IOperationContext operationContext, IService service);

        string LoadConfigurationData<TConfig>(IOperationContext operationContext, IService service, string instance) where TConfig : class, new();

        void ValidateConfigurationSyntax<TConfig>(IService service, string configurationData) where TConfig : class, new();

        TConfig LoadConfiguration<TConfig>(IOperationContext operationContext, IService service, string instance) where TConfig : class, new();

        TConfig LoadConfigurationFromData<TConfig>(IService service, string configurationData) where TConfig : class, new();

        void SaveConfigurationData(IOperationContext operationContext, IService service, string instance, string configurationData);

        IEnumerable<ValidationFinding> ValidateConfiguration<TConfig>(IService service, string instanceDisplayName, string configurationData) where TConfig : class, new();

        IEnumerable<ValidationFinding> ValidateAndResolveConfiguration<TConfig>(IService service, string instanceDisplayName, TConfig configuration) where TConfig : class, new();

        string SerializeConfiguration<TConfig>(IService service, TConfig configurationObject) where TConfig : class, new();

        string SerializeObject(IService service, object obj);

        TType DeserializeObject<TType>(IService service, string data);
    }

    /// <summary>
    /// A configuration manager that may keep the configurations in another vault.
    /// </summary>
    public interface IConfigurationVaultSource
    {
        Vault ConfigurationVault { get; }

        ConfigurationStorageInVault ConfigurationStorageInVault { get; }
    }

    /// <summary>
    /// One configuration instance of a service.
    /// </summary>
    public interface IInstanceConfiguration
    {
        bool Enabled { get; }

        string DisplayName { get; }

        string Description { get; }
    }

    /// <summary>
    /// A service that registers itself to the admin configurations editor.
    /// </summary>
    public interface IConfigurationsEditorTarget
    {
        void RegisterToConfigurationsEditor(IOperationContext operationContext);

        void UnregisterFromConfigurationsEditor(IOperationContext operationContext);
    }

    /// <summary>
    /// A service with commands of its own, called as extension methods.
    /// </summary>
    public interface IServiceCustomCommands
    {
        string ExecuteCustomExtensionMethod(IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs);
    }
}
