/*
 * Base for tenant and user rate limit settings. It holds a reset time, per-request token counts, a
 * limit type, a threshold list, and a limit whose default each subclass supplies.
 * ValidateThresholds accepts an empty threshold list and otherwise checks that the intervals form
 * an unbroken chain.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    [DataContract]
    public abstract class RateLimitSettings
    {
        [DataMember(Name = "rateLimitResetTime")]
        public int RateLimitLimitResetTime { get; set; } = 60;

        [DataMember(Name = "averageTokensPerExecution")]
        public AverageTokensPerRequest AverageTokensPerRequest { get; set; } = new AverageTokensPerRequest();

        [DataMember(Name = "rateLimitLimitType")]
        public RateLimitType RateLimitLimitType { get; set; }

        /// <summary>
        /// Abstract so that each subclass declares the serialized member together with its own
        /// default value.
        /// </summary>
        public abstract int RateLimitLimit { get; set; }

        [DataMember(Name = "ratelimitThersholds")]
        public List<RateLimitThreshold> RateLimitThresholds { get; set; } = new List<RateLimitThreshold>();

        public bool ValidateThresholds()
        {
            var valid = true;

            if(RateLimitThresholds.Count > 0)
            {
                // the percentage intervals must be neighbors, starting at 0 and ending at 100
                var allThresholds = RateLimitThresholds.OrderBy(x => x.Percentage.Start).ToList();

                // Example of a passing chain, sorted by Start: {Start 50, End 0} then {Start 100,
                // End 50}. The first End is 0, the Start of 50 equals the next End of 50, and the
                // last Start is 100.
                if (allThresholds[0].Percentage.End != 0)
                {
                    valid = false;
                }
                else
                {
                    // Each interval's Start must equal the next interval's End; the first mismatch
                    // marks the list invalid and ends the loop.
                    for (var i = 0; i < (allThresholds.Count - 1); i++)
                    {
                        if (allThresholds[i].Percentage.Start != allThresholds[i + 1].Percentage.End)
                        {
                            valid = false;
                            break;
                        }
                    }

                    valid = valid && allThresholds[allThresholds.Count - 1].Percentage.Start == 100;
                }
            }

            return valid;
        }
    }
}
