/*
 * Hosts the classifier connector as a licensed vault application, owning two services and the
 * logging setup for their lifetime. CreateServices records the server and app versions in static
 * fields, disposes any earlier services, then creates an IntelligenceService and a
 * ClassifierMultiIndexerService and lists them in that order. Initialize sets up feature flags and
 * logging, runs the base initialization, then starts the indexer and waits for it. PrepareToStop
 * lets the indexer prepare to stop and disposes the intelligence service, while Uninitialize
 * disposes all services before shutting logging down last. CurrentLoggingConfig pushes a changed
 * logging configuration to the log manager.
 */
using System;
using System.Collections.Generic;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework;
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.Framework.Utilities;
using CyviRel.ExternalConnectors.SmartClassifier.Helpers;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer;
using CyviRel.ExternalConnectors.SmartClassifier.Interactive;
using CyviRel.ExternalConnectors.SmartClassifier.Logging;
using SolviVio.Common;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using SolviVio.Configuration.Logging.NLog;
using MFilesAPI;

namespace CyviRel.ExternalConnectors.SmartClassifier
{
    /// <summary>
    /// External connector application for classifier server.
    /// </summary>
    public class Application : LicensedVaultApplication<LicenseContentBase>
    {
        #region Members

        /// <summary>
        /// Null until Initialize creates it, which is why the lifecycle methods log through the
        /// null-conditional operator.
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// Set by Initialize and by the CurrentLoggingConfig setter; holds the configuration last
        /// handed to LogManager.
        /// </summary>
        private ClassifierApplicationLoggingConfiguration currentLoggingConfig;

        internal static readonly string clientId = "<client-id>";
        internal static readonly string clientSecret = "<client-secret>";
        internal static readonly string serverId = "CLASSIFIER";
        #endregion

        #region Methods

        internal static string ServerVersion { get; private set; } = "0.0.0.0";
        internal static string VaultAppVersion { get; private set; } = "0.0.0.0";

        /// <summary>
        /// Set only by the parameterless constructor; the test constructor leaves it at the enum's
        /// default value.
        /// </summary>
        internal DotNetFrameworkDetection.DotNetVersion InstalledDotNetFrameworkVersion { get; private set; }
        internal static DotNetFrameworkDetection.DotNetVersion MinimumRequiredDotNetFrameworkVersion { get; } =
            DotNetFrameworkDetection.DotNetVersion.Win81UpdateOrWin10Original;

        internal ClassifierMultiIndexerService ClassifierMultiIndexerService { get; set; }

        internal IntelligenceService IntelligenceService { get; set; }

        /// <summary>
        /// Backing list for Services; CreateServices fills it and ResetServices empties it, so
        /// Services holds only what the most recent CreateServices call built.
        /// </summary>
        private readonly List<IService> services
            = new List<IService>();

        public override IEnumerable<IService> Services
            => this.services;

        public FlaggedFeatures FlaggedFeatures { get; private set; }

        /// <summary>
        /// Parameterless constructor for this required specially-built
        /// application
        /// </summary>
        public Application()
        {
            // Detects the newest .NET Framework installed on the machine at construction time.
            this.InstalledDotNetFrameworkVersion = DotNetFrameworkDetection.GetLatestInstalledDotNetVersion();
        }

        /// <summary>
        /// Constructor that takes an application context for test harness fixture
        /// </summary>
        /// <param name="applicationContext">The application context for the fixture</param>
        internal Application(IApplicationContext applicationContext)
		{
            // Skips the framework detection and uses the supplied context directly.
            this.ApplicationContext = applicationContext;
		}

        /// <summary>
        /// Creates services offered by the application.
        /// </summary>
        /// <param name="operationContext">Operation context that can be used within this method.</param>
        protected override void CreateServices(IOperationContext operationContext)
        {
            // The server's Display version text and the application definition version are stored
            // before any service is built.
            var serverVersion = operationContext.TransactionVault.GetServerVersionOfVault();
            ServerVersion = serverVersion.Display;
            VaultAppVersion = ApplicationDefinition.Version.ToString();

            // Disposes and drops services from any earlier call, so calling CreateServices again
            // replaces the two services instead of adding a second pair.
            this.ResetServices();

            this.IntelligenceService = new IntelligenceService(operationContext, this);
            this.services.Add(this.IntelligenceService);

            // Added after the intelligence service, so loops over Services meet the intelligence
            // service first.
            this.ClassifierMultiIndexerService = new ClassifierMultiIndexerService(operationContext, this);
            this.services.Add(this.ClassifierMultiIndexerService);
        }

