using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.Client.Http
{
    /// <summary>
    /// Client interface for making HTTP requests.
    /// </summary>
    public interface IHttpClient
    {
        /// <summary>
        /// Asynchronously checks if all dependencies are operational.
        /// </summary>
        /// <param name="cancellationToken">Token that can be used to cancel the operation.</param>
        /// <returns>A tuple with the result and message. Value "True" means the heartbeat is normal.</returns>
        Task<Tuple<bool, string>> HealthCheckAsync(CancellationToken cancellationToken);
    }
}
