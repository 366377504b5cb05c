using CyviRel.SynchronizationProviders;
using System;
using System.Linq;

namespace CyviRel.Synchronization.Okta
{
    ///<summary>
    /// Plugin configuration helper class
    ///</summary>
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Get the group account name attribute from settings.
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration.</param>
        /// <returns>The name of the attribute.</returns>
        public static string GetGroupNameAttributeName(ISynchronizationStringDictionary pluginConfiguration)
        {
            // A missing key falls back to the windowsDomainQualifiedName profile attribute; a
            // present but empty value is returned as is.
            if (!pluginConfiguration.Contains("OktaGroupNameAttribute"))
                return "windowsDomainQualifiedName";

            return pluginConfiguration["OktaGroupNameAttribute"];
        }

        /// <summary>
        /// Get the maximum group count from settings.
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration.</param>
        /// <param name="defaultCount">Default value to be returned if setting not found or can't be read for some other reason.</param>
        /// <returns>The number of groups.</returns>
        public static int GetMaxGroupCount(ISynchronizationStringDictionary pluginConfiguration, int defaultCount)
        {
            int maxCount = defaultCount;
            // TryParse writes 0 to maxCount on failure, so a non-numeric setting such as "abc"
            // yields 0 rather than defaultCount; only a missing key gives the default.
            int.TryParse(pluginConfiguration.Contains("OktaMaxGroupCount") ? pluginConfiguration["OktaMaxGroupCount"] : defaultCount.ToString(), out maxCount);

            return maxCount;
        }

        /// <summary>
        /// Get the maximum user count retrieved from group from settings.
        /// </summary>
        /// <param name="pluginConfiguration">Plug-in configuration.</param>
        /// <param name="defaultCount">Default value to be returned if setting not found or can't be read for some other reason.</param>
        /// <returns>The number of users.</returns>
        public static int GetMaxUserCountFromGroup(ISynchronizationStringDictionary pluginConfiguration, int defaultCount)
        {
            int maxCount = defaultCount;
            // Same rule as the group count: an unparsable value becomes 0, not defaultCount.
            int.TryParse(pluginConfiguration.Contains("OktaMaxUserCountFromGroup") ? pluginConfiguration["OktaMaxUserCountFromGroup"] : defaultCount.ToString(), out maxCount);

            return maxCount;
        }
    }
}
