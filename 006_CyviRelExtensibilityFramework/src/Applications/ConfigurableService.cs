using System;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Terminologies;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.JsonEditor;
using SolviVio.Configuration.JsonAdaptor;
using CyviRel.Extensibility.GroundLink;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyviRel.Extensibility.Framework.Applications
{
    /// <summary>
    /// Base class that helps manage the bindings of a standard VAF application service with a configurable settings.
    /// </summary>
    public abstract partial class ConfigurableService<TConfig>
        : MarshalByRefObject, IService, IExtensionMethodTarget, IConfigurationsEditorTarget, IServiceCustomCommands
    where TConfig : class, new()
    {
        /// <summary>
        /// The application context is held through a remote reference wrapper because the service
        /// derives from MarshalByRefObject and may be called across application domain boundaries.
        /// </summary>
        private readonly Common.RemoteRef<IApplicationContext> applicationContextRemoteRef;

        /// <summary>
        /// Creates the service for the given vault application.
        /// </summary>
        /// <param name="operationContext">Context in which the service is created.</param>
        /// <param name="vaultApplication">The vault application that this service belongs to.</param>
        public ConfigurableService(IOperationContext operationContext, VaultApplication vaultApplication)
        {
            // A service cannot exist without its vault application; every shortcut property below
            // dereferences it.
            if (vaultApplication == null)
            {
                throw new ArgumentNullException();
            }

            VaultApplication = vaultApplication;
            // Wrapped once at construction so the reference stays tied to the context that was
            // current when the service was created.
            applicationContextRemoteRef = Common.RemoteRef.Wrap<IApplicationContext>(vaultApplication.ApplicationContext);
        }

        /// <summary>
        /// The service's human readable name
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// The service's network wide unique ID
        /// Use GUID.NewGuid().ToString() and place into attribute decorator or constructor
        /// </summary>
        public abstract Guid Guid { get; }

        /// <summary>
        /// Namespace under which the diagnostics domain is attached as a child when diagnostics are
        /// shown.
        /// </summary>
        protected abstract string ConfigurationEditorNamespace { get; }

        /// <summary>
        /// Called by the host to add this service to the admin configuration editor;
        /// implementations typically call RegisterServiceConfigurationDomain with their
        /// capabilities.
        /// </summary>
        public abstract void RegisterToConfigurationsEditor(IOperationContext operationContext);

        /// <summary>
        /// Counterpart of registration; must remove the same domain ID that registration created.
        /// </summary>
        public abstract void UnregisterFromConfigurationsEditor(IOperationContext operationContext);

        #region VaultApplication
        /// <summary>
        /// The actual MFWSA VaultApplication
        /// </summary>
        public VaultApplication VaultApplication { get; protected set; }
        #endregion

        #region Application shortcuts
        /// <summary>
        /// The Vault Application that this service belongs to.
        /// </summary>
        public IApplicationContext ApplicationContext { get => VaultApplication.ApplicationContext; }

        /// <summary>
        /// The configuration manager of the Vault Application that this service belongs to.
        /// </summary>
        public IConfigurationManager ConfigurationManager { get => VaultApplication.ConfigurationManager; }
        #endregion Application shortcuts

        #region Configurable service override functions
        /// <summary>
        /// Display name of the extension method that opens application diagnostics
        /// </summary>
        public virtual string ShowApplicationdiagnosticsLabel { get => "Show Application Diagnostics"; }
        #endregion Configurable service override functions
    }
}
