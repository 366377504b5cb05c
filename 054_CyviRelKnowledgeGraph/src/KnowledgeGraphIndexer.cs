/*
 * Sends vault objects, as the host's object-indexing framework hands them over, to a remote
 * knowledge graph indexer service. It uses gRPC when a feature flag is on and the server answers a
 * gRPC probe, and HTTP otherwise. The constructor tells the framework which objects to send, sets
 * up logging and a lazily created client, and starts an idle timer, a one-time network check,
 * optional key vault setup and a repeating health check. IndexObjects and IndexDestroyedObjects
 * block on that client: they split each batch into single delete calls and one batch index call,
 * and they pause while the shared run state is not Running. Counters, server status and run state
 * live in the shared KnowledgeGraphSharedState, which health checks and request outcomes keep
 * updating, while analytics events and log and dashboard messages record each step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using CyviRel.Extensibility;
using CyviRel.Extensibility.ObjectIndexer;
using MFilesAPI;
using CyviRel.SimpleLog;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Common;

using IIndexerService = CyviRel.ServerBackends.Indexer.Client.IIndexerService;
using KeyVaultConfigureRequest = CyviRel.ServerBackends.Indexer.Client.KeyVaultConfigureRequest;
using KeyVaultConfigureResponse = CyviRel.ServerBackends.Indexer.Client.KeyVaultConfigureResponse;
using KeyVaultVerificationResponse = CyviRel.ServerBackends.Indexer.Client.KeyVaultVerificationResponse;
using ServerConnectionStatus = CyviRel.KnowledgeGraph.Model.ServerConnectionStatus;
using ObjVer = CyviRel.ServerBackends.Common.Model.ObjVer;
using CyviRel.ServerBackends.Indexer.Client;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Common.Http;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Model;
using CyviRelGrpc = CyviRel.Grpc;
using CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRelServerBackendsUtils = CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRel.ExternalConnectors.Libs.FlaggedFeatures;
using ApplicationUtilities = CyviRel.ServerBackends.Common.Utils;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.KnowledgeGraph.Analytics;

namespace CyviRel.KnowledgeGraph
{
    /// <summary>
    /// Derives from MarshalByRefObject so the host can call it by reference across an application
    /// domain boundary. Each entry point wraps its remote argument in a RemoteRef, logged as
    /// sponsoring, and releases it in a finally block once the work ends.
    /// </summary>
    internal class KnowledgeGraphIndexer : MarshalByRefObject, IObjectIndexer, IKnowledgeGraphLogger, IDisposable
    {
        /// <summary>
        /// Creates the indexer client on first await and picks gRPC or HTTP at that moment. Every
        /// request path awaits this field instead of keeping its own client.
        /// UpdateConfigurableOptionsAsync swaps in a new instance, so the next access builds a
        /// client from the new settings.
        /// </summary>
        private AsyncLazy<IIndexerService> indexerServiceLazy;

        /// <summary>
        /// Determines whether requests should be sent over gRPC or not.
        /// Note that this is set after a check to see if the knowledge graph server
        /// supports gRPC.
        /// </summary>
        private bool useGrpc;
        /// <summary>
        /// Serves two purposes. It is the gap between health-check rounds, and it is the window in
        /// which a recent successful request lets HealthCheckAsync skip contacting the server.
        /// </summary>
        private readonly int healthCheckIntervalMs = 10000; // 10,000 = 10s
        /// <summary>
        /// Refreshed after any request that completes: health check, batch index, delete, key vault
        /// verify and configure. Starting at MinValue makes the elapsed time huge, so the first
        /// health check always contacts the server.
        /// </summary>
        private DateTime lastSuccessfulRequest = DateTime.MinValue;
        /// <summary>
        /// This is both the idle timer period and the idle threshold. No object analysed for at
        /// least 30 s counts as idle.
        /// </summary>
        private readonly int checkIdleIntervalMs = 30000; // 30,000 = 30s
        /// <summary>
        /// Pause between run-state checks in WaitWhileNotRunningAndCancelIfRequested.
        /// </summary>
        private readonly int waitTime = 2000; // 2,000 = 2s

        private readonly KnowledgeGraphApplication application;
        private readonly KnowledgeGraphService parentService;
        private readonly KnowledgeGraphServiceDashboardData dashboardData;
        /// <summary>
        /// Not readonly because UpdateConfigurableOptionsAsync replaces it. The client reads it
        /// only when it is built, so a new value affects clients created after the swap.
        /// </summary>
        private KnowledgeGraphConfiguration knowledgeGraphConfiguration;
        /// <summary>
        /// Replaced on configuration updates. ConfigureLogging reads the current value to reuse its
        /// file name, so it is still null during the constructor's first call.
        /// </summary>
        private Log log;

        /// <summary>
        /// Cancelled only in Dispose. Its token stops the health loop, the run-state wait,
        /// per-object preparation and in-flight batch and delete requests.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Kept so that ActivateHealthChecks starts at most one periodic loop for this instance.
        /// </summary>
        private Task healthCheckTask;

        /// <summary>
        /// Starts true. CheckIdle compares each new reading against it and acts only when the state
        /// changes.
        /// </summary>
        private bool isIdle;
        /// <summary>
        /// Start of the current idle or running stretch. It feeds the TimeInStateInMinutes metric
        /// and is reset at each switch.
        /// </summary>
        private DateTime lastStateSwitchTimestamp;
        private Timer checkIdleTimer;
        private readonly Analytics.AnalyticsService analyticsService;

        /// <summary>
        /// Extensions are compared case-insensitively. The same set is given to the framework as
        /// required file extensions and passed to the gRPC and HTTP request builders.
        /// </summary>
        private readonly HashSet<string> acceptedFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "doc", "docx", "txt", "pdf" };

        public string Id { get; }

        public ObjectIndexerConfiguration Configuration { get; }

        /// <summary>
        /// Shared state that the dashboard data, health checks, the idle timer and indexing calls
        /// all read and write. It holds run state, server status, key vault status and the
        /// since-restart counters.
        /// </summary>
        public Model.KnowledgeGraphSharedState KnowledgeGraphState { get; set; }

        protected MFilesAPI.Vault Vault { get => this.application.ApplicationContext.PermanentVault; }

        /// <summary>
        /// The order matters. The logger must exist before the first AddMsg, and the lazy client
        /// must be assigned before StartBackgroundTasks, whose tasks await it. The first state
        /// timestamp comes from the shared state, so the first reported idle or running time counts
        /// from the last analysed object.
        /// </summary>
        public KnowledgeGraphIndexer(string indexerId, KnowledgeGraphConfiguration configuration, KnowledgeGraphApplication application, KnowledgeGraphService parentService, AnalyticsService analyticsService, KnowledgeGraphServiceDashboardData dashboardData, Model.KnowledgeGraphSharedState model)
        {
            this.Id = indexerId;
            this.application = application;
            this.parentService = parentService;
            this.knowledgeGraphConfiguration = configuration;
            this.dashboardData = dashboardData;
            this.KnowledgeGraphState = model;
            this.analyticsService = analyticsService;
            this.log = ConfigureLogging(configuration.LoggingConfiguration);
            this.indexerServiceLazy = new AsyncLazy<IIndexerService>(InitializeIndexerServiceAsync);
            this.isIdle = true;
            this.lastStateSwitchTimestamp = KnowledgeGraphState.ObjectAnalyzedLastTime;

            // Tells the framework which objects to pass to IndexObjects and IndexDestroyedObjects.
            // It asks for managed, non-folder objects that have at least one file with an accepted
            // extension, asks not to receive all versions, and asks to reindex after destruction.
            // Both reindex intervals are set to zero.
            this.Configuration = new ObjectIndexerConfiguration
            {
                IndexDocumentVault = true,
                ObjectTypeFilter =
                {
                    0
                },
                RequiredFileExtensions = acceptedFileExtensions.ToList(),
                IndexObjectsWithNoFiles = false,
                IndexUnmanagedObjects = false,
                IndexManagedObjects = true,
                ReindexAfterObjectDestroyed = true,
                IndexAllVersions = false,
                IndexFolderObjects = false,
                QuickReindexIntervalInHours = 0,
                FullReindexIntervalInHours = 0,
            };

            AddMsg("Starting background service.", CyviRel.SimpleLog.VerbosityOptions.Info);

            // Runs last because the timer and tasks it starts use every field assigned above.
            this.StartBackgroundTasks();
        }

        /// <summary>
        /// Runs once per lazy instance. useGrpc becomes true only when the flag is on and the probe
        /// succeeds. For example, flag on and probe false gives useGrpc false, a warning, and the
        /// HTTP client. Every later branch between gRPC and HTTP lists, requests and analytics
        /// reads useGrpc, so it holds its previous value until this method finishes.
        /// </summary>
        private async Task<IIndexerService> InitializeIndexerServiceAsync()
        {
            IIndexerService indexerService;

            var applicationFlaggedFeatures = new ApplicationFlaggedFeatures(this.application.ApplicationContext);

            var isGrpcEnabled = applicationFlaggedFeatures.V39168_Knowledge_Graph_gRPC;
            // The probe runs even when the flag is off; in that case its result has no effect.
            var isCompatible = await AbstractGrpcClient.IsGrpcEnabledAsync(this.knowledgeGraphConfiguration.Endpoint, this.knowledgeGraphConfiguration.Port);

            this.useGrpc = isGrpcEnabled && isCompatible;

            if (isGrpcEnabled && !isCompatible)
            {
                this.AddMsg("Knowledge Graph service does not support gRPC; falling back to HTTP client", VerbosityOptions.Warning);
            }

            if (this.useGrpc)
            {
                this.AddMsg($"Connecting to {this.knowledgeGraphConfiguration.Endpoint} using gRPC.");
                // The gRPC client takes endpoint and port separately, along with the vault GUID,
                // the application's client credentials, the configured API key and two version
                // headers.
                indexerService = new IndexerGrpcClient(
                    this.knowledgeGraphConfiguration.Endpoint,
                    this.application.ApplicationContext.PermanentVault.GetGUID(),
                    KnowledgeGraphApplication.clientId,
                    KnowledgeGraphApplication.clientSecret,
                    this.knowledgeGraphConfiguration.ApiKey,
                    new Dictionary<string, string>()
                    {
                        { "MF-Server-Version", KnowledgeGraphApplication.ServerVersion },
                        { "MF-Vault-App-Version", KnowledgeGraphApplication.VaultAppVersion },
                    },
                    this.knowledgeGraphConfiguration.Port);
            }
            else
            {
                // The HTTP client is given the endpoint with /indexer appended, plus the HTTP
                // timeout. Unlike the gRPC client, it is not given the port.
                var url = this.knowledgeGraphConfiguration.Endpoint + "/indexer";
                this.AddMsg($"Connecting to {url} using HTTP.");
                indexerService = new IndexerClient(
                    url,
                    this.application.ApplicationContext.PermanentVault.GetGUID(),
                    this.knowledgeGraphConfiguration.HttpTimeout,
                    KnowledgeGraphApplication.clientId,
                    KnowledgeGraphApplication.clientSecret,
                    this.knowledgeGraphConfiguration.ApiKey,
                    new Dictionary<string, string>()
                    {
                        { "MF-Server-Version", KnowledgeGraphApplication.ServerVersion },
                        { "MF-Vault-App-Version", KnowledgeGraphApplication.VaultAppVersion },
                    });
            }
            return indexerService;
        }

        /// <summary>
        /// All tasks share one token, so the cancellation in Dispose stops them together. The
        /// network check and key vault handling are started without awaiting them, so the
        /// constructor returns before they finish.
        /// </summary>
        private void StartBackgroundTasks()
        {
            var cancellationToken = cancellationTokenSource.Token;

            // A due time of zero makes the first CheckIdle run at once on a thread-pool thread,
            // then every 30 s.
            this.checkIdleTimer = new Timer(this.CheckIdle, null, 0, this.checkIdleIntervalMs);

            this.NetworkCheckAsync(cancellationToken);

            // Key vault setup runs only behind this feature flag. It uses the configuration
            // captured at startup; UpdateConfigurableOptionsAsync does not rerun it.
            if (new ApplicationFlaggedFeatures(this.application.ApplicationContext).V69710_CustomerKeyVaultInKnowledgeGraph)
            {
                this.HandleKeyVaultConfigurationsAsync(this.knowledgeGraphConfiguration, cancellationToken);
            }

            this.ActivateHealthChecks(cancellationToken);
        }

        /// <summary>
        /// Timer callback. Idle means no object was analysed in the last 30 s: last analysed 45 s
        /// ago gives idle, 10 s ago gives running. Only a change from the stored isIdle sends an
        /// analytics event and a log line with the minutes spent in the previous state, then resets
        /// lastStateSwitchTimestamp.
        /// </summary>
        private void CheckIdle(object state)
        {
            var wasIdle = this.isIdle;

            // This local shadows the field. The field is updated only when a switch is detected.
            var isIdle = DateTime.Now - KnowledgeGraphState.ObjectAnalyzedLastTime >= TimeSpan.FromMilliseconds(checkIdleIntervalMs);

            if (isIdle != wasIdle)
            {
                if (wasIdle)
                {
                    this.AddMsg($"Indexer state has switched to running.", CyviRel.SimpleLog.VerbosityOptions.Trace);
                    // LeaveIdle reports how long the indexer stayed idle, measured before the
                    // timestamp reset below.
                    analyticsService.CreateEvent(AnalyticsEvents.LeaveIdle)
                        .WithMetric(Analytics.AnalyticsMetrics.TimeInStateInMinutes, () => (DateTime.Now - this.lastStateSwitchTimestamp).TotalMinutes)
                        .Send();
                    // The dashboard verbosity is passed explicitly as Trace, the same as the log
                    // level.
                    this.AddMsg($"Indexer state has switched to running after being idle for" + $" {(DateTime.Now - this.lastStateSwitchTimestamp).TotalMinutes} minutes.", CyviRel.SimpleLog.VerbosityOptions.Trace, CyviRel.SimpleLog.VerbosityOptions.Trace);
                    // Reset after the metric and the message, so both report the stretch that just
                    // ended.
                    this.lastStateSwitchTimestamp = DateTime.Now;
                }
                else
                {
                    analyticsService.CreateEvent(AnalyticsEvents.EnterIdle)
                        .WithMetric(Analytics.AnalyticsMetrics.TimeInStateInMinutes, () => (DateTime.Now - this.lastStateSwitchTimestamp).TotalMinutes)
                        .Send();
                    // The running-to-idle branch mirrors the one above, reporting time spent
                    // running.
                    this.AddMsg($"Indexer state has switched to Idle after running for" + $" {(DateTime.Now - this.lastStateSwitchTimestamp).TotalMinutes} minutes.", CyviRel.SimpleLog.VerbosityOptions.Trace, CyviRel.SimpleLog.VerbosityOptions.Trace);
                    this.lastStateSwitchTimestamp = DateTime.Now;
                }
                this.isIdle = isIdle;
            }
        }

        /// <summary>
        /// Only clients implementing IRemoteClient offer the network probe; for any other client
        /// this does nothing. A null result shows nothing on the dashboard.
        /// </summary>
        private async Task NetworkCheckAsync(CancellationToken cancellationToken = default)
        {
            if (await this.indexerServiceLazy is ApplicationUtilities.IRemoteClient remoteClient)
            {
                var result = await remoteClient.NetworkCheckAsync(cancellationToken);

                if (result != null)
                {
                    this.DisplayNetworkErrors(result);
                }
            }
        }

        /// <summary>
        /// verify received key vault configuration with server
        /// and update server with the key vault configuration
        /// so the server can use the key vault configuration
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task HandleKeyVaultConfigurationsAsync(KnowledgeGraphConfiguration configuration, CancellationToken cancellationToken)
        {
            // The settings sent to the server come from SetDefaultsFromRegistry applied to the
            // configured key vault settings. The Enabled checks below read the configured object
            // directly.
            var newKeyVaultConfiguration = KeyVaultConfiguration.SetDefaultsFromRegistry(this.application.ApplicationContext, configuration.KeyVaultConfiguration);

            // Verification runs only for an enabled key vault. A disabled one goes straight to the
            // configure call, so the server is still told of the disabled state.
            if (configuration.KeyVaultConfiguration.Enabled)
            {
                var verificationResponse = await this.VerifyKeyVaultSettingsAsync(newKeyVaultConfiguration, cancellationToken);

                // A failed verification sets FailedVerification and returns without configuring.
                // VerifyKeyVaultSettingsAsync turns exceptions into unsuccessful responses, so
                // null arrives here only if the service returns null.
                if (verificationResponse == null || !verificationResponse.Success)
                {
                    this.dashboardData.AddMsg("Service can not verify the provided key vault.");
                    KnowledgeGraphState.KeyVaultStatus = Model.KeyVaultStatus.FailedVerification;
                    if (verificationResponse != null)
                    {
                        this.dashboardData.AddMsg(verificationResponse.Message);
                    }
                    return;
                }
            }

            // Outcomes: configure fails gives NotConfigured; configure succeeds gives Configured
            // when enabled or Disabled when not. The server's message goes to the dashboard either
            // way when present.
            var configurationResponse = await this.ConfigureKeyVaultAsync(newKeyVaultConfiguration, cancellationToken);
            if (configurationResponse == null || !configurationResponse.Success)
            {
                this.dashboardData.AddMsg("Service can not configure the provided key vault.");
                KnowledgeGraphState.KeyVaultStatus = Model.KeyVaultStatus.NotConfigured;
                if (configurationResponse != null)
                {
                    this.dashboardData.AddMsg(configurationResponse.Message);
                }
            }
            else
            {
                if (configuration.KeyVaultConfiguration.Enabled)
                {
                    KnowledgeGraphState.KeyVaultStatus = Model.KeyVaultStatus.Configured;
                }
                else
                {
                    KnowledgeGraphState.KeyVaultStatus = Model.KeyVaultStatus.Disabled;
                }
                this.dashboardData.AddMsg(configurationResponse.Message);
            }
        }

        /// <summary>
        /// The null check keeps repeated calls from starting a second loop.
        /// </summary>
        private void ActivateHealthChecks(CancellationToken cancellationToken)
        {
            if (this.healthCheckTask == null)
            {
                AddMsg($"Initializing health-check task; will check every {this.healthCheckIntervalMs}ms", VerbosityOptions.Trace);
                this.healthCheckTask = this.PeriodicHealthCheckAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Each round waits for both the check and a 10 s delay, so rounds start at least 10 s
        /// apart: a 3 s check still yields a 10 s gap, while a 12 s check yields 12 s. On
        /// cancellation the delay throws, which ends the loop through the exception rather than the
        /// while condition.
        /// </summary>
        private async Task PeriodicHealthCheckAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.WhenAll(
                    this.HealthCheckAsync(cancellationToken),
                    Task.Delay(this.healthCheckIntervalMs, cancellationToken));
            }
        }

        /// <summary>
        /// Rebuilds logging first, then swaps in the configuration and a new lazy client. The old
        /// client is disposed only if it was created. useGrpc keeps its old value until the new
        /// lazy is first awaited. Background tasks and key vault handling are not restarted here.
        /// </summary>
        public async Task UpdateConfigurableOptionsAsync(KnowledgeGraphConfiguration configuration)
        {
            // This must run while this.log still refers to the previous logger, so
            // ConfigureLogging can fall back to the previous file.
            this.log = this.ConfigureLogging(configuration.LoggingConfiguration);
            this.knowledgeGraphConfiguration = configuration;

            // Dispose of the existing client if it has been initialized
            if (this.indexerServiceLazy.IsValueCreated && await this.indexerServiceLazy is IDisposable disposableIndexerService)
            {
                disposableIndexerService.Dispose();
            }

            // Reset the lazy to ensure reinitialization happens next time it's accessed
            this.indexerServiceLazy = new AsyncLazy<IIndexerService>(InitializeIndexerServiceAsync);
        }

        /// <summary>
        /// Picks the file in this order: the configured path if appending to it succeeds; else the
        /// previous log's file; else a new temp file. For example, with an unwritable path and an
        /// earlier log at some file, it keeps that file and reports an error. Disabled logging
        /// returns a parameterless Log and leaves the dashboard's log file unchanged.
        /// </summary>
        private Log ConfigureLogging(CyviRel.SimpleLog.LoggingConfiguration loggingConfig)
        {
            Log log;
            if (loggingConfig.Enabled)
            {
                var logFilePath = "";
                var errorMsg = "";

                if (!string.IsNullOrWhiteSpace(loggingConfig.Path))
                {
                    try
                    {
                        // Make sure we can write to this file.
                        using (var streamWriter = File.AppendText(loggingConfig.Path))
                        {
                            streamWriter.Write("");
                        }

                        logFilePath = loggingConfig.Path;
                    }
                    catch
                    {
                        // The bare catch treats any failure, such as a bad directory or no access,
                        // as unwritable.
                        errorMsg = "Could not write to " + loggingConfig.Path + "; using temp file instead";
                    }
                }

                if (string.IsNullOrWhiteSpace(logFilePath))
                {
                    // The null-conditional is needed because this.log is still null when the
                    // constructor first calls this method.
                    if (string.IsNullOrWhiteSpace(this.log?.LogFilename))
                    {
                        // GetTempFileName creates a new empty file in the temp directory, so each
                        // fallback without a previous log gets a distinct file.
                        logFilePath = Path.GetTempFileName();
                    }
                    else
                    {
                        logFilePath = this.log.LogFilename;
                    }
                }

                // The same log is written from the timer callback, the health loop and indexing
                // calls.
                log = new Log(logFilePath, CyviRel.SimpleLog.LogOptions.Multithreaded, loggingConfig.Level)
                {
                    EnableLogRollover = true
                };

                if (!string.IsNullOrWhiteSpace(errorMsg))
                {
                    // AddDashboardMsg is used here instead of AddMsg because AddMsg writes to
                    // this.log, which is still the old logger or null. The new log is written
                    // directly instead.
                    this.AddDashboardMsg(errorMsg, VerbosityOptions.Error);
                    log.AddMsg(errorMsg, VerbosityOptions.Error);
                }

                this.AddDashboardMsg($"Logging to {logFilePath}", VerbosityOptions.Info);
                log.AddMsg($"Logging to {logFilePath}", VerbosityOptions.Info);
                // Keeps the dashboard pointing at the file actually chosen, including the fallback
                // cases.
                this.dashboardData.LogFile = logFilePath;
            }
            else
            {
                log = new Log();
            }

            return log;
        }

        /// <summary>
        /// Skips when a request succeeded within the last 10 s, which already shows the server is
        /// reachable: success 4 000 ms ago skips, 12 000 ms ago checks. A healthy result refreshes
        /// lastSuccessfulRequest; unless the status is OnlineNotAuthenticated, it sets Online and
        /// moves ConnectionInterrupted back to Running. An unhealthy result sets Offline and moves
        /// Running to ConnectionInterrupted. Other run states are left alone.
        /// </summary>
        private async Task HealthCheckAsync(CancellationToken cancellationToken)
        {
            var timeElapsedSinceLastSuccessfulRequest = (DateTime.Now - this.lastSuccessfulRequest).TotalMilliseconds;
            if (timeElapsedSinceLastSuccessfulRequest < this.healthCheckIntervalMs)
            {
                AddMsg($"Skipping health-check since last successful request was issued " +
                    $"{timeElapsedSinceLastSuccessfulRequest} milliseconds ago.", VerbosityOptions.Trace);
                return;
            }
            this.AddMsg("Performing health-check.", VerbosityOptions.Trace);
            // Client creation is awaited outside the try, so its exceptions go to the caller
            // rather than to the catch blocks below.
            var service = await this.indexerServiceLazy;
            try
            {
                var (isHealthy, errorMsg) = await service.HealthCheckAsync(cancellationToken);
                if (isHealthy)
                {
                    this.AddMsg("Service is healthy.", VerbosityOptions.Trace);
                    this.lastSuccessfulRequest = DateTime.Now;
                    // OnlineNotAuthenticated, set after a 401, is not cleared by a healthy check.
                    // A run interrupted by a 401 therefore stays ConnectionInterrupted here.
                    if (this.KnowledgeGraphState.ServerStatus != ServerConnectionStatus.OnlineNotAuthenticated)
                    {
                        KnowledgeGraphState.ServerStatus = ServerConnectionStatus.Online;
                        if (this.KnowledgeGraphState.RunState == Model.RunState.ConnectionInterrupted)
                        {
                            this.KnowledgeGraphState.RunState = Model.RunState.Running;
                        }
                    }
                }
                else
                {
                    // The warning goes to the log file while the dashboard gets the Debug level.
                    this.AddMsg($"Service is unhealthy. {errorMsg}", CyviRel.SimpleLog.VerbosityOptions.Warning, CyviRel.SimpleLog.VerbosityOptions.Debug);
                    KnowledgeGraphState.ServerStatus = ServerConnectionStatus.Offline;
                    if (this.KnowledgeGraphState.RunState == Model.RunState.Running)
                    {
                        this.KnowledgeGraphState.RunState = Model.RunState.ConnectionInterrupted;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the check itself is logged and swallowed. The delay in
                // PeriodicHealthCheckAsync still ends the loop.
                this.AddMsg("Health-check was canceled.", VerbosityOptions.Info, CyviRel.SimpleLog.VerbosityOptions.Debug);
            }
            catch (Exception e)
            {
                this.AddMsg("Health-check threw an exception:" + e.Message, VerbosityOptions.Error);
            }
        }

        /// <summary>
        /// Runs one health check synchronously, then polls every 2 s until RunState is Running or
        /// the indexer is disposed. In this class, health checks are what move
        /// ConnectionInterrupted back to Running. The check may skip itself after a recent success.
        /// Cancellation makes the delay throw OperationCanceledException, which goes up to the
        /// caller.
        /// </summary>
        private void WaitWhileNotRunningAndCancelIfRequested()
        {
            // Ensure we know the state before we query.
            this.HealthCheckAsync(cancellationTokenSource.Token).GetAwaiter().GetResult();

            while (this.KnowledgeGraphState.RunState != Model.RunState.Running && !disposed)
            {
                var waitMsg = $"Current state = {this.KnowledgeGraphState.RunState}. " + $"Delaying processing for {waitTime}ms";
                this.AddMsg(waitMsg, VerbosityOptions.Trace);
                Task.Delay(this.waitTime, cancellationTokenSource.Token).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Called synchronously by the framework for each batch; async work is blocked on with
        /// GetAwaiter().GetResult(). Steps: wait for Running, get the client, sort objects into
        /// index or delete lists, send the deletes one by one, then send one batch index request
        /// and update counters and analytics. Cancellation and other exceptions are logged and
        /// swallowed by the outer catches, so the framework always sees a normal return.
        /// </summary>
        public void IndexObjects(IOperationContext operationContext, ObjectVersionAndPropertiesOfMultipleObjects objectsToIndex)
        {
            this.AddMsg("Sponsoring ObjectVersionAndPropertiesOfMultipleObjects in IndexObjects.", VerbosityOptions.Trace);
            var remoteObjectsToIndex = new RemoteRef<ObjectVersionAndPropertiesOfMultipleObjects>(objectsToIndex);

            // Declared outside the try because both the progress callback and the catch block
            // below read it.
            var totalBatchSuccess = 0;
            try
            {
                WaitWhileNotRunningAndCancelIfRequested();

                // Awaited before PrepareObject, so useGrpc matches this client when objects are
                // sorted into the gRPC or HTTP lists.
                var service = this.indexerServiceLazy.GetAwaiter().GetResult();

                this.AddMsg($"Starting processing for {remoteObjectsToIndex.Target.Count} objects.");

                var vaultObjectsToIndex = new List<VaultObject>();
                var objVersToDelete = new List<ObjVer>();
                var indexRequests = new List<IndexRequest>();
                var deleteRequests = new List<DeleteRequest>();

                var totalObjects = 0;

                var watch = Stopwatch.StartNew();

                // PrepareObject catches failures per object, so a bad object is logged and left
                // out of every list instead of failing the batch. Only cancellation escapes the
                // loop.
                foreach (var ovap in remoteObjectsToIndex.Target)
                {
                    this.PrepareObject(ovap, vaultObjectsToIndex, objVersToDelete, indexRequests, deleteRequests);
                }

                analyticsService.CreateEvent(AnalyticsEvents.ObjectsPreprocessing)
                    .WithMetric(AnalyticsMetrics.ProcessingTime, watch.ElapsedMilliseconds)
                    .WithMetric(AnalyticsMetrics.ObjectsCount, remoteObjectsToIndex.Target.Count)
                    .Send();

                // Snapshots so that DeleteCompleted reports only this batch: with 10 deleted
                // before and 13 after, it reports 3.
                var currentDeleted = KnowledgeGraphState.ObjectsDeletedSinceRestart;
                var currentFailedDelete = KnowledgeGraphState.ObjectsDeletedFailedSinceRestart;

                watch.Restart();

                // Only the lists for the current protocol were filled. totalObjects counts objects
                // to index, not deletions.
                if (this.useGrpc)
                {
                    foreach (var deleteRequest in deleteRequests)
                    {
                        // Delete object from index
                        this.DeleteWhenReadyAsync(null, deleteRequest).GetAwaiter().GetResult();
                    }
                    totalObjects = indexRequests.Count;
                }
                else
                {
                    foreach (var objVerToDelete in objVersToDelete)
                    {
                        // Delete object from index
                        this.DeleteWhenReadyAsync(objVerToDelete, null).GetAwaiter().GetResult();
                    }
                    totalObjects = vaultObjectsToIndex.Count;
                }

                // Sent even when the batch has no deletions, in which case it reports a count of
                // zero.
                analyticsService.CreateEvent(AnalyticsEvents.BatchIndexRequest)
                    .WithProperty(AnalyticsMetrics.BatchType, "DeletedObjects")
                    .WithMetric(AnalyticsMetrics.ObjectsCount, this.useGrpc ? deleteRequests.Count : objVersToDelete.Count)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();

                // DeleteCompleted is sent only when a delete counter moved. Missing objects and
                // 404s change neither counter.
                if (KnowledgeGraphState.ObjectsDeletedSinceRestart != currentDeleted || KnowledgeGraphState.ObjectsDeletedFailedSinceRestart != currentFailedDelete)
                {
                    analyticsService.CreateEvent(AnalyticsEvents.DeleteCompleted)
                        .WithMetric(AnalyticsMetrics.ProcessingTime, watch.ElapsedMilliseconds)
                        .WithMetric(AnalyticsMetrics.ObjectsSuccessCount, KnowledgeGraphState.ObjectsDeletedSinceRestart - currentDeleted)
                        .WithMetric(AnalyticsMetrics.ObjectsFailedCount, KnowledgeGraphState.ObjectsDeletedFailedSinceRestart - currentFailedDelete)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                        .Send();
                }

                // A batch made only of deleted objects, or one where every preparation failed,
                // ends here. Those deletions were already counted as analysed inside
                // DeleteWhenReadyAsync.
                if (totalObjects == 0)
                {
                    this.AddMsg("There were no valid objects to be processed in this batch.");
                    // Early return if there are no objects to be processed in this batch.
                    return;
                }

                // Waits again because the state may have changed while deletions ran.
                this.WaitWhileNotRunningAndCancelIfRequested();

                // Update state progress
                this.AddMsg("Updating ObjectAnalyzedLastTime and ObjectsAnalyzedSinceRestart", VerbosityOptions.Trace);
                // Objects are counted as analysed before sending. The new timestamp makes the next
                // CheckIdle tick report running.
                this.KnowledgeGraphState.ObjectsAnalyzedSinceRestart += totalObjects;
                this.KnowledgeGraphState.ObjectAnalyzedLastTime = DateTime.Now;

                // Snapshots for the success and failure deltas reported to analytics below.
                var indexedBeforeCount = KnowledgeGraphState.ObjectsIndexedSinceRestart;
                var indexedFailedSinceRestart = KnowledgeGraphState.ObjectsIndexedFailedSinceRestart;

                try
                {
                    this.AddMsg("Issuing batch request.", VerbosityOptions.Trace);

                    // Update number of objects indexed in the case of partial batch success
                    var progress = new Progress<IndexReply>(serverUpdates =>
                    {
                        this.AddMsg("BatchIndex Response : " + serverUpdates.Response);
                        if (serverUpdates.Success)
                        {
                            totalBatchSuccess++;
                            this.KnowledgeGraphState.ObjectsIndexedSinceRestart++;
                        }
                    });

                    var batchIndexSuccess = false;

                    if (this.useGrpc)
                    {
                        analyticsService.CreateEvent(AnalyticsEvents.BatchIndexRequest)
                            .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                            .WithMetric(AnalyticsMetrics.ObjectsCount, totalObjects)
                            .WithMetric(AnalyticsMetrics.RequestSize, () => indexRequests.Sum(request => request.CalculateSize()))
                            .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                            .Send();

                        // The restart makes ProcessingTime cover only the batch call.
                        watch.Restart();
                        // cancellationTokenSource was added in preparation for when the BatchIndexAsync
                        // has a large batch and period of time with no progress.
                        // see FF94776
                        batchIndexSuccess = service.BatchIndexAsync(indexRequests, cancellationTokenSource.Token, progress).GetAwaiter().GetResult();
                    }
                    else
                    {
                        analyticsService.CreateEvent(AnalyticsEvents.BatchIndexRequest)
                            .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                            .WithMetric(AnalyticsMetrics.ObjectsCount, totalObjects)
                            .WithMetric(AnalyticsMetrics.RequestSize, () => vaultObjectsToIndex.Sum(x => x.Files.Sum(file => file.LogicalSize)))
                            .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Http)
                            .Send();

                        watch.Restart();
                        // The HTTP call returns a single result for the whole batch, with no
                        // per-object progress.
                        batchIndexSuccess = service.BatchIndexAsync(vaultObjectsToIndex, cancellationTokenSource.Token).GetAwaiter().GetResult();
                    }

                    var batchIndexingTimeInMilliseconds = watch.ElapsedMilliseconds;

                    // Batch completed, so update last-successful-request timestamp.
                    this.lastSuccessfulRequest = DateTime.Now;
                    KnowledgeGraphState.ServerStatus = ServerConnectionStatus.Online;

                    if (this.useGrpc)
                    {
                        if (batchIndexSuccess)
                        {
                            this.AddMsg($"Processing complete for batch of objects. (Total:" + $" {totalObjects} Success: {totalObjects} " + "Failed: 0)");
                            // Tops up counts the progress callback did not record. With 5 objects
                            // and 3 counted successes, 2 are added so the shared counter rises by
                            // 5, matching the logged total.
                            if (totalObjects > totalBatchSuccess)
                            {
                                this.KnowledgeGraphState.ObjectsIndexedSinceRestart += totalObjects - totalBatchSuccess;
                            }

                            // Reports the shared counter's rise since the snapshot, which equals
                            // totalObjects after the top-up when nothing else changed the counter
                            // meanwhile.
                            analyticsService.CreateEvent(AnalyticsEvents.BatchIndexSuccess)
                                .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                                .WithMetric(AnalyticsMetrics.ObjectsSuccessCount, KnowledgeGraphState.ObjectsIndexedSinceRestart - indexedBeforeCount)
                                .WithMetric(AnalyticsMetrics.ProcessingTime, batchIndexingTimeInMilliseconds)
                                .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                                .Send();
                        }
                        else
                        {
                            this.AddMsg("Updating ObjectIndexedFailedSinceRestart", VerbosityOptions.Trace);

                            // A partial failure counts only the unconfirmed objects: 5 objects
                            // with 3 confirmed adds 2 to the failed counter. A separate success
                            // event reports the 3.
                            this.AddMsg($"Processing complete for batch of objects. (Total:" + $" {totalObjects} Success: {totalBatchSuccess} " + $"Failed: {totalObjects - totalBatchSuccess})");

                            this.KnowledgeGraphState.ObjectsIndexedFailedSinceRestart += (totalObjects - totalBatchSuccess);

                            analyticsService.CreateEvent(AnalyticsEvents.BatchIndexFailure)
                                .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                                .WithMetric(AnalyticsMetrics.ObjectsFailedCount, totalObjects - totalBatchSuccess)
                                .WithMetric(AnalyticsMetrics.ProcessingTime, batchIndexingTimeInMilliseconds)
                                .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                                .Send();

                            if (totalBatchSuccess > 0)
                            {
                                analyticsService.CreateEvent(AnalyticsEvents.BatchIndexSuccess)
                                    .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                                    .WithMetric(AnalyticsMetrics.ObjectsSuccessCount, totalBatchSuccess)
                                    .WithMetric(AnalyticsMetrics.ProcessingTime, batchIndexingTimeInMilliseconds)
                                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                                    .Send();
                            }
                        }
                    }
                    else if (batchIndexSuccess)
                    {
                        this.AddMsg("Updating ObjectsIndexedSinceRestart", VerbosityOptions.Trace);

                        // Perform the update here in the level with more useful context on the size of the batch
                        this.AddMsg($"Processing complete for batch of objects.");
                        // On HTTP a successful batch counts every object as indexed.
                        this.KnowledgeGraphState.ObjectsIndexedSinceRestart += totalObjects;

                        analyticsService.CreateEvent(AnalyticsEvents.BatchIndexSuccess)
                            .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                            .WithMetric(AnalyticsMetrics.ObjectsSuccessCount, totalObjects)
                            .WithMetric(AnalyticsMetrics.ProcessingTime, batchIndexingTimeInMilliseconds)
                            .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Http)
                            .Send();
                    }
                    else
                    {
                        this.AddMsg("Processing failed for batch of objects.", CyviRel.SimpleLog.VerbosityOptions.Error);
                        this.AddMsg("Updating ObjectIndexedFailedSinceRestart", VerbosityOptions.Trace);

                        // On HTTP a failed batch counts every object as failed.
                        this.KnowledgeGraphState.ObjectsIndexedFailedSinceRestart += totalObjects;

                        analyticsService.CreateEvent(AnalyticsEvents.BatchIndexFailure)
                            .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                            .WithMetric(AnalyticsMetrics.ObjectsFailedCount, totalObjects)
                            .WithMetric(AnalyticsMetrics.ProcessingTime, batchIndexingTimeInMilliseconds)
                            .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Http)
                            .Send();
                    }
                }
                catch (Exception e)
                {
                    var batchIndexingTimeInMilliseconds = watch.ElapsedMilliseconds;

                    // Token validation failures (types derived from
                    // SecurityTokenValidationException) mark the server Offline and interrupt the
                    // run, so later calls wait until a health check restores Running.
                    if (e.GetType().IsSubclassOf(typeof(SecurityTokenValidationException)))
                    {
                        KnowledgeGraphState.ServerStatus = ServerConnectionStatus.Offline;
                        KnowledgeGraphState.RunState = Model.RunState.ConnectionInterrupted;
                    }

                    // A 401 sets OnlineNotAuthenticated. Because health checks do not overwrite
                    // that status, the run stays interrupted.
                    if (e is HttpClientException httpException && httpException.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        KnowledgeGraphState.ServerStatus = ServerConnectionStatus.OnlineNotAuthenticated;
                        KnowledgeGraphState.RunState = Model.RunState.ConnectionInterrupted;

                        analyticsService.CreateEvent(AnalyticsEvents.UnauthenticatedAccess)
                            .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                            .WithMetric(AnalyticsMetrics.ProcessingTime, batchIndexingTimeInMilliseconds)
                            .WithProperty(AnalyticsMetrics.OperationName, "BatchIndex")
                            .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                            .Send();
                    }

                    this.AddMsg($"Processing failed: {e.Message}", CyviRel.SimpleLog.VerbosityOptions.Error);
                    this.AddMsg("Updating ObjectIndexedFailedSinceRestart", VerbosityOptions.Trace);

                    // gRPC counts only objects not confirmed by progress: 5 objects with 2
                    // confirmed adds 3. HTTP adds all 5.
                    if (this.useGrpc)
                    {
                        this.AddMsg($"Processing failed for the batch of objects. (Total: " + $"{totalObjects} Success: {totalBatchSuccess} " + $"Failed/Unprocessed: {totalObjects - totalBatchSuccess})");
                        this.KnowledgeGraphState.ObjectsIndexedFailedSinceRestart += totalObjects - totalBatchSuccess;
                    }
                    else
                    {
                        this.KnowledgeGraphState.ObjectsIndexedFailedSinceRestart += totalObjects;
                    }

                    // The failed count is taken as the shared counter's rise since the snapshot,
                    // so it matches whichever branch above ran.
                    analyticsService.CreateEvent(AnalyticsEvents.BatchIndexFailure)
                        .WithProperty(AnalyticsMetrics.BatchType, "CurrentObjects")
                        .WithProperty(AnalyticsMetrics.FailureReason, e.Message)
                        .WithMetric(AnalyticsMetrics.ObjectsFailedCount, this.KnowledgeGraphState.ObjectsIndexedFailedSinceRestart - indexedFailedSinceRestart)
                        .WithMetric(AnalyticsMetrics.ProcessingTime, batchIndexingTimeInMilliseconds)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                        .Send();
                    // The rethrow reaches the outer catch below, which logs the message a second
                    // time and returns normally.
                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                this.AddMsg("Processing was canceled.", VerbosityOptions.Info, CyviRel.SimpleLog.VerbosityOptions.Debug);
            }
            catch (Exception e)
            {
                this.AddMsg($"Processing failed: {e.Message}", CyviRel.SimpleLog.VerbosityOptions.Error);
            }
            finally
            {
                this.AddMsg("Releasing sponsored ObjectVersionAndPropertiesOfMultipleObjects in IndexObjects.", VerbosityOptions.Trace);
                // Runs on every path, including the early return for an empty batch.
                remoteObjectsToIndex.Release();
            }
        }

        /// <summary>
        /// Sorts one object by the built-in Deleted property. A present, non-null, initialized
        /// value means the object is marked deleted and gets a delete entry; anything else gets an
        /// index entry built with the accepted extensions. The lists used depend on useGrpc.
        /// Cancellation is checked before the try so it escapes and aborts the batch; other
        /// failures, including conversion errors, drop only this object.
        /// </summary>
        private void PrepareObject(ObjectVersionAndProperties ovap, List<VaultObject> vaultObjectsToIndex, List<ObjVer> objVersToDelete, List<IndexRequest> indexRequests, List<DeleteRequest> deleteRequests)
        {
            this.cancellationTokenSource.Token.ThrowIfCancellationRequested();

            try
            {
                this.AddMsg($"Received object (ID = {ovap.ObjVer.ID}, Version = {ovap.ObjVer.Version}) for " + "indexing", VerbosityOptions.Trace);
                var deletedProp = ovap.Properties.SearchForPropertyEx((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefDeleted, true);
                if (deletedProp != null && !deletedProp.TypedValue.IsNULL() && !deletedProp.TypedValue.IsUninitialized())
                {
                    this.AddMsg($"Not adding deleted object (ID = {ovap.ObjVer.ID}, " + $"Version = {ovap.ObjVer.Version}; any previously added data will be removed.");
                    if (this.useGrpc)
                    {
                        deleteRequests.Add(
                            new DeleteRequest
                            {
                                ObjectVer = GrpcConversionUtils.CreateObjVer(ovap.ObjVer),
                            });
                    }
                    else
                    {
                        objVersToDelete.Add(TypeConversionUtils.CreateObjVer(ovap.ObjVer));
                    }
                }
                else
                {
                    this.AddMsg($"Processing object (ID = {ovap.ObjVer.ID}, Version = {ovap.ObjVer.Version})");
                    if (this.useGrpc)
                    {
                        indexRequests.Add(GrpcUtils.CreateIndexRequest(ovap, this.application.ApplicationContext, this.acceptedFileExtensions));
                    }
                    else
                    {
                        vaultObjectsToIndex.Add(TypeConversionUtils.CreateVaultObject(
                            ovap,
                            this.application.ApplicationContext,
                            this.acceptedFileExtensions));
                    }
                }
            }
            catch (Exception e)
            {
                this.AddMsg(
                    $"Preparing object (ID = {ovap.ObjVer.ID}, Version = {ovap.ObjVer.Version}) failed: " + e.Message,
                    CyviRel.SimpleLog.VerbosityOptions.Error);
            }
        }

        /// <summary>
        /// Destroyed objects arrive as IDs only, so delete requests are built from the ID parts
        /// with version -1 for both protocols. Deletes run one at a time, each waiting for Running.
        /// processed counts deletes that returned, so failures report the remainder: with 8 IDs and
        /// cancellation during the 4th, 3 were processed and 5 are reported.
        /// </summary>
        public void IndexDestroyedObjects(IOperationContext operationContext, ObjIDs objectIds)
        {
            this.AddMsg("Sponsoring ObjIDs in IndexDestroyedObjects.", VerbosityOptions.Trace);
            var objectIdsRef = new RemoteRef<ObjIDs>(objectIds);

            var watch = Stopwatch.StartNew();

            // Declared outside the try so the catch blocks can compute how many IDs were left.
            var processed = 0;
            var targetCount = 0;

            try
            {
                targetCount = objectIdsRef.Target.Count;
                analyticsService.CreateEvent(AnalyticsEvents.BatchIndexRequest)
                    .WithProperty(AnalyticsMetrics.BatchType, "DestroyedObjects")
                    .WithMetric(AnalyticsMetrics.ObjectsCount, targetCount)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();
                foreach (var id in objectIdsRef.Target)
                {
                    this.AddMsg($"Not processing destroyed object (ID = {id.ID}; " + " any previously processed data will be removed.");
                    if (this.useGrpc)
                    {
                        // Null external repository values become empty strings in the gRPC
                        // message, while the HTTP ObjVer below takes them unchanged.
                        this.DeleteWhenReadyAsync(null, new DeleteRequest
                        {
                            ObjectVer = new CyviRelGrpc.ObjVer
                            {
                                ObjId = new CyviRelGrpc.ObjID
                                {
                                    Type = id.Type,
                                    ItemId = new CyviRelGrpc.ItemID
                                    {
                                        InternalId = id.ID,
                                        ExternalRepositoryId = new CyviRelGrpc.ExternalRepositoryID
                                        {
                                            Connection = id.ExternalRepositoryName ?? string.Empty,
                                            Item = id.ExternalRepositoryObjectID ?? string.Empty,
                                        },
                                    },
                                },
                                Version = new CyviRelGrpc.ObjVerVersion
                                {
                                    InternalVersion = -1,
                                },
                            },
                        }).GetAwaiter().GetResult();
                    }
                    else
                    {
                        this.DeleteWhenReadyAsync(
                            new ObjVer
                            {
                                Id = id.ID,
                                ExternalRepositoryName = id.ExternalRepositoryName,
                                ExternalRepositoryObjectId = id.ExternalRepositoryObjectID,
                                Type = id.Type,
                                Version = -1,
                            },
                            null).GetAwaiter().GetResult();
                    }
                    // A delete that failed inside DeleteWhenReadyAsync still counts here, because
                    // that method catches request errors itself.
                    processed++;
                }
            }
            catch (OperationCanceledException)
            {
                this.AddMsg("Processing destroyed objects was canceled.", VerbosityOptions.Info, CyviRel.SimpleLog.VerbosityOptions.Debug);
                // The failed count comes from a delegate over targetCount and processed, as they
                // stand when the handler runs.
                analyticsService.CreateEvent(AnalyticsEvents.BatchIndexFailure)
                    .WithProperty(AnalyticsMetrics.BatchType, "DestroyedObjects")
                    .WithProperty(AnalyticsMetrics.FailureReason, "Operation Canceled")
                    .WithMetric(AnalyticsMetrics.ProcessingTime, watch.ElapsedMilliseconds)
                    .WithMetric(AnalyticsMetrics.ObjectsFailedCount, () => targetCount - processed)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();
            }
            catch (Exception e)
            {
                this.AddMsg($"Processing destroyed objects failed: {e.Message}", CyviRel.SimpleLog.VerbosityOptions.Error);
                analyticsService.CreateEvent(AnalyticsEvents.BatchIndexFailure)
                    .WithProperty(AnalyticsMetrics.BatchType, "DestroyedObjects")
                    .WithProperty(AnalyticsMetrics.FailureReason, e.Message)
                    .WithMetric(AnalyticsMetrics.ProcessingTime, watch.ElapsedMilliseconds)
                    .WithMetric(AnalyticsMetrics.ObjectsFailedCount, () => targetCount - processed)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();
            }
            finally
            {
                this.AddMsg("Releasing sponsored ObjIDs in IndexDestroyedObjects.", VerbosityOptions.Trace);
                objectIdsRef.Release();
            }
        }

        /// <summary>
        /// Verify key vault settings to the indexer
        /// </summary>
        /// <param name="keyVaultConfiguration"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<KeyVaultVerificationResponse> VerifyKeyVaultSettingsAsync(KeyVaultConfiguration keyVaultConfiguration, CancellationToken cancellationToken)
        {
            // Awaited outside the try, so a failure to create the client reaches the caller
            // instead of becoming an unsuccessful response.
            var service = await this.indexerServiceLazy;
            var configuration = new KeyVaultConfigureRequest
            {
                AzTenant = keyVaultConfiguration.KeyTenantId,
                ClientId = keyVaultConfiguration.KeyClientId,
                ClientSecret = keyVaultConfiguration.KeyClientSecret,
                Enabled = keyVaultConfiguration.Enabled,
                Name = keyVaultConfiguration.KeyName
            };

            var watch = Stopwatch.StartNew();
            KeyVaultVerificationResponse result;
            try
            {
                analyticsService.CreateEvent(AnalyticsEvents.KeyVaultVerifyRequest)
                    .WithProperty(AnalyticsMetrics.IsEnabled, configuration.Enabled.ToString())
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();
                // Restarted just before the call so ProcessingTime excludes building the request
                // and the analytics event.
                watch.Restart();
                result = await service.KeyVaultVerifyAsync(configuration, cancellationToken);
                // Verify request completed, so update last-successful-request timestamp.
                this.lastSuccessfulRequest = DateTime.Now;
            }
            catch (Exception e)
            {
                result = new KeyVaultVerificationResponse()
                {
                    Message = e.Message,
                    Success = false,
                };
            }

            analyticsService.CreateEvent(result.Success ? AnalyticsEvents.KeyVaultVerifySuccess : AnalyticsEvents.KeyVaultVerifyFailure)
                .WithMetric(AnalyticsMetrics.ProcessingTime, watch.ElapsedMilliseconds)
                .WithProperty(result.Success ? AnalyticsMetrics.ResponseMessage : AnalyticsMetrics.FailureReason, result.Message)
                .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                .Send();

            return result;
        }

        /// <summary>
        /// Configure key vault settings to the indexer
        /// </summary>
        /// <param name="keyVaultConfiguration"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<KeyVaultConfigureResponse> ConfigureKeyVaultAsync(KeyVaultConfiguration keyVaultConfiguration, CancellationToken cancellationToken)
        {
            var service = await this.indexerServiceLazy;
            var configuration = new KeyVaultConfigureRequest
            {
                AzTenant = keyVaultConfiguration.KeyTenantId,
                ClientId = keyVaultConfiguration.KeyClientId,
                ClientSecret = keyVaultConfiguration.KeyClientSecret,
                Enabled = keyVaultConfiguration.Enabled,
                Name = keyVaultConfiguration.KeyName
            };
            var watch = Stopwatch.StartNew();
            KeyVaultConfigureResponse result;
            try
            {
                analyticsService.CreateEvent(AnalyticsEvents.KeyVaultConfigureRequest)
                    .WithProperty(AnalyticsMetrics.IsEnabled, configuration.Enabled.ToString())
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();
                watch.Restart();
                result = await service.KeyVaultConfigureAsync(configuration, cancellationToken);
                // Configure request completed, so update last-successful-request timestamp.
                this.lastSuccessfulRequest = DateTime.Now;
            }
            catch (Exception e)
            {
                result = new KeyVaultConfigureResponse()
                {
                    Message = e.Message,
                    Success = false,
                };
            }
            analyticsService.CreateEvent(result.Success ? AnalyticsEvents.KeyVaultConfigureSuccess : AnalyticsEvents.KeyVaultConfigureFailure)
                .WithMetric(AnalyticsMetrics.ProcessingTime, watch.ElapsedMilliseconds)
                .WithProperty(result.Success ? AnalyticsMetrics.ResponseMessage : AnalyticsMetrics.FailureReason, result.Message)
                .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                .Send();

            return result;
        }

        /// <summary>
        /// Uses one of its two arguments, chosen by useGrpc: gRPC reads deleteRequest, HTTP reads
        /// objVerToDelete. The run-state wait sits outside the try, so its cancellation reaches the
        /// caller, while every request failure is caught and counted here. The object counts as
        /// analysed before sending, whatever the result.
        /// </summary>
        private async Task DeleteWhenReadyAsync(ObjVer objVerToDelete, DeleteRequest deleteRequest)
        {
            this.WaitWhileNotRunningAndCancelIfRequested();
            this.AddMsg("Updating ObjectAnalyzedLastTime and ObjectsAnalyzedSinceRestart", VerbosityOptions.Trace);
            KnowledgeGraphState.ObjectsAnalyzedSinceRestart++;
            KnowledgeGraphState.ObjectAnalyzedLastTime = DateTime.Now;
            var watch = Stopwatch.StartNew();
            try
            {
                this.AddMsg("Issuing delete request.", VerbosityOptions.Trace);

                var service = await this.indexerServiceLazy;

                if (this.useGrpc)
                {
                    watch.Restart();
                    var deleteStatus = await service.DeleteAsync(deleteRequest, cancellationTokenSource.Token);
                    var timeTaken = watch.ElapsedMilliseconds;
                    analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectRequest)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                        .Send();
                    // gRPC reports the outcome as a status. Missing is neither a deletion nor a
                    // failure, and any other value changes no counter.
                    switch (deleteStatus)
                    {
                        case DeleteStatus.Deleted:
                            this.AddMsg("Updating ObjectsDeletedSinceRestart", VerbosityOptions.Trace);
                            KnowledgeGraphState.ObjectsDeletedSinceRestart++;
                            analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectSuccess)
                                .WithMetric(AnalyticsMetrics.ProcessingTime, timeTaken)
                                .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                                .Send();
                            break;
                        case DeleteStatus.Error:
                            // Logged at the default Debug level, unlike the Error-level message
                            // used for exceptions below.
                            this.AddMsg($"Deleting failed: " +
                                $"(ID = {deleteRequest.ObjectVer.ObjId.ItemId}, " +
                                $"Version = {deleteRequest.ObjectVer.Version})");
                            KnowledgeGraphState.ObjectsDeletedFailedSinceRestart++;
                            analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectFailure)
                                .WithMetric(AnalyticsMetrics.ProcessingTime, timeTaken)
                                .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                                .Send();
                            break;
                        case DeleteStatus.Missing:
                            analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectNotFound)
                                .WithMetric(AnalyticsMetrics.ProcessingTime, timeTaken)
                                .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Grpc)
                                .Send();
                            this.AddMsg("Delete request returned 404; nothing to do.", VerbosityOptions.Trace);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectRequest)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Http)
                        .Send();
                    watch.Restart();
                    // HTTP reports failures as exceptions, so returning normally means the object
                    // was deleted.
                    await service.DeleteAsync(objVerToDelete, cancellationTokenSource.Token);
                    var timeTaken = watch.ElapsedMilliseconds;
                    this.AddMsg("Updating ObjectsDeletedSinceRestart", VerbosityOptions.Trace);
                    KnowledgeGraphState.ObjectsDeletedSinceRestart++;
                    analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectSuccess)
                        .WithMetric(AnalyticsMetrics.ProcessingTime, timeTaken)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Http)
                        .Send();
                }
                // Any outcome that does not throw, including the gRPC Error status, marks the
                // server Online.
                KnowledgeGraphState.ServerStatus = ServerConnectionStatus.Online;
                this.lastSuccessfulRequest = DateTime.Now;
            }
            catch (Exception e)
            {
                var timeTaken = watch.ElapsedMilliseconds;

                // Starts true and is cleared only for a 404, which means the object was already
                // absent from the index, as with gRPC Missing.
                var isDeleteFailure = true;

                // Token validation failures mark the server Offline and interrupt the run, as in
                // IndexObjects, and still count as failed deletes.
                if (e.GetType().IsSubclassOf(typeof(SecurityTokenValidationException)))
                {
                    KnowledgeGraphState.ServerStatus = ServerConnectionStatus.Offline;
                    KnowledgeGraphState.RunState = Model.RunState.ConnectionInterrupted;
                }

                if (e is HttpClientException httpException)
                {
                    if (httpException.StatusCode == HttpStatusCode.NotFound)
                    {
                        this.AddMsg("Delete request returned 404; nothing to do.", VerbosityOptions.Trace);
                        analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectNotFound)
                            .WithMetric(AnalyticsMetrics.ProcessingTime, timeTaken)
                            .WithProperty(AnalyticsMetrics.CommunicationProtocol, AnalyticsMetrics.CommunicationProtocols.Http)
                            .Send();
                        isDeleteFailure = false;
                    }
                    else if (httpException.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        KnowledgeGraphState.ServerStatus = ServerConnectionStatus.OnlineNotAuthenticated;
                        KnowledgeGraphState.RunState = Model.RunState.ConnectionInterrupted;
                        analyticsService.CreateEvent(AnalyticsEvents.UnauthenticatedAccess)
                            .WithMetric(AnalyticsMetrics.ProcessingTime, timeTaken)
                            .WithProperty(AnalyticsMetrics.OperationName, "DeleteObject")
                            .WithProperty(AnalyticsMetrics.CommunicationProtocol,
                                this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                            .Send();
                    }
                }

                // Every other exception, including request cancellation, counts as a failed
                // delete. The protocol property follows useGrpc because the gRPC path can also
                // throw.
                if (isDeleteFailure)
                {
                    this.AddMsg("Deleting failed: " + e.Message, CyviRel.SimpleLog.VerbosityOptions.Error);
                    this.AddMsg("Updating ObjectDeletedFailedSinceRestart", VerbosityOptions.Trace);
                    KnowledgeGraphState.ObjectsDeletedFailedSinceRestart++;
                    analyticsService.CreateEvent(AnalyticsEvents.DeleteObjectFailure)
                        .WithMetric(AnalyticsMetrics.ProcessingTime, timeTaken)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol, this.useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                        .Send();
                }
            }
        }

        /// <summary>
        /// Writes to the dashboard at dashboardVerbosity when given, otherwise at logVerbosity, and
        /// always to the log file at logVerbosity. This lets a message be logged at one level and
        /// shown at another, as the unhealthy health check does with a Warning log and a Debug
        /// dashboard level.
        /// </summary>
        public void AddMsg(string msg, CyviRel.SimpleLog.VerbosityOptions logVerbosity = VerbosityOptions.Debug, CyviRel.SimpleLog.VerbosityOptions? dashboardVerbosity = null)
        {
            this.AddDashboardMsg(msg, dashboardVerbosity ?? logVerbosity);
            this.log.AddMsg(msg, logVerbosity);
        }

        /// <summary>
        /// Only messages at or above Info reach the dashboard list. The log file name is refreshed
        /// on every call because the logger can be replaced; the null check covers the
        /// constructor's first ConfigureLogging call.
        /// </summary>
        private void AddDashboardMsg(string msg, CyviRel.SimpleLog.VerbosityOptions verbosityOfThisMsg = CyviRel.SimpleLog.VerbosityOptions.Debug)
        {
            var minimumVerbosity = VerbosityOptions.Info;

            if (verbosityOfThisMsg >= minimumVerbosity)
            {
                this.dashboardData.AddMsg(msg);
            }

            if (this.log != null)
            {
                this.dashboardData.LogFile = this.log.LogFilename;
            }
        }

        /// <summary>
        /// A system error replaces the whole report. Otherwise it builds a multi-line report: the
        /// ping line appears only when the test request did not return OK, with the time shown only
        /// when it is non-zero. Severity is Error when ping, DNS or request is not OK, Warning when
        /// all are OK but ping exceeds 500 ms, and Info otherwise. For example, all OK at 620 ms
        /// gives Warning.
        /// </summary>
        private void DisplayNetworkErrors(NetworkTestResults result)
        {
            if (!string.IsNullOrEmpty(result.SystemError))
            {
                this.AddMsg("Knowledge Graph Status: " + result.SystemError, CyviRel.SimpleLog.VerbosityOptions.Error);

                return;
            }

            var vaultStatus = new StringBuilder();

            vaultStatus.AppendLine("Knowledge Graph Status:");

            if (result.RequestStatus != "OK")
            {
                vaultStatus.AppendLine($"Internet Ping: {result.PingStatus}" + (result.PingRoundtripTime == 0 ? "" : $". Time: {result.PingRoundtripTime} ms."));
            }

            vaultStatus.AppendLine($"M-Files Host Lookup: {result.DnsStatus}");
            vaultStatus.AppendLine($"M-Files Test Response: {result.RequestStatus}");

            CyviRel.SimpleLog.VerbosityOptions severity = VerbosityOptions.Info;
            if (result.PingStatus != "OK" || result.DnsStatus != "OK" || result.RequestStatus != "OK")
            {
                severity = VerbosityOptions.Error;
            }
            else if (result.PingRoundtripTime > 500)
            {
                severity = VerbosityOptions.Warning; // slow response
            }

            this.AddMsg(vaultStatus.ToString(), severity);
        }

        /// <summary>
        /// Also read by the run-state wait loop, so disposal ends waiting even if the state never
        /// becomes Running.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Returns at once after the first call. It stops the idle timer, cancels and then disposes
        /// the token source, which ends the health loop, waits and in-flight requests, and disposes
        /// the client only if it was created, blocking on the lazy to get it. disposed is set even
        /// when disposing is false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            if (disposing)
            {
                this.AddMsg($"Disposing KnowledgeGraphIndexer: {this.Id}", VerbosityOptions.Trace);

                this.checkIdleTimer?.Dispose();

                // Cancelled before disposal so running tasks see the cancellation through their
                // tokens.
                this.cancellationTokenSource.Cancel();
                this.cancellationTokenSource.Dispose();

                // Dispose the indexer service if it has already been created
                if (this.indexerServiceLazy.IsValueCreated && this.indexerServiceLazy.GetAwaiter().GetResult() is IDisposable disposableIndexerService)
                {
                    disposableIndexerService.Dispose();
                }
            }

            this.disposed = true;
        }

        /// <summary>
        /// Public entry point of the dispose pattern; it calls the overload with disposing set to
        /// true.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
