/*
 * Integer percentage bounds of a threshold; ValidateThresholds sorts intervals by Start and links
 * each Start to the next interval's End.
 */
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    public class RateLimitThresholdPercentageInterval
    {
        [DataMember(Name = "start")]
        public int Start { get; set; }
        [DataMember(Name = "end")]
        public int End { get; set; }
    }
}
