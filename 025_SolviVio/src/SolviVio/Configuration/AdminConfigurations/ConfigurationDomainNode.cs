using SolviVio.Configuration.Domain;
using SolviVio.Configuration.JsonEditor;
using System.Collections.Generic;

namespace SolviVio.Configuration.AdminConfigurations
{
    /// <summary>
    /// Base class for a configuration domain implementation. 
    /// 
    /// Once registered through <see cref="AdminConfigurationManagerBase.AddRootNode(IConfigurationDomainNode)"/>, this class gets called through the <see cref="AdminConfigurationManagerBase"/> object when the user wants to interact with the domain in Vault Application Admin.
    /// 
    /// Implement methods marked as overridable and return <see cref="ConfigurationDomain.Capabilities"/> corresponding to implemented methods in same inherited class.
    /// 
    /// Optionally provide configuration domains, through <see cref="GetSubDomainNodes(IConfigurationRequestContext)"/>, that will be recursively managed by backend.
    /// </summary>
    public abstract class ConfigurationDomainNode : IConfigurationDomainNode
    {
        public abstract ConfigurationDomain.Capabilities GetCapabilities();
        public abstract string GetID();
        /// <summary>
        /// Null by default; callers must accept a missing name or description.
        /// </summary>
        public virtual string GetName(IConfigurationRequestContext context) => null;
        public virtual string GetDescription(IConfigurationRequestContext context) => null;
        public virtual int GetSortPriority(IConfigurationRequestContext context) => 0;
        /// <summary>
        /// Capability methods throw unless overridden; the manager calls each one only after
        /// checking the matching capability flag.
        /// </summary>
        public virtual IEnumerable<IConfigurationDomainNode> GetSubDomainNodes(IConfigurationRequestContext context) => throw new System.NotImplementedException();
        public virtual string GetDashboardContent(IConfigurationRequestContext context) => throw new System.NotImplementedException();
        public virtual string GetConfiguration(IConfigurationRequestContext context) => throw new System.NotImplementedException();
        public virtual void SaveConfiguration(IConfigurationRequestContext context, string configuration, ClientOperations clientOps) => throw new System.NotImplementedException();
        public virtual Schema GetConfigurationSchema(IConfigurationRequestContext context) => throw new System.NotImplementedException();

        /// <summary>
        /// Validate either the configuration in the domain or optionally the passed-in configuration.
        /// This allows testing until a valid configuration is achieved before it is saved.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="configuration">
        /// Configuration (serialized JSON) to validate instead of the configuration stored in the domain.
        /// If <see cref="null"/>, validates the configuration stored in the domain.
        /// If <see cref="string.Empty"/>, validation should pass.
        /// </param>
        /// <returns>Any validation findings or <see cref="null"/>. May return an empty <see cref="IEnumerable{ValidationFinding}"/>.</returns>
        public virtual IEnumerable<ValidationFinding> Validate(IConfigurationRequestContext context, string configuration = null) => throw new System.NotImplementedException();

        /// <summary>
        /// Also called when a domain definition is built if StatusSummary is advertised, so it must
        /// not throw then.
        /// </summary>
        public virtual DomainStatusSummary GetStatusSummary(IConfigurationRequestContext context) => throw new System.NotImplementedException();
        public virtual IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context) => throw new System.NotImplementedException();
    }
}
