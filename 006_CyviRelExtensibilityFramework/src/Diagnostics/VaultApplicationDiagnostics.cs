using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Logging;
using System;
using System.Linq;

namespace CyviRel.Extensibility.Framework.Diagnostics
{
    /// <summary>
    /// The main object that encapsulates all individual diagnostics components.
    /// </summary>
    /// <typeparam name="TLoggingConfiguration">
    /// The type of the logging configuration. Must inherit from <see cref="ILoggingConfiguration"/>.
    /// </typeparam>
    public class VaultApplicationDiagnostics<TLoggingConfiguration>
        : IVaultApplicationDiagnostics
        where TLoggingConfiguration : class, ILoggingConfiguration, new()
    {
        /// <summary>
        /// The vault application that this diagnostic components are a part of.
        /// </summary>
        public VaultApplication Application { get; }

        /// <summary>
        /// Node that represents the root node piece in the M-Files Admin interface.
        /// </summary>
        public DiagnosticsNode<TLoggingConfiguration> DiagnosticsNode { get; }

        /// <summary>
        /// The main log controller 
        /// responsible for the actual logging configuration and logging operations.
        /// </summary>
        public LogController<TLoggingConfiguration> LogController { get; }

        /// <summary>
        /// Configuration manager that is responsible for managing diagnostic component configuration
        /// and providing the domain definition for the M-Files Configuration.
        /// </summary>
        public VaultAppAdminConfigurationManager DiagnosticsConfManager { get; }

        /// <summary>
        /// Determines if this instance is accessible via user interface (through Vault Application administration items),
        /// and allows managing the application instance related settings.
        /// </summary>
        public virtual bool IsRegistedToUiNamespace =>
            !string.IsNullOrEmpty(DiagnosticsConfManager.RegistrationNamespace);

        /// <summary>
        /// Creates a new instance with the specified parameters.
        /// </summary>
        /// <param name="operationContext">
        /// Operation context. Typically provided by the M-Files application framework given either when the Vault Application is started or ExtensionMethod operation performed.
        /// </param>
        /// <param name="application">
        /// The main vault application.
        /// </param>
        /// <param name="registrationNamespace">
        /// Namespace under which the configuration foundation nodes are accessible in M-Files Admin (if HasDiagnosticsUIAccess is <c>True</c>).
        /// </param>
        /// <param name="forwarderService">
        /// Service that IConfigurationManager will use to forward extension methods. This can be a configurable service or the system application (if running in system mode).
        /// </param>
        public VaultApplicationDiagnostics(
            IOperationContext operationContext,
            VaultApplication application,
            string registrationNamespace = "",
            IService forwarderService = null)
        {
            //Fail if the Current instance of the logger has not been set up.
            if (LogManager.Current == null || LogManager.Current is NullLogger)
            {
                // Logging must be set up globally first, because the controller and the nodes
                // write through LogManager.
                throw new ApplicationException(
                    "LogManager.Current has not been set. Assign a value " +
                    $"to {nameof(LogManager)}.{nameof(LogManager.Current)} before initializing the " +
                    $"{nameof(VaultApplicationDiagnostics<TLoggingConfiguration>)}");
            }

            // The check is on the exact type, so a subclass of TLoggingConfiguration is also
            // rejected.
            if (LogManager.Current.Configuration.GetType() != typeof(TLoggingConfiguration))
            {
                throw new ApplicationException($"The logging configuration type does not match with Current");
            }

            //Get the forwarder service if not given:
            if (forwarderService == null)
            {
                // Falls back to the first application service that can take extension methods. If
                // there is none, the check below throws.
                forwarderService = application.Services.FirstOrDefault(
                        p => p is IExtensionMethodTarget);
            }

            //NOTE: for configurable services this seems to get the correct service for sure, 
            //but the application as a service extension says that it should be reserved for 
            //post-initialization scenarios where the service object isn't known.
            //
            //For now, no care is taken on this.
            if (forwarderService == null)
            {
                throw new ArgumentException("The application does not have a service that can handle extension methods.");
            }

            // Application must be set before the controller and configuration manager are built,
            // because the manager receives it and the nodes reach it through this object.
            this.Application = application;

            //Initialize the main log controller.
            LogController = new LogController<TLoggingConfiguration>(operationContext, this);

            //Create and configure the configuration manager (that manages UI domain definition):
            this.DiagnosticsConfManager = new VaultAppAdminConfigurationManager(
                this.Application, registrationNamespace, forwarderService);

            //Create the foundation node that shows up in M-Files Admin.
            //This will act as the root node in M-Files Admin tree.
            this.DiagnosticsNode = new DiagnosticsNode<TLoggingConfiguration>(this);

            //Register the required config nodes in the manager:
            DiagnosticsConfManager.AddRootNode(this.DiagnosticsNode);
        }

        /// <summary>
        /// Checks if the incoming extension method call parameters match with any of the registered configuration nodes.
        /// </summary>
        /// <param name="operationContext">
        /// Operation context. Typically provided by the M-Files application framework when extension method operation is performed.
        /// </param>
        /// <param name="instance">
        /// HTTP extension method instance path (URL with configuration node & command IDs stripped out).
        /// </param>
        /// <param name="method">
        /// HTTP verb / method (GET, POST, PUT, DELETE etc.)
        /// </param>
        /// <param name="input">
        /// Request body.
        /// </param>
        /// <returns>
        /// <c>True</c> if the request can be handled by any configuration nodes registered to the manager, <c>false</c> otherwise.
        /// </returns>
        public bool CanHandleExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            return DiagnosticsConfManager.CanHandleExtensionMethod(operationContext, instance, method, input);
        }

