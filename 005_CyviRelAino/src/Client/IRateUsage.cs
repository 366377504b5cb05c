/*
 * Declares one cancellable asynchronous lookup of rate-limit statistics for a user id.
 */
using CyviRel.ServerBackends.Llm.Client.RateLimit;
using System.Threading;
using System.Threading.Tasks;

namespace CyviRel.Aino.Client
{
   public interface IRateUsage
   {
      Task<StatsResponse> GetStatsAsync(string userId, CancellationToken cancellationToken);
   }
}
