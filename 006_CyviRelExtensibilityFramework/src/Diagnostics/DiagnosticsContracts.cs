using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Diagnostics
{
    /// <summary>
    /// The diagnostics (logging configuration and log download) of a vault application.
    /// </summary>
    public interface IVaultApplicationDiagnostics
    {
        VaultApplication Application { get; }

        bool IsRegistedToUiNamespace { get; }

        bool CanHandleExtensionMethod(IOperationContext operationContext, string instance, string method, string input);

        string ProcessExtensionMethod(IOperationContext operationContext, string instance, string method, string input);

        ConfigurationDomain GetUiDomainDefinition(IOperationContext operationContext);

        void Reload(IOperationContext operationContext);

        void ShutDown(IOperationContext operationContext);
    }

    /// <summary>
    /// Admin configuration manager of the diagnostics nodes; its requests come in as extension
    /// methods of the forwarder service, with the node reference as the instance and the command
    /// as the method.
    /// </summary>
    public class VaultAppAdminConfigurationManager : ExtensionMethodAdminConfigurationManager
    {
        public VaultApplication Application { get; }

        public IService ForwarderService { get; }

        public VaultAppAdminConfigurationManager(VaultApplication application, string registrationNamespace, IService forwarderService)
            : base(application.ApplicationContext.PermanentVault, registrationNamespace,
                  application.ApplicationContext.Guid.ToString("N"), forwarderService.GetType().FullName)
        {
            this.Application = application;
            this.ForwarderService = forwarderService;
        }

        /// <summary>
        /// Whether the instance names a node registered here.
        /// </summary>
        public bool CanHandleExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            if (string.IsNullOrEmpty(instance) || !instance.StartsWith(this.RootNamespace + "."))
                return false;
            var rootId = instance.Substring(this.RootNamespace.Length + 1).Split('.')[0];
            return this.RegisteredRootNodes.Any(n => n.GetID() == rootId);
        }

        /// <summary>
        /// Runs the command on the node; the input is a JSON object of named inputs.
        /// </summary>
        public string ProcessExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            var inputs = string.IsNullOrEmpty(input) ? new Dictionary<string, object>()
                : JsonConvert.DeserializeObject<Dictionary<string, object>>(input) ?? new Dictionary<string, object>();
            var context = new ExtensionMethodExConfigurationRequestContext(operationContext, this.Application.ApplicationContext, inputs);
            // Only the request's "text" is passed on; a save without it throws KeyNotFoundException,
            // as the service instances' save does.
            var text = method == nameof(BuiltInDomainCommand.SaveConfiguration) ? inputs["text"] : inputs.TryGetValue("text", out var value) ? value : null;
            return this.ProcessRequest(context, instance, method, text as string);
        }
    }
}
