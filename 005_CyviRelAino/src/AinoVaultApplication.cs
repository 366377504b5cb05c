using CyviRel.AIVaultAppFramework.VaultApplications;
using CyviRel.Aino.Client;
using CyviRel.Aino.Configuration;
using CyviRel.Aino.Dashboard;
using CyviRel.Extensibility.Applications;
using CyviRel.SemanticIndexing;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Llm.Client;
using SubscriptionClient;
using System.Collections.Generic;

namespace CyviRel.Aino
{
    /// <summary>
    /// The AI assistant vault application. It starts only under a licence in force: otherwise the
    /// base class returns from Initialize before any service is created. Started, it resolves its
    /// configuration over the server's advanced settings, builds the client of the language-model
    /// and semantic index services and starts the service monitor that keeps the dashboard status.
    /// </summary>
    public class AinoVaultApplication : LicensedVaultApplicationWithTaskManager
    {
        public AinoConfiguration Configuration { get; set; } = new AinoConfiguration();

        public AinoLlmClient LlmClient { get; private set; }

        public AinoDashboardData DashboardData { get; private set; }

        public ServiceMonitor ServiceMonitor { get; private set; }

        /// <summary>
        /// The vault extension methods the assistant's client calls.
        /// </summary>
        public AinoVaultExtensionMethods ExtensionMethods { get; private set; }

        /// <inheritdoc />
        public override IEnumerable<IService> Services => this.ExtensionMethods == null ? null : new IService[] { this.ExtensionMethods };

        protected override void CreateServices(IOperationContext operationContext)
        {
            var vault = this.ApplicationContext.PermanentVault;
            var resolved = ConfigurationResolver.GetAinoAdvancedVaultSettings(vault, this.Configuration);
            var vaultGuid = vault.GetGUID();
            var clientId = this.ApplicationContext.Guid.ToString();

            this.LlmClient = new AinoLlmClient(
                new LlmClient(new HttpClientConfiguration { Endpoint = resolved.ChatUri, VaultGuid = vaultGuid, ClientId = clientId, ClientSecret = resolved.ApiKey, ApiKey = resolved.ApiKey }),
                new AinoSearchClient(new HttpClientConfiguration { Endpoint = resolved.SearchUri, VaultGuid = vaultGuid, ClientId = clientId, ClientSecret = resolved.ApiKey, ApiKey = resolved.ApiKey }),
                resolved.IndexName,
                this.Configuration);
            this.DashboardData = new AinoDashboardData(vault, typeof(AinoVaultApplication).Namespace);

            // The Insights checks run only under the Insights licence feature, which is not held here.
            this.ServiceMonitor = new ServiceMonitor(this.LlmClient, vault, this.DashboardData, resolved, false);
            this.ServiceMonitor.Start(this.StopToken);

            // The quota gate and the statistics ask the subscription service about the subscription
            // of the server's licence and this vault.
            var quotaClient = new QuotaClient();
            var subscriptionId = SubscriptionResolution.Resolve(new SubscriptionResolver(), this.ServerLicense?.SerialNumber, vaultGuid, this.StopToken);
            var quotaGate = new QuotaGate(this.Configuration.UseNewRateLimiting, quotaClient, subscriptionId, vaultGuid);
            var rateLimitRouter = new RateLimitRouter(this.Configuration.UseNewRateLimiting, quotaClient, this.LlmClient, subscriptionId, vaultGuid);
            this.ExtensionMethods = new AinoVaultExtensionMethods(this.LlmClient, this.Configuration, this.DashboardData, quotaGate, rateLimitRouter, vault);
        }
    }
}
