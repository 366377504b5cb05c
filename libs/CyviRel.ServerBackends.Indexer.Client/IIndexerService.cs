using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyviRel.ServerBackends.Common.Model;

namespace CyviRel.ServerBackends.Indexer.Client
{
    /// <summary>
    /// The knowledge-graph indexer: objects are indexed in batches and deleted one at a time; the
    /// customer key vault is verified and configured through it. The HTTP client takes the plain
    /// model (VaultObject, ObjVer), the gRPC client the protobuf requests.
    /// </summary>
    public interface IIndexerService
    {
        Task<Tuple<bool, string>> HealthCheckAsync(CancellationToken cancellationToken);

        Task<bool> BatchIndexAsync(List<VaultObject> vaultObjects, CancellationToken cancellationToken);

        Task<bool> BatchIndexAsync(List<IndexRequest> requests, CancellationToken cancellationToken, IProgress<IndexReply> progress);

        Task DeleteAsync(ObjVer objVer, CancellationToken cancellationToken);

        Task<DeleteStatus> DeleteAsync(DeleteRequest request, CancellationToken cancellationToken);

        Task<KeyVaultVerificationResponse> KeyVaultVerifyAsync(KeyVaultConfigureRequest request, CancellationToken cancellationToken);

        Task<KeyVaultConfigureResponse> KeyVaultConfigureAsync(KeyVaultConfigureRequest request, CancellationToken cancellationToken);
    }
}
