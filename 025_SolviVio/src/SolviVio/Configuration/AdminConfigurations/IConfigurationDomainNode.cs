/*
 * Contract for one node in the configuration domain tree. It covers identity and display data,
 * child nodes, dashboard content, reading, saving and validating configuration, the editor schema,
 * the status summary and custom commands.
 */
using System.Collections.Generic;
using SolviVio.Configuration.Domain;

namespace SolviVio.Configuration.AdminConfigurations
{
    public interface IConfigurationDomainNode
    {
        /// <summary>
        /// ExtensionMethodAdminConfigurationManager checks the SubDomains capability before it asks
        /// a node for sub-nodes.
        /// </summary>
        ConfigurationDomain.Capabilities GetCapabilities();
        /// <summary>
        /// The ID is one segment of a dotted node reference and is compared exactly when a
        /// reference is resolved.
        /// </summary>
        string GetID();
        string GetName(IConfigurationRequestContext context);
        string GetDescription(IConfigurationRequestContext context);
        int GetSortPriority(IConfigurationRequestContext context);
        IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context);
        string GetDashboardContent(IConfigurationRequestContext context);
        string GetConfiguration(IConfigurationRequestContext context);
        void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps);
        JsonEditor.Schema GetConfigurationSchema(IConfigurationRequestContext context);
        IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null);
        DomainStatusSummary GetStatusSummary(IConfigurationRequestContext context);
        IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context);
    }
}
