/*
 * Holds the string keys used to label analytics properties for metadata prediction, grouped into
 * model recreation, vault training and prediction sections. Most keys are literal strings.
 * CommunicationProtocol and the nested protocol values are read from AIAnalyticsProperties, so
 * they match that framework's keys. The fields are static readonly rather than const, so their
 * values are fixed when the type is initialized.
 */
using CyviRel.AIVaultAppFramework.Analytics;

namespace CyviRel.SmartMetadata.Analytics
{
    public static class AnalyticsMetrics
    {
        public static readonly string SuggestionsCount = "SuggestionsCount";
        public static readonly string ProcessingTime = "ProcessingTime";
        public static readonly string IsClassFound = "IsClassFound";
        public static readonly string FailureReason = "FailureReason";
        public static readonly string IsCustomClassificationProperty = "IsCustomClassificationProperty";
        /// <summary>
        /// The stored key differs from the field name: PropertiesCount writes "PropertyCount", and
        /// the status and class count fields below also use singular keys. Anything reading these
        /// events must match the string value, not the field name.
        /// </summary>
        public static readonly string PropertiesCount = "PropertyCount";
        public static readonly string CommunicationProtocol = AIAnalyticsProperties.CommunicationProtocol;
        public static readonly string Retryable = "Retryable";
        /// <summary>
        /// Unlike the fields around them, Yes and No hold property values rather than property
        /// names.
        /// </summary>
        public static readonly string Yes = "Yes";
        public static readonly string No = "No";
        public static readonly string HttpStatusCode = "HttpStatusCode";

        #region Model recreation analytics

        public static readonly string StatusesCount = "StatusCount";
        public static readonly string ClassesCount = "ClassCount";
        public static readonly string ClassesMinFMeasure = "ClassMinF1";
        public static readonly string ClassesMaxFMeasure = "ClassMaxF1";
        public static readonly string ClassesAverageFMeasure = "ClassAverageF1";
        public static readonly string LowAccuracyClassesCount = "LowAccuracyClassCount";

        #endregion // Model recreation analytics
        
        #region Vault training analytics

        public static readonly string Language = "Language";
        public static readonly string Extension = "Extension";
        public static readonly string FileSize = "FileSize";

        #endregion // Vault training analytics

        #region Prediction analytics

        public static readonly string MaxConfidence = "MaxConfidence";
        public static readonly string MinConfidence = "MinConfidence";
        public static readonly string AvgConfidence = "AverageConfidence";

        #endregion // Prediction analytics
        
        /// <summary>
        /// Repeats the framework's protocol values, so callers of this class can set a
        /// CommunicationProtocol value without referring to AIAnalyticsProperties directly.
        /// </summary>
        public static class CommunicationProtocols
        {
            public static readonly string Grpc = AIAnalyticsProperties.CommunicationProtocols.Grpc;
            public static readonly string Http = AIAnalyticsProperties.CommunicationProtocols.Http;
        }
    }
}
