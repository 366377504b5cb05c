/*
 * Per-user rate limit settings whose limit defaults to 1300 when none is given.
 */
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    public class UserRateLimitSettings : RateLimitSettings
    {
        [DataMember(Name = "rateLimit")]
        public override int RateLimitLimit { get; set; } = 1300;
    }
}
