using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings;
using CyviRel.Logging;
using System;
using System.Threading.Tasks;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling
{
    /// <summary>
    /// Implements the logic for throttling.
    /// </summary>
    public class RateLimiter: IRateLimiter
    {
        /// <summary>
        /// When logging to the connection specified by this name, the rate limiting mechanism will be verbose.
        /// Usually this will be the MF Logger name. Only relevant for the tenant-level rate limiter.
        /// </summary>
        public string MFLogConnectionName { get; set; }

        /// <summary>
        /// True if this is the tenant rate limiter. False if this is the site rate limiter.
        /// </summary>
        public bool TenantScope { get { return ParentRateLimiter == null; } }

        /// <summary>
        /// Limits for consuming rate limit quota from the tenant.
        /// </summary>
        public Limits Limits { get; private set; }
        
        /// <summary>
        /// A null parent marks this limiter as tenant scope.
        /// </summary>
        private IRateLimiter ParentRateLimiter { get; }

        /// <summary>
        /// A single lock guards every Limits access, so quota use, cooldown and settings updates
        /// never interleave within one limiter.
        /// </summary>
        private object sync = new object();

        /// <summary>
        /// Instantiates a new rate limiter with the given settings and parent rate limiter.
        /// </summary>
        /// <param name="rateLimitSettings">Settings for the rate limiter.</param>
        /// <param name="tenantRateLimiter">Tenant-level rate limiter fed to this if this is a site-level rate limiter.
        ///                                 Should be <see langword="null"/> if this is the tenant-level rate limiter.</param>
        public RateLimiter(RateLimitSettings rateLimitSettings, IRateLimiter tenantRateLimiter)
        {
            Limits = new Limits(rateLimitSettings);
            ParentRateLimiter = tenantRateLimiter;

            MfLog.Debug($"Initialized the internal RateLimit quota to {rateLimitSettings.RateLimitLimit}. " +
                $"Quota will be reset after {rateLimitSettings.RateLimitLimitResetTime} seconds.");
        }

        /// <summary>
        /// Updates the current settings with the received ones.
        /// </summary>
        /// <param name="rateLimitSettingsToUpdate">Settings which will be updating the current settings.</param>
        public void UpdateSettings(RateLimitSettings rateLimitSettingsToUpdate)
        {
            lock (sync)
            {
                Limits.UpdateSettings(rateLimitSettingsToUpdate);
            }
        }

        /// <summary>
        /// Blocks the calling thread until the given service has enough capacity
        /// to go ahead with the execution.
        /// </summary>
        /// <param name="service">Service for which to block until there's enough capacity.</param>
        public void ConsumeServiceQuota(Limits.Service service)
        {
            lock (sync)
            {
                // The tenant quota is consumed before the site quota, inside the site lock. A
                // blocked tenant call therefore also holds every caller of this site.
                ParentRateLimiter?.ConsumeServiceQuota(service);

                int coolDownSeconds = Limits.CoolDownPeriod;
                if (coolDownSeconds > 0)
                {
                    MfLog.Debug($"Cooldown the request for {coolDownSeconds} seconds.");
                    // The thread sleeps while it holds the lock, and Limits is reset only after
                    // the delay. Later callers wait and then see the reset quota.
                    Task.Delay(TimeSpan.FromSeconds(coolDownSeconds))
                        .ContinueWith(delayTask => Limits.Reset()).Wait();
                }

                // The quota is consumed after any cooldown, so each call takes exactly one unit
                // per limiter level.
                Limits.EatInternalQuota(service);
            }
        }

        /// <summary>
        /// Sets the current cool down period for all associated rate limiters. Also updates the Graph API and
        /// SharePoint Rest Api rate limits given the output information of the API calls. This is necessary in order
        /// to catch any internal (to Graph or SharePoint) request throttling.
        ///
        /// The cool down calculated by the greater of the three values supplied to this function (SharePoint or Graph
        /// API header values and requestedCoolDown given as a function parameter).
        /// </summary>
        /// <param name="requestedCoolDown">Requested cool down in milliseconds by the user of the API portion of the Graph API.</param>
        /// <param name="sharePointRateLimitLimit">Limit value given in the SharePoint REST API header item.</param>
        /// <param name="sharePointRateLimitRemaining">Remaining value given in the SharePoint REST API header item.</param>
        /// <param name="sharePointRateLimitReset">Reset time given in the SharePoint REST API header item.</param>
        public void SetCooldownPeriod(int requestedCoolDown, int sharePointRateLimitLimit = -1,
                                    int sharePointRateLimitRemaining = -1, int sharePointRateLimitReset = -1)
        {
            lock (sync)
            {
                // The -1 defaults mean that no SharePoint header value was supplied.
                Limits.SetCooldownPeriod(requestedCoolDown, sharePointRateLimitLimit, sharePointRateLimitRemaining, sharePointRateLimitReset);
            }
        }
    }
}
