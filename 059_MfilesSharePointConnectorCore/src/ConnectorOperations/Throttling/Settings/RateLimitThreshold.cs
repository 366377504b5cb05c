/*
 * One threshold entry, pairing a percentage interval with a cooldown value; both are set together
 * through the only constructor.
 */
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    public class RateLimitThreshold
    {
        [DataMember(Name = "percentage")]
        public RateLimitThresholdPercentageInterval Percentage { get; set; }

        [DataMember(Name = "cooldown")]
        public int Cooldown { get; set; }

        public RateLimitThreshold(RateLimitThresholdPercentageInterval percentage, int cooldown)
        {
            Percentage = percentage;
            Cooldown = cooldown;
        }

    }
}
