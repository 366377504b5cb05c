using System;

namespace CyviRel.Extensibility.IntelligenceServices
{
    /// <summary>
    /// Result for a language detection.
    /// </summary>
    [Serializable]
    public class LanguageDetectionResult
    {
        /// <summary>
        /// Known language code. ISO 639-1 is preferred.
        /// </summary>
        public string Language { get; }

        /// <summary>
        /// Suggestion's confidence from zero to one (greater value is better).
        /// </summary>
        public double Confidence { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="language"></param>
        /// <param name="confidence"></param>
        public LanguageDetectionResult( string language, double confidence )
        {
            // Neither the language code nor the confidence is validated.
            this.Language = language;
            this.Confidence = confidence;
        }

        /// <summary>
        /// The constant for an unknown language.
        /// </summary>
        public static LanguageDetectionResult Unknown { get; } = new LanguageDetectionResult( "un", 0.0 );
    }
}
