using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ServerBackends.Common.Http;
using CyviRel.ServerBackends.Common.Model;
using Newtonsoft.Json;

namespace CyviRel.ServerBackends.Indexer.Client
{
    /// <summary>
    /// The indexer over HTTP: POST /index with the objects, POST /delete with an object version
    /// (404 when the index does not hold it), POST /keyvault/verify and /keyvault/configure.
    /// </summary>
    public class IndexerClient : AbstractClient, IIndexerService
    {
        public IndexerClient(string endpoint, string vaultGuid, uint timeoutInSeconds, string clientId, string clientSecret, string apiKey, Dictionary<string, string> requestHeaders)
            : base(endpoint, vaultGuid, timeoutInSeconds, clientId, clientSecret, apiKey, requestHeaders)
        {
        }

        public async Task<bool> BatchIndexAsync(List<VaultObject> vaultObjects, CancellationToken cancellationToken)
        {
            // PostAsync's result is passed on unchanged.
            return await PostAsync("/index", () => Json(vaultObjects), cancellationToken);
        }

        public Task<bool> BatchIndexAsync(List<IndexRequest> requests, CancellationToken cancellationToken, IProgress<IndexReply> progress)
        {
            // Each transport takes only one form of each request; the other overload always
            // throws, so callers must pick the form matching the client they hold.
            throw new NotSupportedException("Index requests are sent over gRPC; the HTTP client takes vault objects.");
        }

        public async Task DeleteAsync(ObjVer objVer, CancellationToken cancellationToken)
        {
            await PostAsync("/delete", () => Json(objVer), cancellationToken);
        }

        public Task<DeleteStatus> DeleteAsync(DeleteRequest request, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Delete requests are sent over gRPC; the HTTP client takes an object version.");
        }

        public async Task<KeyVaultVerificationResponse> KeyVaultVerifyAsync(KeyVaultConfigureRequest request, CancellationToken cancellationToken)
        {
            // The reply body is parsed as JSON; an empty body gives null rather than an error.
            return await PostAsync("/keyvault/verify", () => Json(request),
                async (response) => JsonConvert.DeserializeObject<KeyVaultVerificationResponse>(await response.Content.ReadAsStringAsync()), cancellationToken);
        }

        public async Task<KeyVaultConfigureResponse> KeyVaultConfigureAsync(KeyVaultConfigureRequest request, CancellationToken cancellationToken)
        {
            return await PostAsync("/keyvault/configure", () => Json(request),
                async (response) => JsonConvert.DeserializeObject<KeyVaultConfigureResponse>(await response.Content.ReadAsStringAsync()), cancellationToken);
        }

        private static HttpContent Json(object value)
        {
            // Sent as UTF-8 with the JSON media type.
            return new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
        }
    }
}
