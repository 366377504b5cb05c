using Newtonsoft.Json.Linq;
using PredictorConfiguration = CyviRel.ServerBackends.MetadataPredictor.Client.Configuration.MetadataPredictorConfiguration;

namespace CyviRel.SmartMetadata.Configuration
{
    /// <summary>
    /// Compares two client configurations by their contents.
    /// </summary>
    internal static class ConfigurationEquivalence
    {
        /// <summary>
        /// True when both configurations serialize to the same values.
        /// </summary>
        public static bool IsEquivalentTo(this PredictorConfiguration configuration, PredictorConfiguration other)
        {
            if (configuration == null || other == null)
                return configuration == other;
            return JToken.DeepEquals(JToken.FromObject(configuration), JToken.FromObject(other));
        }
    }
}
