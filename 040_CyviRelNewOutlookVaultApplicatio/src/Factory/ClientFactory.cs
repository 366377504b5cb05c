using System;
using System.Security.Cryptography.X509Certificates;
using Azure.Core;
using Azure.Identity;
using CyviRel.NewOutlook.VaultApplication.Configuration;
using Microsoft.Graph;
using SolviVio.Configuration.Logging;

namespace CyviRel.NewOutlook.VaultApplication.Factory
{
    /// <summary>
    /// Builds the Microsoft Graph clients: one signed in as the application (client secret or
    /// certificate), and one on behalf of the user whose token the add-in sends.
    /// </summary>
    public static class ClientFactory
    {
        /// <summary>
        /// The ".default" scope requests the permissions already granted to the app registration;
        /// client-credential and on-behalf-of flows accept only this form.
        /// </summary>
        private static readonly string[] Scopes = { "https://graph.microsoft.com/.default" };

        public static GraphServiceClient CreateGraphClient(string tenantId, AuthorizationConfiguration authorization, int requestTimeout, ILogger logger)
        {
            logger?.Info($"Creating the Graph client for tenant {tenantId}.");
            TokenCredential credential;
            // A non-empty client secret takes precedence; the certificate is loaded only when the
            // secret is null or empty.
            if (!string.IsNullOrEmpty(authorization.ClientSecret))
                credential = new ClientSecretCredential(tenantId, authorization.ClientId, authorization.ClientSecret);
            else
                credential = new ClientCertificateCredential(tenantId, authorization.ClientId, authorization.LoadCertificate());
            return Create(credential, requestTimeout);
        }

        /// <summary>
        /// The client id comes from the parameter, not from authorization.ClientId; only the secret
        /// or certificate is taken from authorization.
        /// </summary>
        public static GraphServiceClient CreateGraphClientWithObo(string tenantId, string clientId, AuthorizationConfiguration authorization, string userAccessToken, int requestTimeout, ILogger logger)
        {
            logger?.Info($"Creating the Graph client on behalf of the user for tenant {tenantId}.");
            TokenCredential credential;
            if (!string.IsNullOrEmpty(authorization.ClientSecret))
                credential = new OnBehalfOfCredential(tenantId, clientId, authorization.ClientSecret, userAccessToken);
            else
                credential = new OnBehalfOfCredential(tenantId, clientId, authorization.LoadCertificate(), userAccessToken);
            return Create(credential, requestTimeout);
        }

        private static GraphServiceClient Create(TokenCredential credential, int requestTimeout)
        {
            var httpClient = GraphClientFactory.Create();
            // requestTimeout is in seconds, so 100 gives each Graph HTTP request a 100-second
            // limit.
            httpClient.Timeout = TimeSpan.FromSeconds(requestTimeout);
            return new GraphServiceClient(httpClient, credential, Scopes);
        }
    }
}
