/*
 * Pulls values out of text with a regular expression and turns each match into a typed metadata
 * suggestion. GetValueRef first feeds the display value of each configured source property, then
 * optionally the text of every file in the request, through ExtractDataForText. That method walks
 * all matches and keeps those in which the named group 'value' took part.
 * ConstructMetadataSuggestionFromText parses each kept group's text into the configured output
 * type. If a fixed RValue is configured, its suggestions are emitted for every kept match instead.
 * Parsing failures throw rather than being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CyviRel.Extensibility.Applications;
using CyviRel.Extensibility.Framework.Terminologies;
using CyviRel.Extensibility.IntelligenceServices;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization;
using SolviVio.Configuration.Logging;
using MFilesAPI;

namespace CyviRel.BatchProcessor.ObjectAnalyzer.RValues
{
    public class ValueExtractionRValue
        : RValue
    {
        /// <summary>
        /// Selects the parser used for the matched text; the default branch throws for any value
        /// outside these five.
        /// </summary>
        public enum MetadataSuggestionType
            : int
        {
            Boolean,
            Date,
            Integer,
            Real,
            Text
        }

        private readonly int[] sourcePropertyDefIds;
        private readonly bool extractFromObjectFileContent;
        /// <summary>
        /// Compiled once per instance, so every evaluation reuses the same pattern and timeout.
        /// </summary>
        private readonly Regex regExpRule;
        /// <summary>
        /// When set, this RValue's result replaces the matched text, and the match only decides how
        /// many times that result is repeated.
        /// </summary>
        private readonly RValue fixedValueCbn;
        /// <summary>
        /// Used only for Date output, where a non-blank value sends the text through the normalizer
        /// first.
        /// </summary>
        private readonly string normalizationArgs;
        private readonly string metadataTerm;
        private readonly Normalizer normalizer = new Normalizer();
        private readonly MetadataSuggestionType metadataSuggestionOutputType;

        public ValueExtractionRValue
        (
            int[] sourcePropertyDefIds,
            bool extractFromFileContent,
            string regExpRuleText,
            RValue fixedValueCbn,
            string normalizationArgs,
            MetadataSuggestionType outputType,
            string metadataTerm,
            int regexTimeout
        )
        {
            this.sourcePropertyDefIds = sourcePropertyDefIds;
            this.extractFromObjectFileContent = extractFromFileContent;
            this.fixedValueCbn = fixedValueCbn;
            this.normalizationArgs = normalizationArgs;
            this.metadataSuggestionOutputType = outputType;
            this.metadataTerm = metadataTerm;
            
            // Singleline lets '.' also match line breaks, so a pattern can span several lines of
            // file text. The timeout is given in seconds, and a match that runs past it throws
            // RegexMatchTimeoutException during evaluation.
            regExpRule = new Regex
            (
                pattern: regExpRuleText,
                options: RegexOptions.Singleline,
                matchTimeout: TimeSpan.FromSeconds(regexTimeout)
            );
        }
        
        public override Task PopulateThesaurus
        (
            IOperationContext operationContext,
            SimpleThesaurus thesaurus
        )
        {
            // No thesaurus items.
            return Task.FromResult(true);
        }

        public override MetadataResult GetValueRef
        (
            RuntimeEnvironment runtimeEnvironment,
            ILoggingContext parentLoggingContext = null
        )
        {
            // Suggestions are collected in order: properties in the order of the ID array first,
            // then files in request order.
            var metadataSuggestions = new MetadataSuggestionCollection();
            
            foreach(var propertyDef in sourcePropertyDefIds)
            {
                // Properties missing from the existing metadata are skipped without any message.
                var propertyValue = runtimeEnvironment.OriginalMetadataRequest.ExistingMetadata.SearchForPropertyEx(propertyDef, true);
                if(propertyValue != null)
                {
                    // The regex runs against the value's display text, not its typed value.
                    var propertyInfo = propertyValue.Value.DisplayValue;

                    // ExtractDataForText is a lazy iterator, so regex and parsing exceptions
                    // surface here while it is enumerated, not when it is called.
                    foreach(var cbn in ExtractDataForText(runtimeEnvironment, propertyInfo))
                    {
                        metadataSuggestions.Add(cbn);
                    }
                }
            }

            if (extractFromObjectFileContent)
            {
                // Each file's text is searched on its own, so a match cannot span two files.
                foreach (var fileSource in runtimeEnvironment.OriginalMetadataRequest.FileContents)
                {
                    var objectContent = fileSource.GetAsText(int.MaxValue);
                    foreach(var cbn in ExtractDataForText(runtimeEnvironment, objectContent))
                    {
                        metadataSuggestions.Add(cbn);
                    }
                }
            }
            
            return new MetadataResult(metadataSuggestions);
        }

        private IEnumerable<MetadataSuggestion> ExtractDataForText(RuntimeEnvironment runtimeEnvironment, string inputText)
        {
            Match matchInfo = regExpRule.Match(inputText);
            while(matchInfo.Success)
            {
                // Zero-length matches are skipped. NextMatch still moves past them, so a pattern
                // that can match empty text does not loop forever.
                if (matchInfo.Value.Length > 0)
                {
                    // The pattern must define a group named 'value'; a match in which that group
                    // did not take part produces nothing.
                    var valueField = matchInfo.Groups["value"];
                    if (valueField.Success)
                    {
                        if(fixedValueCbn != null)
                        {
                            // The fixed RValue is evaluated again for each kept match, so three
                            // matches give its suggestions three times. No logging context is
                            // passed on.
                            MetadataResult sourceValue = fixedValueCbn.GetValueRef(runtimeEnvironment);
                            foreach (var v in sourceValue.Suggestions)
                            {
                                yield return v;
                            }
                        }
                        else
                        {
                            string outputValue = valueField.Value;
                            var constructedMetadataSuggestion = ConstructMetadataSuggestionFromText(runtimeEnvironment, outputValue);
                            // A null from the Date branch, which occurs when normalization returns
                            // null, is dropped here instead of being yielded.
                            if (constructedMetadataSuggestion != null)
                            {
                                yield return constructedMetadataSuggestion;
                            }
                        }
                    }                    
                }
                matchInfo = matchInfo.NextMatch();
            }
        }

        private MetadataSuggestion ConstructMetadataSuggestionFromText(RuntimeEnvironment runtimeEnvironment, string text)
        {
            switch (metadataSuggestionOutputType)
            {
                case MetadataSuggestionType.Boolean:
                {
                    // After trimming, and ignoring case, yes, true and 1 mean true, and no, false
                    // and 0 mean false. For example ' YES ' gives true, and 'maybe' throws.
                    text = text.Trim();
                    if (text.Equals("yes", StringComparison.InvariantCultureIgnoreCase)
                        || text.Equals("true", StringComparison.InvariantCultureIgnoreCase)
                        || text.Equals("1", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return new BooleanValueMetadataSuggestion
                        (
                            booleanValue: true,
                            type: metadataTerm,
                            confidence: 1.0
                        );
                    }
                    else if (text.Equals("no", StringComparison.InvariantCultureIgnoreCase)
                        || text.Equals("false", StringComparison.InvariantCultureIgnoreCase)
                        || text.Equals("0", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return new BooleanValueMetadataSuggestion
                        (
                            booleanValue: false,
                            type: metadataTerm,
                            confidence: 1.0
                        );
                    }
                    else
                    {
                        throw new ArgumentException("Bad boolean string value '" + text + "'.");
                    }
                }

                case MetadataSuggestionType.Date:
                {
                    DateValueMetadataSuggestion cbnReturn = null;
                    
                    // Normalization is optional; when it runs, its output must be text in
                    // year-month-day form, or null.
                    if (!String.IsNullOrWhiteSpace(normalizationArgs))
                    {
                        text = normalizer.NormalizeValue(text, normalizationArgs, CultureInfo.InvariantCulture);
                    }
                    
                    if (text != null)
                    {
                        // The text must match yyyy-MM-dd exactly: a four-digit year with a
                        // two-digit month and day, joined by hyphens. Anything else throws
                        // FormatException.
                        var metadataDate = DateTime.ParseExact
                        (
                            s: text,
                            format: "yyyy-MM-dd",
                            provider: CultureInfo.InvariantCulture
                        );
                        
                        cbnReturn = new DateValueMetadataSuggestion
                        (
                            year: (ushort)metadataDate.Year,
                            month: (ushort)metadataDate.Month,
                            day: (ushort)metadataDate.Day,
                            type: metadataTerm,
                            confidence: 1.0
                        );
                    }

                    return cbnReturn;
                }

                case MetadataSuggestionType.Integer:
                {
                    // Invariant culture with the default integer styles accepts surrounding
                    // whitespace and a leading sign but no group separators. So '-42' parses,
                    // '1,000' throws FormatException, and values beyond the int range throw
                    // OverflowException.
                    var parsedInt = int.Parse
                    (
                        s: text,
                        provider: CultureInfo.InvariantCulture
                    );

                    return new IntValueMetadataSuggestion
                    (
                        integerValue: parsedInt,
                        type: metadataTerm,
                        confidence: 1.0
                    );
                }

                case MetadataSuggestionType.Real:
                {
                    // Invariant culture makes '.' the decimal separator whatever the machine's
                    // culture, so '2.5' gives 2.5.
                    var parsedInt = double.Parse
                    (
                        s: text,
                        provider: CultureInfo.InvariantCulture
                    );

                    return new DoubleValueMetadataSuggestion
                    (
                        doubleValue: parsedInt,
                        type: metadataTerm,
                        confidence: 1.0
                    );
                }

                case MetadataSuggestionType.Text:
                {
                    // Text is used exactly as matched, without trimming, so the pattern's 'value'
                    // group alone decides what is kept.
                    return new TextValueMetadataSuggestion
                    (
                        displayValue: text,
                        type: metadataTerm,
                        confidence: 1.0
                    );
                }

                default:
                {
                    throw new ArgumentException("Unspecified 'metadataSuggestionOutputType'");
                }
            }
        }

        private CultureInfo GetCultureFromFileLanguage
        (
            RuntimeEnvironment runtimeEnvironment,
            string text,
            IFileContentSource fileForLanguageDetectionCbn
        )
        {
            if (fileForLanguageDetectionCbn != null)
            {
                var detectionResult = fileForLanguageDetectionCbn.DetectLanguage();
                if(detectionResult.Confidence > 0.5 && detectionResult.Language != LanguageDetectionResult.Unknown.Language)
                {
                    return CultureInfo.CreateSpecificCulture(detectionResult.Language);
                }
            }
            return CultureInfo.InvariantCulture;
        }
        
        private CultureInfo GetCurrentUserVaultCulture
        (
            RuntimeEnvironment runtimeEnvironment
        )
        {
            var vault = runtimeEnvironment.Application.ApplicationContext.PermanentVault;
            var currentUserLanguageId = vault.SessionInfo.Language;
            foreach(Language language in vault.VaultLanguages)
            {
                if (language.ID == currentUserLanguageId)
                {
                    if(String.IsNullOrEmpty(language.LanguageCode))
                    {
                        break;
                    }

                    try
                    {
                        return CultureInfo.GetCultureInfo(language.LanguageCode);
                    }
                    catch(CultureNotFoundException)
                    {
                        break;
                    }
                }
            }
            return CultureInfo.InvariantCulture;
        }
    }
}
