/*
 * Declares asynchronous network and health checks for a remote client.
 */
using System;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.Common.Utils
{
    public interface IRemoteClient
    {
        Task<NetworkTestResults> NetworkCheckAsync(System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Unlike NetworkCheckAsync, this method requires a token, and it returns a flag paired
        /// with a text.
        /// </summary>
        Task<Tuple<bool, string>> HealthCheckAsync(System.Threading.CancellationToken cancellationToken);
    }
}
