/*
 * Exposes the shared HTTP client base class as an IRemoteClient for server-to-server calls. Both
 * constructors pass through ForceFormLogin, which makes the login body form-encoded before the
 * base class sees the configuration. The main constructor then turns off Expect: 100-continue.
 * Token checks stay off until EnableKeyVerification stores a KeyVerification, which the overridden
 * VerifyTokenAsync then uses. NetworkCheckAsync probes the "/up" path under CloudEndpoint and
 * reports an unusable address through its result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ServerBackends.Client.Http;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Common.Model;
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.Common.Http
{
    public class AbstractClient : CyviRel.ServerBackends.Client.Http.AbstractClient, IRemoteClient
    {
        public AbstractClient(HttpClientConfiguration configuration)
            : base(ForceFormLogin(configuration))
        {
            // ServicePointManager is static, so this is a process-wide setting that also affects
            // other HTTP traffic in the process that goes through it, not only this client.
            System.Net.ServicePointManager.Expect100Continue = false;
        }

        public AbstractClient(string endpoint, string vaultGuid, uint timeoutInSeconds, string clientId, string clientSecret, string apiKey, Dictionary<string, string> requestHeaders)
            : this(new HttpClientConfiguration
            {
                Endpoint = endpoint,
                VaultGuid = vaultGuid,
                Timeout = TimeSpan.FromSeconds(timeoutInSeconds),
                ClientId = clientId,
                ClientSecret = clientSecret,
                ApiKey = apiKey,
                RequestHeaders = requestHeaders
            })
        {
        }

        /// <summary>
        /// The server-to-server communication doesn't currently support application/json
        /// login since the login request must be form-encoded whereas all other requests
        /// must be application/json. Therefore, we have to force form login.
        /// </summary>
        private static HttpClientConfiguration ForceFormLogin(HttpClientConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));
            // The caller's configuration object is changed in place rather than copied, so the
            // caller's instance also ends up with form-encoded login.
            configuration.LoginRequestBodyFormat = RequestBodyFormat.FormEncodedString;
            return configuration;
        }

        /// <summary>
        /// Null until EnableKeyVerification is called, and while it is null VerifyTokenAsync
        /// accepts every token unchecked.
        /// </summary>
        private KeyVerification keyVerification;

        /// <summary>
        /// Turns on the check of the token received at login (see <see cref="IGrpcClient.EnableKeyVerification"/>).
        /// </summary>
        public void EnableKeyVerification(string keyName, string keyVaultUri, string azureTenantId,
            string keyVaultClientId, string keyVaultClientSecret, string issuer)
        {
            // Calling this again replaces the earlier verifier, so only the most recent key
            // settings apply.
            this.keyVerification = new KeyVerification(keyName, keyVaultUri, azureTenantId, keyVaultClientId, keyVaultClientSecret, issuer);
        }

        /// <summary>
        /// Completes without doing anything when verification is off; otherwise any exception from
        /// VerifyAsync propagates to the caller.
        /// </summary>
        protected override async Task VerifyTokenAsync(string token)
        {
            if (this.keyVerification != null)
            {
                await this.keyVerification.VerifyAsync(token);
            }
        }

        public async Task<NetworkTestResults> NetworkCheckAsync()
        {
            return await NetworkCheckAsync(CancellationToken.None);
        }

        public async Task<NetworkTestResults> NetworkCheckAsync(CancellationToken cancellationToken = default)
        {   

            // The probe address is CloudEndpoint with "/up" appended as plain text, and it must
            // form an absolute URI; a relative or malformed endpoint takes the else branch.
            if (Uri.TryCreate(CloudEndpoint + "/up", UriKind.Absolute, out Uri validUrl))
            {
                return await ConnectivityUtil.TestNetworkAsync(validUrl, cancellationToken);
            }
            else
            {
                // The bad endpoint is reported in the result's message rather than thrown, so
                // callers must inspect the result.
                return new NetworkTestResults("Invalid url : " + CloudEndpoint + " ");
            }
        }
    }
}
