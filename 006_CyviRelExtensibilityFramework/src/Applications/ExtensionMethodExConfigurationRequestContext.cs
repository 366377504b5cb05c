using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using static SolviVio.Configuration.AccountHelper;
using SolviVio.Configuration.AdminConfigurations;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Represents a request for configuration data where the base service is an extension method collection.
    /// </summary>
    public class ExtensionMethodExConfigurationRequestContext : ConfigurableServiceConfigurationRequestContext
    {
        /// <summary>
        /// The inputs to the extension method.
        /// </summary>
        public Dictionary< string, object > ExtensionMethodInputs { get; }

        /// <summary>
        /// Constrcuts a config request context.
        /// </summary>
        /// <param name="operationContext"></param>
        /// <param name="applicationContext"></param>
        /// <param name="extensionMethodInputs">The extension method inputs.</param>
        public ExtensionMethodExConfigurationRequestContext( IOperationContext operationContext, IApplicationContext applicationContext, Dictionary<string, object> extensionMethodInputs )
            : base( operationContext, applicationContext )
        {
            // The inputs dictionary is kept by reference, so later changes by the caller are
            // visible here.
            this.ExtensionMethodInputs = extensionMethodInputs;
        }

    }
}
