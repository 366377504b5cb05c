/*
 * Tenant-wide rate limit settings whose limit defaults to 1200 when none is given.
 */
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    public class TenantRateLimitSettings : RateLimitSettings
    {
        [DataMember(Name = "rateLimit")]
        public override int RateLimitLimit { get; set; } = 1200;
    }
}
