/*
 * Trains a text classifier from documents in the vault, running as an object indexer whose
 * indexing callback only asks for a training run. A run collects sample texts per class value into
 * temporary train and control directories, zips them and sends both archives to a remote
 * classification service. Class values come from the value list behind the configured property,
 * minus excluded names, and each class must pass a sample-count rule. Background loops poll the
 * service's health and, when a training start was recorded at construction, the model status, and
 * both write into the shared dashboard data. One lazily built HTTP client serves all these paths,
 * and a linked cancellation source stops the loops, training and file collection on shutdown or
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.AIVaultAppFramework.Logging;
using CyviRel.Extensibility.ObjectIndexer;
using CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard;
using SolviVio;
using SolviVio.Configuration;
using SolviVio.Configuration.Logging;
using M = MFilesAPI;
using MFilesAPI;
using CyviRel.ServerBackends.ClassifierClient;
using System.Diagnostics;
using CyviRel.SmartClassifier.Analytics;
using Utilities = CyviRel.ExternalConnectors.SmartClassifier.Indexer.Utilities;
using CyviRel.ServerBackends.Common.Http;
using HttpClientConfiguration = CyviRel.ServerBackends.Client.Http.HttpClientConfiguration;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.Extensibility;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Common;
using CyviRel.ExternalConnectors.SmartClassifier.Analytics;

namespace CyviRel.ExternalConnectors.SmartClassifier.Indexer
{
    /// <summary>
    /// Acts as an object indexer, an auto trainer and a disposable resource. Deriving from
    /// MarshalByRefObject lets callers in another application domain call it through a proxy
    /// instead of copying it.
    /// </summary>
    public class PropertyBasedAutoTrainer : MarshalByRefObject, IObjectIndexer, IAutoTrainer, IDisposable
    {
        /// <summary>
        /// Gets or sets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public ObjectIndexerConfiguration Configuration { get; protected set; } = new ObjectIndexerConfiguration();

        /// <summary>
        /// Gets or sets the indexer unique identifier.
        /// </summary>
        /// <value>
        /// The indexer unique identifier.
        /// </value>
        public string Id { get; protected set; }

        /// <summary>
        /// Shared state shown on the dashboard. The health loop writes ErrorMessage, training
        /// writes the progress flags, timings and model status, and the status loop replaces
        /// ModelStatus.
        /// </summary>
        public ClassifierIndexerServiceDashboardData DashboardData { get; protected set; }

        /// <summary>
        /// The configuration for the classifier.
        /// </summary>
        private readonly ClassifierMultiIndexerConfiguration classifyConfiguration = null;

        /// <summary>
        /// Rebuilt by RefreshClassificationLabels and then iterated by CreateTrainingSet and
        /// CompileControlSet, so both see the same classes in the same order. It stays null until
        /// the first refresh, which runs while the classifier client is being created.
        /// </summary>
        private List<ClassificationLabel> periodicallyTrainedClassLabels = null;

        /// <summary>
        /// Value list item names skipped during label refresh. Matching uses the default string
        /// comparer, so it is exact and case-sensitive.
        /// </summary>
        private readonly HashSet<string> excludedClasses = new HashSet<string>();

        private readonly Application application;
        /// <summary>
        /// Caps the number of text files written per class across the recent and older download
        /// passes, for example at most 112 files for one class.
        /// </summary>
        public uint TargetTrainingSamplesPerClass { get; set; } = 112;
        /// <summary>
        /// A class needs at least this many classifiable objects, 23 by default, to be trained.
        /// CanBeClassified enforces it, and the not-enough-classes warning quotes it.
        /// </summary>
        public uint MinimumTrainingSamplesPerClass { get; set; } = 23;
        /// <summary>
        /// Smallest allowed ratio of classifiable objects to all objects in a class. With 0.5, a
        /// class of 100 objects needs at least 50 classifiable ones.
        /// </summary>
        public double MinimumClassifiableObjectsPortion { get; set; } = 0.5;
        /// <summary>
        /// Share of each class's training files moved into the control set. A value of zero or less
        /// skips building and sending the control archive.
        /// </summary>
        public double ControlDatasetPortion { get; set; } = 0.1;
        /// <summary>
        /// Passed to the training request as the quality threshold; the constructor copies it from
        /// the configuration.
        /// </summary>
        public double FMeasureThreshold { get; set; }
        /// <summary>
        /// Appended to the temporary directory base name and sent with status queries.
        /// </summary>
        public string Language { get; set; } = "en-US";

        /// <summary>
        /// Resolved through the application context on every access rather than cached.
        /// </summary>
        private MFilesAPI.Vault Vault => (application).ApplicationContext.PermanentVault;
        /// <summary>
        /// Linked to the application's stop token, so stopping the application cancels every loop
        /// and training step. Dispose sets it to null, which is why many methods check for null
        /// before using it.
        /// </summary>
        private CancellationTokenSource CancelTokenSource { get; set; }
        private readonly Task healthCheckTask;
        private readonly int healthCheckIntervalMs = 10000; // as often as the dashboards refresh
        /// <summary>
        /// 50 × 1024³ = 53,687,091,200. DownloadVaultFiles compares it with the running total of
        /// collected text lengths.
        /// </summary>
        private readonly ulong MaxTrainingDataSizeInBytes = 50ul * Convert.ToUInt64(Math.Pow(1024, 3)); // max 50 GB
        /// <summary>
        /// These two codes are compared with the low 16 bits of an IOException's HResult to
        /// recognise disk-full errors while writing sample files.
        /// </summary>
        private const int ErrorHandleDiskFull = 0x27;
        private const int ErrorDiskFull = 0x70;
        /// <summary>
        /// Counter behind the generated sample file names. CreateTrainingSet resets it to 1 and
        /// SanitizeFileName increments it, so names never repeat across classes within one run.
        /// </summary>
        private int FileId { get; set; } = 1;
        /// <summary>
        /// Shared by Shuffle and by the random choice of control files. It is not seeded, so each
        /// run picks a different sample order.
        /// </summary>
        private readonly Random rnd = new Random();

        /// <summary>
        /// Reading .Value throws InvalidOperationException if the configured property id is null,
        /// so every search and label lookup depends on it being set.
        /// </summary>
        private int ClassPropertyDefId => classifyConfiguration.PropertyDefId.Value;

        // Smart classifier task update
        private readonly Task trainingStatusTask;
        /// <summary>
        /// Pause between model status polls, the same as the health check interval.
        /// </summary>
        private readonly int trainingStatusIntervalMs = 10000;

        // Application-level classifier service
        private readonly AsyncLazy<ITrainableClassifierService> classifierServiceLazy;

        /// <summary>
        /// Gets a value indicating whether [ is class trainer].
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is class trainer; otherwise, <c>false</c>.
        /// </value>
        public bool IsClassTrainer => this.classifyConfiguration.PropertyDefId == (int)M.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass;

        // Wait for up to X seconds after cancellation to let currently running tasks
        // finish (e.g. save results) before AppDomain gets unloaded.
        // Note: if this timeout is too high, it may cause hangs on backend/server
        //       shutdown since the whole unsubscription process gets cascaded
        //       along different Threads then.
        private readonly int waitAfterCancellationTimeoutMs;

        // The analytics service.
        private readonly AnalyticsService analyticsService;

        // The logger.
        private readonly ILogger logger;

        // Cached list of supported extensions
        private readonly HashSet<string> extensionsSupported = new HashSet<string>
        {
            "doc","docx","odt","txt","htm","html","xml",         // Text / Plain Text
            "pdf","ppt","pptx","xps",                            // Portable Document Format
            "rtf",                                               // Rich Text Format
            "wps","xlsm","xlsx","csv","xltx","xltm"              // Spread sheets
        };

        /// <summary>
        /// Sets up the indexer and starts its background work. It builds the indexer configuration
        /// and the lazy client factory, parses exclusions, and resets a stale in-progress flag. It
        /// then starts the health loop and, when a training start is recorded, the status loop. No
        /// network call happens here: the client is created on the first await of the lazy value,
        /// which the health loop triggers almost at once.
        /// </summary>
        public PropertyBasedAutoTrainer(string id, ClassifierMultiIndexerConfiguration configuration, Application application, ClassifierIndexerServiceDashboardData dashboardData)
        {
            this.logger = InstanceLoggerFactory.CreateLogger<PropertyBasedAutoTrainer>(id);
            this.Id = id;
            this.application = application;
            this.classifyConfiguration = configuration;
            this.DashboardData = dashboardData;
            
            // Copied here so the training request uses the configured quality threshold.
            this.FMeasureThreshold = configuration.FMeasure;
            // A linked source lets this instance cancel its own work without cancelling the
            // application, while an application stop still cancels it.
            CancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource((application).StopToken);

            // Each full reindex ends in IndexObjects, which requests training. The full interval
            // therefore sets the retrain rhythm, for example RetrainIntervalInDays = 7 gives 168
            // hours.
            this.Configuration = new ObjectIndexerConfiguration
            {
                // Include the vault as part of this indexer.
                IndexDocumentVault = true,

                // Only process documents.
                ObjectTypeFilter = new List<int> { (int)M.MFBuiltInObjectType.MFBuiltInObjectTypeDocument },

                // Only process documents which have a text file.
                RequiredFileExtensions = extensionsSupported.ToList(),

                // Unmanaged and managed are handled in the same way.
                IndexUnmanagedObjects = true,
                IndexManagedObjects = true,

                // These are default.
                IndexObjectsWithNoFiles = false,

                ReindexAfterObjectDestroyed = false,
                IndexAllVersions = false,
                IndexFolderObjects = false,

                // No need for a quick-indexer.
                QuickReindexIntervalInHours = 0,

                // How often will we retrain the models? (i.e. we treat this like a full indexer).
                FullReindexIntervalInHours = configuration.RetrainIntervalInDays * 24,
            };

            // The factory runs once, on the first await. Every later awaiter (health check,
            // training, status, deletion) gets the same client task, so only one client and one
            // network check exist per instance.
            this.classifierServiceLazy = new AsyncLazy<ITrainableClassifierService>(async () => await InitializeClassifierServiceAsync(configuration));

            if (!string.IsNullOrEmpty(configuration.ClassesToBeExcluded))
            {
                // Splits on ';' and drops empty segments without trimming spaces, so
                // "Invoice;;Contract;" yields {"Invoice", "Contract"}, while " Contract" would
                // keep its leading space.
                this.excludedClasses.UnionWith(configuration.ClassesToBeExcluded.Split(new[] { ';' }).Where(x => x.Length > 0));
            }
            // Published so the dashboard can show the per-class minimum that CanBeClassified
            // applies.
            this.DashboardData.MinimumDocumentsPerClass = this.MinimumTrainingSamplesPerClass;

            // Ping endpoint periodically
            healthCheckTask = Task.Run(PeriodicHealthCheckAsync, CancelTokenSource.Token);

            // Cleanup in case training was ongoing when we shutdown Application.
            if (this.DashboardData.TrainingInProgress)
            {
                // A persisted in-progress flag means the previous run was cut off by a shutdown.
                // Clearing it matters because RequestTraining returns early while the flag is
                // true, so no new training could ever start.
                this.DashboardData.CurrentTrainStart = null;
                this.DashboardData.TrainingInProgress = false;
                this.DashboardData.TrainingInterrupted = true;
            }

            // Ping status endpoint periodically
            if (this.DashboardData.ModelStatus?.TrainingStarted != null)
            {
                // Polling only starts when a training start time was already recorded at
                // construction. The loop stops by itself once the service reports no training
                // start.
                this.trainingStatusTask = Task.Run(PeriodicUpdateModelStatusAsync, CancelTokenSource.Token);
            }

            // For log analytics to show statistics
            this.analyticsService = new AnalyticsService(this.Id, application.ApplicationContext);
        }

        /// <summary>
        /// Builds the HTTP client settings from the configuration and application values, refreshes
        /// the class labels, then runs a network check whose results are only logged. The client is
        /// returned even when the check reports problems.
        /// </summary>
        private async Task<ITrainableClassifierService> InitializeClassifierServiceAsync(ClassifierMultiIndexerConfiguration configuration)
        {
            HttpClientConfiguration clientConfig = new HttpClientConfiguration
            {
                Endpoint = Utilities.ResolveClassifierEndpoint(configuration.Endpoint),
                VaultGuid = this.Vault.GetGUID(),
                ClientId = Application.clientId,
                ClientSecret = Application.clientSecret,
                ApiKey = configuration.ApiKey,
                Timeout = TimeSpan.FromSeconds(configuration.HttpTimeout),
                RequestHeaders = new Dictionary<string, string>()
                {
                    { "MF-Server-Version", Application.ServerVersion },
                    { "MF-Vault-App-Version", Application.VaultAppVersion }
                }
            };

            // This client is the instance that every awaiter of classifierServiceLazy receives,
            // and Dispose disposes it if it finished starting.
            var client = new ClassifierClient(clientConfig);

            // Create an internal logging context to perform the initialization
            using (var context = logger?.BeginLoggingContext($"[InitializeClassifierServiceAsync]"))
            {
                // The labels are filled here so they already exist by the time the first training
                // request arrives.
                RefreshClassificationLabels(context);
            }

            // The network check uses the instance token, so cancelling during start-up faults the
            // lazy task and leaves no client.
            var networkCheckResult = await client.NetworkCheckAsync(CancelTokenSource.Token);
            this.DisplayNetworkErrors(networkCheckResult);

            return client;
        }

        /// <summary>
        /// Each pass waits for both the check and the interval, so a new check starts no sooner
        /// than 10 s after the previous one. When the token is cancelled, the delay task is
        /// cancelled, the await throws and the loop ends. CancelTasks expects this outcome.
        /// </summary>
        private async Task PeriodicHealthCheckAsync()
        {
            while (CancelTokenSource != null && !CancelTokenSource.Token.IsCancellationRequested)
            {
                // If a check takes 3 s, the next starts after 10 s; if it takes 15 s, the next
                // starts right after it finishes.
                await Task.WhenAll(HealthCheckAsync(), Task.Delay(healthCheckIntervalMs, CancelTokenSource.Token));
            }
        }

        /// <summary>
        /// Turns one health check into a dashboard message. Exceptions are caught so that a failing
        /// service never ends the polling loop.
        /// </summary>
        private async Task HealthCheckAsync()
        {
            try
            {
                // Human readable error message returned as part of the Result-object.
                var result = await (await classifierServiceLazy).HealthCheckAsync(CancelTokenSource.Token);

                // Item1 is the success flag and Item2 the service's detail text. The detail only
                // goes to the log, while the dashboard gets the generic message.
                if (!result.Item1) // Request failed
                {
                    string message = "We couldn't connect to the classification service. Please review your configuration. ";
                    this.DashboardData.ErrorMessage = message;
                    this.logger?.Error($"{message}{result.Item2}");
                }
                else
                {
                    // An empty message clears an error shown by an earlier failed check once the
                    // service answers again.
                    this.DashboardData.ErrorMessage = "";
                }
            }
            catch (Exception e)
            {
                this.logger?.Error(e, $"Health-check request threw an exception");
                
                // The same generic text as the failed-result branch, so the dashboard looks the
                // same whether the check failed or threw.
                string message = "We couldn't connect to the classification service. Please review your configuration. ";
                this.DashboardData.ErrorMessage = message;
            }
        }

        /// <summary>
        /// Starts a training run unless one is ongoing or the retrain interval has not yet passed.
        /// </summary>
        public virtual void RequestTraining(IOperationContext operationContext)
        {
            // Null after Dispose, so a disposed trainer ignores requests.
            if (CancelTokenSource == null)
                return;

            // Only one run at a time. TrainAsync sets this flag before its first await, so a
            // request that arrives soon after is turned away.
            if (this.DashboardData.TrainingInProgress == true)
                return; // training already ongoing

            DateTime? lastTrained = this.DashboardData.LastTrained;
            // True when an earlier training finished at some point. The analytics event reports
            // that case as "Auto" and a first-ever run as "Manual".
            bool training = lastTrained.HasValue;

            using (var context = logger?.BeginLoggingContext($"[RequestTraining]"))
            {
                if (lastTrained.HasValue)
                {
                    // With a 7-day interval, a run that finished 6 days ago makes this return
                    // early. One that finished 8 days ago lets training proceed.
                    if (DateTime.Now.CompareTo(lastTrained.Value.AddDays(classifyConfiguration.RetrainIntervalInDays)) < 0)
                        return; // not yet the time to retrain
                }

                // The labels are re-read before each run, so classes added to the value list,
                // deleted or newly excluded since the last run are taken into account.
                this.RefreshClassificationLabels(context);

                analyticsService.CreateEvent(AnalyticsEvents.TrainingInitiated)
                    .WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId.ToString() ?? "")
                    .WithProperty(AnalyticsProperties.TriggerType, training ?  "Auto" : "Manual")
                    .Send();

                // The returned task is not awaited. TrainAsync runs on this thread until its first
                // await that really yields, then continues on its own, and its own try/catch
                // handles every failure.
                this.TrainAsync(context);
                logger?.Info($"Started the periodical training task.");
            }
        }

        /// <summary>
        /// Called when objects are indexed; requests a training run.
        /// </summary>
        public virtual void IndexObjects(IOperationContext operationContext, MFilesAPI.ObjectVersionAndPropertiesOfMultipleObjects objectsToIndex)
        {
            // If it has been too soon to retrain the model, then no new training is triggered
            this.RequestTraining(operationContext);
        }

        /// <summary>
        /// Called when objects are destroyed.
        /// </summary>
        public virtual void IndexDestroyedObjects(IOperationContext operationContext, M.ObjIDs objectIds)
        {
        }

        /// <summary>
        /// Signals cancellation and then waits up to waitAfterCancellationTimeoutMs for the health
        /// and status loops. The token source stays alive, so Dispose can still cancel and dispose
        /// it afterwards.
        /// </summary>
        public void CancelTasks()
        {
            if (CancelTokenSource == null)
                return;

            if (this.DashboardData.TrainingInProgress == true)
                this.logger?.Info($"Signaled cancel to the ongoing training task.");

            CancelTokenSource.Cancel();

            List<Task> tasks = new List<Task>();
            if (healthCheckTask != null)
                tasks.Add(healthCheckTask);
            if (trainingStatusTask != null)
                tasks.Add(trainingStatusTask);

            try
            {
                // WaitAll throws an AggregateException when a waited task was cancelled or
                // faulted. Cancellation is the expected outcome here.
                Task.WaitAll(tasks.ToArray(), this.waitAfterCancellationTimeoutMs);
            }
            catch (Exception e)
            {
                // Only the first inner exception is inspected. A cancellation is treated as the
                // normal result and not logged.
                if (!(e.InnerException is OperationCanceledException))
                {
                    this.logger?.Error(e, $"An exception occurred while attempting to cancel tasks");
                }
            }
        }

        /// <summary>
        /// Refresh the classification labels - which we use here as a stand in for our classes.
        /// </summary>
        private void RefreshClassificationLabels(ILoggingContext loggingContext)
        {
            // Replaces the label list with the non-deleted, non-excluded items of the value list
            // behind the class property.
            if (CancelTokenSource == null)
                return;

            // The reference is replaced before the vault calls, so if one of them throws, the
            // trainer is left with an empty label list rather than the previous one.
            this.periodicallyTrainedClassLabels = new List<ClassificationLabel>();

            // Get the value list with all possible classes.
            var classProperty = VaultOperationsApiExecuter.Execute(() => this.Vault.PropertyDefOperations.GetPropertyDef(this.ClassPropertyDefId), loggingContext, CancelTokenSource.Token);
            // The property definition supplies the value list whose items become the class labels.
            int valueListId = classProperty.ValueList;

            // Add all of the non-deleted items from the value list.
            // Also apply the configured filter, if one exists.
            var searchConditions = Utilities.GetClassifiableObjectsConditions();
            // The property's static filter restricts which values users may pick, so adding its
            // conditions keeps training to the same set of allowed values.
            if (classProperty.StaticFilter != null)
            {
                foreach (M.SearchCondition searchCondition in classProperty.StaticFilter)
                {
                    // An index of -1 appends the condition after the existing ones.
                    searchConditions.Add(-1, searchCondition);
                }
            }

            // Reads in batches of 1000 and stops after 2000 items, so at most 2000 values are
            // considered as classes.
            var valueListItems = Utilities.GetValueListItemsInBatchingManner(this.Vault, valueListId, batchSize: 1000, maxNumberOfItemsToRetrieve: 2000, loggingContext: loggingContext, searchConditions: searchConditions, cancellationToken: CancelTokenSource.Token);
            foreach (var valueListItem in valueListItems)
            {
                // An item is trained only if its name is not in the exclusion set and it is not
                // deleted.
                if (!this.excludedClasses.Contains(valueListItem.Name) && !valueListItem.Deleted)
                {
                    ClassificationLabel label = new ClassificationLabel()
                    {
                        ValueListId = valueListId,
                        ValueListItemId = valueListItem.ID,
                        Label = valueListItem.Name
                    };
                    this.periodicallyTrainedClassLabels.Add(label);
                    this.logger?.Info($"Will train Class: {label}");
                }
            }
        }

        /// <summary>
        /// The serialized label becomes the per-class folder name in the archives, which is how the
        /// service learns class identity. UpdateTrainingTimingsAndSetModelStatus turns these
        /// strings back into readable names.
        /// </summary>
        private string GetSerializedLabelName(ClassificationLabel label)
        {
            return ClassificationLabelSerializer.Serialize(label);
        }

        /// <summary>
        /// Gets the search condition for class.
        /// </summary>
        /// <param name="classLabel">The class label.</param>
        private M.SearchCondition GetSearchConditionForClass(ClassificationLabel classLabel)
        {
            // Matches objects whose class property holds the given value list item as a lookup
            // value.
            var searchCondition = new M.SearchConditionClass();
            searchCondition.ConditionType = M.MFConditionType.MFConditionTypeEqual;
            searchCondition.Expression.SetPropertyValueExpression(ClassPropertyDefId, M.MFParentChildBehavior.MFParentChildBehaviorNone, null);

            searchCondition.TypedValue.SetValue(M.MFDataType.MFDatatypeLookup, classLabel.ValueListItemId);

            return searchCondition;
        }

        /// <summary>
        /// Compiles the training and control sets and requests batch training from the classifier.
        /// </summary>
        /// <returns></returns>
        private async Task TrainAsync(ILoggingContext parentLoggingContext)
        {
            // These paths are declared outside the try so the finally block can remove whatever
            // was created. An empty path makes the Exists checks false, so missing steps are
            // simply skipped.
            var projectTrainDir = "";
            var trainZipPath = "";
            var projectControlDir = "";
            var controlZipPath = "";
            var controlFileSize = 0L;
            var trainFileSize = 0L;
            var controlFilesCount = 0u;

            using (var loggingContext = logger?.BeginLoggingContext(parentLoggingContext, $"[TrainAsync]"))
            {
                try
                {
                    // Set before the first await, so the dashboard and RequestTraining see the run
                    // as started even while it is still running on the caller's thread.
                    this.DashboardData.TrainingInProgress = true;
                    this.DashboardData.TrainingInterrupted = false;
                    this.DashboardData.CurrentTrainStart = DateTime.Now;
                    loggingContext?.Info($"Training started (started timing).");

                    // Avoids concurrent calls from different Domains to create Indexers
                    var classifierService = await classifierServiceLazy;

                    var language = "en-US";
                    // The base name is the temp path followed by Id and Language, for example a
                    // temp path plus "idx1" and "en-US". The suffixes _train, _control, _train.zip
                    // and _control.zip are added to it. CreateTrainingSet and CompileControlSet
                    // rebuild the same base independently, so all three must stay in step.
                    var baseDir = Path.GetTempPath() + this.Id + this.Language;

                    var stopwatch = Stopwatch.StartNew();

                    projectTrainDir = baseDir + "_train";
                    // A directory left by an earlier run is removed so its files cannot mix into
                    // this training set.
                    if (Directory.Exists(projectTrainDir))
                    {
                        Directory.Delete(projectTrainDir, recursive: true);
                    }

                    Directory.CreateDirectory(projectTrainDir);

                    // Writes one folder per accepted class under the train directory and returns
                    // each class's file count for analytics.
                    IEnumerable<Tuple<string, uint>> trainingFilesCountPerClass = CreateTrainingSet(loggingContext);
                    // Checked between steps so a shutdown stops the run before any archive is
                    // built. The exception reaches the outer catch, and the finally block cleans
                    // up.
                    CancelTokenSource.Token.ThrowIfCancellationRequested();

                    // We need at-least two classes to train
                    if (!Directory.Exists(projectTrainDir) || Directory.GetDirectories(projectTrainDir).Length < 2)
                    {
                        // The service needs at least two class folders. If only one class
                        // qualified, the run ends here with a NotEnoughClasses status, and the
                        // finally block still cleans up.
                        DashboardData.ModelStatus = new DashboardModelStatus() { LocalStatus = LocalStatusType.NotEnoughClasses };
                        // LastTrained is updated even on this early exit, so RequestTraining waits
                        // a full retrain interval before trying again.
                        UpdateTrainingTimingsAndSetModelStatus(DashboardData.ModelStatus, stopwatch.ElapsedMilliseconds, loggingContext);

                        analyticsService.CreateEvent(AnalyticsEvents.TrainingNotEnough)
                            .WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId.ToString() ?? "")
                            .WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Http)
                            .WithDuration(stopwatch.ElapsedMilliseconds)
                            .Send();

                        var message = $"M-Files Smart Classifier was not able to train for any classes. Ensure that there are at least two classes with a minimum of {this.MinimumTrainingSamplesPerClass} documents in each class. Only documents that contain text can be used for training/classification.";
                        loggingContext?.Warn($"{message}");

                        return;
                    }

                    // Control zip.
                    // Does not work with sub-folders/labels
                    if (ControlDatasetPortion > 0)
                    {
                        // Move some files from the training set to the control set.
                        projectControlDir = baseDir + "_control";
                        // Old control output is removed for the same reason as the train
                        // directory.
                        if (Directory.Exists(projectControlDir))
                        {
                            Directory.Delete(projectControlDir, recursive: true);
                        }

                        Directory.CreateDirectory(projectControlDir);

                        // Files are moved out of the train folders before the train archive is
                        // built. This order keeps the control and training sets free of shared
                        // files.
                        controlFilesCount = CompileControlSet();
                        loggingContext?.Info($"Create control zip file.");
                        // Create a zip file - control.zip
                        controlZipPath = baseDir + "_control.zip";
                        if (File.Exists(controlZipPath))
                        {
                            File.Delete(controlZipPath);
                        }

                        // CreateFromDirectory fails if the archive exists, which is why any old
                        // archive was deleted just above.
                        ZipFile.CreateFromDirectory(projectControlDir, controlZipPath);
                        controlFileSize = new FileInfo(controlZipPath).Length;
                    }

                    // Training zip
                    // Works with files and folders
                    loggingContext?.Info($"Create training zip file.");

                    // Create a zip file - train.zip
                    trainZipPath = baseDir + "_train.zip";
                    if (File.Exists(trainZipPath))
                    {
                        File.Delete(trainZipPath);
                    }

                    // The archive keeps the per-class folder layout, so each folder name travels
                    // with its files.
                    ZipFile.CreateFromDirectory(projectTrainDir, trainZipPath);
                    trainFileSize = new FileInfo(trainZipPath).Length;

                    loggingContext?.Info($"Request batch training based on the zip file.");

                    TimeSpan preprocessingTime = TimeSpan.Zero;
                    try
                    {
                        string projectName = classifyConfiguration.DisplayName;
                        // The dashboard shows the run as training from this moment until the
                        // service answers.
                        DashboardData.ModelStatus = new DashboardModelStatus()
                        {
                            TrainingStarted = DateTime.Now,
                            LocalStatus = LocalStatusType.Training,
                            WasDeployed = false
                        };

                        CancelTokenSource.Token.ThrowIfCancellationRequested();
                        // Time spent before the request (collecting, moving and zipping) counts as
                        // preprocessing and is later subtracted from the training duration.
                        preprocessingTime = stopwatch.Elapsed;
                        // controlZipPath stays empty when no control set was built. The call is
                        // awaited, so the run waits here for the service's answer.
                        ModelStatus status = await classifierService.TrainBatchAsync(trainZipPath, controlZipPath, language, projectName, this.FMeasureThreshold, CancelTokenSource.Token);

                        var analyticsEventBuilder = analyticsService.CreateEvent(AnalyticsEvents.TrainingRequest)
                            .WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId.ToString() ?? "")
                            .WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Http)
                            .WithMetric(AnalyticsMetrics.PreprocessingTime, (double)preprocessingTime.Milliseconds)
                            .WithMetric($"{AnalyticsMetrics.NumberOfFiles}-Training", trainingFilesCountPerClass.Sum(entry => (long)entry.Item2))
                            .WithMetric($"{AnalyticsMetrics.FileSize}-Training", (double)trainFileSize)
                            .WithMetric($"{AnalyticsMetrics.NumberOfFiles}-Control", controlFilesCount)
                            .WithMetric($"{AnalyticsMetrics.FileSize}-Control", controlFileSize);
                        // Adds one file-count metric per class, keyed
                        // "ValueListId-ValueListItemId", next to the totals.
                        trainingFilesCountPerClass.ToList().ForEach(classData => analyticsEventBuilder.WithMetric($"{AnalyticsMetrics.NumberOfFiles}-{classData.Item1}", classData.Item2));
                        analyticsEventBuilder.Send();

                        // A null answer from the service is shown on the dashboard as a failed
                        // model.
                        var modelStatus = status == null ? new CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard.DashboardModelStatus(LocalStatusType.Failed) : new CyviRel.ExternalConnectors.SmartClassifier.Indexer.Dashboard.DashboardModelStatus(status);
                        // Only the time after preprocessing is reported as training duration. For
                        // example, 40 s in total with 12 s of preprocessing gives 28,000 ms.
                        double trainingDurationMs = (stopwatch.Elapsed - preprocessingTime).TotalMilliseconds;
                        // LastTrained is stamped for every answered request, deployed or not, so a
                        // rejected model also waits a full interval before the next attempt.
                        UpdateTrainingTimingsAndSetModelStatus(modelStatus, stopwatch.ElapsedMilliseconds, loggingContext);
                        if (status != null)
                        {
                            // WasDeployed false means the service trained but did not put the
                            // model into use.
                            if (status.WasDeployed == false)
                            {
                                // Classifier did not train a model
                                var message = "The trained model was considered not good enough. Next training attempt will wait until next training period.";
                                loggingContext?.Info($"{message}");

                                analyticsService.CreateEvent(AnalyticsEvents.TrainingFailure)
                                    .WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId.ToString() ?? "")
                                    .WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Http)
                                    .WithDuration(trainingDurationMs)
                                    .Send();
                            }
                            else
                            {
                                // Clear cache so that we can reload updated information
                                application.ClearInteractiveServiceCache();

                                // Reached only for a deployed model, after the service cache was
                                // cleared so later lookups load the new model's information.
                                loggingContext?.Info($"Training complete.");
                                this.analyticsService.CreateEvent(AnalyticsEvents.TrainingSuccess)
                                    .WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId.ToString() ?? "")
                                    .WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Http)
                                    .WithMetric(AnalyticsMetrics.NumberOfClasses, (status.Classes?.Count ?? 0))
                                    .WithMetric(AnalyticsMetrics.TrainingDuration, status.TrainingDurationMs)
                                    .WithMetric(AnalyticsMetrics.FMeasure, status.FMeasure)
                                    .WithMetric(AnalyticsMetrics.Recall, status.Recall)
                                    .WithMetric(AnalyticsMetrics.Precision, status.Precision)
                                    .WithMetric(AnalyticsMetrics.TrueNegatives, status.TrueNegatives)
                                    .WithMetric(AnalyticsMetrics.TruePositives, status.TruePositives)
                                    .WithMetric(AnalyticsMetrics.FalseNegatives, status.FalseNegatives)
                                    .WithDuration(trainingDurationMs)
                                    .WithMetric(AnalyticsMetrics.FalsePositives, status.FalsePositives)
                                    .Send();
                            }
                        }
                        else
                        {
                            loggingContext?.Error($"Training failed.");
                            analyticsService.CreateEvent(AnalyticsEvents.TrainingFailure)
                                .WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId.ToString() ?? "")
                                .WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Http)
                                .WithDuration(trainingDurationMs)
                                .Send();
                        }
                    }
                    catch (TimeoutException e)
                    {
                        // A timeout is only logged. The run is not marked interrupted, because the
                        // service may still finish it.
                        loggingContext?.Error(e, $"Training request timed out. Training is still running in the background.");
                    }
                    catch (Exception e)
                    {
                        // Unwrapping an AggregateException gives the innermost message, which is
                        // what the failure event records.
                        if (e is AggregateException)
                        {
                            e = e.GetBaseException();
                        }

                        // Marks the run interrupted so the dashboard can show it did not complete.
                        this.DashboardData.TrainingInterrupted = true;
                        loggingContext?.Error(e, $"Training failed");

                        this.analyticsService.CreateEvent(AnalyticsEvents.TrainingFailure)
                            .WithProperty(AnalyticsProperties.ClassProperty, classifyConfiguration.PropertyDefId.ToString() ?? "")
                            .WithProperty(AnalyticsProperties.CommunicationProtocol, AIAnalyticsProperties.CommunicationProtocols.Http)
                            .WithProperty(AnalyticsProperties.FailureReason, e.Message)
                            .WithDuration((stopwatch.Elapsed - preprocessingTime).TotalMilliseconds)
                            .Send();
                    }

                    stopwatch.Stop();

                    // Reached after either inner catch as well, so this message also appears after
                    // a failed or timed-out request.
                    var loggerMessage = "Finished the whole training process successfully after " + Convert.ToString(1.0 * stopwatch.ElapsedMilliseconds / 1000) + " seconds (stopped timing).";
                    loggingContext?.Info($"{loggerMessage}");
                }
                catch (Exception e)
                {
                    // Receives cancellations and errors from the collection, control-set and
                    // zipping steps, for example when a shutdown cancels the token during
                    // downloads. These are logged at Info level.
                    loggingContext?.Info($"Training thread {Thread.CurrentThread.ManagedThreadId} aborted: {e.Message}");
                }
                finally
                {
                    /* Cleanup directories; include sub-directories */
                    InvokeAndCatchExceptions(() => { this.DashboardData.CurrentTrainStart = null; this.DashboardData.TrainingInProgress = false; }, "Failed to reset training start time.");

                    // When a run stopped early, the path may still be empty or may not exist, and
                    // the Exists check then skips the delete.
                    InvokeAndCatchExceptions(() => { if (Directory.Exists(projectTrainDir)) Directory.Delete(projectTrainDir, recursive: true); }, $"Failed to delete temporary training directory: {projectTrainDir}");
                    InvokeAndCatchExceptions(() => { if (File.Exists(trainZipPath)) File.Delete(trainZipPath); }, $"Failed to delete temporary training zip: {trainZipPath}");

                    InvokeAndCatchExceptions(() => { if (Directory.Exists(projectControlDir)) Directory.Delete(projectControlDir, recursive: true); }, $"Failed to delete temporary control directory: {projectControlDir}");
                    InvokeAndCatchExceptions(() => { if (File.Exists(controlZipPath)) File.Delete(controlZipPath); }, $"Failed to delete temporary control zip: {controlZipPath}");
                } // end Finally
            }
        }

        /// <summary>
        /// Invokes a given action while catching any exceptions that might be thrown.
        /// </summary>
        /// <param name="action">Action to invoke</param>
        /// <param name="failureLogMessage">Log message that is printed on failure.</param>
        /// <param name="failureCallback">Callback that gets invoked on failure.</param>
        private void InvokeAndCatchExceptions(Action action, string failureLogMessage = "", Action<Exception> failureCallback = null)
        {
            // Runs an action and swallows its exception. A failure callback takes precedence over
            // the log message, and an empty message with no callback means the failure is silently
            // ignored.
            try
            {
                action();
            }
            catch (Exception e)
            {
                try
                {
                    if (failureCallback != null)
                    {
                        failureCallback.Invoke(e);
                    }
                    else if (!string.IsNullOrEmpty(failureLogMessage))
                    {
                        this.logger?.Error(e, $"{failureLogMessage}");
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Asks the service to delete the models of the project named after the configuration's
        /// display name. Errors are logged rather than thrown, and a disposed trainer does nothing.
        /// </summary>
        public async Task DeleteModelAsync()
        {
            if (CancelTokenSource == null)
                return;

            string projectName = classifyConfiguration.DisplayName;
            try
            {
                await (await classifierServiceLazy).DeleteModelsAsync(projectName, CancelTokenSource.Token);
            }
            catch (Exception e)
            {
                this.logger?.Error(e, $"Delete request for ${projectName} threw an exception.");
            }
        }

        /// <summary>
        /// Search for sample documents for each of the labels we are interested in from the vault.
        /// </summary>
        /// <param name="loggingContext"></param>
        private IEnumerable<Tuple<string, uint>> CreateTrainingSet(ILoggingContext loggingContext)
        {
            // Builds the per-class training folders. For each label it counts all objects and
            // classifiable objects, applies CanBeClassified, and downloads recent and then older
            // texts. It drops the folder again if the second check fails. It returns one entry per
            // class that passed the first check.
            logger?.Info($"Creating training set.");

            // Get base directory
            var baseDir = Path.GetTempPath() + this.Id + this.Language;

            // Reset indexed files
            this.FileId = 1;
            // filesCount is reset per class at the top of the loop, so each tuple carries one
            // class's total.
            uint filesCount = 0;
            var trainingdataCountPerClass = new List<Tuple<string, uint>>();

            foreach (ClassificationLabel classLabel in this.periodicallyTrainedClassLabels)
            {
                filesCount = 0;
                // A disposed trainer stops the collection between classes.
                if (CancelTokenSource == null)
                {
                    break;
                }
                CancelTokenSource.Token.ThrowIfCancellationRequested();

                // The total count of non-deleted objects in the class is the denominator of the
                // classifiable share.
                var fileCount = GetNumberOfObjectsInClass(classLabel, loggingContext);
                if (fileCount == 0)
                {
                    // No suitable objects overall
                    // -> no need to try any of the below
                    logger?.Info($"There are no suitable objects for classification in this class: {classLabel}");
                    // Skipping empty classes also keeps the later division in CanBeClassified from
                    // using a zero total.
                    continue;
                }

                var classifiableObjectCount = GetNumberOfClassifiableObjectsInClass(classLabel, loggingContext);
                // With 100 objects of which 60 are classifiable, 60 ≥ 23 and 0.6 ≥ 0.5, so the
                // class goes on to download.
                if (CanBeClassified(classLabel, fileCount, classifiableObjectCount))
                {

                    // Create a directory in training set with class name, i.e. value list item
                    var classDir = Path.Combine(baseDir + "_train", GetSerializedLabelName(classLabel));
                    // The folder is named by the serialized label, which is the name
                    // CompileControlSet and the service look for.
                    Directory.CreateDirectory(classDir);

                    // 1) attempt to find documents from the past year
                    var minimumDateTime = DateTime.Today.AddMonths(-12);
                    CancelTokenSource.Token.ThrowIfCancellationRequested();
                    // First pass: objects whose status changed after today minus 12 months, up to
                    // the full target of 112.
                    var recentFileCount = DownloadVaultFiles(classDir, classLabel, minimumDateTime, null, this.TargetTrainingSamplesPerClass, loggingContext, out uint recentFileNumbersProcessed);
                    filesCount += recentFileCount;
                    logger?.Info($"Found {recentFileCount} recent sample documents (from the past year); the rest are older.");

                    // 2) attempt to fill the rest of the training set with older documents
                    if (this.TargetTrainingSamplesPerClass - recentFileCount > 0)
                    {
                        // Entered only when the recent pass left part of the quota unfilled.
                        CancelTokenSource?.Token.ThrowIfCancellationRequested();
                        // Second pass: objects whose status changed on or before the cutoff,
                        // asking only for the missing files. For example, 40 recent files leave 72
                        // to fetch.
                        var olderFileCount = DownloadVaultFiles(classDir, classLabel, null, minimumDateTime, this.TargetTrainingSamplesPerClass - recentFileCount, loggingContext, out uint olderFileNumbersProcessed);
                        filesCount += olderFileCount;
                        // Rechecked with real results: processed objects as the total and written
                        // files as the classifiable count. With 80 processed and 30 written, 30 ≥
                        // 23 but 0.375 < 0.5, so the folder is removed. This recheck only happens
                        // when the recent pass did not reach the target.
                        if (!CanBeClassified(classLabel, recentFileNumbersProcessed + olderFileNumbersProcessed, recentFileCount + olderFileCount))
                        {
                            // The discovered classifiable documents weren't enough to be classified after all
                            // -> delete the directory
                            Directory.Delete(classDir, recursive: true);
                            // The class then contributes zero files to the reported totals.
                            filesCount -= (recentFileCount + olderFileCount);
                        }
                    }
                    // Every class that passed the first check gets an entry, including one whose
                    // folder was removed, whose count is then zero.
                    trainingdataCountPerClass.Add(Tuple.Create($"{classLabel.ValueListId}-{classLabel.ValueListItemId}", filesCount));
                }
            }

            return trainingdataCountPerClass;
        }

        /// <summary>
        /// Move some files from the training set to the control set.
        /// Currently does not work with folders or labels.
        /// </summary>
        /// <returns>The number of files added to the control set.</returns>
        private uint CompileControlSet()
        {
            // For each label whose train folder exists, moves a random share of its files into a
            // matching control folder and returns how many were moved in total.
            logger?.Info($"Creating control set.");
            uint fileCount = 0;
            var baseDir = Path.GetTempPath() + this.Id + this.Language;

            foreach (ClassificationLabel classLabel in this.periodicallyTrainedClassLabels)
            {
                if (CancelTokenSource == null)
                    break;

                var classTrainDir = Path.Combine(baseDir + "_train", GetSerializedLabelName(classLabel));
                // Classes that never got a folder or had it removed are skipped.
                if (Directory.Exists(classTrainDir))
                {
                    var files = new List<string>(Directory.GetFiles(classTrainDir));
                    var numFiles = files.Count;
                    var classControlDir = Path.Combine(baseDir + "_control", GetSerializedLabelName(classLabel));

                    Directory.CreateDirectory(classControlDir);
                    // The count is truncated: 112 files × 0.1 = 11.2 gives 11. With 9 files the
                    // result is 0, and the control folder stays empty.
                    uint filesPerLabel = (uint)(numFiles * this.ControlDatasetPortion);
                    for (int i = 0; i < filesPerLabel; ++i)
                    {
                        CancelTokenSource.Token.ThrowIfCancellationRequested();

                        // numFiles - i equals the current size of the list, because one entry is
                        // removed per pass, so the index always points to a file that has not been
                        // moved.
                        var randomNumber = rnd.Next(0, numFiles - i);
                        var randomFile = files[randomNumber];

                        logger?.Info($"Moving to control set: {randomFile}");
                        // The file keeps its generated name, and moving rather than copying
                        // ensures no file ends up in both sets.
                        File.Move(randomFile, Path.Combine(classControlDir, Path.GetFileName(randomFile)));
                        files.RemoveAt(randomNumber);
                    }

                    fileCount += filesPerLabel;
                }
            }

            return fileCount;
        }

        /// <summary>
        /// Returns the number of objects in the given class
        /// </summary>
        /// <param name="classLabel">class label</param>
        /// <param name="loggingContext"></param>
        /// <returns></returns>
        private uint GetNumberOfObjectsInClass(ClassificationLabel classLabel, ILoggingContext loggingContext)
        {
            // Counts all non-deleted objects with the class value, without the classifiable-object
            // conditions. The result serves as the denominator in CanBeClassified.
            var searchConditions = new M.SearchConditionsClass();
            searchConditions.Add(-1, GetSearchConditionForClass(classLabel));

            // Add condition: Is deleted, false
            var deleteStatusCondition = new M.SearchConditionClass();
            deleteStatusCondition.ConditionType = M.MFConditionType.MFConditionTypeEqual;
            deleteStatusCondition.Expression.SetStatusValueExpression(M.MFStatusType.MFStatusTypeDeleted, null);
            deleteStatusCondition.TypedValue.SetValue(M.MFDataType.MFDatatypeBoolean, false);
            searchConditions.Add(-1, deleteStatusCondition);

            CancelTokenSource.Token.ThrowIfCancellationRequested();
            int count = VaultOperationsApiExecuter.Execute(() => this.Vault.ObjectSearchOperations.GetObjectCountInSearch(searchConditions, M.MFSearchFlags.MFSearchFlagDisableRelevancyRanking), loggingContext, CancelTokenSource.Token);
            // Zero or negative counts become 0 before the cast, which keeps a negative value from
            // wrapping to a huge unsigned number.
            if (count <= 0)
            {
                return 0;
            }
            return (uint)count;
        }
        /// <summary>
        /// Returns the number of classifiable objects in the given class
        /// </summary>
        /// <param name="classLabel">class label</param>
        /// <param name="loggingContext"></param>
        /// <returns></returns>
        private uint GetNumberOfClassifiableObjectsInClass(ClassificationLabel classLabel, ILoggingContext loggingContext)
        {
            // Same as the total count but with the shared classifiable-object conditions, giving
            // the numerator in CanBeClassified.
            var searchConditions = Utilities.GetClassifiableObjectsConditions();
            searchConditions.Add(-1, GetSearchConditionForClass(classLabel));

            CancelTokenSource.Token.ThrowIfCancellationRequested();
            int count = VaultOperationsApiExecuter.Execute(() => this.Vault.ObjectSearchOperations.GetObjectCountInSearch(searchConditions, M.MFSearchFlags.MFSearchFlagDisableRelevancyRanking), loggingContext, CancelTokenSource.Token);
            if (count <= 0)
            {
                return 0;
            }
            return (uint)count;
        }

        /// <summary>
        /// If the number of classified objects in class is large enough, return true.
        /// Otherwise log a warning and return false.
        /// </summary>
        private bool CanBeClassified(ClassificationLabel classLabel, uint classCount, uint classifiableCount)
        {
            // Both limits must hold, an absolute minimum and a share. For example, 200 objects
            // with 90 classifiable gives 90 ≥ 23 but 0.45 < 0.5, so the class is rejected.
            var classifiableObjectPortion = (double)classifiableCount / classCount;
            if (classifiableCount < this.MinimumTrainingSamplesPerClass || classifiableObjectPortion < this.MinimumClassifiableObjectsPortion)
            {
                var message = string.Format("Not enough classifiable objects in this class: {0} ({1}/{2})", classLabel.ToString(), classifiableCount, classCount);
                logger?.Warn($"{message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Download text files of sample documents from vault, that are part of the given class
        /// </summary>
        /// <param name="classDir"> target directory for downloaded files </param>
        /// <param name="classLabel"> get files for this class </param>
        /// <param name="minimumDateTime"> ignore objects whose status changed before this </param>
        /// <param name="maximumDateTime"> ignore objects whose status changed after this </param>
        /// <param name="requestedNumberOfSamplesToDownload"> stop downloading once we have this many objects </param>
        /// <param name="numberProcessed"> we might only process part of the found fields </param>
        /// <param name="parentLoggingContext"> Log context. </param>
        private uint DownloadVaultFiles(string classDir, ClassificationLabel classLabel, DateTime? minimumDateTime, DateTime? maximumDateTime, uint requestedNumberOfSamplesToDownload, ILoggingContext parentLoggingContext, out uint numberProcessed)
        {
            // Searches classifiable objects of the class within the optional date range, visits
            // them in random order and writes each supported, non-empty text into its own file. It
            // stops at the requested count or the size cap. numberProcessed counts every visited
            // candidate, including skipped ones.
            uint numFilesDownloaded = 0;
            numberProcessed = 0;

            var searchConditions = Utilities.GetClassifiableObjectsConditions();
            searchConditions.Add(-1, GetSearchConditionForClass(classLabel));

            // The lower bound is exclusive and the upper bound inclusive on the status-changed
            // date, so with the same cutoff the recent and older passes never return the same
            // object.
            if (minimumDateTime.HasValue)
            {
                // Greater than
                var logDateCondition = new M.SearchConditionClass();
                logDateCondition.ConditionType = M.MFConditionType.MFConditionTypeGreaterThan;
                logDateCondition.Expression.DataPropertyValuePropertyDef = (int)M.MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged;
                logDateCondition.TypedValue.SetValue(M.MFDataType.MFDatatypeTimestamp, minimumDateTime);
                searchConditions.Add(-1, logDateCondition);
            }

            if (maximumDateTime.HasValue)
            {
                // Less than or equal to
                var logDateCondition = new M.SearchConditionClass();
                logDateCondition.ConditionType = M.MFConditionType.MFConditionTypeLessThanOrEqual;
                logDateCondition.Expression.DataPropertyValuePropertyDef = (int)M.MFBuiltInPropertyDef.MFBuiltInPropertyDefStatusChanged;
                logDateCondition.TypedValue.SetValue(M.MFDataType.MFDatatypeTimestamp, maximumDateTime);
                searchConditions.Add(-1, logDateCondition);
            }

            var searchFlags = MFSearchFlags.MFSearchFlagDisableRelevancyRanking;
            CancelTokenSource.Token.ThrowIfCancellationRequested();

            // There can be a very large number of results.
            var objectVersions = VaultOperationsApiExecuter.Execute(() => this.Vault.ObjectSearchOperations.SearchForObjectsByConditionsEx(searchConditions, searchFlags, true, (int)requestedNumberOfSamplesToDownload * 10, 60), parentLoggingContext, CancelTokenSource.Token);

            // With no results the class contributes nothing and numberProcessed stays 0.
            if (objectVersions.Count == 0)
            {
                return 0;
            }

            // Save a copy of object versions in a normal C# list.
            // This will protect us if the original C++ collection gets emptied/destroyed.
            var objectVersionsList = new List<RemoteRef<M.ObjectVersion>>();
            foreach (M.ObjectVersion version in objectVersions)
            {
                // Each version is wrapped in a RemoteRef, and the finally block below releases it
                // once visited.
                objectVersionsList.Add(new RemoteRef<M.ObjectVersion>(version));
            }

            // Create randomly ordered list of object indexes in the array of results
            // This makes training random, prevents issues with property based ordering
            var randomized_indexes = Enumerable.Range(0, objectVersionsList.Count).ToList();
            // Visiting results in random order keeps the sample from following the search's
            // ordering.
            this.Shuffle(randomized_indexes);

            // Duplicate the random indexes for the for_each loop.
            // This ensures that the for_each will not run into issues of having the collection modified on the fly.
            List<int> randomized_indexes_list = new List<int>(randomized_indexes);

            UInt64 totalFilesLength = 0;

            foreach (int currentIndex in randomized_indexes_list)
            {
                if (CancelTokenSource == null)
                    break;

                // Counted before any skip, so the recheck in CreateTrainingSet treats every
                // visited object as part of the total.
                numberProcessed++;
                CancelTokenSource.Token.ThrowIfCancellationRequested();

                try
                {
                    var objectVersion = objectVersionsList[currentIndex].Target;

                    // Vault collections are indexed from 1, so this takes the version's first file
                    // only.
                    ObjectFile objectFile = objectVersion.Files[1];
                    var fileName = objectVersion.GetNameForFileSystem(false);
                    // The stored file name is generated from the counter, so the document's own
                    // name is used only for the extension check and the logs.
                    var pathToSaveFile = Path.Combine(classDir, this.SanitizeFileName(fileName));

                    string fileContents = "";
                    using (var context = logger?.BeginLoggingContext(parentLoggingContext, $"[{fileName}]"))
                    {
                        var ext = Path.GetExtension(fileName);
                        // The leading dot is removed so that ".docx" becomes "docx". The set
                        // lookup is case-sensitive, so the extension has to match the lowercase
                        // entries.
                        if (ext.Length > 1) ext = ext.Substring(1);

                        if (extensionsSupported.Contains(ext) == false)
                        {
                            context?.Info($"Ignoring file \"{fileName}\" due to unsupported file extension.");
                            // The continue skips the sample-limit check below, but the finally
                            // block still releases the remote reference.
                            continue;
                        }

                        context?.Info($"Getting contents of file \"{fileName}\"");

                        // Text comes from the host's intelligence services when it supports silent
                        // text retrieval, and otherwise from the vault's file operations.
                        if (application.ApplicationContext.ServerAccess.Capabilities.IntelligenceServices.HostSupportsSilentObjectTextRetrieval)
                        {
                            fileContents = VaultOperationsApiExecuter.Execute(
                                        () => application.ApplicationContext.ServerAccess.IntelligenceServices.GetTextContent(
                                                objectVersion.ObjVer.ObjID,
                                                objectFile.FileVer,
                                                new CyviRel.Extensibility.IntelligenceServices.ContentExtractionOptions()
                                            ),
                                        context,
                                        CancelTokenSource.Token
                                    );
                        }
                        else
                        {
                            fileContents = VaultOperationsApiExecuter.Execute(
                                        () => this.Vault.ObjectFileOperations.GetTextContentForFile(
                                                objectVersion.ObjVer,
                                                objectFile.FileVer
                                            ),
                                        context,
                                        CancelTokenSource.Token
                                    );
                        }

                        // Blank or whitespace-only text would teach the model nothing, so no file
                        // is written and the object does not count as downloaded.
                        if (string.IsNullOrWhiteSpace(fileContents))
                        {
                            // Do not create empty files
                            context?.Info($"Ignoring file \"{fileName}\" due to empty contents.");
                            continue;
                        }

                        var eachFileLength = Convert.ToUInt64(fileContents.Length);
                        // Once the next text would bring the running total to the cap, the whole
                        // collection for this pass stops, not just this file.
                        if (totalFilesLength + eachFileLength >= MaxTrainingDataSizeInBytes)
                        {
                            context?.Info($"Stopping collection of files as we hit the max file size limit");
                            break;
                        }

                        CancelTokenSource.Token.ThrowIfCancellationRequested();
                        // Each generated name is new, so appending in practice creates one file
                        // per object.
                        File.AppendAllText(pathToSaveFile, fileContents);
                        // Both counters advance only after a successful write, so a failed write
                        // counts as processed but not as downloaded.
                        totalFilesLength += eachFileLength;
                        numFilesDownloaded++;
                    }
                }
                catch (OperationCanceledException)
                {
                    logger?.Info($"Operation canceled by the requester.");
                    // Rethrown so the cancellation ends the whole training run instead of just
                    // skipping one file.
                    throw;
                }
                catch (IOException ioException)
                {
                    // Write error description as log.
                    if ((ioException.HResult & 0x0000FFFF) == ErrorHandleDiskFull || (ioException.HResult & 0x0000FFFF) == ErrorDiskFull)
                    {
                        // No disk space left.
                        var message = "Error: Not enough space in disk for provider? This occurred when compiling the training sample";
                        // Only disk-full errors are logged. Any other I/O error for one file is
                        // passed over and the loop moves on.
                        logger?.Error(ioException, $"{message}");
                    }
                }
                catch (Exception e)
                {
                    // Any other failure for one object, for example a text extraction error, is
                    // logged and the loop continues with the next candidate.
                    logger?.Warn(e, $"Error in downloading the text for file");
                }
                finally
                {
                    // Runs after every visited candidate, whether it was skipped, written or
                    // failed.
                    objectVersionsList[currentIndex].Release();
                }

                // only request up to the maximum amount of objects per class that we want
                if (numFilesDownloaded >= requestedNumberOfSamplesToDownload)
                {
                    // This check runs only after a successful write or a caught error, because the
                    // skip paths continue before reaching it.
                    logger?.Info($"Stopping collection of files as we hit the sample limit.");
                    break;
                }
            }

            return numFilesDownloaded;
        }

        // We have to do this because the index names can be duplicated, which is not allowed on the server side.
        // We also sanitize the name because the model doesn't like special character in the names.
        private string SanitizeFileName(string filename)
        {
            // The name depends only on the counter: the first call after a reset gives sf_1.txt,
            // the next sf_2.txt, so there are never duplicates and no special characters.
            return "sf_" + this.FileId++ + ".txt";
        }

        private void Shuffle<T>(IList<T> list)
        {
            // Fisher–Yates shuffle. Going from the end, each slot is swapped with a random slot at
            // or before it. For [0, 1, 2], slot 2 first swaps with a random index 0–2, then slot 1
            // with index 0–1.
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = this.rnd.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// Sets dashboard values for training-related timing and updates the model status.
        /// </summary>
        /// <param name="status">New model status</param>
        /// <param name="elapsedMillis">Training duration (in milliseconds)</param>
        /// <param name="timestamp">Timestamp for training end, defaults to current time if unspecified</param>
        private void UpdateTrainingTimingsAndSetModelStatus(DashboardModelStatus status, long elapsedMillis, ILoggingContext parentLoggingContext, DateTime? timestamp = null)
        {
            // LastTrained is what RequestTraining measures the retrain interval from, so this also
            // sets when the next training may start.
            this.DashboardData.LastTrained = timestamp ?? DateTime.Now;
            this.DashboardData.LastTrainedDuration = elapsedMillis;

            // Attempt to replace the class labels with their name equivalents.
            // Note: This is done here since it is too expensive to do during periodic updates (e.g. UpdateModelStatusAsync).
            status?.Classes?.ForEach(x =>
            {
                // Class labels reported by the service are the serialized folder names. They are
                // turned back into readable value names where that works, and any that cannot be
                // decoded are kept unchanged.
                bool success = ClassificationLabelSerializer.TryDeserialize(x.ClassLabel, true, this.Vault, parentLoggingContext, out ClassificationLabel classificationLabel);
                x.ClassLabel = success ? classificationLabel.Label : x.ClassLabel;
            });
            // The status is stored only after the labels are rewritten, so the dashboard never
            // sees the raw serialized names from this path.
            this.DashboardData.ModelStatus = status;
        }

        private async Task PeriodicUpdateModelStatusAsync()
        {
            // The loop ends when cancelled or when the stored status no longer has a training
            // start, which the service reports once training is over.
            while (CancelTokenSource != null && !CancelTokenSource.Token.IsCancellationRequested && this.DashboardData.ModelStatus.TrainingStarted != null)
            {
                await Task.WhenAll(UpdateModelStatusAsync(), Task.Delay(trainingStatusIntervalMs, CancelTokenSource.Token));
            }
        }

        // Is called to fetch when the percentage changes (post-processing) and to handle autodeploy from server side etc
        private async Task UpdateModelStatusAsync()
        {
            // Fetches the current model status from the service and stores it. If the service
            // reports no running training, it also records the run as finished, measured from the
            // stored start time.
            string projectName = classifyConfiguration.DisplayName;
            var classifierService = await classifierServiceLazy;

            using (var loggingContext = logger?.BeginLoggingContext($"[UpdateModelStatusAsync]"))
            {
                try
                {
                    // The stored start time is read before the status is replaced, since the new
                    // status may no longer carry it.
                    DateTime lastTrainedTimestamp = this.DashboardData.ModelStatus.TrainingStarted.Value.ToLocalTime();
                    ModelStatus status = await classifierService.GetStatusAsync(this.Language, projectName, CancelTokenSource.Token);

                    this.DashboardData.ModelStatus = new DashboardModelStatus(status);

                    // In some edge cases, the model status might not indicate a complete training
                    // even when it was finished (when loading the dashboard after a classifier "restart").
                    // Therefore we manually indicate training as complete with the timestamp
                    // of the service going active.
                    if (status.TrainingStarted == null)
                    {
                        // Elapsed time runs from the recorded start to now, so a training that
                        // started 30 minutes ago gives 1,800,000 ms. LastTrained is set to the
                        // start time, not to now.
                        long elapsedMillis = (long)(DateTime.Now - lastTrainedTimestamp).TotalMilliseconds;
                        UpdateTrainingTimingsAndSetModelStatus(this.DashboardData.ModelStatus, elapsedMillis, loggingContext, lastTrainedTimestamp);
                    }
                }
                catch (Exception e)
                {
                    loggingContext?.Error(e, $"Status request for ${projectName} threw an exception");
                }
            }
        }

        /// <summary>
        /// Logs the network check results. A system error alone is logged as an error; otherwise
        /// ping, lookup and request results are combined into one log entry.
        /// </summary>
        private void DisplayNetworkErrors(NetworkTestResults result)
        {
            if (!string.IsNullOrEmpty(result.SystemError))
            {
                this.logger?.Error($"Classifier Health Status: {result.SystemError}");
            }
            else
            {
                StringBuilder s = new StringBuilder();
                s.AppendLine("Classifier Health Status:");
                if (result.RequestStatus != "OK")
                {
                    // Ping details are only shown when the test request did not return OK, and a
                    // round-trip time of 0 is left out of the text.
                    s.AppendLine("Internet Ping: " + result.PingStatus + (result.PingRoundtripTime == 0 ? "" : string.Format(". Time: {0} ms.", result.PingRoundtripTime)));
                }
                else
                {
                    s.AppendLine("Internet Ping: OK");
                }

                s.AppendLine("M-Files Host Lookup: " + result.DnsStatus);
                s.AppendLine("M-Files Test Response: " + result.RequestStatus);

                /* Log the results */
                LogLevel logLevel = LogLevel.Info;
                // The comparison trims and uppercases the statuses, so "ok " counts as OK. Warn is
                // used only when every check is OK but the ping took over 500 ms; any other
                // combination is logged at Info.
                if (result.PingStatus.Trim().ToUpper() == "OK" && result.DnsStatus.Trim().ToUpper() == "OK" && result.RequestStatus.Trim().ToUpper() == "OK" && result.PingRoundtripTime > 500)
                {
                    logLevel = LogLevel.Warn;
                }

                this.logger?.Log(logLevel, $"{s.ToString()}");
            }
        }

        private bool disposed = false;
        /// <summary>
        /// Standard dispose pattern. Managed resources are released only when called from
        /// Dispose(), and the disposed flag makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Cancelling before disposing stops the loops, any running training and any
                    // pending client start-up. Setting the field to null afterwards is the signal
                    // the other methods check for.
                    CancelTokenSource.Cancel();
                    CancelTokenSource.Dispose();
                    CancelTokenSource = null;

                    // Call the Dispose method on the underlying client if it finished starting; a
                    // start-up the cancellation above stopped has no client to dispose
                    if (classifierServiceLazy.IsValueCreated && classifierServiceLazy.Value.Status == TaskStatus.RanToCompletion)
                        (classifierServiceLazy.GetAwaiter().GetResult() as IDisposable)?.Dispose();
                }

                // Set even when disposing is false, so a later Dispose(true) call would skip the
                // cleanup.
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime that no finalization is needed once cleanup has run.
            GC.SuppressFinalize(this);
        }
    }
}
