using CyviRel.ServerBackends.Llm.Client.RateLimit;
using System.Threading.Tasks;

namespace CyviRel.ServerBackends.Llm.Client
{
    /// <summary>
    /// Service for querying rate usage.
    /// </summary>
    public interface IRateUsage
    {
        /// <summary>
        /// Gets usage statistics, either for the subscription or for a specific user.
        /// </summary>
        /// <param name="userId">
        /// The user whose statistics are requested.
        /// </param>
        Task<StatsResponse> GetStatsAsync(string userId, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Reports how many vaults are currently active.
        /// </summary>
        Task SetVaultInfoAsync(int activeCount, System.Threading.CancellationToken cancellationToken);
    }
}
