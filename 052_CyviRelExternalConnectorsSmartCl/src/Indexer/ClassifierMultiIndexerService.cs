/*
 * Keeps one training component per stored configuration instance and exposes their object
 * indexers, dashboards and commands through a single multi-instance configurable service. Startup
 * loads every stored configuration, adds a component for each, and syncs its indexer only when
 * validation returns nothing but Info findings. The create, change and remove callbacks later keep
 * the Components set in step with the stored configurations. Most reads and all edits of
 * Components run inside a one-slot semaphore, and each such block releases it only if it entered
 * and the service is not yet disposed. PrepareToStop takes that slot for good, disposes the
 * semaphore and stops every component that has an indexer.
 */
using CyviRel.Extensibility.Framework.Applications;
using CyviRel.Extensibility.IntelligenceServices.Exceptions;
using CyviRel.ExternalConnectors.SmartClassifier.Analytics;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard;
using CyviRel.SmartClassifier.Analytics;
using SolviVio.Configuration;
using SolviVio.Configuration.Domain;
using SolviVio.Configuration.Domain.ClientDirective;
using SolviVio.Configuration.Interfaces.Domain;
using SolviVio.Configuration.Logging.NLog;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{

    /// <summary>
    /// One service instance manages many configuration instances, each backed by a
    /// TrainingComponent whose InstanceId is the configuration instance id.
    /// </summary>
    public class ClassifierMultiIndexerService : MultiInstanceConfigurableService<ClassifierMultiIndexerConfiguration>, CyviRel.Extensibility.ObjectIndexer.IObjectIndexerService, CyviRel.Extensibility.Applications.IService
    {
        /// <summary>
        /// Display name given to the hidden class trainer that FindOrCreateClassTrainerAsync builds
        /// when no component has IsClassTrainer set.
        /// </summary>
        public static readonly string DefaultDisplayName = "ClassClassifier";
        /// <summary>
        /// Command id that ExecuteCustomExtensionMethod routes to RefreshDashboardAndCommandsImpl;
        /// GetServiceSubDomainCommands also advertises it for every instance.
        /// </summary>
        public readonly static string RefreshDashboardAndCommandsId = "RefreshDashboardAndCommands";
        /// <summary>
        /// Set only by PrepareToStop. Once true, the locked blocks return early or return empty
        /// results, and their finally blocks stop calling Release on the disposed semaphore.
        /// </summary>
        private bool disposed = false;

        private readonly SolviVio.Configuration.Logging.ILogger logger;

        /// <summary>
        /// The "N" string form of this Guid keys both the instance logger and the analytics
        /// service.
        /// </summary>
        public override Guid Guid { get; } = new Guid("09481DAF-D997-4404-992F-77A958A6F348");

        public override string Name { get; } = "M-Files Smart Classifier Background Tasks";

        /// <summary>
        /// Direct cast, so a vault application of any other type throws InvalidCastException on
        /// first use.
        /// </summary>
        private Application ClassifierApplication => (Application)base.VaultApplication;

        protected override string ConfigurationEditorNamespace => ConfigurationDomain.DefaultNamespaces.ProviderDomains;

        /// <summary>
        /// Gives the platform the indexers of components that have one; after disposal it returns
        /// an empty collection rather than throwing.
        /// </summary>
        public CyviRel.Extensibility.ObjectIndexer.ObjectIndexerCollection ObjectIndexers
        {
            get
            {
                if (disposed)
                    return new CyviRel.Extensibility.ObjectIndexer.ObjectIndexerCollection(); // return an empty list if we have been disposed of

                // Records whether Wait succeeded, so the finally block releases only a slot this
                // call actually holds.
                bool enteredSemaphore = false;
                try
                {
                    // Throws ObjectDisposedException if PrepareToStop has already disposed the
                    // semaphore; the catch below turns that into an empty result.
                    componentsAccessSemaphore.Wait();
                    enteredSemaphore = true;
                    // Components without an indexer, such as those never synced because validation
                    // failed, are filtered out.
                    return new CyviRel.Extensibility.ObjectIndexer.ObjectIndexerCollection(
                        Components.Where(tc => tc.Indexer != null).Select<TrainingComponent, CyviRel.Extensibility.ObjectIndexer.IObjectIndexer>(tc => tc.Indexer)
                    );
                } catch (ObjectDisposedException)
                {
                    return new CyviRel.Extensibility.ObjectIndexer.ObjectIndexerCollection(); // return an empty list if we have been disposed of
                } finally
                {
                    // Release is skipped after disposal because PrepareToStop has already disposed
                    // the semaphore.
                    if (enteredSemaphore && !disposed)
                        componentsAccessSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Lookups by instance id scan with FirstOrDefault, so when two components share an id the
        /// first one enumerated wins.
        /// </summary>
        public HashSet<TrainingComponent> Components { get; } = new HashSet<TrainingComponent>();

        /// <summary>
        /// Capacity one makes it a mutual-exclusion lock. It is not readonly because PrepareToStop
        /// disposes it and sets it to null.
        /// </summary>
        private SemaphoreSlim componentsAccessSemaphore = new SemaphoreSlim(1, 1);

        private readonly AnalyticsService analyticsService;

        /// <summary>
        /// Neither the logger nor the analytics service needs any configuration instance, so both
        /// are built before any component exists.
        /// </summary>
        public ClassifierMultiIndexerService(
            CyviRel.Extensibility.Applications.IOperationContext operationContext,
            Application vaultApplication)
            : base(operationContext, vaultApplication)
        {  
            // Initialize the instance logger.
            this.logger = CyviRel.AIVaultAppFramework.Logging.InstanceLoggerFactory.CreateLogger<ClassifierMultiIndexerService>(this.Guid.ToString("N"));
            // Every analytics event sent by this service, for shown and hidden instances alike,
            // goes through this one service.
            this.analyticsService = new AnalyticsService(Guid.ToString("N"), vaultApplication.ApplicationContext);
        }

        /// <summary>
        /// Configurations are processed one after another, and each component is created and synced
        /// before the next one is loaded.
        /// </summary>
        public async Task StartAsync(CyviRel.Extensibility.Applications.IOperationContext operationContext)
        {
            var instanceIds = this.ConfigurationManager.GetAvailableConfigurations(operationContext, this);
            foreach (var instanceId in instanceIds)
            {
                var config = this.ConfigurationManager
                                .LoadConfiguration<ClassifierMultiIndexerConfiguration>(operationContext, this, instanceId);
                await CreateComponentAsync(operationContext, instanceId, config);
            }
        }

        /// <summary>
        /// The component is always added. Its indexer is synced only when syncIndexer is true and
        /// every finding is Info. For example, a single Warning finding leaves the component
        /// registered but without a synced indexer.
        /// </summary>
        private async Task CreateComponentAsync(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instanceId,
            ClassifierMultiIndexerConfiguration config, bool syncIndexer = true)
        {
            CreateConfiguration(instanceId, config);

            // All returns true on an empty sequence, so a configuration with no findings at all is
            // synced.
            if (ValidateConfiguration(operationContext, instanceId, config).All(p => p.Type == ValidationFindingType.Info)
                && syncIndexer)
                // Only activate indexers for valid configurations.
                await SyncIndexerAsync(instanceId, config);
        }

        /// <summary>
        /// Builds the template for a new instance. When nothing exists yet it presets the display
        /// name; otherwise it reuses an existing component's credentials so the user need not enter
        /// them again.
        /// </summary>
        public override string GetDefaultConfigurationString(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instance)
        {
            var defaultConfig = JObject.Parse(ClassifierMultiIndexerConfiguration.GetDefaultConfiguration());
            if (!Components.Any())
            {
                defaultConfig["displayName"] = CyviRel.ServerBackends.ClassifierClient.ClassifierClient.DefaultProperty;
            }
            else
            {
                // HashSet enumeration order is not defined, so with several components any one of
                // them may provide the apiKey and endpoint.
                var firstTrainingComponent = Components.First();
                defaultConfig["apiKey"] = firstTrainingComponent.Configuration.ApiKey;
                defaultConfig["endpoint"] = firstTrainingComponent.Configuration.Endpoint;
            }

            return defaultConfig.ToString();
        }

        /// <summary>
        /// Adds the CommandRefresh flag with a bitwise OR and keeps every capability the base class
        /// reports.
        /// </summary>
        public override ConfigurationDomain.Capabilities GetServiceSubDomainCapabilities()
        {
            return base.GetServiceSubDomainCapabilities() | ConfigurationDomain.Capabilities.CommandRefresh;
        }

        /// <summary>
        /// An empty or null instance id asks for the summary across all instances; any other id
        /// asks for that instance's own dashboard.
        /// </summary>
        public override string GetDashboardContent(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instanceId)
        {
            if (disposed)
                return base.GetDashboardContent(operationContext, instanceId);

            // Check if we are asking for the summary
            if (string.IsNullOrEmpty(instanceId))
                return GetSummaryDashboard(operationContext);

            return GetInstanceDashboard(operationContext, instanceId);
        }

        /// <summary>
        /// Reads the instance ids from stored configuration rather than from Components, so an
        /// instance with no live component can still show up.
        /// </summary>
        private string GetSummaryDashboard(CyviRel.Extensibility.Applications.IOperationContext operationContext)
        {
            // Find all availables instances
            var instanceIds = ConfigurationManager.GetAvailableConfigurations(operationContext, this);
            // Instances whose component cannot be found or created are left out of this map and so
            // of the summary.
            var instanceInfo = new Dictionary<ConfiguredInstanceData<ClassifierMultiIndexerConfiguration>, IDashboardDataProvider>();
            foreach (var instance in instanceIds)
            {
                var instanceData = GetConfiguredInstanceData(
                    operationContext, instance);
                if (TryGetOrCreateTrainingComponent(instance, instanceData, out var trainingComponent))
                    instanceInfo.Add(instanceData, trainingComponent);
            }

            // Produce a summary dashboard for the instances in the configured order.
            return ClassifierIndexerDashboardGenerator.CreateSummaryDashboard(ClassifierApplication, operationContext, instanceInfo, ApplicationContext.Guid, Guid).ToString();
        }

        /// <summary>
        /// Unknown ids, and instances whose component cannot be obtained, fall back to the base
        /// dashboard.
        /// </summary>
        private string GetInstanceDashboard(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instanceId)
        {
            var exists = ConfigurationManager.GetAvailableConfigurations(operationContext, this).Contains(instanceId);
            if (!exists)
                return base.GetDashboardContent(operationContext, instanceId);

            var instance = GetConfiguredInstanceData(
                operationContext,
                instanceId
            );

            // Normally when we're asked to show a dashboard for an instance that's not created yet, that means
            // nobody's subscribed to the manager data either. But if that's not the case...
            if(TryGetOrCreateTrainingComponent(instanceId, instance, out var trainingComponent))
                return ClassifierIndexerDashboardGenerator.CreateInstanceDashboard(
                    ClassifierApplication,
                    trainingComponent,
                    ApplicationContext,
                    operationContext,
                    instance
                ).ToString();

            return base.GetDashboardContent(operationContext, instanceId);
        }

        /// <summary>
        /// Returns false after disposal, for missing instance data or configuration, or when the
        /// semaphore turns out to be disposed. A component created here is added to Components and
        /// sends an InstanceCreated analytics event, the same as one made by a configuration
        /// create.
        /// </summary>
        private bool TryGetOrCreateTrainingComponent(string instanceId, ConfiguredInstanceData<ClassifierMultiIndexerConfiguration> instanceData, out TrainingComponent trainingComponent)
        {
            trainingComponent = null;

            if (disposed)
                return false;

            if (instanceData?.Configuration == null)
                return false;

            bool enteredSemaphore = false;
            try
            {
                componentsAccessSemaphore.Wait();
                enteredSemaphore = true;
                
                // Find the training component that's responsible for this instance
                trainingComponent = Components.FirstOrDefault(x => x.InstanceId.Equals(instanceId));

                // If we did not find a training component then one got deleted, but we might still be asked for its dashboard so we'll create
                // a new training component to interact with its storage for the dashboard fields.
                if (trainingComponent == null)
                    trainingComponent = AddTrainingComponent(instanceId, instanceData.Configuration);
            } 
            catch (ObjectDisposedException)
            {
                // The out value may already hold a component found before the exception, but the
                // false return tells callers not to use it.
                return false; // return an empty list if we have been disposed of
            } finally
            {
                if (enteredSemaphore && !disposed)
                    componentsAccessSemaphore.Release();
            }

            return trainingComponent != null;
        }

        /// <summary>
        /// Combines a display-name lock, the base validation and the component's own validation,
        /// and then feeds all findings back into the component's status.
        /// </summary>
        public override IEnumerable<ValidationFinding> RunCustomValidation(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instance, ClassifierMultiIndexerConfiguration newConfiguration)
        {
            var findings = new List<ValidationFinding>();

            // Lower-cased so the comparison below ignores case.
            var initialDataAvailable = GetDisplayName(operationContext, instance, true).ToLowerInvariant();

            // The name check is skipped when the stored name is empty or is the "<New
            // Configuration>" placeholder. Otherwise any change other than letter case is an
            // Error: stored "Invoices" against new "INVOICES" passes, but against "Invoice" it
            // fails.
            if (!string.IsNullOrEmpty(initialDataAvailable) && !initialDataAvailable.Equals("<New Configuration>".ToLowerInvariant()) && !initialDataAvailable.Equals(newConfiguration.DisplayName.ToLowerInvariant()))
                findings.Add(new ValidationFinding(ValidationFindingType.Error, "Declaration", "Display Name", "Configuration", $"Display name cannot be changed.", null));

            findings.AddRange(base.RunCustomValidation(operationContext, instance, newConfiguration));

            var trainingComponent = Components.FirstOrDefault(x => x.InstanceId.Equals(instance));
            if (trainingComponent != null)
            {
                findings.AddRange(trainingComponent.RunCustomValidation(operationContext, instance, newConfiguration));
                // The status sees all collected findings, including the display-name and base
                // ones, not just the component's own.
                trainingComponent.UpdateStatus(newConfiguration, findings);
            }
            return findings;
        }

        /// <summary>
        /// Each instance gets Train Now and Refresh commands, plus one details command for each
        /// class status line that asks for a details link.
        /// </summary>
        public override List<IConfigurationDomainCommand> GetServiceSubDomainCommands(string instance)
        {
            var commands = base.GetServiceSubDomainCommands(instance);

            var trainNowSource = new ExtendedVaultExtensionMethodSource()
            {
                Read = this.GetExtendedVaultExtensionMethodCall(instance, TrainingComponent.TrainNowCommandId)
            };
            commands.Add(new ConfigurationDomainCommand()
            {
                ID = TrainingComponent.TrainNowCommandId,
                ExtensionMethod = new MethodSourceDefinition(trainNowSource),
                ConfirmMessage = "You are about to train a new classification model. Select OK to continue.",
            });

            var refreshSource = new ExtendedVaultExtensionMethodSource()
            {
                Read = this.GetExtendedVaultExtensionMethodCall(instance, RefreshDashboardAndCommandsId)
            };
            commands.Add(new ConfigurationDomainCommand()
            {
                ID = RefreshDashboardAndCommandsId,
                ExtensionMethod = new MethodSourceDefinition(refreshSource)
            });

            var trainingComponent = Components.FirstOrDefault(x => x.InstanceId.Equals(instance));
            // Per-class commands appear only once a model status with a class list exists for this
            // instance.
            if (trainingComponent?.DashboardData?.ModelStatus?.Classes != null)
            {
                // Add commands or links for each status line we have, such as showing detailed information on any problems or actions.
                foreach (var linkableLineStatus in trainingComponent.DashboardData.ModelStatus.Classes.Select(c => new DashboardClassStatus(c.ClassLabel, c.FMeasure, !trainingComponent.DashboardData.CurrentTrainStart.HasValue, c.IsJunk)).Where(s => s.ShouldCreateDetailsLink))
                {
                    var detailsSource = new ExtendedVaultExtensionMethodSource()
                    {
                        Read = this.GetExtendedVaultExtensionMethodCall(instance, TrainingComponent.ShowDetailsCommandId + "-" + linkableLineStatus.Label)
                    };
                    // The id joins the details prefix and the class label with a hyphen;
                    // ShowStatusDetailsImpl later splits at the first hyphen to get the label
                    // back.
                    commands.Add(new ConfigurationDomainCommand()
                    {
                        ID = TrainingComponent.ShowDetailsCommandId + "-" + linkableLineStatus.Label,
                        ExtensionMethod = new MethodSourceDefinition(detailsSource)
                    });
                }
            }

            return commands;
        }

        /// <summary>
        /// Checked in order: exact match on Train Now, then a prefix match for details ids, then
        /// exact match on Refresh, and the base class handles everything else.
        /// </summary>
        public override string ExecuteCustomExtensionMethod(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instance, string method, Dictionary<string, object> inputs)
        {
            if (method == TrainingComponent.TrainNowCommandId)
            {
                var trainingComponent = Components.FirstOrDefault(x => x.InstanceId.Equals(instance));
                if (trainingComponent != null)
                {
                    // The RefreshDashboard directive makes the client reload this instance's
                    // dashboard after training has been requested.
                    trainingComponent.RequestTraining(operationContext);
                    var result = new SolviVio.Configuration.Domain.ConfigurationDomainCommandResponse();
                    result.Directives.Add(new SolviVio.Configuration.Domain.ClientDirective.RefreshDashboard()
                    {
                        DomainId = GetDomainId(instance)
                    });
                    return ConfigurationManager.SerializeObject(this, result);
                }
                return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
            }

            // A prefix test is needed because each details id ends with a class label that varies.
            if (method.StartsWith(TrainingComponent.ShowDetailsCommandId))
            {
                var trainingComponent = Components.FirstOrDefault(x => x.InstanceId.Equals(instance));
                if (trainingComponent != null)
                {
                    return ShowStatusDetailsImpl(trainingComponent, method);
                }
                return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
            }

            if (method == RefreshDashboardAndCommandsId)
            {
                return RefreshDashboardAndCommandsImpl(operationContext, instance);
            }

            return base.ExecuteCustomExtensionMethod(operationContext, instance, method, inputs);
        }

        /// <summary>
        /// Adds a component with no validation and no indexer sync; an indexer is synced later by
        /// OnConfigurationChange or at the next startup.
        /// </summary>
        protected override void OnConfigurationCreate(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instanceId, ClassifierMultiIndexerConfiguration configuration)
        {
            CreateConfiguration(instanceId, configuration);
            base.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// After disposal this does nothing and returns without creating a component.
        /// </summary>
        private void CreateConfiguration(string instanceId, ClassifierMultiIndexerConfiguration configuration)
        {
            if (disposed)
                return;
            bool enteredSemaphore = false;
            try
            {
                componentsAccessSemaphore.Wait();
                enteredSemaphore = true;
                AddTrainingComponent(instanceId, configuration);
                return;
            } catch (ObjectDisposedException)
            {
                return; // if we are disposed we should just not do anything.
            } finally
            {
                if (enteredSemaphore && !disposed)
                    componentsAccessSemaphore.Release();
            }

        }

        /// <summary>
        /// Callers run this while holding the semaphore, because it changes Components. The
        /// "Displayed" instance type tells these components apart from the "Hidden" one created in
        /// FindOrCreateClassTrainerAsync.
        /// </summary>
        private TrainingComponent AddTrainingComponent(string instanceId, ClassifierMultiIndexerConfiguration configuration)
        {
            var trainingComponent = new TrainingComponent(
                ApplicationContext,
                ClassifierApplication,
                instanceId,
                configuration
                );
            Components.Add(trainingComponent);

            analyticsService.CreateEvent(AnalyticsEvents.InstanceCreated)
                .WithProperty(AnalyticsProperties.ClassProperty, configuration.PropertyDefId?.ToString() ?? "")
                .WithProperty(AnalyticsProperties.InstanceType, "Displayed")
                .Send();

            return trainingComponent;
        }

        /// <summary>
        /// Blocks the save when validation returns any Error or Exception finding; Warning and Info
        /// findings are allowed through.
        /// </summary>
        public override string SaveConfigurationExtensionMethodImpl(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instance, Dictionary<string, object> inputs)
        {
            const string textInputName = "text";
            // The dictionary indexer throws KeyNotFoundException when the "text" input is missing,
            // and "as" gives null when the value is not a string.
            var textData = inputs[textInputName] as string;
            var configuration = ConfigurationManager.LoadConfigurationFromData<ClassifierMultiIndexerConfiguration>(this, textData);

            foreach (var validationState in ValidateConfiguration(operationContext, instance, configuration))
            {
                if (validationState.Type == ValidationFindingType.Error || validationState.Type == ValidationFindingType.Exception)
                    throw new ApplicationException("Configuration error.");
            }

            return base.SaveConfigurationExtensionMethodImpl(operationContext, instance, inputs);
        }

        protected override void OnConfigurationChange(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instanceId, ClassifierMultiIndexerConfiguration configuration)
        {
            // Blocks the calling thread until the async sync, including any model deletion, has
            // finished.
            SyncIndexerAsync(instanceId, configuration).GetAwaiter().GetResult();
            base.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// Does its component work under the lock, then tells the platform about indexer changes
        /// after releasing it. If no component matches the instance, nothing changes and no refresh
        /// is sent.
        /// </summary>
        private async Task SyncIndexerAsync(string instance, ClassifierMultiIndexerConfiguration configuration)
        {
            if (disposed)
                return;

            // We need to enter the semaphore while calling SyncIndexerAsync to avoid problems if we are in the
            // middle of starting or stopping tasks.
            bool enteredSemaphore = false;
            string indexerId = string.Empty;
            try
            {
                // WaitAsync lets the thread be freed while it waits, unlike the blocking Wait used
                // in the synchronous callbacks.
                await componentsAccessSemaphore.WaitAsync();
                enteredSemaphore = true;
                var trainingComponent = Components.FirstOrDefault(x => x.InstanceId.Equals(instance));

                if (trainingComponent != null)
                {
                    // Class models are placed inside a folder named by their DisplayName. Therefore we need to
                    // remove the models when the DisplayName changes, as otherwise we will end up with a messy
                    // situation and the components (i.e. indexer, repository connector) will not find the models any more.
                    if (trainingComponent.DisplayName != configuration.DisplayName)
                    {
                        await trainingComponent.DeleteModelsAsync();
                    }

                    // Runs after any model deletion, so the indexer is rebuilt against the new
                    // display name.
                    await trainingComponent.SyncIndexerAsync(instance, configuration);
                    if (trainingComponent.Indexer != null)
                        indexerId = trainingComponent.Indexer.Id;

                    // If the component is not enabled we want to clear its status information.
                    if (!configuration.Enabled)
                    {
                        // Passing null findings clears the status of a disabled instance.
                        trainingComponent.UpdateStatus(configuration, null);
                    }
                    
                }
            } catch (ObjectDisposedException)
            {
                return; 
            } finally
            {
                if (enteredSemaphore && !disposed)
                    componentsAccessSemaphore.Release();
            }

            // Checked outside the lock; indexerId stays empty when no component or indexer was
            // found, so no refresh is sent then.
            var haveIndexingResponsibility = this.ApplicationContext.ServerAccess.ObjectIndexes.HasIndexingResponsibility();
            // This guy tells other servers about our changes, so we need to call it to trigger
            // the dependency resolver to look for us.
            if (!string.IsNullOrWhiteSpace(indexerId) && haveIndexingResponsibility)
                this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
        }

        /// <summary>
        /// Under the lock it takes the component out of the set, deletes its models, syncs it with
        /// a null configuration and sends InstanceDeleted. After the lock it refreshes indexers and
        /// reports the vault structure change.
        /// </summary>
        protected override void OnConfigurationRemove(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instanceId)
        {
            if (disposed)
                return;
            // We need to enter the semaphore while calling SyncIndexerAsync to avoid problems if we are in the
            // middle of starting or stopping tasks.
            bool enteredSemaphore = false;
            string indexerId = string.Empty;
            try
            {
                componentsAccessSemaphore.Wait();
                enteredSemaphore = true;
                var trainingComponent = Components.FirstOrDefault(x => x.InstanceId.Equals(instanceId));

                if (trainingComponent != null)
                {
                    // Stop the training task
                    Components.Remove(trainingComponent);
                    // Delete local files and cached models
                    trainingComponent.DeleteModelsAsync().GetAwaiter().GetResult();
                    // Update the task
                    trainingComponent.SyncIndexerAsync(instanceId, null).GetAwaiter().GetResult();
                    // Read after the null-configuration sync, so this is whatever indexer the
                    // component still has at that point.
                    if (trainingComponent.Indexer != null)
                        indexerId = trainingComponent.Indexer.Id;

                    analyticsService.CreateEvent(AnalyticsEvents.InstanceDeleted)
                        .WithProperty(AnalyticsProperties.ClassProperty, trainingComponent.Configuration.PropertyDefId?.ToString() ?? "")
                        .Send();

                }
                // Runs even when no component matched, so the stored configuration is always
                // removed unless disposal intervenes.
                ConfigurationManager.RemoveConfiguration(operationContext, this, instanceId);
            } catch (ObjectDisposedException)
            {
                return; // if we are disposed we should just not do anything.
            } finally
            {
                if (enteredSemaphore && !disposed)
                    componentsAccessSemaphore.Release();
            }

            var haveIndexingResponsibility = this.ApplicationContext.ServerAccess.ObjectIndexes.HasIndexingResponsibility();
            // This guy tells other servers about our changes, so we need to call it to trigger
            // the dependency resolver to look for us.
            if (!string.IsNullOrWhiteSpace(indexerId) && haveIndexingResponsibility)
                this.ApplicationContext.ServerAccess.ObjectIndexes.RefreshObjectIndexers();
            base.ApplicationContext.ServerAccess.RepositoryConnectors.NotifyVaultStructureChange(instanceId);
        }

        /// <summary>
        /// Returns the existing class trainer if there is one. Otherwise it builds a hidden one
        /// that reuses the endpoint and API key of any existing component, targets the built-in
        /// class property and requests training at once. With no components it throws.
        /// </summary>
        public async Task<TrainingComponent> FindOrCreateClassTrainerAsync()
        {
            if (disposed)
                throw new IntelligenceServiceConfigurationException("Smart Classifier Background Tasks disposed.");
            bool enteredSemaphore = false;
            try
            {
                await componentsAccessSemaphore.WaitAsync();
                enteredSemaphore = true;
                var component = Components.FirstOrDefault(x => x.IsClassTrainer);
                if (component != null)
                    return component;

                if (Components.Count > 0)
                {
                    TrainingComponent refComponent = Components.First();

                    // The identifier is resolved against the vault, so it stands for the built-in
                    // class property definition.
                    var classProperty = new MFIdentifier((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass);
                    classProperty.Resolve(ClassifierApplication.ApplicationContext.PermanentVault, typeof(MFilesAPI.MFDataType));
                    var configuration = new ClassifierMultiIndexerConfiguration
                    {
                        Enabled = true,
                        DisplayName = DefaultDisplayName,
                        Endpoint = refComponent.Configuration.Endpoint,
                        ApiKey = refComponent.Configuration.ApiKey,
                        PropertyData = classProperty,
                    };

                    // Prepare and register a new class model component for the hidden instance.
                    var newClassTrainer = new TrainingComponent(ApplicationContext, ClassifierApplication, "dynamic_instance", configuration);
                    Components.Add(newClassTrainer);
                    await newClassTrainer.SyncIndexerAsync("dynamic_instance", configuration);
                    // Called with a null operation context, since none is available on this path.
                    newClassTrainer.RequestTraining(null);
                    
                    analyticsService.CreateEvent(AnalyticsEvents.InstanceCreated)
                        .WithProperty(AnalyticsProperties.ClassProperty, newClassTrainer.Configuration.PropertyDefId?.ToString() ?? "")
                        .WithProperty(AnalyticsProperties.InstanceType, "Hidden")
                        .Send();

                    return newClassTrainer;
                }

                // Thrown inside the try but not caught there, because the catch only handles
                // ObjectDisposedException; the finally still releases the semaphore.
                throw new IntelligenceServiceConfigurationException("Smart Classifier Background Tasks not configured");
            } catch (ObjectDisposedException)
            {
                throw new IntelligenceServiceConfigurationException("Smart Classifier Background Tasks disposed.");
            } finally
            {
                if (enteredSemaphore && !disposed)
                    componentsAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Builds the popup content for one class and returns it as a ShowModalDashboard directive,
        /// sending a DetailsLinkClicked analytics event on the way.
        /// </summary>
        private string ShowStatusDetailsImpl(TrainingComponent trainingComponent, string method)
        {
            // A split limit of two keeps everything after the first hyphen together: "abc-Net-30"
            // gives "Net-30". Without any hyphen, indexing [1] throws IndexOutOfRangeException.
            var classLabel = method.Split(new[] { '-' }, 2)[1];
            var content = ClassifierDashboardPopupGenerator.GenerateStatusDetailsContent(trainingComponent, classLabel);
            analyticsService.CreateEvent(AnalyticsEvents.DetailsLinkClicked)
                .WithProperty(AnalyticsProperties.ClassProperty, trainingComponent.Configuration.PropertyDefId?.ToString() ?? "")
                .Send();
            return ConfigurationManager.SerializeObject(this, new ConfigurationDomainCommandResponse()
            {
                Directives = new List<IClientDirective>
                {
                    new ShowModalDashboard()
                    {
                        Content = content
                    }
                }
            });
        }

        /// <summary>
        /// Returns three directives at once, for the status summary, the command bar and the
        /// dashboard body.
        /// </summary>
        private string RefreshDashboardAndCommandsImpl(CyviRel.Extensibility.Applications.IOperationContext operationContext, string instance)
        {
            // Compose and marshal the updated status.
            var statusSummary = this.GetServiceSubDomainStatus(operationContext, instance);

            // Return directives for updating the status line as well as the command bar content.
            return this.ConfigurationManager.SerializeObject(this, new ConfigurationDomainCommandResponse()
            {
                Directives = new List<IClientDirective>
                            {
                                new UpdateStatusSummary()
                                {
                                    StatusSummary = statusSummary
                                },
                                new UpdateCommands()
                                {
                                    DomainId = GetDomainId(instance),
                                    Commands = GetServiceSubDomainCommands(instance)
                                },
                                new UpdateDashboardContent()
                                {
                                    Content = GetDashboardContent(operationContext, instance)
                                }
                            }
            });
        }

        /// <summary>
        /// Calls after the first one only set disposed again, since the whole block is skipped.
        /// </summary>
        public void PrepareToStop(CyviRel.Extensibility.Applications.IOperationContext operationContext, CyviRel.Extensibility.Applications.IApplicationContext applicationContext)
        {
            if (!disposed)
            {
                try
                {
                    // Taking the only slot first means no other locked block is part-way through
                    // when the semaphore is disposed; an ObjectDisposedException here is ignored.
                    componentsAccessSemaphore.Wait();
                } catch (ObjectDisposedException) { }
                componentsAccessSemaphore.Dispose();
                // Set to null after disposal; the disposed flag set below keeps the other methods
                // from reaching the semaphore.
                componentsAccessSemaphore = null;
                int indexerCount = 0;
                foreach (var component in Components)
                {
                    if (component.Indexer != null)
                    {
                        indexerCount++;
                        // Only components that have an indexer get PrepareToStop; the others get
                        // no stop call.
                        component.PrepareToStop(operationContext, applicationContext);
                    }
                }
            }
            // Set last, after every component has been told to stop.
            disposed = true;
        }
    }
}
