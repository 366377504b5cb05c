/*
 * Watches the Aino cloud service for a vault and reports the results through a shared
 * AinoDashboardData object. Start launches a one-time network check and a repeating health loop in
 * parallel, both bound to a token linked to the caller's. Each loop round runs the health check,
 * the vault info update and, when insights are enabled, the embedding status check, together with
 * a delay, so a round lasts at least as long as its delay. These checks all write ConnectionStatus
 * on the shared dashboard object, and some of them decide what to do from the status that others
 * left there. Dispose cancels the loop, and Start after Dispose does nothing.
 */
using CyviRel.Aino.Configuration;
using CyviRel.Aino.Dashboard;
using CyviRel.Aino.Helpers;
using CyviRel.Aino.Model;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Utils;
using SolviVio.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.Aino.Client
{
    public class ServiceMonitor : IDisposable
    {
        private readonly AinoLlmClient llmService;
        private readonly Vault vault;
        private readonly AinoDashboardData dashboardData;
        private readonly ResolvedAinoConfiguration configuration;
        /// <summary>
        /// Delay between rounds after the first: 600000 ms is ten minutes.
        /// </summary>
        private readonly int healthCheckIntervalMs = 600000;
        private readonly bool insightsEnabled;
        private readonly ILogger logger;
        /// <summary>
        /// Linked to the token given to Start, so either the caller's cancellation or Dispose stops
        /// both background tasks.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private Task backgroundTask;
        private bool started;
        private bool disposed;

        public ServiceMonitor(AinoLlmClient llmService, Vault vault, AinoDashboardData dashboardData, ResolvedAinoConfiguration configuration, bool insightsEnabled)
        {
            this.llmService = llmService;
            this.vault = vault;
            this.dashboardData = dashboardData;
            this.configuration = configuration;
            this.insightsEnabled = insightsEnabled;
            this.logger = LogManager.GetLogger<ServiceMonitor>();
        }

        public void Start(CancellationToken cancellationToken)
        {
            // A monitor starts only once. A second Start, or Start after Dispose, is ignored and
            // creates no other linked source.
            if (this.started || this.disposed)
                return;
            this.logger?.Info($"Starting service monitor.");
            this.started = true;
            this.cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The two tasks run concurrently, and the combined task ends only when both the
            // one-shot network check and the health loop have ended.
            this.backgroundTask = Task.WhenAll(this.NetworkCheckAsync(this.cancellationTokenSource.Token), this.PeriodicHealthCheckAsync(this.cancellationTokenSource.Token));
        }

        private async Task NetworkCheckAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                if (this.llmService != null)
                {
                    NetworkTestResults networkTestResults = await this.llmService.NetworkCheckAsync(cancellationToken);
                    // A null result is ignored. Any status other than the exact string OK is
                    // logged as an error exactly as received.
                    if (networkTestResults != null && networkTestResults.RequestStatus != "OK")
                        this.logger?.Error($"{networkTestResults.RequestStatus}");
                }
                else
                    this.logger?.Info($"Network check could not be completed as Aino is not yet configured.");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, $"Network check request threw an exception: {ex.Message}");
            }
        }

        private async Task PeriodicHealthCheckAsync(CancellationToken cancellationToken)
        {
            // The first round waits only 5 seconds so the dashboard gets an early status. Later
            // rounds use the ten-minute interval.
            var interval = 5000;
            await Task.WhenAll(this.GetHealthCheckTasks(interval, cancellationToken));

            // The loop stops on cancellation or once the configuration has no API key. Both
            // conditions are checked only between rounds.
            while (!cancellationToken.IsCancellationRequested && configuration.ApiKey != null)
            {
                await Task.WhenAll(this.GetHealthCheckTasks(this.healthCheckIntervalMs, cancellationToken));
            }

        }

        private List<Task> GetHealthCheckTasks(int interval, CancellationToken cancellationToken)
        {
            List<Task> healthCheckTasks = new List<Task>
            {
                this.HealthCheckAsync(cancellationToken),
                this.PeriodicVaultInfoAsync(cancellationToken)
            };
            if (this.insightsEnabled)
            {
                healthCheckTasks.Add(this.EmbeddingStatusCheckAsync(cancellationToken));
            }
            // The delay is in the same WhenAll as the checks, so a round ends when the slowest
            // check and the delay are both done. With a 5000 ms delay, checks taking 2 s give a 5
            // s round and checks taking 8 s give an 8 s round. Cancelling the token ends the delay
            // early.
            healthCheckTasks.Add(Task.Delay(interval, cancellationToken));

            return healthCheckTasks;
        }

        private async Task<bool> HealthCheckAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (this.llmService != null)
                {
                    Tuple<bool, string> healthCheckResponse = await this.llmService.HealthCheckAsync(cancellationToken);
                    if (!healthCheckResponse.Item1)
                    {
                        this.logger?.Warn($"We couldn't connect to Aino Cloud Service. ", $"Please review your configuration. {healthCheckResponse.Item2}");
                        this.dashboardData.ConnectionStatus = ServerConnectionStatus.Offline;
                        return false;
                    }

                    this.logger?.Trace($"Service is healthy.");

                    // Success moves the status to Online only from other states.
                    // OnlineNotAuthenticated, set after a 401 from the embedding or vault info
                    // call, is kept, so a working health endpoint does not hide an authentication
                    // problem.
                    if (this.dashboardData.ConnectionStatus != ServerConnectionStatus.Online && this.dashboardData.ConnectionStatus != ServerConnectionStatus.OnlineNotAuthenticated)
                    {
                        this.logger?.Info($"Connection established to Aino Cloud Service successfully.");
                        this.dashboardData.ConnectionStatus = ServerConnectionStatus.Online;
                    }
                    return true;
                }

                this.logger?.Info($"Health check could not be completed as Aino is not yet configured.");
                return false;
            }
            catch (Exception ex)
            {
                // Any exception counts as a failed check and marks the service Offline, the same
                // as an unhealthy response.
                this.logger.Error(ex, $"Health-check request threw an exception: {ex.Message}");
                this.dashboardData.ConnectionStatus = ServerConnectionStatus.Offline;
                return false;
            }
        }


        private async Task EmbeddingStatusCheckAsync(CancellationToken cancellationToken)
        {
            try
            {
                this.logger?.Trace($"embedding status-check.");
                // Runs only while the status is exactly Online. After a 401 has set
                // OnlineNotAuthenticated, this check is skipped until another check sets Online
                // again. Because it runs alongside the same round's health check, it may see the
                // status left by the previous round. Any other state, including an unconfigured
                // client, is logged with the not-configured message.
                if (this.llmService != null && this.dashboardData.ConnectionStatus == ServerConnectionStatus.Online)
                {
                    this.dashboardData.EmbeddingStatus = await this.llmService.GetEmbeddingInfoAsync(cancellationToken);
                    this.logger?.Trace($"There are {this.dashboardData.EmbeddingStatus} ", $"chunks awaiting for embedding.");
                }
                else
                    this.logger?.Info($"Embedding status check could not be completed as Aino is not yet configured.");
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, $"Embedding status-check request threw an exception: {ex.Message}");
                // Only a 401 changes the status. Other failures are logged and leave the status as
                // it is.
                if (ex is HttpClientException exception && exception.StatusCode == HttpStatusCode.Unauthorized)
                    this.dashboardData.ConnectionStatus = ServerConnectionStatus.OnlineNotAuthenticated;
            }
        }

        private async Task PeriodicVaultInfoAsync(CancellationToken cancellationToken)
        {
            // The vault decides whether a user count is due. When it is not, this task does
            // nothing in the round.
            if (VaultOperations.IsUserCountCheckDue(this.vault))
            {
                var userCount = VaultOperations.GetEnabledUserCount(this.vault);
                try
                {
                    if (this.llmService != null)
                    {
                        await this.llmService.SetVaultInfoAsync(userCount, cancellationToken);
                        // The check is recorded only after the upload succeeds, so a failed or
                        // skipped upload is tried again in the next round.
                        VaultOperations.RecordUserCountCheck(vault);
                        // A successful upload sets Online whatever the previous status was, which
                        // is how the status leaves OnlineNotAuthenticated once the calls are
                        // authorized again.
                        this.dashboardData.ConnectionStatus = ServerConnectionStatus.Online;
                    }
                    else
                        this.logger?.Info($"Vault info update could not be completed as Aino is not yet configured.");
                }
                catch (Exception ex) 
                {
                    // Only a 401 is shown in the status. Any other exception is swallowed without
                    // logging and the status stays unchanged.
                    if (ex is HttpClientException exception && exception.StatusCode == HttpStatusCode.Unauthorized)
                        this.dashboardData.ConnectionStatus = ServerConnectionStatus.OnlineNotAuthenticated;
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;
            this.logger?.Info($"Stopping service monitor.");
            if (disposing)
            {
                // Cancelling ends the health loop's delay. The background task is not awaited, so
                // checks already in flight may still finish afterwards.
                this.cancellationTokenSource?.Cancel();
                this.cancellationTokenSource?.Dispose();
            }
            this.disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
