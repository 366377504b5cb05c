/*
 * Hooks that let a plugin step in before a custom command runs, and adjust the JSON editor schema
 * generated for a node.
 */
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.Dashboards;
using SolviVio.Configuration.Interfaces.Domain;
using JsonEditor = SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.AdminConfigurations
{
    public interface IAdminConfigurationPlugin
    {
        /// <summary>
        /// The plugin sets the out response to supply its own result for the command.
        /// </summary>
        bool BeforeExecuteCustomCommand(AdminConfigurationManagerBase confManager, IConfigurationRequestContext context, DomainNodeLocation nodeLocation, string commandId, string[] args, out object response);
        void AfterGenerateSchema(AdminConfigurationManagerBase confManager, IConfigurationRequestContext context, DomainNodeLocation nodeLocation, JsonEditor.Schema schema);
    }
}
