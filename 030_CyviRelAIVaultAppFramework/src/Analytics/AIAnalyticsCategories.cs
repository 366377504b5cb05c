/*
 * Holds the fixed category strings given to analytics events, one per AI feature area, so that
 * every sender uses exactly the same spelling for the same area.
 */
namespace CyviRel.AIVaultAppFramework.Analytics
{
    public static class AIAnalyticsCategories
    {
        public readonly static string SmartMigration = "VA_SMART_MIGRATION";
        public readonly static string Discovery = "VA_DISCOVERY";
        public readonly static string InformationExtractor = "VA_INF_EXT";
        public readonly static string KnowledgeGraph = "VA_KNOWLEDGE_GRAPH";
        public readonly static string SmartClassifier = "VA_SMART_CLASSIFIER";
        public readonly static string SmartMetadata = "VA_SMART_METADATA";
        public readonly static string AinoMetadata = "VA_AINO_METADATA";
        public readonly static string AinoMetadataBulk = "VA_AINO_METADATA_BULK";

    }
}
