/*
 * Names the rate-limiting modes; each member is tagged with a lowercase name through DataMember.
 */
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    public enum RateLimitType
    {
        [DataMember(Name = "combined")]
        Combined,

        [DataMember(Name = "internal")]
        Internal,

        [DataMember(Name = "adaptive")]
        Adaptive
    }
}
