using CyviRel.Extensibility.Framework.Applications;
using SolviVio.Configuration;
using System;

namespace CyviRel.Extensibility.Framework.ExternalObjectTypes
{
    /// <summary>
    /// Indicates that the member can only be added to the configuration if batching object type changes is supported.
    /// </summary>
    public class BatchedRefreshCapabilityAttribute
        : Attribute
        , ISchemaMemberControlAttribute
    {

        /// <summary>
        /// Default constructor.
        /// </summary>
        public BatchedRefreshCapabilityAttribute()
        {
            
        }

        /// <summary>
        /// Checks whether the configurable type member can be generated.
        /// </summary>
        /// <param name="member">The member.</param>
        /// <param name="configurationRequestContext">The request context.</param>
        public bool CanGenerateMember(System.Reflection.MemberInfo member, SolviVio.Configuration.AdminConfigurations.IConfigurationRequestContext configurationRequestContext)
        {
            // Any other context type yields null here, which makes the member unavailable.
            var context = configurationRequestContext as ConfigurableServiceConfigurationRequestContext;
            // A null anywhere along the capability chain counts as "not supported". The member is
            // generated only when the server reports batched refresh support.
            return context?.ApplicationContext?.ServerAccess?.Capabilities?.ExternalObjectTypes?.BatchedRefresh ?? false;
        }

    }

}
