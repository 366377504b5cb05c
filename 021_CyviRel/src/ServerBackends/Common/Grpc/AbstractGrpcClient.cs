using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.Common.Grpc
{
    /// <summary>
    /// Common plumbing of the gRPC service clients: the address, custom headers, the login retry on
    /// an unauthenticated call, token verification, and the health and network checks.
    /// </summary>
    public abstract class AbstractGrpcClient : IGrpcClient
    {
        /// <summary>
        /// The standard gRPC health service; every backend answers it for its own service name.
        /// </summary>
        private static readonly Method<byte[], byte[]> HealthCheckMethod = new Method<byte[], byte[]>(
            MethodType.Unary, "grpc.health.v1.Health", "Check",
            Marshallers.Create(b => b, b => b), Marshallers.Create(b => b, b => b));

        private KeyVerification keyVerification;

        protected AbstractGrpcClient(string host, string serviceName, int port, Dictionary<string, string> requestHeaders)
        {
            this.Host = host;
            this.ServiceName = serviceName;
            this.Port = port;
            this.RequestHeaders = requestHeaders;
        }

        protected string Host { get; }

        protected string ServiceName { get; }

        protected int Port { get; }

        protected Dictionary<string, string> RequestHeaders { get; }

        /// <summary>
        /// Set once the service has rejected the credentials; they are not sent again.
        /// </summary>
        protected bool InvalidCredentials { get; set; }

        /// <summary>
        /// Tells whether a gRPC service answers at the endpoint (a URL or a host name) and port.
        /// </summary>
        public static async Task<bool> IsGrpcEnabledAsync(string endpoint, int port)
        {
            var channel = new Channel(GetHost(endpoint), port, port == 443 ? new SslCredentials() : ChannelCredentials.Insecure);
            try
            {
                await CheckHealthAsync(channel, string.Empty, DateTime.UtcNow.AddSeconds(5), CancellationToken.None).ConfigureAwait(false);
                return true;
            }
            catch (RpcException ex)
            {
                // Any answer in gRPC terms, even "unimplemented", means gRPC is spoken there.
                return ex.StatusCode != StatusCode.Unavailable && ex.StatusCode != StatusCode.DeadlineExceeded
                    && ex.StatusCode != StatusCode.Internal && ex.StatusCode != StatusCode.Unknown;
            }
            finally
            {
                await channel.ShutdownAsync().ConfigureAwait(false);
            }
        }

        public void EnableKeyVerification(string keyName, string keyVaultUri, string azureTenantId,
            string keyVaultClientId, string keyVaultClientSecret, string issuer)
        {
            this.keyVerification = new KeyVerification(keyName, keyVaultUri, azureTenantId, keyVaultClientId, keyVaultClientSecret, issuer);
        }

        public async Task<NetworkTestResults> NetworkCheckAsync(CancellationToken cancellationToken = default)
        {
            return await ConnectivityUtil.TestNetworkAsync(GetHost(this.Host), this.Port, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Tuple<bool, string>> HealthCheckAsync(CancellationToken cancellationToken)
        {
            var channel = new Channel(GetHost(this.Host), this.Port, this.Port == 443 ? new SslCredentials() : ChannelCredentials.Insecure);
            try
            {
                bool serving = await CheckHealthAsync(channel, this.ServiceName, DateTime.UtcNow.AddSeconds(30), cancellationToken).ConfigureAwait(false);
                return Tuple.Create(serving, serving ? "OK" : "The remote service is not serving.");
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, $"Could not contact remote service: {ex.GetBaseException().Message}");
            }
            finally
            {
                await channel.ShutdownAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Checks the token received at login when verification is enabled.
        /// </summary>
        protected async Task VerifyJwtAsync(string jwt)
        {
            if (this.keyVerification != null)
            {
                await this.keyVerification.VerifyAsync(jwt).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs <paramref name="call"/>; when the service answers "unauthenticated" (the token has
        /// expired), logs in and runs it once more.
        /// </summary>
        protected async Task<T> RetryOnUnauthorizedAsync<T>(Func<Task<T>> call, Func<CancellationToken, Task> login)
        {
            try
            {
                return await call().ConfigureAwait(false);
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Unauthenticated)
            {
                await login(CancellationToken.None).ConfigureAwait(false);
                return await call().ConfigureAwait(false);
            }
        }

        private static async Task<bool> CheckHealthAsync(Channel channel, string serviceName, DateTime deadline, CancellationToken cancellationToken)
        {
            // HealthCheckRequest { string service = 1; } and HealthCheckResponse { ServingStatus status = 1; } (SERVING = 1).
            byte[] name = Encoding.UTF8.GetBytes(serviceName);
            byte[] request = new byte[name.Length == 0 ? 0 : name.Length + 2];
            if (name.Length > 0)
            {
                request[0] = 0x0A;
                request[1] = (byte)name.Length;
                Array.Copy(name, 0, request, 2, name.Length);
            }
            byte[] reply = await new DefaultCallInvoker(channel).AsyncUnaryCall(HealthCheckMethod, null,
                new CallOptions(deadline: deadline, cancellationToken: cancellationToken), request).ResponseAsync.ConfigureAwait(false);
            return reply.Length >= 2 && reply[0] == 0x08 && reply[1] == 0x01;
        }

        protected static string GetHost(string endpoint)
        {
            return Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri) && !string.IsNullOrEmpty(uri.Host) ? uri.Host : endpoint;
        }
    }
}
