/*
 * Top-level settings read from named value storage, mapping each tenant id to that tenant's
 * limits; the dictionary starts empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    public class RateLimitGlobalSettings
    {
        [DataMember(Name = "globalRateLimitSettings")]
        public Dictionary<string, RateLimitTenantSettings> GlobalRateLimitSettings { get; set; } = new Dictionary<string, RateLimitTenantSettings>();
    }
}
