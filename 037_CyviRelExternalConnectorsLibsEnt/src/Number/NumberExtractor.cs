/*
 * Finds US-style amounts in plain text with one regex and hands the matching to a
 * regular-expression matcher that carries the timeout and default confidence.
 */
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization;
using SolviVio.Configuration.Logging;
using System.Collections.Generic;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors.Number
{
    public class NumberExtractor
    {
        private readonly RegularExpressionMatcher regexExtractor;

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberExtractor" /> class.
        /// </summary>
        public NumberExtractor(uint timeoutInSeconds, double defaultConfidence = 0, string entitySourceName = "")
        {
            // A timeout of zero becomes ten seconds.
            this.regexExtractor = new RegularExpressionMatcher(entitySourceName)
            {
                DefaultTimeout = System.TimeSpan.FromSeconds(timeoutInSeconds == 0 ? 10 : timeoutInSeconds),
                DefaultConfidence = defaultConfidence
            };
        }

        public List<EntityAnnotation> ExtractUsCurrencyNumbers(string plainText, string annotationType, EntityExtractionOptions options = null, ILoggingContext parentLoggingContext = null)
        {
            // Matches digits with optional comma thousand groups and up to two decimals: "paid
            // 1,234.50 today" yields "1,234.50", while "3.14159" yields nothing, since no digit
            // may follow the decimals. A number preceded by a digit, dot or comma is rejected, and
            // so is one followed by a comma or dot that has no whitespace after it.
            var regex = @"(?<![.\d,])(?<value>(?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d{1,2})?(?!\d))(?!(\,|\.)(?!\s{1}))";
            var optionsLocal = options?.ShallowClone() ?? new EntityExtractionOptions();
            // The real code is set on ShallowClone's result, or on new options, rather than on the
            // caller's object.
            optionsLocal.NormalizationCode = NormalizationCode.Real;
            return this.regexExtractor.FindMatches(regex, plainText, annotationType, optionsLocal, parentLoggingContext);
        }
    }
}
