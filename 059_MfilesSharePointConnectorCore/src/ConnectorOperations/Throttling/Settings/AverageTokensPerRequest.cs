/*
 * Serializable per-request token counts for the two services, defaulting to 5 for SharePoint and 3
 * for Graph identity and access.
 */
using System.Runtime.Serialization;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    [DataContract]
    public class AverageTokensPerRequest
    {
        [DataMember(Name = "limitForSharePointService")]
        public int LimitForSharePointService { get; set; } = 5;
        [DataMember(Name = "limitForGraphIdentityAndAccessService")]
        public int LimitForGraphIdentityAndAccessService { get; set; } = 3;
    }
}
