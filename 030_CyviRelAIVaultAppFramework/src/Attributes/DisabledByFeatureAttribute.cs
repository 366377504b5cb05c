using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using MFilesAPI;
using System;
using System.Reflection;

namespace CyviRel.AIVaultAppFramework.Attributes
{
    /// <summary>
    /// Attribute to disable a member of the Architect based on the existence of a feature flag.
    /// </summary>
    public class DisabledByFeatureAttribute : Attribute, ISchemaMemberControlAttribute
    {
        /// <summary>
        /// The feature to lookup.
        /// </summary>
        public string Feature { get; }

        /// <summary>
        /// Force the Enabled member to enabled or not
        /// </summary>
        /// <remarks>
        /// <para>If the Feature is to be disabled then this DisabledByFeatureAttribute should have Enabled = false.</para>
        /// </remarks>
        public bool Enabled { get; }

        /// <summary>
        /// Enabled is fixed to false here, so any member carrying this attribute is hidden in
        /// configurable-service requests whatever Feature holds.
        /// </summary>
        public DisabledByFeatureAttribute(string feature)
        {
            Feature = feature;
            Enabled = false;
        }

        /// <inheritdoc />
        public bool CanGenerateMember(MemberInfo member, IConfigurationRequestContext configurationRequestContext)
        {
            // Outside a configurable-service request the member is always generated; inside one it
            // is shown only when Enabled is true, which the constructor always leaves false.
            return !(configurationRequestContext is Extensibility.Framework.Applications.ConfigurableServiceConfigurationRequestContext) || CanGenerateMember();
        }

        /// <summary>
        /// Returns if the member can be shown or not.
        /// </summary>
        private bool CanGenerateMember()
        {
            return Enabled;
        }
    }
}
