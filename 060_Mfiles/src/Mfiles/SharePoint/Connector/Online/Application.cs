using System.Net;
using System.Linq;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.ExternalRepositories;
using CyviRel.Extensibility.Framework.Applications;
using System.Collections.Generic;
using SolviVio.Configuration;
using CyviRel.Logging;
using CyviRel.Extensibility.Framework;

namespace Mfiles.SharePoint.Connector.Online
{
    /// <summary>
    /// Application created from Vault Application Framework SDK.
    /// </summary>
    public class Application : LicensedVaultApplication<LicenseContentBase>
    {
        /// <summary>
        /// Holds service list
        /// </summary>
        private readonly List<IService> _supportedServices = new List<IService>();

        /// <summary>
        /// Supported services.
        /// </summary>
        public override IEnumerable<IService> Services => _supportedServices;

        /// <summary>
        /// Initializes application.
        /// </summary>
        /// <param name="operationContext">Current operation context.</param>
        /// <param name="applicationContext">Current application context.</param>
        public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            base.Initialize(operationContext, applicationContext);
            // Logging must be set up before the first MfLog call below.
            MfLogManager.InitializeLoggingForApplication(applicationContext);
            MfLog.Info($"Initializing application {applicationContext.Name}");

            // This is a process-wide setting. It lets up to 500 concurrent connections go to each
            // host, where the framework default would otherwise queue parallel repository
            // requests.
            System.Net.ServicePointManager.DefaultConnectionLimit = 500;
            // This is assigned, not OR-ed, so TLS 1.2 becomes the only protocol allowed for every
            // outgoing connection in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Get global rate limit settings from NVS and save them in the rate limiter storage.
            Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.RateLimiterGlobalStorage.ReadRateLimitSettingsFromNVS(((MFilesAPI.IVault)applicationContext.PermanentVault).NamedValueStorageOperations);
        }

        /// <summary>
        /// Called when current application context always when VAF is disposed (effectively on Dispose() call).
        /// </summary>
        /// <param name="operationContext">Current operation context</param>
        /// <param name="applicationContext">Current application context</param>
        public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // Each connection factory is stopped before the base class tears down the application.
            // Entries that are not a RepositoryConnectionFactory are skipped.
            foreach (var service in Services)
            {
                (service as RepositoryConnectionFactory)?.StopService();
            }
            base.Uninitialize(operationContext, applicationContext);
        }

        /// <summary>
        /// Reinitializes this vault application.
        /// </summary>
        /// <param name="operationContext">Current operation context.</param>
        /// <param name="applicationContext">Current application context.</param>
        public override void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            base.Reinitialize(operationContext, applicationContext);
            MfLog.Info($"Reinitializing application {applicationContext.Name}");

            // Only the first service is used. CreateServices adds exactly one
            // RepositoryConnectionFactory, so this is that factory, or null if services were never
            // created.
            var repositoryConnectionFactory = Services.FirstOrDefault();

            // Re-initializes configuration status
            if (repositoryConnectionFactory != null)
            {
                var configurations = this.ConfigurationManager.GetAvailableConfigurations(operationContext, repositoryConnectionFactory);
                foreach (var configuration in configurations)
                {
                    var sessionConfiguration = this.ConfigurationManager.LoadConfiguration<RepositoryConnectorConfiguration<Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration.Configuration>>(operationContext, repositoryConnectionFactory, configuration);

                    // Per-connection logging is dropped for every available configuration, so each
                    // connection starts again from the reloaded settings. This runs only when a
                    // service exists.
                    MfLogManager.UninitializeLoggingForConnection(sessionConfiguration.Declaration.DisplayName);
                }
            }

            // Re-initializes global rate limit settings from NVS and save them in the rate limiter storage.
            Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.RateLimiterGlobalStorage.ReadRateLimitSettingsFromNVS(((MFilesAPI.IVault)applicationContext.PermanentVault).NamedValueStorageOperations);
        }

        /// <summary>
        /// Creates the services that Services exposes and registers them for configuration.
        /// </summary>
        protected override void CreateServices(IOperationContext operationContext)
        {          
            // The factory receives this application, and it is registered with the configurations
            // editor right after creation. The cast in the loop holds only while the list contains
            // nothing but RepositoryConnectionFactory instances.
            _supportedServices.Add(new RepositoryConnectionFactory(operationContext, this));
            foreach (var service in _supportedServices)
            {          
                ((RepositoryConnectionFactory)service).RegisterToConfigurationsEditor(operationContext);
            }
        }
    }
}
