/*
 * Produces metadata suggestions for documents by sending them to a remote prediction service and
 * turning the returned property-value predictions into typed suggestions. It also records messages
 * and request progress both to a log file and to a shared dashboard object. The constructor wires
 * up the remote service, a classifier and a value list synchronizer, and subscribes to remote
 * events that update DashboardData. ExtractMetadata checks enablement and authentication, resolves
 * the class, builds a property-id mapping from the declaration, calls the predictor synchronously
 * and drops predictions that repeat existing values. All remote calls share one cancellation
 * token, which Dispose cancels before tearing the helpers down.
 */
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.SimpleLog;
using CyviRel.SmartMetadata.Dashboard;
using CyviRel.SmartMetadata.Configuration;
using CyviRel.SmartMetadata.Dashboard.Model;
using CyviRel.SmartMetadata.Analytics;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.SmartMetadata.Remote;
using SolviVio.MultiserverMode;

namespace CyviRel.SmartMetadata
{
    /// <summary>
    /// Service provider that predicts metadata for documents.
    /// </summary>
    public class MetadataPredictorIntelligenceProvider
        : MarshalByRefObject
        , IIntelligenceProvider
        , IDisposable
        , IMetadataPredictorLogger
        , IDashboardDataProvider
    {
        /// <summary>
        /// Client for the prediction backend; its request and connection events drive the dashboard
        /// state, and every call on it uses the shared cancellation token.
        /// </summary>
        private readonly MetadataPredictorRemoteService remoteService;
        private readonly IntelligenceServiceConfiguration<MetadataPredictorConfiguration> structureConfig;
        private readonly MetadataPredictorApplication application;
        private readonly MetadataPredictorIntelligenceService parentService;
        private readonly ConfigurationConverter configurationConverter;
        private readonly Log log;
        /// <summary>
        /// Fixed at construction and combined with Declaration.Enabled in CanExtractMetadata, so a
        /// provider built with errors refuses every extraction request.
        /// </summary>
        private bool hasConfigurationErrors;
        /// <summary>
        /// Handed to the remote configuration as its minimum confidence setting.
        /// </summary>
        private readonly double minimumRequiredConfidence = 0.6;
        /// <summary>
        /// Set for the duration of UpdateStatusAsync so that a second call made while one is
        /// running returns immediately instead of overlapping.
        /// </summary>
        private bool statusUpdateInProgress = false;
        private readonly ClassifierService classifierService;
        private readonly ValueListSynchronizer valueListSynchronizer;
        private readonly AnalyticsService analyticsService;
        /// <summary>
        /// One source for the whole provider lifetime; Dispose cancels it, which ends pending
        /// activation, prediction, status and training calls.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Makes Dispose(bool) do its work once; later calls, including the finalizer, return at
        /// once.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Extensions are listed without a leading dot and matched case-insensitively, so "PDF" and
        /// "pdf" are treated alike; the set is passed to the remote configuration.
        /// </summary>
        private readonly HashSet<string> acceptedFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "doc",
            "docx",
            "txt",
            "pdf"
        };

