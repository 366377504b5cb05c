/*
 * Keeps one intelligence component for each enabled, valid configuration instance in
 * ComponentContainer and exposes them through IApplicationExtensionService. ReloadComponents
 * rebuilds the whole set. The create, change and remove hooks update only the affected instance
 * and then notify repository connectors of a vault structure change. Subclasses supply
 * CreateIntelligenceComponent, which turns one configuration into a component.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices.Declaration;
using SolviVio.Configuration.Domain;
using static SolviVio.Configuration.Domain.ConfigurationDomain;
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.Framework.IntelligenceServices
{
    /// <summary>
    /// Abstract super class for Multi-instance services that are Intelligence Components.
    /// As a bonus it also acts as a container for Intelligence Components.
    /// </summary>
    public abstract class MultiInstanceIntelligenceComponentService<TConfig> : MultiInstanceConfigurableService<TConfig>, IApplicationExtensionService
        where TConfig : class, IIntelligenceComponentConfiguration, new()
    {
        /// <summary>
        /// Created once per service object; every load, update and lookup method below works on
        /// this one container.
        /// </summary>
        protected virtual ApplicationExtensionContainer ComponentContainer { get;  } = new ApplicationExtensionContainer();

        /// <summary>
        /// Creates a new intelligence component with the given configuration.
        /// </summary>
        /// <param name="instanceId">The configuration instance id.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>The created intelligence component if the configuration 
        /// contains all required information, otherwise <c>null</c>.</returns>
        protected abstract ConfigurableIntelligenceComponent<TConfig> CreateIntelligenceComponent(string instanceId, TConfig configuration);

        /// <inheritdoc />
        public MultiInstanceIntelligenceComponentService(IOperationContext operationContext, VaultApplication vaultApplication)
            : base(operationContext, vaultApplication)
        {
        }

        /// <summary>
        /// Places the service's configuration under the provider domains namespace of the
        /// configuration editor.
        /// </summary>
        protected override string ConfigurationEditorNamespace
        {
            get
            {
                return ConfigurationDomain.DefaultNamespaces.ProviderDomains;
            }
        }

        /// <summary>
        /// Reload all components based on the current configuration.
        /// </summary>
        /// <param name="operationContext">The operation context.</param>
        public virtual void ReloadComponents(IOperationContext operationContext)
        {
            // Every existing component is decommissioned first, so instances that were removed or
            // disabled since the last load do not survive a reload.
            this.ComponentContainer.DecommissionAllExtensions();

            // Create an instance for each configuration
            foreach (var instanceId in this.GetConfigurationInstanceIds(operationContext, true))
            {
                // The outer catch logs a failure in loading or validating one instance, and the
                // loop then moves on to the next instance.
                try
                {
                    bool hasConfigurationErrors = false;
                    // An instance with validation errors or a disabled configuration is skipped.
                    // Because of the decommission above, such an instance ends up with no
                    // component.
                    var configuration = this.LoadAndValidateConfiguration(operationContext, instanceId, out hasConfigurationErrors);

                    // Skip configuration errors and components that aren't enabled.
                    if (hasConfigurationErrors || !configuration.Enabled)
                        continue;

                    // Create the component.
                    ConfigurableIntelligenceComponent<TConfig> component = null;
                    // Construction failures are logged separately here and leave component null,
                    // so the instance is simply not added.
                    try
                    {
                        component = this.CreateIntelligenceComponent(instanceId, configuration);
                    }
                    catch (Exception e)
                    {
                        this.ApplicationContext.ServerAccess.Log.WriteToEventLog(this.Name, e);
                    }

                    // A null result means the configuration lacked required information, so
                    // nothing is placed in the container for this instance.
                    if (null != component)
                    {
                        // Add the instance context to our collection.
                        this.ComponentContainer.UpdateExtension(component);
                    }
                }
                catch (Exception e)
                {
                    this.ApplicationContext.ServerAccess.Log.WriteToEventLog(this.Name, e);
                }
            }
        }

        /// <summary>
        /// Removes all components without creating new ones; ReloadComponents can rebuild them
        /// later.
        /// </summary>
        public virtual void UnloadComponents(IOperationContext operationContext)
        {
            this.ComponentContainer.DecommissionAllExtensions();
        }

        /// <summary>
        /// Handles a single instance. When enabled, a new component is created and replaces the old
        /// one through UpdateExtension; when disabled, the component is removed by instance ID.
        /// There is no validation check or try/catch here, so exceptions from
        /// CreateIntelligenceComponent reach the caller.
        /// </summary>
        protected virtual void UpdateComponent(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            if (configuration.Enabled)
            {
                var component = this.CreateIntelligenceComponent(instanceId, configuration);
                this.ComponentContainer.UpdateExtension(component);
            }
            else
            {
                this.ComponentContainer.DecommissionExtension(instanceId);
            }
        }

        /// <summary>
        /// The component is updated before the base handler runs, and the vault structure change
        /// notification is sent last.
        /// </summary>
        protected override void OnConfigurationCreate(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            this.UpdateComponent(operationContext, instanceId, configuration);
            base.OnConfigurationCreate(operationContext, instanceId, configuration);
            this.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// Same order as creation: update the component, then run the base handler, then notify.
        /// </summary>
        protected override void OnConfigurationChange(IOperationContext operationContext, string instanceId, TConfig configuration)
        {
            this.UpdateComponent(operationContext, instanceId, configuration);
            base.OnConfigurationChange(operationContext, instanceId, configuration);
            this.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// The component is removed by instance ID before the base handler runs, and the
        /// notification is sent after both.
        /// </summary>
        protected override void OnConfigurationRemove(IOperationContext operationContext, string instanceId)
        {
            this.ComponentContainer.DecommissionExtension(instanceId);
            base.OnConfigurationRemove(operationContext, instanceId);
            this.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// Answers from the container, so only components currently loaded are listed.
        /// </summary>
        public virtual IEnumerable<ExtensionInfo> GetExtensionInfos(string extensionType)
        {
            return this.ComponentContainer.GetExtensionInfos(extensionType);
        }

        /// <summary>
        /// Lookup is delegated to the container; the result reflects whatever the most recent
        /// reload or update left in it.
        /// </summary>
        public virtual ApplicationExtension GetExtension(string extensionType, string instanceId, object configuration)
        {
            return this.ComponentContainer.GetExtension(extensionType, instanceId, configuration);
        }
    }
}
