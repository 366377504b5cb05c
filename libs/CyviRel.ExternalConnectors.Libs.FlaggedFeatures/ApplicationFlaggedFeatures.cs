using CyviRel.AIVaultAppFramework.Attributes;
using CyviRel.Extensibility.Applications;

namespace CyviRel.ExternalConnectors.Libs.FlaggedFeatures
{
    /// <summary>
    /// The server feature flags the connector applications check, each read from the server of the
    /// application's vault when asked.
    /// </summary>
    public class ApplicationFlaggedFeatures
    {
        private readonly IApplicationContext applicationContext;

        public ApplicationFlaggedFeatures(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
        }

        public bool F46393_VaultAppDependencies => IsEnabled(nameof(F46393_VaultAppDependencies));

        public bool f52888_RequiredProperties_VaultApps => IsEnabled(nameof(f52888_RequiredProperties_VaultApps));

        public bool V26328_AI_RSA_Signed_JWT => IsEnabled(nameof(V26328_AI_RSA_Signed_JWT));

        public bool V39168_Knowledge_Graph_gRPC => IsEnabled(nameof(V39168_Knowledge_Graph_gRPC));

        public bool V39169_Smart_Metadata_gRPC => IsEnabled(nameof(V39169_Smart_Metadata_gRPC));

        public bool V54770_Log_Retry_Mechanism => IsEnabled(nameof(V54770_Log_Retry_Mechanism));

        public bool V56766_SmartMetadataAnyClassificationProperty => IsEnabled(nameof(V56766_SmartMetadataAnyClassificationProperty));

        public bool V69710_CustomerKeyVaultInKnowledgeGraph => IsEnabled(nameof(V69710_CustomerKeyVaultInKnowledgeGraph));

        /// <summary>
        /// Whether the named feature is on for the server of the application's vault.
        /// </summary>
        private bool IsEnabled(string feature)
        {
            return FlaggedFeatureAttribute.IsFeatureEnabled(this.applicationContext?.PermanentVault, feature);
        }
    }
}
