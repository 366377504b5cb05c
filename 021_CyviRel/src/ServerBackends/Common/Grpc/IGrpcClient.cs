/*
 * Extends the remote client contract, which brings network and health checks, with a call that
 * configures key verification.
 */
using CyviRel.ServerBackends.Common.Utils;

namespace CyviRel.ServerBackends.Common.Grpc
{
    public interface IGrpcClient : IRemoteClient
    {
        void EnableKeyVerification(string keyName, string keyVaultUri, string azureTenantId,
    string keyVaultClientId, string keyVaultClientSecret, string issuer);
    }
}