        public string Name { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the provider is configured to process extension requests.
        /// </summary>
        public bool CanExtractMetadata => Declaration.Enabled && !hasConfigurationErrors;

        public IntelligenceServiceDeclaration Declaration => Configuration.Declaration;

        /// <summary>
        /// Gets configuration that is unique for this provider instance.
        /// </summary>
        public MetadataPredictorConfiguration CustomConfiguration => structureConfig.CustomConfiguration;

        /// <summary>
        /// Created in the constructor before logging is configured, because ConfigureLogging writes
        /// dashboard messages into it.
        /// </summary>
        public MetadataPredictorDashboardData DashboardData { get; set; }

        /// <summary>
        /// Non-generic view of the same structureConfig object, used where only the declaration is
        /// needed.
        /// </summary>
        private IntelligenceServiceConfiguration Configuration => structureConfig;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parentService">Service instance that has created this provider instance.</param>
        /// <param name="instanceName">Name of this provider instance.</param>
        /// <param name="structureConfig">Configuration</param>
        /// <param name="hasConfigurationErrors">Flag that is true, if the provider instance has been configured with errors, false otherwise.</param>
        public MetadataPredictorIntelligenceProvider(MetadataPredictorIntelligenceService parentService,
            string instanceName,
            IntelligenceServiceConfiguration<MetadataPredictorConfiguration> structureConfig,
            bool hasConfigurationErrors,
            MetadataPredictorApplication application,
            AnalyticsService analyticsService)
        {
            this.application = application;
            this.parentService = parentService;
            Name = instanceName;
            // Must be assigned before ConfigureLogging, which reads CustomConfiguration from it.
            this.structureConfig = structureConfig;
            this.hasConfigurationErrors = hasConfigurationErrors;
            this.analyticsService = analyticsService;

            // Must exist before ConfigureLogging runs, since AddDashboardMsg writes into this
            // object.
            DashboardData = new MetadataPredictorDashboardData();
            DashboardData.HasConfigurationErrors = hasConfigurationErrors;

            configurationConverter = new ConfigurationConverter(this.application.ApplicationContext);
            // The log field stays null until this returns, so AddMsg cannot be used before this
            // line.
            log = ConfigureLogging();
            var flaggedFeatures = new SmartMetadataFlaggedFeatures(this.application.ApplicationContext);
            // Remote settings come from the custom configuration plus feature flags; KeyName must
            // have at least one entry, as only its first element is used.
            var configuration = new MetadataPredictorRemoteConfiguration()
            {
                UseGrpc = flaggedFeatures.CanUseGrpc,
                VerifyTokens = flaggedFeatures.CanVerifyTokens,
                Endpoint = structureConfig.CustomConfiguration.Endpoint,
                Port = structureConfig.CustomConfiguration.Port,
                ApiKey = structureConfig.CustomConfiguration.ApiKey,
                VaultGuid = application.ApplicationContext.PermanentVault.GetGUID(),
                HttpTimeout = structureConfig.CustomConfiguration.HttpTimeout,
                KeyName = structureConfig.CustomConfiguration.KeyName[0],
                KeyServer = structureConfig.CustomConfiguration.KeyServer,
                KeyTenantId = structureConfig.CustomConfiguration.KeyTenantId,
                KeyClientId = structureConfig.CustomConfiguration.KeyClientId,
                KeyClientSecret = structureConfig.CustomConfiguration.KeyClientSecret,
                AcceptedFileExtensions = acceptedFileExtensions,
                MinimumRequiredConfidence = minimumRequiredConfidence
            };

            // The configuration monitor is looked up by this instance's Name, and this provider is
            // passed in as the logger.
            remoteService = new MetadataPredictorRemoteService(configuration, parentService.GetConfigurationMonitor(Name), configurationConverter, this, analyticsService);
            // Both subscriptions are removed again in Dispose before the remote service is
            // disposed.
            remoteService.RequestStatusChangedEvent += HandleRequestStatusChangedEvent;
            remoteService.ServerConnectionStatusChangedEvent += HandleServerConnectionStatusChangedEvent;

            classifierService = new ClassifierService(application, this, this.analyticsService);
            // The synchronizer gets AddMsg as its logging callback, so its messages reach both the
            // log and the dashboard.
            valueListSynchronizer = new ValueListSynchronizer(this.parentService.ApplicationContext.PermanentVault, this.structureConfig, AddMsg, application);

            AddMsg($"Instance name: {Name}", VerbosityOptions.Debug);
            AddMsg("Created M-Files Smart Metadata provider.", VerbosityOptions.Info);
        }

        /// <summary>
        /// Maps a remote request event onto the matching dashboard state. Configure and Status
        /// requests update ConfigState or StatusState. Train requests only stamp the UTC trigger
        /// time for their model and leave state null, so the method returns before the status
        /// switch.
        /// </summary>
        private void HandleRequestStatusChangedEvent(object sender, RequestEventArgs requestEventArgs)
        {
            AsyncRequestState state = null;

            switch (requestEventArgs.RequestType)
            {
                case RequestType.Configure:
                    state = DashboardData.ConfigState;
                    break;
                case RequestType.Status:
                    state = DashboardData.StatusState;
                    break;
                case RequestType.Train:
                    DashboardData.LastTrainTriggerTime[requestEventArgs.ModelIdentifier] = DateTime.UtcNow;
                    break;
                default:
                    break;
            }

            if (state == null)
            {
                return;
            }

            // Sent marks the state as requested, Success clears it to success, Fail records the
            // event's message as the error; any other status leaves it unchanged.
            switch (requestEventArgs.RequestStatus)
            {
                case RequestStatus.Sent:
                    state.Request();
                    break;
                case RequestStatus.Success:
                    state.Success();
                    break;
                case RequestStatus.Fail:
                    state.Error(requestEventArgs.Message);
                    break;
                default:
                    break;
            }
        }

        private void HandleServerConnectionStatusChangedEvent(object sender, ServerConnectionStatus serverConnectionStatus)
        {
            // Only the latest reported connection status is kept.
            DashboardData.ServerStatus = serverConnectionStatus;
        }

        /// <summary>
        /// Builds the log from the logging configuration. A configured path is probed for write
        /// access first; if it is blank or fails the probe, a temp file is used instead. For
        /// example, an unwritable path yields a temp-file log plus an error message giving the path
        /// and the exception, written to the dashboard and into the new log.
        /// </summary>
        private Log ConfigureLogging()
        {
            Log log;

            var configuration = CustomConfiguration.LoggingConfiguration;

            if (configuration.Enabled)
            {
                string logPath = "";
                string pathSettingsIssue = "";
                if (!string.IsNullOrWhiteSpace(configuration.Path))
                {
                    try
                    {
                        // Appending an empty string creates the file if it is missing and leaves
                        // existing content intact, so this only tests that the path is writable.
                        using (var writer = System.IO.File.AppendText(configuration.Path))
                        {
                            writer.Write("");
                        }

                        logPath = configuration.Path;
                    }
                    catch (Exception ex)
                    {
                        pathSettingsIssue = "Could not write to " + configuration.Path + "; using temp file instead." + Environment.NewLine +
                            ex.Message + Environment.NewLine +
                            ex.StackTrace;
                    }
                }

                // Covers both an empty configured path and a failed probe.
                if (string.IsNullOrWhiteSpace(logPath))
                {
                    // Path.GetTempFileName creates a new empty, uniquely named file in the temp
                    // folder.
                    logPath = Path.GetTempFileName();
                }

                log = new Log(logPath, LogOptions.Append, configuration.Level)
                {
                    EnableLogRollover = true
                };

                // The probe failure is recorded only now, because no Log existed when it was
                // caught.
                if (!string.IsNullOrWhiteSpace(pathSettingsIssue))
                {
                    AddDashboardMsg(pathSettingsIssue, VerbosityOptions.Error);
                    log.AddMsg(pathSettingsIssue, VerbosityOptions.Error);
                }

                // Writes to the dashboard and the local log directly, because AddMsg would use the
                // log field, which is not assigned until this method returns.
                AddDashboardMsg("Logging to " + log.LogFilename, VerbosityOptions.Info);
                log.AddMsg("Logging to " + log.LogFilename, VerbosityOptions.Info);
            }
            else
            {
                // Logging is disabled, so a Log built with no arguments is used.
                log = new Log();
            }

            return log;
        }

        /// <summary>
        /// Reports a network test result as one message. A SystemError is logged alone as an error
        /// and nothing else is reported. Otherwise the ping line is included only when the test
        /// request did not return "OK", with the round trip appended when it is non-zero. Severity
        /// is Error when any of ping, DNS or request is not "OK", Warning when all are OK but the
        /// round trip exceeds 500 ms, and Info otherwise; all OK at 620 ms gives a Warning message
        /// without a ping line.
        /// </summary>
        public void DisplayNetworkErrors(ServerBackends.Common.Utils.NetworkTestResults result)
        {
            if (!string.IsNullOrEmpty(result.SystemError))
            {
                AddMsg($"Smart Metadata Health Status: {result.SystemError}", VerbosityOptions.Error);
                return;
            }

            var builder = new StringBuilder();
            builder.AppendLine("Smart Metadata Health Status:");

            if (result.RequestStatus != "OK")
            {
                builder.AppendLine("Internet Ping: " + result.PingStatus + ((result.PingRoundtripTime == 0) ? "" : $". Time: {result.PingRoundtripTime} ms."));
            }

            builder.AppendLine("M-Files Host Lookup: " + result.DnsStatus);
            builder.AppendLine("M-Files Test Response: " + result.RequestStatus);

            var verbosity = VerbosityOptions.Info;
            if (result.PingStatus != "OK" || result.DnsStatus != "OK" || result.RequestStatus != "OK")
            {
                verbosity = VerbosityOptions.Error;
            }
            else if (result.PingRoundtripTime > 500)
            {
                verbosity = VerbosityOptions.Warning;
            }

            AddMsg(builder.ToString(), verbosity);
        }

        /// <summary>
        /// Activates the remote service with the current configuration before starting value list
        /// synchronization; both use the provider's shared token and batch processor.
        /// </summary>
        internal void StartBackgroundTasks(AppTaskBatchProcessor batchProcessor)
        {
            remoteService.Activate(structureConfig, cancellationTokenSource.Token);
            valueListSynchronizer.Start(batchProcessor);
        }

        public void RunTask(AppTaskBatchProcessor batchProcessor, TaskProcessorJob job)
        {
            // Blocks until the synchronizer's task finishes; GetAwaiter().GetResult() rethrows its
            // exception directly instead of wrapping it in an AggregateException.
            valueListSynchronizer.RunTaskAsync(batchProcessor, job).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Both guards log the reason and throw ApplicationException instead of returning an empty
        /// result. Inside the try, any failure is logged, marks the result non-cacheable and sends
        /// a failure analytics event, and the result is still returned with whatever suggestions
        /// were added before the failure.
        /// </summary>
        public MetadataResult ExtractMetadata(IOperationContext operationContext, MetadataRequest request)
            {
            if (!CanExtractMetadata)
            {
                string message = $"Metadata could not be automatically extracted. The M-Files Smart Metadata intelligence service is disabled or has an invalid configuration. Please use the M-Files Admin tool to review and correct the configuration in the vault {this.parentService.ApplicationContext.PermanentVault.Name} ({this.parentService.ApplicationContext.PermanentVault.GetGUID()}). Note that configuration issues may also result from changes in the vault metadata structure.";
                AddMsg(message, VerbosityOptions.Error);
                throw new ApplicationException(message);
            }

            if (!remoteService.IsAuthenticated)
            {
                string message = "Metadata could not be automatically extracted. The M-Files Smart Metadata cloud service could not be reached. It is either offline or the service configuration is invalid.";
                AddMsg(message, VerbosityOptions.Error);
                throw new ApplicationException(message);
            }

            var stopwatch = Stopwatch.StartNew();

            var result = new MetadataResult();

            try
            {
                AddMsg("Checking existing metadata for class", VerbosityOptions.Trace);
                // Prefers the remote configuration currently active in the monitor and falls back
                // to converting the local configuration.
                var remoteConfiguration = this.parentService.GetConfigurationMonitor(Name).ActiveRemoteConfiguration;
                remoteConfiguration = remoteConfiguration ?? configurationConverter.Convert(structureConfig);

                // The classifier may write into result and reports the class id and whether the
                // classifier property is present.
                bool classFound = classifierService.TryGetClass(operationContext, request, result, remoteConfiguration, out int classId, out bool classifierPropertyExists);

                if (!classFound)
                {
                    // When no class is found the result is returned as non-cacheable, and this
                    // early return also skips the duration update below.
                    result.Cacheable = false;
                    return result;
                }

                var mappingsByPropertyId = GetMappingsByPropertyId();


                // Only property ids with a valid mapping are requested; the class property and
                // class id are sent only when the classifier property exists, otherwise both are
                // null. The call blocks the calling thread until the prediction arrives.
                var predictedSuggestions = remoteService.PredictAsync(request, mappingsByPropertyId.Keys, classifierPropertyExists ? (int?)remoteConfiguration.ClassPropertyId : null, classifierPropertyExists ? (int?)classId : null, cancellationTokenSource.Token).GetAwaiter().GetResult();
                ProcessPredictResponse(request, predictedSuggestions, mappingsByPropertyId, operationContext.TransactionVault, result);
            }
            catch (Exception ex)
            {
                // Elapsed time is captured before logging so the failure event's processing time
                // excludes the logging work.
                var elapsed = stopwatch.Elapsed;

                AddExceptionMsg("Extract metadata failed", ex, VerbosityOptions.Error, VerbosityOptions.Error);
                result.Cacheable = false;

                analyticsService.CreateEvent(AnalyticsEvents.PredictFailure)
                    .WithMetric(AnalyticsMetrics.ProcessingTime, elapsed.TotalMilliseconds)
                    .WithProperty(AnalyticsMetrics.FailureReason, ex.Message)
                    .Send();
            }

            stopwatch.Stop();
            // Converts milliseconds to seconds for the dashboard average, for example 1250 ms
            // becomes 1.25.
            DashboardData.UpdateAvgDuration(stopwatch.ElapsedMilliseconds / 1000.0);
            AddMsg($"ExtractMetadata took {stopwatch.ElapsedMilliseconds}ms", VerbosityOptions.Debug);

            return result;
        }

        internal async Task ConfigureRemoteServiceAsync(IntelligenceServiceConfiguration<MetadataPredictorConfiguration> configuration)
        {
            // Uses the provider's shared token, so the call is cancelled when the provider is
            // disposed.
            await remoteService.ConfigureAsync(configuration, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Builds the lookup of suggestion declarations by property definition id. Declarations
        /// without a PropertyDefId are skipped with a warning. When two declarations name the same
        /// property, the later one replaces the earlier, so each id maps to exactly one
        /// declaration.
        /// </summary>
        private Dictionary<int, MetadataSuggestionDeclaration> GetMappingsByPropertyId()
        {
            AddMsg("Determining valid property mappings.", VerbosityOptions.Trace);

            var mappingsByPropertyId = new Dictionary<int, MetadataSuggestionDeclaration>();
            foreach (var mapping in Configuration.Declaration.Suggestions)
            {
                if (mapping.PropertyDefId.HasValue)
                {
                    mappingsByPropertyId[mapping.PropertyDefId.Value] =
                        mapping;
                }
                else
                {
                    AddMsg($"Invalid property mapping: {mapping.Term}", VerbosityOptions.Warning);
                }
            }

            AddMsg($"{mappingsByPropertyId.Count} valid property mappings found.", VerbosityOptions.Trace);

            return mappingsByPropertyId;
        }

        /// <summary>
        /// Turns one prediction into a typed suggestion chosen by its data type. Returns null when
        /// the property has no mapping or a date, floating or integer value cannot be converted;
        /// the failure is logged and the caller then skips the prediction.
        /// </summary>
        private MetadataSuggestion CreateMetadataSuggestion(ServerBackends.MetadataPredictor.Client.Model.PropertyValueSuggestion predictedSuggestion, Dictionary<int, MetadataSuggestionDeclaration> mappingsByPropertyId, Vault vault)
        {
            AddMsg("Converting prediction into metadata suggestion for property " +
                $"(ID={predictedSuggestion.PropertyDef}).", VerbosityOptions.Trace);
            if (!mappingsByPropertyId.TryGetValue(predictedSuggestion.PropertyDef, out var mapping))
            {
                AddMsg($"Could not convert prediction for property (ID={predictedSuggestion.PropertyDef}) " +
                    "into metadata suggestion", VerbosityOptions.Warning);
                return null;
            }

            MetadataSuggestion result = null;
            var value = predictedSuggestion.Value.ToString();

            if (predictedSuggestion.PropertyDataType ==
                ServerBackends.Common.Model.PropertyDataType.Date)
            {
                try
                {
                    AddMsg($"Converting {predictedSuggestion.PropertyDataType} prediction into " +
                        $"DateValueMetadataSuggestion for {mapping.Term}.", VerbosityOptions.Trace);

                    // A DateTime value is used as is; any other value must be a string in
                    // yyyy-MM-dd form, parsed with the invariant culture, or a FormatException is
                    // caught below.
                    var date = predictedSuggestion.Value is DateTime dateTime ? dateTime : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Drops the time of day and kind, so only year, month and day are carried into
                    // the suggestion; these always fit in ushort.
                    var normalized = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Unspecified);
                    result = new DateValueMetadataSuggestion(mapping.Term, (ushort)normalized.Year, (ushort)normalized.Month, (ushort)normalized.Day,
                        predictedSuggestion.Confidence);
                }
                catch (FormatException ex)
                {
                    AddExceptionMsg($"Failed to normalize a date", ex, VerbosityOptions.Error, VerbosityOptions.Error);
                }
            }
            else if (predictedSuggestion.PropertyDataType ==
                ServerBackends.Common.Model.PropertyDataType.Floating)
            {
                try
                {
                    AddMsg($"Converting {predictedSuggestion.PropertyDataType} prediction into " +
                        $"DoubleValueMetadataSuggestion for {mapping.Term}.", VerbosityOptions.Trace);

                    // A double value is used as is; otherwise the string is parsed with the
                    // invariant culture, so a comma is never read as a decimal separator.
                    double normalized = predictedSuggestion.Value is double d ? d : double.Parse(value, CultureInfo.InvariantCulture);

                    result = new DoubleValueMetadataSuggestion(mapping.Term, normalized,
                        predictedSuggestion.Confidence);
                }
                catch (FormatException ex)
                {
                    AddExceptionMsg($"Failed to normalize a floating point number", ex, VerbosityOptions.Error, VerbosityOptions.Error);
                }
            }
            else if (predictedSuggestion.PropertyDataType ==
                ServerBackends.Common.Model.PropertyDataType.Integer)
            {
                try
                {
                    AddMsg($"Converting {predictedSuggestion.PropertyDataType} prediction into " +
                        $"IntValueMetadataSuggestion for {mapping.Term}.", VerbosityOptions.Trace);

                    // A long value is used directly; otherwise only digits with optional thousands
                    // separators parse, so "1,234" gives 1234 while "-5" fails because a leading
                    // sign is not allowed.
                    long? normalized = null;
                    if (predictedSuggestion.Value is long l)
                    {
                        normalized = l;
                    }
                    else if (int.TryParse(value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var num))
                    {
                        normalized = num;
                    }

                    // Values outside the int range are rejected, for example a long of 3000000000
                    // is logged as a failure and yields no suggestion.
                    if (normalized.HasValue && normalized.Value >= int.MinValue &&
                        normalized.Value <= int.MaxValue)
                    {
                        result = new IntValueMetadataSuggestion(mapping.Term, (int)normalized.Value,
                            predictedSuggestion.Confidence);
                    }
                    else
                    {
                        AddMsg($"Failed to normalize an integer number", VerbosityOptions.Error);
                    }
                }
                catch (FormatException ex)
                {
                    AddExceptionMsg($"Failed to normalize an integer number", ex, VerbosityOptions.Error, VerbosityOptions.Error);
                }
            }

            else if (predictedSuggestion.PropertyDataType == ServerBackends.Common.Model.PropertyDataType.Lookup
                || predictedSuggestion.PropertyDataType == ServerBackends.Common.Model.PropertyDataType.MultiSelectLookup)
            {
                // A long value is taken as the id of an item in the property's value list and
                // resolved to a vault reference; any other value becomes a text suggestion. Errors
                // from these vault calls are not caught here and reach ExtractMetadata's handler.
                if (predictedSuggestion.Value.GetType().Equals(typeof(long)))
                {

                    AddMsg($"Converting {predictedSuggestion.PropertyDataType} prediction into " +
                    $"VaultReferenceMetadataSuggestion for {mapping.Term}.", VerbosityOptions.Trace);
                    var lookupPropertyDef = vault.PropertyDefOperations.GetPropertyDef(predictedSuggestion.PropertyDef);

                    var item = vault.ValueListItemOperations.GetValueListItemByID(lookupPropertyDef.ValueList, Convert.ToInt32(predictedSuggestion.Value));
                    result = new VaultReferenceMetadataSuggestion(mapping.Term, item.ObjID,
                            predictedSuggestion.Confidence);
                }
                else
                {
                    AddMsg($"Converting {predictedSuggestion.PropertyDataType} prediction into " +
                    $"TextValueMetadataSuggestion for {mapping.Term}.", VerbosityOptions.Trace);
                    result = new TextValueMetadataSuggestion(mapping.Term, value,
                            predictedSuggestion.Confidence);
                }

            }
            else
            {
                // Every other data type is passed through as text using the value's string form.
                AddMsg($"Converting {predictedSuggestion.PropertyDataType} prediction into " +
                    $"TextValueMetadataSuggestion for {mapping.Term}.", VerbosityOptions.Trace);
                result = new TextValueMetadataSuggestion(mapping.Term, value,
                    predictedSuggestion.Confidence);
            }

            return result;
        }

        /// <summary>
        /// Uses the same verbosity for the log and the dashboard.
        /// </summary>
        public void AddMsg(string msg, VerbosityOptions verbosityOfThisMsg = VerbosityOptions.Debug)
        {
            AddMsg(msg, verbosityOfThisMsg, verbosityOfThisMsg);
        }

        public void AddMsg(string msg, VerbosityOptions logVerbosity, VerbosityOptions dashboardVerbosity = VerbosityOptions.Debug)
        {
            // The dashboard copy is filtered by AddDashboardMsg; the log applies its own
            // configured level.
            AddDashboardMsg(msg, dashboardVerbosity);
            this.log.AddMsg(msg, logVerbosity);
        }

        public void AddExceptionMsg(string msg, Exception exception, VerbosityOptions logVerbosity = VerbosityOptions.Error, VerbosityOptions dashboardVerbosity = VerbosityOptions.Error)
        {
            // Appends the exception message and stack trace on separate lines to the given text.
            msg = msg + Environment.NewLine + exception.Message + Environment.NewLine + exception.StackTrace;
            AddDashboardMsg(msg, dashboardVerbosity);
            this.log.AddMsg(msg, logVerbosity);
        }

        private void AddDashboardMsg(string msg, VerbosityOptions verbosityOfThisMsg = VerbosityOptions.Debug)
        {
            // Only messages whose verbosity compares greater than or equal to Info reach the
            // dashboard, whose queue is capped at the configured length.
            var verbosityOfDashboardMsgs = VerbosityOptions.Info;
            if (verbosityOfThisMsg >= verbosityOfDashboardMsgs)
            {
                this.DashboardData.AddMsg(msg, CustomConfiguration.DashboardMsgQueueLength);
            }
        }

        /// <summary>
        /// Refreshes dashboard status from the backend. The outdated vault app list is regenerated
        /// before the remote call, so it updates even when the status response is null. The finally
        /// block clears the guard flag on every exit, including the early return and exceptions.
        /// </summary>
        internal async Task UpdateStatusAsync()
        {
            if (statusUpdateInProgress)
            {
                return;
            }
            try
            {
                statusUpdateInProgress = true;
                DashboardData.GenerateOutdatedVaultAppList(application.ApplicationContext);
                var statusResponse = await remoteService.GetStatusAsync(cancellationTokenSource.Token);
                if (statusResponse == null)
                {
                    return;
                }
                var remoteConfiguration = this.parentService.GetConfigurationMonitor(Name).ActiveRemoteConfiguration;
                remoteConfiguration = remoteConfiguration ?? configurationConverter.Convert(structureConfig);
                // A new StatusProcessor is built for each response using the same
                // active-or-converted configuration choice as ExtractMetadata.
                new StatusProcessor(application, this, remoteConfiguration).ProcessStatusResponse(statusResponse);
            }
            finally
            {
                statusUpdateInProgress = false;
            }
        }

        internal async Task TrainNowAsync(ServerBackends.MetadataPredictor.Client.Model.ModelIdentifier modelId)
        {
            // Starts training for one model; the resulting request event stamps its trigger time
            // on the dashboard.
            await remoteService.TrainAsync(modelId, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Adds a suggestion for each prediction that differs from the current metadata and can be
        /// converted. A null response adds nothing and marks the result non-cacheable; an empty
        /// response leaves the result cacheable with no suggestions.
        /// </summary>
        private void ProcessPredictResponse(MetadataRequest request, IEnumerable<ServerBackends.MetadataPredictor.Client.Model.PropertyValueSuggestion> responseSuggestions, Dictionary<int, MetadataSuggestionDeclaration> mappingsByPropertyId, Vault transactionVault, MetadataResult metadataResult)
        {

            if (responseSuggestions != null)
            {
                AddMsg($"Prediction response includes {responseSuggestions.Count()} suggestions.");

                foreach (var responseSuggestion in responseSuggestions)
                {
                    if (!CheckPropertyExistsWithSameValue(responseSuggestion, request.ExistingMetadata))
                    {
                        var suggestion = CreateMetadataSuggestion(responseSuggestion, mappingsByPropertyId, transactionVault);
                        if (suggestion != null)
                        {
                            AddMsg($"Got a suggestion for property (ID={responseSuggestion.PropertyDef})", VerbosityOptions.Trace);
                            metadataResult.Suggestions.Add(suggestion);
                        }
                    }
                    else
                    {
                        AddMsg($"Property (ID={responseSuggestion.PropertyDef}) already exists in current metadata " +
                            "with the same value.", VerbosityOptions.Trace);
                    }
                }
            }
            else
            {
                AddMsg("Invalid prediction response received: null", VerbosityOptions.Warning);
                metadataResult.Cacheable = false;
            }
        }

        /// <summary>
        /// A prediction counts as already present when an existing property has the same definition
        /// id and a non-null value whose display text equals the predicted value's string form; for
        /// example an existing "Invoice" on the same property suppresses a predicted "Invoice".
        /// </summary>
        private bool CheckPropertyExistsWithSameValue(ServerBackends.MetadataPredictor.Client.Model.PropertyValueSuggestion sugggestion, PropertyValues existingMetadata)
        {
            foreach (PropertyValue ePropertyValue in existingMetadata)
            {
                if (ePropertyValue.PropertyDef == sugggestion.PropertyDef && ePropertyValue.Value != null && ePropertyValue.Value.DisplayValue.ToString() == sugggestion.Value.ToString())
                {

                    return true;
                }
            }
            return false;
        }

        ~MetadataPredictorIntelligenceProvider()
        {
            // Passing false skips all managed cleanup, so the finalizer only sets the disposed
            // flag.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the managed cleanup has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancellation comes first so pending remote calls and synchronizer work see it before
        /// their owners are disposed. Event handlers are detached before the remote service is
        /// disposed, and the parent service is told last. The disposed flag is set on both the
        /// managed and finalizer paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                AddMsg($"Disposing MetadataPredictorIntelligenceProvider: {Name}", VerbosityOptions.Trace);
                AddMsg("Cancelling pending tasks.", VerbosityOptions.Debug);
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                valueListSynchronizer.Dispose();

                remoteService.RequestStatusChangedEvent -= HandleRequestStatusChangedEvent;
                remoteService.ServerConnectionStatusChangedEvent -= HandleServerConnectionStatusChangedEvent;
                remoteService.Dispose();

                parentService.NotifyProviderDisposed(this);
            }

            disposed = true;
        }
    }
}
