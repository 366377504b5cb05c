using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings;
using CyviRel.Logging;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling
{
    /// <summary>
    /// Entity that acquures data related to quotas
    /// </summary>
    public class Limits
    {
        /// <summary>
        /// Enum to specify which service quota will be eaten up
        /// </summary>
        public enum Service
        {
            /// <summary>
            /// Unknown consumes no internal quota in EatInternalQuota.
            /// </summary>
            Unknown,//Default, In case don't know which ammount of quota to eat up
            SharePointService,
            GraphIdentityAndAccessService
        }

        /// <summary>
        /// Time when last reset of internal rate limit has happened
        /// </summary>
        private DateTime TimerElapsedLastTime;

        /// <summary>
        /// Timer for resetting internal rate limit quotas
        /// </summary>
        private Timer RateLimitResetTimer;

        /// <summary>
        /// Cool down period in seconds
        /// </summary>
        public int CoolDownPeriod { get; private set; }

        /// <summary>
        /// Internal remaining qutoas
        /// </summary>
        public int InternalRateLimitRemaining { get; private set; }

        /// <summary>
        /// Setytngs
        /// </summary>
        public RateLimitSettings RateLimitSettings { get; private set; }

        private object sync = new object();

        /// <summary>
        /// The constructor.
        /// </summary>
        public Limits(RateLimitSettings rateLimitSettings)
        {
            this.RateLimitSettings = rateLimitSettings ?? throw new ArgumentNullException("rateLimitSettings");
            // The internal quota starts full.
            this.InternalRateLimitRemaining = this.RateLimitSettings.RateLimitLimit;

            this.RateLimitResetTimer = new Timer();
            // Settings are in seconds and the timer uses milliseconds. AutoReset makes the refill
            // periodic and not tied to when quota was consumed. UpdateSettings does not change
            // this interval.
            this.RateLimitResetTimer.Interval = rateLimitSettings.RateLimitLimitResetTime * 1000;
            this.RateLimitResetTimer.AutoReset = true;
            this.RateLimitResetTimer.Elapsed += RateLimitTimerElapsed;
            this.RateLimitResetTimer.Enabled = true;
            this.RateLimitResetTimer.Start();
        }

        /// <summary>
        /// Reset internal rate limit qutoas
        /// </summary>
        private void RateLimitTimerElapsed(Object source, ElapsedEventArgs e)
        {
            // The timer fires on a pool thread, concurrently with EatInternalQuota and
            // SetCooldownPeriod, hence the shared lock.
            lock (sync)
            {
                // Refills from the current settings, so a limit changed by UpdateSettings takes
                // effect at the next reset.
                this.InternalRateLimitRemaining = this.RateLimitSettings.RateLimitLimit;

                string diffStr = "";
                DateTime now = DateTime.Now;

                if (TimerElapsedLastTime != DateTime.MinValue)
                {
                    var diff = now - TimerElapsedLastTime;
                    diffStr = $" Internal RateLimit reset last time {diff.TotalSeconds} seconds ago.";
                }
                TimerElapsedLastTime = DateTime.Now;

                MfLog.Debug(
                    $"Internal RateLimit quota has been reset to {this.InternalRateLimitRemaining}. " +
                    $"Next reset in {this.RateLimitSettings.RateLimitLimitResetTime} seconds." + diffStr, true);
            }
        }

        /// <summary>
        /// Update connector rate limiter settings.
        /// </summary>
        /// <param name="rateLimitSettingsToUpdate">rate limit</param>
        public void UpdateSettings(RateLimitSettings rateLimitSettingsToUpdate)
        {
            lock (sync)
            {
                this.RateLimitSettings = rateLimitSettingsToUpdate;
            }
        }

        /// <summary>
        /// Eat connector internal quota on a request
        /// </summary>
        /// <param name="service">Service type that is currently doing request. Based on this, quota that is eaten might differ</param>
        public void EatInternalQuota(Service service)
        {
            MfLog.Debug($"Eat quota for service: {service} ");

            // A service without a case consumes nothing.
            int quotaToEat = 0;

            switch (service)
            {
                case Service.SharePointService:
                    quotaToEat = this.RateLimitSettings.AverageTokensPerRequest.LimitForSharePointService;
                    break;
                case Service.GraphIdentityAndAccessService:
                    quotaToEat = this.RateLimitSettings.AverageTokensPerRequest.LimitForGraphIdentityAndAccessService;
                    break;
                case Service.Unknown:
                    quotaToEat = 0;
                    break;
            }

            lock (sync)
            {
                // May go below zero. CalculateRemainingQuotaInPercentage clamps negative values to 0%.
                this.InternalRateLimitRemaining -= quotaToEat;
            }
        }

        /// <summary>
        /// Calculate cool down period based on either static config, quotas reported by SharePoint or internal quotas
        /// </summary>
        /// <param name="requestedCoolDown">Request to cool down in seconds</param>
        public void SetCooldownPeriod(int requestedCoolDown, int sharePointRateLimitLimit, int sharePointRateLimitRemaining, int sharePointRateLimitReset)
        {
            lock (sync)
            {
                //Default to zero
                this.Reset();

                // An explicitly requested cooldown wins over any quota calculation.
                if (requestedCoolDown > 0)
                {
                    this.CoolDownPeriod = requestedCoolDown;
                    return;
                }

                this.SetCoolDownBasedOnAvaliableRateLimitQuota(sharePointRateLimitLimit, sharePointRateLimitRemaining, sharePointRateLimitReset);
            }
        }

        /// <summary>
        /// Return available Quota based on selected Rate Limit strategy
        /// </summary>
        /// <param name="sharePointRateLimitLimit">SharePoint RateLimit ceiling</param>
        /// <param name="sharePointRateLimitRemaining">SharePoint RateLimit remaining</param>
        /// <param name="sharePointRateLimitReset">SharePoint RateLimit reset</param>
        /// <returns></returns>
        private double CalculateAvailableRateLimitQuotaInPercentage(int sharePointRateLimitLimit, int sharePointRateLimitRemaining, int sharePointRateLimitReset)
        {
            // if result -1 , (no available rate limit quota) we won't make a new requests
            double availableRateLimitQuota = -1;

            // -1 is the sentinel for no usable quota data, which turns throttling off further
            // down.
            switch (this.RateLimitSettings.RateLimitLimitType)
            {
                case RateLimitType.Combined:
                    //SharePoint quota based
                    if (sharePointRateLimitLimit > 0 && sharePointRateLimitRemaining >= 0 && sharePointRateLimitReset > 0)
                    {
                        // Returns the remaining share, not the used share. For example, 150
                        // remaining of 600 gives 25.
                        availableRateLimitQuota = CalculateRemainingQuotaInPercentage(sharePointRateLimitRemaining, sharePointRateLimitLimit);
                        MfLog.Debug($"SharePoint (Combined) RateLimit {availableRateLimitQuota}% " +
                                    $"({sharePointRateLimitRemaining}/{sharePointRateLimitLimit}) " +
                                    "of quota available.");
                    }
                    //Internal quota based
                    else
                    {
                        availableRateLimitQuota = CalculateRemainingQuotaInPercentage(this.InternalRateLimitRemaining, this.RateLimitSettings.RateLimitLimit);
                        MfLog.Debug($"Internal (Combined) RateLimit " +
                                    $"{availableRateLimitQuota}% ({this.InternalRateLimitRemaining}/{this.RateLimitSettings.RateLimitLimit}) " +
                                    "of quota available.");
                    }
                    break;

                case RateLimitType.Internal:
                    availableRateLimitQuota = CalculateRemainingQuotaInPercentage(this.InternalRateLimitRemaining, this.RateLimitSettings.RateLimitLimit);
                    MfLog.Debug($"Internal RateLimit {availableRateLimitQuota}% of quota available.");
                    break;

                case RateLimitType.Adaptive:
                    // Adaptive without valid SharePoint values stays at -1, so no cooldown is
                    // applied.
                    if (sharePointRateLimitLimit > 0 && sharePointRateLimitRemaining >= 0 && sharePointRateLimitReset > 0)
                    {
                        availableRateLimitQuota = CalculateRemainingQuotaInPercentage(sharePointRateLimitRemaining, sharePointRateLimitLimit);
                        MfLog.Debug($"SharePoint RateLimit {availableRateLimitQuota}% of quota available.");
                    }
                    break;
            }

            return availableRateLimitQuota;
        }

        /// <summary>
        /// Set Cool Down Period Based On Available Quota
        /// </summary>
        /// <param name="sharePointRateLimitLimit">SharePoint RateLimit max</param>
        /// <param name="sharePointRateLimitRemaining">SharePoint RateLimit remaining</param>
        /// <param name="sharePointRateLimitReset">SharePoint RateLimit reset</param>
        private void SetCoolDownBasedOnAvaliableRateLimitQuota(int sharePointRateLimitLimit, int sharePointRateLimitRemaining, int sharePointRateLimitReset)
        {
            // SetCooldownPeriod has just reset the value, so on that path this check never returns
            // early.
            if (this.CoolDownPeriod > 0)
            {
                return;
            }
            var availableRateLimitQuotaInPercentage = CalculateAvailableRateLimitQuotaInPercentage(sharePointRateLimitLimit, sharePointRateLimitRemaining, sharePointRateLimitReset);

            // Exactly 0 only when the remaining quota is zero or negative.
            if (availableRateLimitQuotaInPercentage == 0)
            {
                switch (this.RateLimitSettings.RateLimitLimitType)
                {
                    case RateLimitType.Combined:
                        // Prefers the SharePoint reset time and falls back to the internal reset
                        // interval when SharePoint gave none.
                        this.CoolDownPeriod = sharePointRateLimitReset > 0 ? sharePointRateLimitReset : this.RateLimitSettings.RateLimitLimitResetTime;
                        break;

                    case RateLimitType.Internal:
                        this.CoolDownPeriod = this.RateLimitSettings.RateLimitLimitResetTime;
                        break;

                    case RateLimitType.Adaptive:
                        this.CoolDownPeriod = sharePointRateLimitReset;
                        break;
                }
            }
            else if (availableRateLimitQuotaInPercentage < 0)
            {
                // No usable data means no cooldown. The warning is skipped for Adaptive, where
                // missing data is expected.
                this.CoolDownPeriod = 0;
                if (this.RateLimitSettings.RateLimitLimitType != RateLimitType.Adaptive)
                {
                    MfLog.Warn("Turned off rate limiter throttling prevention job. " +
                               $"Ratelimit type: {this.RateLimitSettings.RateLimitLimitType}");
                }
            }
            else
            {
                if (RateLimitSettings.RateLimitThresholds.Count > 0)
                {
                    this.CoolDownPeriod = ResolveCooldownFromConfiguration(availableRateLimitQuotaInPercentage, this.RateLimitSettings.RateLimitThresholds);
                }
                else
                {
                    var rateLimitThresholds = new List<RateLimitThreshold>();
                    // Intervals are half-open, from End inclusive to Start exclusive. 25% maps to
                    // 5 seconds, 3% to 60 seconds, and exactly 100% matches none and gives 0.
                    rateLimitThresholds.Add(new RateLimitThreshold(new RateLimitThresholdPercentageInterval { Start = 100, End = 30 }, 0));
                    rateLimitThresholds.Add(new RateLimitThreshold(new RateLimitThresholdPercentageInterval { Start = 30, End = 20 }, 5));
                    rateLimitThresholds.Add(new RateLimitThreshold(new RateLimitThresholdPercentageInterval { Start = 20, End = 5 }, 30));
                    rateLimitThresholds.Add(new RateLimitThreshold(new RateLimitThresholdPercentageInterval { Start = 5, End = 0 }, 60));

                    this.CoolDownPeriod = ResolveCooldownFromConfiguration(availableRateLimitQuotaInPercentage, rateLimitThresholds);
                }
            }
        }

        /// <summary>
        /// Calculates cool down period based on configuration
        /// </summary>
        /// <param name="availableRateLimitQuotaInPercentage"></param>
        /// <param name="rateLimitThresholds"></param>
        /// <returns></returns>
        private static int ResolveCooldownFromConfiguration(double availableRateLimitQuotaInPercentage, List<RateLimitThreshold> rateLimitThresholds)
        {
            int calculatedCoolDown = 0;

            foreach (var item in rateLimitThresholds)
            {
                // The first matching threshold wins, so overlapping configured ranges resolve in
                // list order. A value outside every range yields 0.
                if (item.Percentage.End <= availableRateLimitQuotaInPercentage && availableRateLimitQuotaInPercentage < item.Percentage.Start)
                {
                    MfLog.Debug("Internal RateLimit: Found matching threshold from configuration. " +
                                $"{item.Percentage.End} <= {availableRateLimitQuotaInPercentage}% < {item.Percentage.Start}." +
                                $" Setting cooldown to {item.Cooldown}.");
                    calculatedCoolDown = item.Cooldown;
                    break;
                }
            }

            return calculatedCoolDown;
        }

        /// <summary>
        /// Calculate quota in percentage remaining from total
        /// </summary>
        /// <param name="quota"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        private static double CalculateRemainingQuotaInPercentage(int quota, int limit)
        {
            // A zero limit throws, and the exception propagates out of SetCooldownPeriod.
            if (limit == 0)
            {
                throw new ArgumentException("Devider cannot be zero.");
            }

            double percentageRemaining;
            int quotaRemaining = quota;
            // Negative remaining quota is treated as 0%, which the caller maps to a full
            // reset-time cooldown.
            if (quota < 0)
            {
                quotaRemaining = 0;
            }

            percentageRemaining = ((double)quotaRemaining / (double)limit) * 100;

            return percentageRemaining;
        }

        /// <summary>
        /// Reset cooldown
        /// </summary>
        public void Reset()
        {
            lock (sync)
            {
                this.CoolDownPeriod = 0;
            }
        }
    }
}
