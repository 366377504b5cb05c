/*
 * Read-only description of a token collector: client and tenant IDs, whether the client is
 * app-only, and whether storage-to-vault sync is supported.
 */
using Mfiles.SharePoint.Connector.Core.RepositorySessionConfiguration;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.TokenHelper
{
    public interface ICollectorInformation
    {
        string ClientId { get; }

        string TenantId { get; }

        bool IsAppOnlyClient { get; }

        bool HasStorageToVaultSyncSupported { get; }
    }
}