        /// <summary>
        /// Processes the incoming extension method request, and displatches it to the corresponding configuration node.
        /// </summary>
        /// <param name="operationContext">
        /// Operation context. Typically provided by the M-Files application framework when extension method operation is performed.
        /// </param>
        /// <param name="instance">
        /// HTTP extension method instance path (URL with configuration node & command IDs stripped out).
        /// </param>
        /// <param name="method">
        /// HTTP verb / method (GET, POST, PUT, DELETE etc.)
        /// </param>
        /// <param name="input">
        /// Request body.
        /// </param>
        /// <returns>
        /// Response to be sent back to the client.
        /// If no configuration node accept the incoming request, the response will indicate 'InvalidRequest' & 'no handlers found'. 
        /// </returns>
        public string ProcessExtensionMethod(IOperationContext operationContext, string instance, string method, string input)
        {
            return DiagnosticsConfManager.ProcessExtensionMethod(operationContext, instance, method, input);
        }

        /// <summary>
        /// Retrieves the definition of the configuration domain that nests all individual configuration nodes.
        /// </summary>
        /// <param name="operationContext">
        /// Operation context. Typically provided by the M-Files application framework when a call to the domain definition endpoint is made.
        /// </param>
        /// <returns>
        /// The domain definition that describes all configuration nodes, and any of their child components, if any.
        /// </returns>
        public virtual ConfigurationDomain GetUiDomainDefinition(IOperationContext operationContext)
        {
            // A fresh request context is built from the operation context and the application
            // context on every call.
            var context = new ConfigurableServiceConfigurationRequestContext(operationContext, this.Application.ApplicationContext);
            return DiagnosticsConfManager.CreateDomainDefinition(
                context, new DomainNodeLocation(this.DiagnosticsNode));
        }

        /// <summary>
        /// Reloads the configuration for the logging and applies it immediately to the active loggers.
        /// </summary>
        /// <param name="operationContext">
        /// Operation context. Typically provided by the M-Files application framework when the application is started.
        /// </param>
        public virtual void Reload(IOperationContext operationContext)
        {
            LogController.UpdateConfigurationFromVault(operationContext);
        }

        /// <summary>
        /// Performs the clean up for the diagnostics component.
        /// </summary>
        /// <param name="operationContext">
        /// Operation context. Typically provided by the M-Files application framework when the application is stopped.
        /// </param>
        public virtual void ShutDown(IOperationContext operationContext)
        {
            LogController.Shutdown();
        }
    }
}