        internal void ClearInteractiveServiceCache()
        {
            IServerAccess serverAccess = this.ApplicationContext.ServerAccess;
            // When the host has no metadata result cache there is nothing to invalidate, so the
            // method returns without looking at the services.
            if (!serverAccess.Capabilities.IntelligenceServices.HostSupportsMetadataResultCache)
            {
                return;
            }

            foreach (IService service in this.Services)
            {
                if (service is IntelligenceService intelligenceService)
                {
                    // Invalidates the cache once per configured instance name, e.g. two configured
                    // instances lead to two invalidation calls.
                    foreach (string configuredInstance in intelligenceService.GetConfiguredInstances())
                    {
                        serverAccess.IntelligenceServices.InvalidateMetadataCacheForProvider(configuredInstance);
                    }
                }
            }
        }

        public override void PrepareToStop(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            logger?.Info($"{ApplicationDefinition.Name} application preparing to stop.");
            // Base preparation runs before the services are told to stop.
            base.PrepareToStop(operationContext, applicationContext);

            if (this.Services != null)
            {
                // Only the two known service types get stop handling: the indexer is asked to
                // prepare to stop, while the intelligence service is disposed outright.
                foreach (IService s in this.Services)
                {
                    if (s is ClassifierMultiIndexerService classIndexer)
                    {
                        classIndexer.PrepareToStop(operationContext, applicationContext);
                    }

                    if (s is IntelligenceService intelligenceService)
                    {
                        intelligenceService.Dispose();
                    }
                }
            }
        }

        public override void Initialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            // Logging is configured first, ahead of base.Initialize and of the logger creation
            // below.
            FlaggedFeatures = new FlaggedFeatures(applicationContext.PermanentVault);
            LogManager.Current = new NLogLogManager();
            currentLoggingConfig = new ClassifierApplicationLoggingConfiguration();
            LogManager.Initialize(applicationContext.PermanentVault, currentLoggingConfig);
            base.Initialize(operationContext, applicationContext);
            // The logger is tagged with the intelligence service's ProviderId.
            logger = InstanceLoggerFactory.CreateLogger<Application>(IntelligenceService.ProviderId);
            // Blocks until the indexer has started; ClassifierMultiIndexerService is assigned in
            // CreateServices, and if it is still null here this line throws.
            ClassifierMultiIndexerService.StartAsync(operationContext).GetAwaiter().GetResult();
        }

        public override void Reinitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            base.Reinitialize(operationContext, ApplicationContext);

            // After base reinitialization, the intelligence service reloads its logging
            // configuration.
            IntelligenceService.RefreshLoggingConfig();
        }

        public override void Uninitialize(IOperationContext operationContext, IApplicationContext applicationContext)
        {
            logger?.Info($"{ApplicationDefinition.Name} application uninitializing.");
            base.Uninitialize(operationContext, applicationContext);
            // Services are disposed and cleared while logging is still running.
            ResetServices();
            logger?.Info($"Logging stopping");
            // Shutdown comes last, after the final log message above.
            LogManager.Shutdown();
        }

        /// <summary>
        /// Tracks the currently applied logging configuration, in case we need to restore it later.
        /// </summary>
        public ClassifierApplicationLoggingConfiguration CurrentLoggingConfig
        {
            get => currentLoggingConfig;
            set
            {
                // Compares with !=, so assigning the configuration already held does not push it
                // to LogManager again.
                if (currentLoggingConfig != value )
                {
                    currentLoggingConfig = value;
                    LogManager.UpdateConfiguration(currentLoggingConfig);
                }
            }
        }

        /// <summary>
        /// Only services implementing IDisposable are disposed, but every entry is removed from the
        /// list.
        /// </summary>
        private void ResetServices()
        {
            foreach (IService service in services)
            {
                if (service is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            services.Clear();
        }

        #endregion
    }
}
