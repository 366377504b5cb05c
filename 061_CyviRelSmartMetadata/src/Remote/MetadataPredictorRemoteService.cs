/*
 * Handles every call from the vault side to the remote metadata prediction service. One client,
 * using gRPC or HTTP, is built lazily on first use and then shared by health checks, configuration
 * pushes, status queries, training and prediction. Each request method records analytics, raises
 * RequestStatusChangedEvent as it moves from sent to success or fail, and updates
 * ServerConnectionStatus and the time of the last successful request. Those two shared values
 * steer later calls: an invalid API key makes configuration, status, training and prediction
 * requests skip, and a recent success suppresses health checks. Activate starts a network check, a
 * configuration sync and a periodic health check without awaiting them, two semaphores keep
 * configuration pushes and status queries from overlapping, and Dispose waits briefly on the
 * configuration one before freeing the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using CyviRel.AIVaultAppFramework.Analytics;
using CyviRel.ExternalConnectors.Libs.ServerBackendsUtils;
using CyviRel.Extensibility.Framework.IntelligenceServices;
using CyviRel.ServerBackends.ClassifierClient;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Common.Http;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Utils;
using CyviRel.ServerBackends.MetadataPredictor.Client;
using CyviRel.ServerBackends.MetadataPredictor.Client.Configuration;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Request;
using CyviRel.ServerBackends.MetadataPredictor.Client.Model.Response;
using CyviRel.ServerBackends.MetadataPredictor.Client.Utils;
using CyviRel.ServerBackends.MetadataPredictor.Grpc;
using CyviRel.SimpleLog;
using CyviRel.SimpleLog.Interfaces;
using CyviRel.SmartMetadata.Analytics;
using CyviRel.SmartMetadata.Configuration;
using CyviRel.SmartMetadata.Dashboard.Model;
using Microsoft.IdentityModel.Tokens;
using Model = CyviRel.ServerBackends.MetadataPredictor.Client.Model;
using MetadataPredictorConfiguration = CyviRel.SmartMetadata.Configuration.MetadataPredictorConfiguration;

namespace CyviRel.SmartMetadata.Remote
{
    /// <summary>
    /// The request methods branch on useGrpc after awaiting predictorServiceLazy, which is where
    /// that flag gets its value, so the protocol is settled once for the lifetime of the instance.
    /// </summary>
    internal class MetadataPredictorRemoteService : IDisposable
    {
        /// <summary>
        /// Deadline for a single gRPC prediction call, counted from the moment the call is issued;
        /// HTTP predictions set no per-call deadline here.
        /// </summary>
        private readonly double GrpcPredictTimeoutInSeconds = 120;
        /// <summary>
        /// Upper bound on configure attempts within one ConfigureAsync call, counting the first
        /// try; only retryable HTTP failures lead to further attempts.
        /// </summary>
        private readonly int maxConfigurationRequestAttempts = 5;
        /// <summary>
        /// Used three ways: the period of the background health-check loop, the window after a
        /// successful request in which health checks are skipped, and the pause between
        /// configuration retries.
        /// </summary>
        private readonly int healthCheckIntervalMs = 10_000;
        /// <summary>
        /// Lets only one ConfigureAsync convert, compare and sync at a time; Dispose also waits on
        /// it so that a configuration in progress can finish before the client is freed.
        /// </summary>
        private readonly SemaphoreSlim configurationSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards GetStatusAsync; its CurrentCount doubles as a busy flag, so overlapping status
        /// calls return null instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim statusSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts at MinValue so the first health check is never skipped; it is refreshed after
        /// successful health checks and configure, status, train and predict calls, and also on a
        /// 401 response.
        /// </summary>
        private DateTime lastSuccessfulRequest = DateTime.MinValue;
        /// <summary>
        /// Backing field; write through the property so that subscribers hear about every change.
        /// </summary>
        private ServerConnectionStatus serverConnectionStatus;
        /// <summary>
        /// Makes Activate run its startup work only once per instance; nothing resets it.
        /// </summary>
        private bool activated;
        /// <summary>
        /// Wraps InitializeMetadataPredictorServiceAsync; every request path awaits it to reach the
        /// shared client.
        /// </summary>
        private readonly AsyncLazy<IMetadataPredictorService> predictorServiceLazy;
        /// <summary>
        /// Stays false until the client factory has confirmed that gRPC is both requested and
        /// accepted by the endpoint.
        /// </summary>
        private bool useGrpc;
        private readonly IMetadataPredictorLogger logger;
        private readonly MetadataPredictorRemoteConfiguration remoteConfiguration;
        private readonly ConfigurationMonitor configMonitor;
        private readonly ConfigurationConverter configConverter;
        /// <summary>
        /// Non-null once the periodic health loop has been started, which keeps
        /// ActivateHealthChecks from starting a second loop.
        /// </summary>
        private Task healthCheckTask;
        private readonly AnalyticsService analyticsService;
        
        /// <summary>
        /// Raised as configure, status, train and predict requests are sent, succeed or fail, on
        /// whichever thread runs the request.
        /// </summary>
        public event EventHandler<RequestEventArgs> RequestStatusChangedEvent;
        public event EventHandler<ServerConnectionStatus> ServerConnectionStatusChangedEvent;

        public ServerConnectionStatus ServerConnectionStatus
        {
            get => serverConnectionStatus;
            // Raises the event on every assignment, even when the value is unchanged, so repeated
            // writes of Online or Offline reach subscribers each time.
            set
            {
                serverConnectionStatus = value;
                ServerConnectionStatusChangedEvent?.Invoke(this, serverConnectionStatus);
            }
        }

        /// <summary>
        /// OnlineNotAuthenticated counts as healthy because the server did answer; only
        /// authenticated calls are refused in that state.
        /// </summary>
        public bool IsHealthy =>
            (ServerConnectionStatus == ServerConnectionStatus.Online) ||
            (ServerConnectionStatus == ServerConnectionStatus.OnlineNotAuthenticated);

        /// <summary>
        /// Unknown and Offline count as neither authenticated nor healthy.
        /// </summary>
        public bool IsAuthenticated => ServerConnectionStatus == ServerConnectionStatus.Online;

        internal MetadataPredictorRemoteService(MetadataPredictorRemoteConfiguration remoteConfiguration,
            ConfigurationMonitor configMonitor,
            ConfigurationConverter configConverter,
            IMetadataPredictorLogger logger,
            AnalyticsService analyticsService)
        {
            this.remoteConfiguration = remoteConfiguration;
            this.configMonitor = configMonitor;
            this.configConverter = configConverter;
            this.logger = logger;
            // Set through the property, so the event fires, but nothing can have subscribed yet
            // while the constructor runs.
            ServerConnectionStatus = ServerConnectionStatus.Unknown;
            this.analyticsService = analyticsService;

            // Only the factory is handed over here; the protocol probe and client construction run
            // inside it.
            predictorServiceLazy = new AsyncLazy<IMetadataPredictorService>(InitializeMetadataPredictorServiceAsync);
        }

        /// <summary>
        /// Picks the transport and builds the client. gRPC is used only when the configuration asks
        /// for it and IsGrpcEnabledAsync confirms that the endpoint and port accept it; every other
        /// case falls back to HTTP, which never uses the port.
        /// </summary>
        private async Task<IMetadataPredictorService> InitializeMetadataPredictorServiceAsync()
        {
            if (remoteConfiguration.UseGrpc)
            {
                if (!await AbstractGrpcClient.IsGrpcEnabledAsync(remoteConfiguration.Endpoint,
                    remoteConfiguration.Port))
                {
                    logger.AddMsg("Metadata Predictor service does not support gRPC; falling back to HTTP client",
                        VerbosityOptions.Info);
                }
                else
                {
                    // The only place useGrpc becomes true; all later branching on the protocol
                    // depends on this assignment.
                    useGrpc = true;
                }
            }

            IMetadataPredictorService service;

            if (useGrpc)
            {
                logger.AddMsg($"Connecting to {remoteConfiguration.Endpoint} using gRPC.", VerbosityOptions.Debug);

                // The gRPC client takes the port separately and receives no timeout; prediction
                // deadlines are applied per call in PredictAsync instead.
                service = new MetadataPredictorGrpcClient(remoteConfiguration.Endpoint,
                    remoteConfiguration.VaultGuid,
                    MetadataPredictorApplication.clientId,
                    MetadataPredictorApplication.clientSecret,
                    remoteConfiguration.ApiKey,
                    MetadataPredictorConfiguration.GetHeaders(),
                    remoteConfiguration.Port);
            }
            else
            {
                // The path segment is appended to Endpoint as-is, so a trailing slash on Endpoint
                // would produce a doubled separator.
                string url = remoteConfiguration.Endpoint + "/metadatapredictor";
                logger.AddMsg("Connecting to " + url + " using HTTP.", VerbosityOptions.Debug);

                service = new MetadataPredictorClient(url,
                    remoteConfiguration.VaultGuid,
                    remoteConfiguration.HttpTimeout,
                    MetadataPredictorApplication.clientId,
                    MetadataPredictorApplication.clientSecret,
                    remoteConfiguration.ApiKey,
                    MetadataPredictorConfiguration.GetHeaders());
            }

            // JWT signature checking is wired only into the HTTP client; the cast cannot fail
            // because useGrpc being false means the HTTP branch above built the service.
            if (remoteConfiguration.VerifyTokens && !useGrpc)
            {
                logger.AddMsg("Enabled JWT signature check.", VerbosityOptions.Debug);
                ((MetadataPredictorClient)service).EnableKeyVerification(remoteConfiguration.KeyName,
                    remoteConfiguration.KeyServer,
                    remoteConfiguration.KeyTenantId,
                    remoteConfiguration.KeyClientId,
                    remoteConfiguration.KeyClientSecret,
                    MetadataPredictorApplication.serverId);
            }

            return service;
        }

        /// <summary>
        /// Starts service intialization in a non-blocking fashion.
        /// </summary>
        public void Activate(IntelligenceServiceConfiguration<MetadataPredictorConfiguration> configuration, CancellationToken cancellationToken)
        {
            // A second call returns at once, even if it passes a different configuration or token.
            if (activated) return;
            activated = true;

            // None of these three tasks is awaited, so they run concurrently and any exception
            // they raise never reaches the caller; all three share the same lazy client rather
            // than building one each.
            NetworkCheckAsync(cancellationToken);
            ConfigureAsync(configuration, cancellationToken);
            // Receives the same token as the other two, so cancelling it also ends the periodic
            // loop.
            ActivateHealthChecks(cancellationToken);
        }

        /// <summary>
        /// Raises RequestStatusChangedEvent synchronously on the calling thread; being virtual, a
        /// derived class can intercept every request notification.
        /// </summary>
        protected virtual void OnRaiseRequestStatusChangedEvent(RequestEventArgs e)
        {
            RequestStatusChangedEvent?.Invoke(this, e);
        }

        public async Task NetworkCheckAsync(CancellationToken cancellationToken = default)
        {
            // Only clients that also implement IRemoteClient support the network probe; for any
            // other client this method does nothing beyond creating the client.
            if (await predictorServiceLazy as IRemoteClient is { } remoteClient)
            {
                var result = await remoteClient.NetworkCheckAsync(cancellationToken);
                // A null result is read as no problems found; anything else is handed to the
                // logger for display.
                if (result != null)
                {
                    logger.DisplayNetworkErrors(result);
                }
            }
        }
 
        private void ActivateHealthChecks(CancellationToken cancellationToken)
        {
            if (healthCheckTask == null)
            {
                logger.AddMsg(
                    $"Initializing health-check task; will check every {string.Format("{0}ms", healthCheckIntervalMs)}",
                    VerbosityOptions.Debug);
                // The returned task is stored but never awaited, and it keeps running until the
                // token is cancelled.
                healthCheckTask = PeriodicHealthCheckAsync(cancellationToken);
            }
        }

        private async Task PeriodicHealthCheckAsync(CancellationToken cancellationToken)
        {
            // Each round runs one check alongside a 10,000 ms delay and waits for both, so rounds
            // start at least ten seconds apart and a slow check stretches its round. Cancelling
            // the token makes the delay throw, which ends the loop through that exception rather
            // than through the while test.
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.WhenAll(
                    HealthCheckAsync(cancellationToken),
                    Task.Delay(healthCheckIntervalMs, cancellationToken));
            }
        }

        /// <summary>
        /// Returns true without a network call when a request succeeded within the last
        /// healthCheckIntervalMs. For example, a success 4,000 ms ago skips the check and leaves
        /// the status as it is, while one 12,000 ms ago triggers a real request.
        /// </summary>
        public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken)
        {
            var timeElapsedSinceLastMs = (DateTime.Now - lastSuccessfulRequest).TotalMilliseconds;
            if (timeElapsedSinceLastMs < healthCheckIntervalMs)
            {
                logger.AddMsg("Skipping health-check since last successful request was issued " +
                              $"{timeElapsedSinceLastMs} milliseconds ago.", VerbosityOptions.Debug);
                return true;
            }

            logger.AddMsg("Performing health-check.", VerbosityOptions.Debug);

            // Awaited outside the try, so anything thrown while awaiting it propagates to the
            // caller instead of being turned into an Offline status here.
            var predictorService = await predictorServiceLazy;

            try
            {
                // An unhealthy reply is still an answer from the server, yet it sets Offline; the
                // message returned with it is only logged.
                var (healthy, message) = await predictorService.HealthCheckAsync(cancellationToken);
                if (!healthy)
                {
                    logger.AddMsg($"We couldn't connect to Smart Metadata Cloud Service. Please review your configuration. {message}", VerbosityOptions.Info);
                    ServerConnectionStatus = ServerConnectionStatus.Offline;
                    return false;
                }

                logger.AddMsg("Service is healthy.", VerbosityOptions.Debug);
                // Recording the success here pushes the next real health check back by a full
                // interval.
                lastSuccessfulRequest = DateTime.Now;

                // Since health check doesn't require authentication, we know that server is alive 
                // but we shouldn't modify status if service is running in Online mode.
                if (ServerConnectionStatus != ServerConnectionStatus.OnlineNotAuthenticated)
                {
                    ServerConnectionStatus = ServerConnectionStatus.Online;
                }

                return true;
            }
            catch (Exception e)
            {
                // Any exception, cancellation included, is logged as an error and marks the
                // service Offline; callers only see false.
                logger.AddExceptionMsg("Health-check request threw an exception: " + e.Message,
                    e,
                    VerbosityOptions.Error,
                    VerbosityOptions.Error);
                ServerConnectionStatus = ServerConnectionStatus.Offline;
                return false;
            }
        }

        public async Task ConfigureAsync(IntelligenceServiceConfiguration<MetadataPredictorConfiguration> configuration,
            CancellationToken cancellationToken = default)
        {
            // Returning here leaves the semaphore untouched, because it has not been acquired yet.
            if (disposed || cancellationToken.IsCancellationRequested) return;

            logger.AddMsg("Configuration synchronization with cloud service requested.", VerbosityOptions.Debug);

            // If the token is cancelled during the wait, WaitAsync throws before any try block, so
            // nothing needs releasing.
            await configurationSemaphore.WaitAsync(cancellationToken);

            CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration newConfiguration;

            try
            {
                logger.AddMsg("Converting vault configuration into cloud service configuration.", VerbosityOptions.Debug);
                // Conversion runs under the semaphore, so two overlapping calls convert and
                // compare one after the other instead of both deciding to sync.
                newConfiguration = configConverter.Convert(configuration);
            }
            catch (Exception e)
            {
                // Released by hand because this early return sits outside the later try/finally
                // that normally does the release.
                configurationSemaphore.Release();
                // Marks the remote side as not configured whenever the local configuration cannot
                // be converted, even if an earlier sync had succeeded.
                configMonitor.ServerConfigured = false;

                // A COMException is treated as a validation message and logged at Debug only; any
                // other exception is logged with its details as an error.
                if (e is COMException)
                {
                    // Validation failed. Propagate message for back-end logging and notification.
                    logger.AddMsg("Configuration could not be converted: " + e.Message, VerbosityOptions.Debug);
                }
                else
                {
                    logger.AddExceptionMsg("Configuration invalid: ", e, VerbosityOptions.Error, VerbosityOptions.Error);
                }

                return;
            }

            try
            {
                logger.AddMsg("Checking for configuration changes.", VerbosityOptions.Debug);

                // ShouldSync receives both the vault configuration and its converted form and
                // decides whether a request is needed; a false answer sends nothing.
                if (configMonitor.ShouldSync(configuration, newConfiguration))
                {
                    // With an invalid API key the push is skipped; this return still passes
                    // through the finally, which releases the semaphore.
                    if (ServerConnectionStatus == ServerConnectionStatus.OnlineNotAuthenticated)
                    {
                        logger.AddMsg(
                            "Configuration synchronization skipped - API key is invalid.", VerbosityOptions.Debug);
                        return;
                    }

                    var configurationRequestAttempts = 0;
                    // Seeded as a retryable failure so that the loop body runs at least once.
                    var configurationStatus = ConfigurationStatus.FailedAllowRetry;

                    // Stops on success, on a non-retryable failure, after
                    // maxConfigurationRequestAttempts tries, or on cancellation. With five
                    // attempts that all fail retryably there are four pauses of 10 seconds, and
                    // the fifth failure produces the final error log.
                    while (configurationStatus == ConfigurationStatus.FailedAllowRetry &&
                           configurationRequestAttempts < maxConfigurationRequestAttempts &&
                           !cancellationToken.IsCancellationRequested)
                    {
                        configurationRequestAttempts++;
                        configurationStatus = await TrySendConfigurationRequestAsync(newConfiguration, cancellationToken);

                        if (configurationStatus == ConfigurationStatus.FailedAllowRetry)
                        {
                            if (configurationRequestAttempts < maxConfigurationRequestAttempts)
                            {
                                // healthCheckIntervalMs / 1000.0 gives 10.0, which is logged as 10
                                // seconds.
                                logger.AddMsg($"Retrying configuration request in " +
                                              $"{Math.Round(healthCheckIntervalMs / 1000.0)} seconds.", VerbosityOptions.Info);
                                // The pause does not take the token, so a cancellation during it
                                // is noticed by the loop condition only after the delay has
                                // elapsed.
                                await Task.Delay(healthCheckIntervalMs);
                            }
                            else
                            {
                                // Reached on the last retryable failure; the failed attempt has
                                // already set ServerConfigured to false.
                                logger.AddMsg($"Remote service configuration failed " +
                                              $"{maxConfigurationRequestAttempts} times and will not be " +
                                              "retried.", VerbosityOptions.Error);
                            }
                        }
                    }
                }
                else
                {
                    logger.AddMsg("Configuring remote service not required; no changes detected.", VerbosityOptions.Debug);
                }
            }
            finally
            {

                // Skips the release once Dispose has run, because Dispose disposes this semaphore
                // and releasing it then would throw.
                if (!disposed)
                {
                    configurationSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Outcome of one configure attempt; only FailedAllowRetry lets ConfigureAsync try again.
        /// </summary>
        private enum ConfigurationStatus
        {
            Success,
            FailedAllowRetry,
            Failed
        }

        /// <summary>
        /// Sends one configure request and classifies the outcome. On success it marks the service
        /// Online and configured. On failure it leaves status updates to HandleExceptionFromClient
        /// and decides whether the error is worth retrying.
        /// </summary>
        private async Task<ConfigurationStatus> TrySendConfigurationRequestAsync(
            CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration newConfiguration,
            CancellationToken cancellationToken)
        {
            logger.AddMsg("Configuring remote service.", VerbosityOptions.Info);
            var processingTimeStopwatch = Stopwatch.StartNew();
            try
            {
                // Sent is raised before the client is awaited, so listeners see Sent even when
                // building the client fails, followed by Fail from the catch.
                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    { RequestType = RequestType.Configure, RequestStatus = RequestStatus.Sent });

                IMetadataPredictorService metadataPredictorService = await predictorServiceLazy;

                logger.AddMsg("Issuing configure request.", VerbosityOptions.Debug);

                // IsCustomClassification is Yes whenever the classification property is anything
                // other than the built-in class property.
                analyticsService.CreateEvent(AnalyticsEvents.ConfigureRequest)
                    .WithProperty(AnalyticsMetrics.IsCustomClassificationProperty, newConfiguration.ClassPropertyId != (int)MFilesAPI.MFBuiltInPropertyDef.MFBuiltInPropertyDefClass ? "Yes" : "No" )
                    .WithMetric(AnalyticsMetrics.PropertiesCount, newConfiguration?.Properties?.Count() ?? 0)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();

                if (useGrpc)
                {
                    // The gRPC client takes its own message type, so the converted configuration
                    // is translated once more before it is sent.
                    await metadataPredictorService.ConfigureAsync(
                        ConfigurationGrpcConverter.Convert(newConfiguration), cancellationToken);
                }
                else
                {
                    await metadataPredictorService.ConfigureAsync(newConfiguration, cancellationToken);
                }

                var processingTime = processingTimeStopwatch.Elapsed;

                analyticsService.CreateEvent(AnalyticsEvents.ConfigureSuccess)
                    .WithMetric(AnalyticsMetrics.ProcessingTime, processingTime.TotalMilliseconds)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();

                ServerConnectionStatus = ServerConnectionStatus.Online;
                lastSuccessfulRequest = DateTime.Now;
                // ServerConfigured is set to true only here, after the remote side has accepted
                // the configuration.
                configMonitor.ServerConfigured = true;

                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    { RequestType = RequestType.Configure, RequestStatus = RequestStatus.Success });

                logger.AddMsg("Remote service successfully configured.", VerbosityOptions.Info);
                return ConfigurationStatus.Success;
            }
            catch (Exception e)
            {
                var processingTime = processingTimeStopwatch.Elapsed;

                configMonitor.ServerConfigured = false;
                HandleExceptionFromClient(e, "Remote service configuration failed.");

                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    { RequestType = RequestType.Configure, RequestStatus = RequestStatus.Fail, Exception = e, Message = e.Message });

                // The defaults treat the failure as permanent; only the HTTP status codes checked
                // below switch both values to retryable.
                var isRetryable = false;

                var returnStatus = ConfigurationStatus.Failed;

                // Stays N/A for any exception that is not an HttpClientException, and such
                // exceptions are never retried.
                var statusCode = "N/A";

                if (e is HttpClientException httpClientException)
                {
                    statusCode = httpClientException.StatusCode.ToString();

                    // 404, 408, 500, 502, 503 and 504 are retried. A 401, for example, stays
                    // Failed, which leaves in place the OnlineNotAuthenticated status set by
                    // HandleExceptionFromClient, and a 400 is final in the same way.
                    if (httpClientException.StatusCode == HttpStatusCode.NotFound ||
                        httpClientException.StatusCode == HttpStatusCode.RequestTimeout ||
                        httpClientException.StatusCode == HttpStatusCode.InternalServerError ||
                        httpClientException.StatusCode == HttpStatusCode.BadGateway ||
                        httpClientException.StatusCode == HttpStatusCode.ServiceUnavailable ||
                        httpClientException.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        isRetryable = true;
                        returnStatus = ConfigurationStatus.FailedAllowRetry;
                    }
                }

                analyticsService.CreateEvent(AnalyticsEvents.ConfigureFailure)
                    .WithMetric(AnalyticsMetrics.ProcessingTime, processingTime.TotalMilliseconds)
                    .WithProperty(AnalyticsMetrics.Retryable, isRetryable ? AnalyticsMetrics.Yes : AnalyticsMetrics.No)
                    .WithProperty(AnalyticsMetrics.HttpStatusCode, statusCode)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol, useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .Send();

                return returnStatus;
            }
        }

        /// <summary>
        /// Returns null whenever it does not obtain a response: after disposal or cancellation,
        /// with an invalid API key, before any configuration is active, while another status call
        /// is running, when the service stays unhealthy, or after an exception.
        /// </summary>
        public async Task<Model.Response.StatusResponse> GetStatusAsync(CancellationToken cancellationToken = default)
        {
            if (disposed || cancellationToken.IsCancellationRequested) return null;
            
            logger.AddMsg("Status update requested.", VerbosityOptions.Debug);

            if (ServerConnectionStatus == ServerConnectionStatus.OnlineNotAuthenticated)
            {
                logger.AddMsg("Status update skipped - API key is invalid.", VerbosityOptions.Debug);
                return null;
            }

            // ActiveRemoteConfiguration also supplies the class property id used below, so the
            // request cannot be built without it.
            if (configMonitor.ActiveRemoteConfiguration == null)
            {
                logger.AddMsg("Status update skipped - remote service not yet configured.", VerbosityOptions.Debug);
                return null;
            }
            
            // Checked before waiting so that an overlapping caller returns at once rather than
            // queueing; two callers that both pass this check before either acquires the semaphore
            // still run one after the other through WaitAsync.
            if (statusSemaphore.CurrentCount == 0)
            {
                logger.AddMsg("Still waiting for previous status update to complete; will not issue a new request.",
                    VerbosityOptions.Debug);
                return null;
            }

            // Created stopped and restarted just before the remote call, so a failure before that
            // point reports a processing time of zero.
            var processingTimeStopwatch = new Stopwatch();

            await statusSemaphore.WaitAsync(cancellationToken);

            try
            {
                // The health check here may itself be skipped if a request succeeded recently, in
                // which case IsHealthy is simply read again below.
                if (!IsHealthy)
                {
                    // If we get here; status function seems to have initialized the Metadata Predictor
                    // Service and thus the connectivity information should now be available.
                    await HealthCheckAsync(cancellationToken);
                }

                if (IsHealthy)
                {
                    Model.Response.StatusResponse status = null;

                    logger.AddMsg("Issuing status update request.", VerbosityOptions.Debug);
                    OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                        { RequestType = RequestType.Status, RequestStatus = RequestStatus.Sent });

                    var service = await predictorServiceLazy;

                    // Read once so that both branches send the same id even if the active
                    // configuration changes during the call.
                    var currentModelClassProp = configMonitor.ActiveRemoteConfiguration.ClassPropertyId;

                    analyticsService.CreateEvent(AnalyticsEvents.GetStatusRequest)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol, useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                        .Send();

                    processingTimeStopwatch.Restart();

                    if (useGrpc)
                    {
                        // Asks for the status of the model identified by its class property id
                        // alone; a value of 0 is sent as 100 and any other value unchanged, so 0
                        // becomes 100 while 1234 stays 1234.
                        var statusRequest = new GetStatusRequest
                        {
                            IncludeAllStatuses = false,
                            ModelId = new CyviRel.ServerBackends.MetadataPredictor.Grpc.ModelIdentifier
                            {
                                ClassPropertyId = (currentModelClassProp == 0 ? 100 : currentModelClassProp)
                            }
                        };

                        var response = await service.GetStatusAsync(statusRequest, cancellationToken);

                        // Maps each part of the gRPC reply into the same response model the HTTP
                        // client returns, so the rest of the method and its callers need not know
                        // which protocol answered.
                        status = new Model.Response.StatusResponse
                        {
                            ModelStatuses = response.ModelStatuses.ToModelStatus(),
                            PatternStatuses = response.PatternStatuses.ToPatternStatus(),
                            PropertiesQueuedForIndexing = response.PropertiesQueuedForIndexing,
                            ClassifierModelRetrievalStatus = response.ClassifierModelRetrievalStatus.Convert(),
                            ClassifierModelStatus = response.ClassifierModelStatus.ToClassifierModelStatus()
                        };
                    }
                    else
                    {
                        // Applies the same 0-to-100 substitution as the gRPC branch.
                        status = await service.GetStatusAsync(
                            new Model.ModelIdentifier { ClassPropertyId = currentModelClassProp == 0 ? 100 : currentModelClassProp }, false, cancellationToken);
                    }

                    var processingTime = processingTimeStopwatch.Elapsed;

                    var analyticsEventBuilder = analyticsService.CreateEvent(AnalyticsEvents.GetStatusSuccess)
                        .WithProperty(AnalyticsMetrics.CommunicationProtocol,
                            useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                        .WithMetric(AnalyticsMetrics.ProcessingTime, processingTime.TotalMilliseconds);

                    // The status or its model statuses may be null here; the per-group metrics are
                    // added only when a list exists.
                    if (status?.ModelStatuses != null)
                    {
                        analyticsEventBuilder.WithMetric(AnalyticsMetrics.StatusesCount, status.ModelStatuses.Count());

                        /*
                            Calculate statuses count per property, so we can see if any property count is significantly off
                            compared to other properties - indicating the training has failed. The complexity is O(n),
                            so it shouldn't slow us down but rather the least amount of analytics code we have in this
                            component, the less likelihood there is of a performance regression.
                            
                            This code is not super readable because we don't want to create any objects etc that would increase
                            the memory consumption.
                            
                            A sample of what we are sending (56 Property Statuses, 42 Language statuses)
                            56 - Property - 0
                            2 - Property - 20
                            2 - Property - 23
                            2 - Property - 25
                            ...
                            6 - Language - ""
                            1 - Language - "Afrikaans"
                            1 - Language - "Basque"
                            1 - Language - "Catalan"
                        */
                        status.ModelStatuses.GroupBy(modelStatus =>
                                modelStatus.GetAsModelIdentifier().PropertyId)
                            .ToList()
                            .ForEach(group =>
                            {
                                // Adds one metric per distinct property id, named from
                                // StatusesCount plus the key; three statuses for property 7 give a
                                // metric ending in -Property-7 with value 3.
                                analyticsEventBuilder.WithMetric(
                                    AnalyticsMetrics.StatusesCount + "-Property-" + group.Key,
                                    group.Count());
                            });
                        status.ModelStatuses.GroupBy(modelStatus =>
                                modelStatus.GetAsModelIdentifier().LanguageId)
                            .ToList()
                            .ForEach(group =>
                            {
                                // A null language id gives a name ending in -Language- with
                                // nothing after it, because string concatenation turns null into
                                // an empty string.
                                analyticsEventBuilder.WithMetric(
                                    AnalyticsMetrics.StatusesCount + "-Language-" + group.Key,
                                    group.Count());
                            });
                        status.ModelStatuses.GroupBy(modelStatus =>
                                modelStatus.GetAsModelIdentifier().ClassId)
                            .ToList()
                            .ForEach(group =>
                            {
                                // The same per-key counting, this time keyed by class id.
                                analyticsEventBuilder.WithMetric(
                                    AnalyticsMetrics.StatusesCount + "-Class-" + group.Key,
                                    group.Count());
                            });
                    }

                    if (status?.ClassifierModelStatus is not null)
                    {
                        // The guard means Min, Max and Average below never see an empty class
                        // list.
                        if (status.ClassifierModelStatus.Classes != null &&
                            status.ClassifierModelStatus.Classes.Any())
                        {
                            // The low-accuracy count is passed as a delegate rather than a value,
                            // which leaves it to the builder when, or whether, each class is
                            // wrapped in DashboardClassStatus and tested.
                            analyticsEventBuilder
                                .WithMetric(AnalyticsMetrics.ClassesCount,
                                    status.ClassifierModelStatus.Classes.Count)
                                .WithMetric(AnalyticsMetrics.ClassesMinFMeasure,
                                    status.ClassifierModelStatus.Classes.Min(classStatus =>
                                        classStatus.FMeasure))
                                .WithMetric(AnalyticsMetrics.ClassesMaxFMeasure,
                                    status.ClassifierModelStatus.Classes.Max(classStatus =>
                                        classStatus.FMeasure))
                                .WithMetric(AnalyticsMetrics.ClassesAverageFMeasure,
                                    status.ClassifierModelStatus.Classes.Average(classStatus =>
                                        classStatus.FMeasure))
                                .WithMetric(AnalyticsMetrics.LowAccuracyClassesCount,
                                    () => status.ClassifierModelStatus.Classes.Count(classStatus =>
                                    {
                                        var dashboardClassStatus = new DashboardClassStatus(classStatus);
                                        return dashboardClassStatus.IsLowAccuracyClass();
                                    }));
                        }
                        else
                        {
                            // A classifier status without classes still reports a count of 0, so
                            // the metric is present in the event.
                            analyticsEventBuilder.WithMetric(AnalyticsMetrics.ClassesCount, 0);
                        }
                    }

                    analyticsEventBuilder.Send();

                    // With a null status or list, the interpolation leaves the count empty.
                    logger.AddMsg($"{status?.ModelStatuses?.Count()} statuses retrieved.", VerbosityOptions.Debug);
                    
                    // Reached even when the service returned a null status, which then counts as a
                    // success.
                    ServerConnectionStatus = ServerConnectionStatus.Online;
                    lastSuccessfulRequest = DateTime.Now;
                    OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                        { RequestType = RequestType.Status, RequestStatus = RequestStatus.Success });
                    return status;
                }

                // Reached only when the service is still unhealthy after the health check; the
                // method then falls through to return null.
                var message =
                    "We couldn't connect to Smart Metadata Cloud Service; dashboard information may be out-of-date.";
                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    { RequestType = RequestType.Status, RequestStatus = RequestStatus.Fail, Message = message });
                logger.AddMsg(message, VerbosityOptions.Error);
            }
            catch (Exception e)
            {
                // Zero if the failure happened before the stopwatch was restarted, for example
                // while awaiting the client.
                var processingTime = processingTimeStopwatch.Elapsed;

                analyticsService.CreateEvent(AnalyticsEvents.GetStatusFailure)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol,
                        useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                    .WithMetric(AnalyticsMetrics.ProcessingTime, processingTime.TotalMilliseconds)
                    .Send();

                HandleExceptionFromClient(e, "Status request failed");

                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                {
                    RequestType = RequestType.Status,
                    RequestStatus = RequestStatus.Fail,
                    Message = e.Message,
                    Exception = e
                });
            }
            finally
            {
                // The same disposal guard as in ConfigureAsync.
                if (!disposed)
                {
                    statusSemaphore.Release();
                }
            }

            return null;
        }

        /// <summary>
        /// Asks the service to train one model. Unlike PredictAsync, failures are logged and
        /// reported through the event but never rethrown, and with an invalid key or an unreachable
        /// service the method just returns.
        /// </summary>
        public async Task TrainAsync(Model.ModelIdentifier modelId, CancellationToken cancellationToken = default)
        {
            logger.AddMsg($"Training requested for model ({modelId}).", VerbosityOptions.Debug);

            if (ServerConnectionStatus == ServerConnectionStatus.OnlineNotAuthenticated)
            {
                logger.AddMsg("Training request skipped - API key is invalid.", VerbosityOptions.Debug);
                return;
            }

            // An unhealthy status triggers a health check, which may itself be skipped when a
            // request succeeded within the last interval.
            if (!IsHealthy)
            {
                await HealthCheckAsync(cancellationToken);
            }

            if (IsHealthy)
            {
                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                {
                    RequestType = RequestType.Train,
                    RequestStatus = RequestStatus.Sent,
                    ModelIdentifier = modelId
                });

                try
                {
                    var service = await predictorServiceLazy;

                    logger.AddMsg($"Issuing training request for model ({modelId}).", VerbosityOptions.Info);

                    if (useGrpc)
                    {
                        // Copies each identifier field into the gRPC message; a null LanguageId
                        // becomes an empty string because generated protobuf string properties do
                        // not accept null.
                        var trainRequest = new CyviRel.ServerBackends.MetadataPredictor.Grpc.TrainRequest
                        {
                            ModelId = new CyviRel.ServerBackends.MetadataPredictor.Grpc.ModelIdentifier
                            {
                                ClassId = modelId.ClassId,
                                Id = modelId.Id,
                                LanguageId = modelId.LanguageId ?? String.Empty,
                                PropertyId = modelId.PropertyId,
                                ClassPropertyId = modelId.ClassPropertyId
                            }
                        };

                        await service.TrainAsync(trainRequest, cancellationToken);
                    }
                    else
                    {
                        await service.TrainAsync(modelId, cancellationToken);
                    }

                    // Writes Online again, which raises ServerConnectionStatusChangedEvent even
                    // though the status already had to be healthy to reach this point.
                    ServerConnectionStatus = ServerConnectionStatus.Online;
                    lastSuccessfulRequest = DateTime.Now;
                    OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    {
                        RequestType = RequestType.Train,
                        RequestStatus = RequestStatus.Success,
                        ModelIdentifier = modelId
                    });
                }
                catch (Exception e)
                {
                    HandleExceptionFromClient(e, $"Training request for model ({modelId}) failed");
                    OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    {
                        RequestType = RequestType.Train,
                        RequestStatus = RequestStatus.Fail,
                        ModelIdentifier = modelId,
                        Exception = e,
                        Message = e.Message,
                    });
                }
            }
            else
            {
                // This path raises no Sent or Fail event; only the log entry records the skipped
                // request.
                logger.AddMsg($"Training request for model ({modelId}) failed. We couldn't connect to Smart " +
                              "Metadata Cloud Service.", VerbosityOptions.Info);
            }
        }

        /// <summary>
        /// Builds a prediction request for one vault object and returns the suggestions. It never
        /// runs a health check, returns an empty list when the API key is invalid, rethrows any
        /// client failure after reporting it, and returns null when the reply carries no
        /// suggestions.
        /// </summary>
        public async Task<IEnumerable<Model.PropertyValueSuggestion>> PredictAsync(
            Extensibility.IntelligenceServices.MetadataRequest request,
            IEnumerable<int> propertyDefIds,
            int? classPropertyId = null,
            int? classId = null,
            CancellationToken cancellationToken = default)
        {
            if (ServerConnectionStatus == ServerConnectionStatus.OnlineNotAuthenticated)
            {
                logger.AddMsg("Prediction request skipped - API key is invalid.", VerbosityOptions.Debug);
                // An empty list rather than null lets callers enumerate the result without a check
                // in this case.
                return new List<PropertyValueSuggestion>();
            }

            PredictionRequest variableInMemoryPredictionRequest = null;
            CyviRel.ServerBackends.MetadataPredictor.Grpc.PredictRequest variableInMemoryPredictionRequestGrpc = null;

            logger.AddMsg("Initializing prediction request object.", VerbosityOptions.Debug);

            // Awaited before the request is built, because useGrpc decides which request type to
            // build.
            var service = await predictorServiceLazy;

            if (useGrpc)
            {
                // The two helpers take their arguments in different orders: extensions before
                // confidence here, confidence before extensions in the HTTP branch.
                variableInMemoryPredictionRequestGrpc = MetadataGrpcUtil.CreatePredictRequest(request, propertyDefIds,
                    remoteConfiguration.AcceptedFileExtensions, remoteConfiguration.MinimumRequiredConfidence);

                // Both classPropertyId and classId must be given; with only one of them the object
                // is sent without an added class value.
                if (classPropertyId != null && classId != null)
                {
                    // Adds a lookup value whose item id is classId under property classPropertyId;
                    // it is appended to the existing values rather than merged with them.
                    variableInMemoryPredictionRequestGrpc.VaultObj.PropertyValues.Add(new CyviRel.Grpc.PropertyValue
                    {
                        PropertyDef = classPropertyId.Value,
                        Value = new CyviRel.Grpc.TypedValue
                        {
                            Type = CyviRel.Grpc.Datatype.Lookup,
                            Data = new CyviRel.Grpc.TypedValueUnion
                            {
                                Lookup = new CyviRel.Grpc.Lookup
                                {
                                    ItemInfo = new CyviRel.Grpc.ItemInfo
                                    {
                                        ObjId = new CyviRel.Grpc.ObjID
                                        {
                                            ItemId = new CyviRel.Grpc.ItemID
                                            {
                                                InternalId = (int)classId,
                                            }
                                        },
                                        Options = new CyviRel.Grpc.ITEMFLAGS
                                        {
                                            IsDeleted = false
                                        }
                                    },
                                    Version = new CyviRel.Grpc.ObjVerVersion()
                                }
                            }
                        }
                    });
                }
            }
            else
            {
                variableInMemoryPredictionRequest = new PredictionRequest
                {
                    VaultObject = TypeConversionUtils.CreateVaultObject(request, remoteConfiguration.MinimumRequiredConfidence,
                        remoteConfiguration.AcceptedFileExtensions),
                    PropertyDefIds = propertyDefIds
                };

                if (classPropertyId != null && classId != null)
                {
                    // Enumerable.Append returns a new sequence without changing the original, so
                    // the result must be assigned back to PropertyValues.
                    variableInMemoryPredictionRequest.VaultObject.PropertyValues =
                        variableInMemoryPredictionRequest.VaultObject.PropertyValues.Append(
                            new CyviRel.ServerBackends.Common.Model.PropertyValue
                            {
                                PropertyDataType =
                                    CyviRel.ServerBackends.Common.Model.PropertyDataType.Lookup,
                                PropertyDef = classPropertyId.Value,
                                Value = new object[]
                                {
                                    new object[] { classId.Value, "", -1, false }
                                }
                            });
                }
            }

            PredictionResponse variableInMemoryPredictionResponse = null;
            PredictReply variableInMemoryPredictionResponseGrpc = null;
            // Started here but restarted just before the remote call, so the recorded time leaves
            // out the analytics work.
            var processingTimeStopwatch = Stopwatch.StartNew();
            var processingTime = TimeSpan.Zero;

            try
            {
                logger.AddMsg("Issuing prediction request.", VerbosityOptions.Debug);
                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    { RequestType = RequestType.Predict, RequestStatus = RequestStatus.Sent });

                var analyticsEvent = analyticsService.CreateEvent(AnalyticsEvents.PredictRequest)
                    .WithProperty(AnalyticsMetrics.CommunicationProtocol,
                        useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http);

                if (useGrpc)
                {
                    // Language and extension come from the first file only, while FileSize sums
                    // the sizes of all files; files of sizes 1,000 and 2,500 give a metric of
                    // 3,500.
                    if (variableInMemoryPredictionRequestGrpc.VaultObj.Files.Any())
                    {
                        analyticsEvent
                            .WithProperty(AnalyticsMetrics.Language,
                                variableInMemoryPredictionRequestGrpc.VaultObj.Files.First().Language)
                            .WithProperty(AnalyticsMetrics.Extension,
                                variableInMemoryPredictionRequestGrpc.VaultObj.Files.First().File.Extension)
                            .WithMetric(AnalyticsMetrics.FileSize,
                                variableInMemoryPredictionRequestGrpc.VaultObj.Files.Sum(file => file.File.Size));
                    }

                    analyticsEvent.Send();

                    processingTimeStopwatch.Restart();

                    // The deadline is computed in UTC when the call is made, so the call is
                    // abandoned 120 seconds after it is issued; an exceeded deadline surfaces as
                    // an RpcException.
                    variableInMemoryPredictionResponseGrpc = await service.PredictAsync(
                        variableInMemoryPredictionRequestGrpc,
                        new CallOptions().WithCancellationToken(cancellationToken)
                            .WithDeadline(DateTime.UtcNow.AddSeconds(GrpcPredictTimeoutInSeconds)));
                }
                else
                {
                    if (variableInMemoryPredictionRequest.VaultObject.Files.Any())
                    {
                        analyticsEvent
                            .WithProperty(AnalyticsMetrics.Language,
                                variableInMemoryPredictionRequest.VaultObject.Files.First().Language)
                            .WithProperty(AnalyticsMetrics.Extension,
                                variableInMemoryPredictionRequest.VaultObject.Files.First().Extension)
                            .WithMetric(AnalyticsMetrics.FileSize,
                                variableInMemoryPredictionRequest.VaultObject.Files.Sum(file => file.LogicalSize));
                    }

                    analyticsEvent.Send();

                    processingTimeStopwatch.Restart();

                    // The HTTP call gets only the token; no per-call deadline is set on this path.
                    variableInMemoryPredictionResponse =
                        await service.PredictAsync(variableInMemoryPredictionRequest, cancellationToken);
                }

                processingTime = processingTimeStopwatch.Elapsed;

                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                    { RequestType = RequestType.Predict, RequestStatus = RequestStatus.Success });
                // The status is not touched inside the try; it is set to Online after the try,
                // once no exception has been thrown.
                lastSuccessfulRequest = DateTime.Now;
            }
            catch (Exception e)
            {
                processingTime = processingTimeStopwatch.Elapsed;

                HandleExceptionFromClient(e, "Prediction request threw an exception");
                
                OnRaiseRequestStatusChangedEvent(new RequestEventArgs
                {
                    RequestType = RequestType.Predict,
                    RequestStatus = RequestStatus.Fail,
                    Exception = e,
                    Message = e.Message
                });
                // Rethrows after the log entry and the Fail event, so callers must handle client
                // errors themselves; HandleExceptionFromClient has already adjusted the status.
                throw;
            }

            ServerConnectionStatus = ServerConnectionStatus.Online;
            // The gRPC suggestions are a deferred Select, so every Count, Max, Min and Average
            // below, and any later enumeration by the caller, converts each reply entry again.
            var suggestions = !useGrpc ? variableInMemoryPredictionResponse?.Suggestions : variableInMemoryPredictionResponseGrpc?.Suggestions?.Select(x => MetadataGrpcUtil.ToValueSuggetion(x));

            var analyticsEventBuilder = analyticsService.CreateEvent(AnalyticsEvents.PredictSuccess)
                .WithProperty(AnalyticsMetrics.CommunicationProtocol,
                    useGrpc ? AnalyticsMetrics.CommunicationProtocols.Grpc : AnalyticsMetrics.CommunicationProtocols.Http)
                .WithMetric(AnalyticsMetrics.ProcessingTime, processingTime.TotalMilliseconds);

            if (suggestions != null)
            {
                analyticsEventBuilder.WithMetric(AnalyticsMetrics.SuggestionsCount, suggestions.Count());

                // Confidence statistics are computed only for a non-empty list.
                if (suggestions.Any())
                {
                    analyticsEventBuilder.WithMetric(AnalyticsMetrics.MaxConfidence,
                            suggestions.Max(suggestion => suggestion.Confidence))
                        .WithMetric(AnalyticsMetrics.MinConfidence,
                            suggestions.Min(suggestion => suggestion.Confidence))
                        .WithMetric(AnalyticsMetrics.AvgConfidence,
                            suggestions.Average(suggestion => suggestion.Confidence));
                }
            }
            else
            {
                analyticsEventBuilder.WithMetric(AnalyticsMetrics.SuggestionsCount, 0);
            }

            analyticsEventBuilder.Send();

            return suggestions;
        }
        
        /// <summary>
        /// Turns a client failure into a status change and a log entry; the order of the branches
        /// matters because the first matching type wins.
        /// </summary>
        private void HandleExceptionFromClient(Exception e, string logMsgPrefix)
        {
            // IsSubclassOf matches only types derived from SecurityTokenValidationException, not
            // the base type itself; such failures set Offline.
            if (e.GetType().IsSubclassOf(typeof(SecurityTokenValidationException)))
            {
                ServerConnectionStatus = ServerConnectionStatus.Offline;
                logger.AddExceptionMsg($"{logMsgPrefix}: {e.Message}", e, VerbosityOptions.Error, VerbosityOptions.Error);
            }
            else if (e is HttpClientException exception && exception.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 means the server answered, so the status becomes OnlineNotAuthenticated
                // and the success time is refreshed, which also holds off health checks for the
                // next interval. While this status lasts, configure, status, train and predict
                // calls skip themselves.
                ServerConnectionStatus = ServerConnectionStatus.OnlineNotAuthenticated;
                lastSuccessfulRequest = DateTime.Now;
                logger.AddMsg($"{logMsgPrefix}: API key is invalid.", VerbosityOptions.Error);
            }
            else if (e is OperationCanceledException operationCanceledException)
            {
                // Cancellations and timeouts are logged at Info only and leave the status
                // unchanged.
                logger.AddMsg($"{logMsgPrefix}: {operationCanceledException.Message}", VerbosityOptions.Info);
            }
            else if (e is TimeoutException timeoutException)
            {
                logger.AddMsg($"{logMsgPrefix}: {timeoutException.Message}", VerbosityOptions.Info);
            }
            else if (e is RpcException)
            {
                // Every RpcException that reaches this branch is logged with the deadline message
                // whatever its status code, and the status stays as it was.
                logger.AddMsg($"{logMsgPrefix}: Request exceeded the set deadline.", VerbosityOptions.Info);
            }
            else
            {
                // Anything else, including HTTP errors other than 401, is logged as an error
                // without changing the status.
                logger.AddExceptionMsg($"{logMsgPrefix}: {e.Message}", e, VerbosityOptions.Error, VerbosityOptions.Error);
            }
        }

#region IDisposable
        private bool disposed;

        /// <summary>
        /// Blocks for at most 10 seconds on the configuration semaphore so that a configuration in
        /// progress can finish; if the wait times out, disposal goes ahead anyway.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    configurationSemaphore.Wait(TimeSpan.FromSeconds(10));
                    
                    // Only a client that has already been created is disposed, so disposal never
                    // causes one to be built, and only when the client implements IDisposable.
                    if (predictorServiceLazy.IsValueCreated) {
                        (predictorServiceLazy.GetAwaiter().GetResult() as IDisposable)?.Dispose();
                    }
                    configurationSemaphore.Dispose();
                    statusSemaphore.Dispose();
                }

                // Set after the semaphores are disposed; the finally blocks of the request methods
                // read this flag to decide whether to release.
                disposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // No finalizer is declared here, so this call only matters for a derived class that
            // adds one.
            GC.SuppressFinalize(this);
        }
#endregion
    }
}
