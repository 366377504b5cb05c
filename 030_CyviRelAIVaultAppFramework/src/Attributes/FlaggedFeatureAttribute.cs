using SolviVio.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using MFilesAPI;
using System;
using System.Reflection;

namespace CyviRel.AIVaultAppFramework.Attributes
{
    /// <summary>
    /// Use this attribute to set the admin configuration to be behind feature flag.
    /// </summary>
    public class FlaggedFeatureAttribute : System.Attribute, ISchemaMemberControlAttribute
    {
        /// <summary>
        /// The feature to look up.
        /// </summary>
        public string Feature { get; private set; }

        public FlaggedFeatureAttribute(string feature)
        {
            this.Feature = feature;
        }

        /// <inheritdoc />
        public bool CanGenerateMember(MemberInfo member, IConfigurationRequestContext configurationRequestContext = null)
        {
            // A null request context or a context without a vault yields a null vault, so the
            // member is hidden rather than shown.
            return IsFeatureEnabled(configurationRequestContext?.Vault, this.Feature);
        }

        /// <summary>
        /// Use this function if one must use the Feature un-conditionally.
        /// </summary>
        public static bool IsFeatureEnabled(Vault vault, string featureFlag)
        {
            // Without a vault the server version cannot be read, so the feature counts as off.
            if (vault is null)
                return false;
            // The decision depends on the vault's server version string together with the flag
            // name, looked up under the server feature-flag path.
            return SolviVio.FlaggedFeatureHelper.AckMode(vault.GetServerVersionOfVault().Display, featureFlag, "\\Server\\FeatureFlags");
        }
    }
}
