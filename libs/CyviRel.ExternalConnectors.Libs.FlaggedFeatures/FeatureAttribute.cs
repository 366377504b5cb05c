using CyviRel.AIVaultAppFramework.Attributes;

namespace CyviRel.ExternalConnectors.Libs.FlaggedFeatures
{
    /// <summary>
    /// Marks a configuration member that belongs to a flagged feature: the configuration editor
    /// shows it only while the feature is on for the server.
    /// </summary>
    public class FeatureAttribute : FlaggedFeatureAttribute
    {
        public FeatureAttribute(string feature)
            : base(feature)
        {
        }
    }
}
