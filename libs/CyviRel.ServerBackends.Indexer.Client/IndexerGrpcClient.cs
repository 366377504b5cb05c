using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using CyviRel.ServerBackends.Common;
using CyviRel.ServerBackends.Common.Grpc;
using CyviRel.ServerBackends.Common.Model;
using static CyviRel.ServerBackends.Indexer.Client.Authentication;
using static CyviRel.ServerBackends.Indexer.Client.IndexerService;

namespace CyviRel.ServerBackends.Indexer.Client
{
    /// <summary>
    /// The indexer over gRPC: the index requests are streamed and each object's reply is reported
    /// to the progress as it comes back; deletes answer with a status instead of an error.
    /// </summary>
    public class IndexerGrpcClient : AbstractGrpcClient, IIndexerService, IDisposable
    {
        private readonly string vaultGuid;
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly string apiKey;
        private readonly Channel channel;
        /// <summary>
        /// Null until the first login; GetClientAsync logs in while it is null.
        /// </summary>
        private Metadata metadata;
        private bool disposed;

        public IndexerGrpcClient(string host, string vaultGuid, string clientId, string clientSecret, string apiKey, Dictionary<string, string> requestHeaders, int port = 443) : base(host, "indexer", port, requestHeaders)
        {
            this.vaultGuid = vaultGuid;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.apiKey = apiKey;
            this.channel = new Channel(new Uri(host.Contains("://") ? host : "http://" + host).Host, port, port == 443 ? new SslCredentials() : ChannelCredentials.Insecure);
        }

        public async Task<bool> BatchIndexAsync(List<IndexRequest> requests, CancellationToken cancellationToken, IProgress<IndexReply> progress)
        {
            var client = await this.GetClientAsync(cancellationToken);
            return await this.RetryOnUnauthorizedAsync(async () =>
            {
                var success = true;
                // The metadata is read inside the lambda, so a run after LoginAsync sends the new
                // token.
                using (var call = client.BatchIndex(new CallOptions(this.metadata, cancellationToken: cancellationToken)))
                {
                    // Replies are read on their own task while the requests are written, so both
                    // streams move at once.
                    var reading = Task.Run(async () =>
                    {
                        while (await call.ResponseStream.MoveNext(cancellationToken))
                        {
                            // One failed reply makes the whole batch false; with no replies the
                            // result stays true.
                            success &= call.ResponseStream.Current.Success;
                            progress?.Report(call.ResponseStream.Current);
                        }
                    });
                    foreach (var request in requests)
                    {
                        await call.RequestStream.WriteAsync(request);
                    }
                    // Ending the request stream lets the server finish its replies, so the reading
                    // loop can end; awaiting it also raises any error from reading before the call
                    // is disposed.
                    await call.RequestStream.CompleteAsync();
                    await reading;
                }
                return success;
            }, this.LoginAsync);
        }

        public Task<bool> BatchIndexAsync(List<VaultObject> vaultObjects, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Vault objects are sent over HTTP; the gRPC client takes index requests.");
        }

        public async Task<DeleteStatus> DeleteAsync(DeleteRequest request, CancellationToken cancellationToken)
        {
            var client = await this.GetClientAsync(cancellationToken);
            // A failed delete comes back as a status; only transport and login errors throw.
            var reply = await this.RetryOnUnauthorizedAsync(async () => await client.DeleteAsync(request, new CallOptions(this.metadata, cancellationToken: cancellationToken)), this.LoginAsync);
            return reply.Status;
        }

        public Task DeleteAsync(ObjVer objVer, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Object versions are deleted over HTTP; the gRPC client takes delete requests.");
        }

        public async Task<KeyVaultVerificationResponse> KeyVaultVerifyAsync(KeyVaultConfigureRequest request, CancellationToken cancellationToken)
        {
            var client = await this.GetClientAsync(cancellationToken);
            return await this.RetryOnUnauthorizedAsync(async () => await client.KeyVaultVerifyAsync(request, new CallOptions(this.metadata, cancellationToken: cancellationToken)), this.LoginAsync);
        }

        public async Task<KeyVaultConfigureResponse> KeyVaultConfigureAsync(KeyVaultConfigureRequest request, CancellationToken cancellationToken)
        {
            var client = await this.GetClientAsync(cancellationToken);
            return await this.RetryOnUnauthorizedAsync(async () => await client.KeyVaultConfigureAsync(request, new CallOptions(this.metadata, cancellationToken: cancellationToken)), this.LoginAsync);
        }

        private async Task<IndexerServiceClient> GetClientAsync(CancellationToken cancellationToken)
        {
            // The first call logs in lazily.
            if (this.metadata == null)
            {
                await this.LoginAsync(cancellationToken);
            }
            return new IndexerServiceClient(this.channel);
        }

        private async Task LoginAsync(CancellationToken cancellationToken)
        {
            // Once the server has rejected the credentials, every later login fails at once,
            // without a server call, for the life of this client.
            if (this.InvalidCredentials)
            {
                throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.");
            }
            try
            {
                var reply = await new AuthenticationClient(this.channel).LoginAsync(
                    new LoginRequest { VaultGuid = this.vaultGuid, ClientId = this.clientId, Secret = this.clientSecret, ApiKey = this.apiKey },
                    new CallOptions(cancellationToken: cancellationToken));
                // The metadata is replaced only after the token is verified; a failed check leaves
                // the previous headers in place.
                await this.VerifyJwtAsync(reply.Jwt);
                // Extra request headers are added after the authorization header on every login.
                var headers = new Metadata { { "authorization", "Bearer " + reply.Jwt } };
                if (this.RequestHeaders != null)
                {
                    foreach (var header in this.RequestHeaders)
                    {
                        headers.Add(header.Key, header.Value);
                    }
                }
                this.metadata = headers;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Unauthenticated)
            {
                this.InvalidCredentials = true;
                throw new Exception("Unable to authenticate with server, ensure the ApiKey is correct.", ex);
            }
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // Blocks until the channel has shut down; the flag is set only afterwards, so a
                // shutdown that throws is tried again on the next Dispose, and later calls do
                // nothing.
                this.channel.ShutdownAsync().GetAwaiter().GetResult();
                this.disposed = true;
            }
        }
    }
}
