/*
 * Pairs the tenant-wide and per-user rate limit settings of one tenant and checks both threshold
 * lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolviVio.Configuration;

namespace Mfiles.SharePoint.Connector.Core.ConnectorOperations.Throttling.Settings
{
    [DataContract]
    public class RateLimitTenantSettings
    {
        /// <summary>
        /// The property type is abstract, so these initializers decide the concrete class; the
        /// tenant limit defaults to 1200 and the user limit to 1300.
        /// </summary>
        [DataMember(Name = "tenantRateLimit")]
        public RateLimitSettings TenantRateLimiting { get; set; } = new TenantRateLimitSettings();
        [DataMember(Name = "userRateLimit")]
        public RateLimitSettings UserRateLimiting { get; set; } = new UserRateLimitSettings();

        /// <summary>
        /// Iterator method: findings are produced only while the result is enumerated, and each
        /// enumeration reruns both checks. A valid configuration yields nothing.
        /// </summary>
        public IEnumerable<ValidationFinding> Validate()
        {
            if (!TenantRateLimiting.ValidateThresholds())
            {
                const string reference = "Tenant Rate Limiting";
                const string description = "The internal Rate Limit Thresholds must cover percentages from 0% to 100%.";
                yield return new ValidationFinding(SolviVio.Configuration.ValidationFindingType.Error, reference, description);
            }

            if (!UserRateLimiting.ValidateThresholds())
            {
                const string reference = "User Rate Limiting";
                const string description = "The internal Rate Limit Thresholds must cover percentages from 0% to 100%.";
                yield return new ValidationFinding(SolviVio.Configuration.ValidationFindingType.Error, reference, description);
            }
        }
    }
}
