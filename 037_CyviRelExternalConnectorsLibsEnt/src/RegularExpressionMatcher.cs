using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Date;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Model;
using CyviRel.ExternalConnectors.Libs.EntityExtractors.Normalization;
using SolviVio.Configuration.Logging;

namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
    /// <summary>
    /// Applies regular expressions to text to locate, normalize, and annotate entities.
    /// It respects configured timeouts and can post-process matched values (such as Finnish date normalization). 
    /// Each detected span is wrapped into an EntityAnnotation with type, confidence, and location metadata.
    /// </summary>
    public class RegularExpressionMatcher
    {
        private readonly string entitySourceName;
        private readonly Normalizer normalizer;

        /// <summary>
        /// Custom timeout value that is applied to all <see cref="RegularExpressionMatcher"/> operations.
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Custom named capturing group that should be included in the evaluation.
        /// </summary>
        public string NamedCapturingGroup { get; set; } = "value";

        /// <summary>
        /// Custom regular expression options that are applied to all <see cref="RegularExpressionMatcher"/> operations.
        /// </summary>
        public RegexOptions DefaultRegexOptions { get; set; } = RegexOptions.Singleline;

        /// <summary>
        /// Should the result values be written to Trace logging.
        /// </summary>
        private bool LogSensitiveInformation { get; }

        /// <summary>
        /// Default confidence of found instances.
        /// </summary>
        public double DefaultConfidence { get; set; }

        /// <summary>
        /// Creates a new instance of <see cref="RegularExpressionMatcher"/>.
        /// </summary>
        /// <param name="entitySourceName">Custom source name for added annotations.</param>
        public RegularExpressionMatcher(string entitySourceName = "")
        {
            this.entitySourceName = entitySourceName;
            this.normalizer = new Normalizer();
        }

        /// <summary>
        /// Checks if the input text is a match for a pattern.
        /// </summary>
        /// <param name="pattern">A regular expression pattern to test</param>
        /// <param name="input">The input string to evaluate</param>
        /// <param name="annotationType">An annotation type name identifying the regular expression.</param>
        /// <param name="options">Extraction options</param>
        /// <param name="parentLoggingContext">Logging context where to create a new child-context.</param>
        /// <returns>Returns list of <see cref="EntityAnnotation"/> instances if match is found.</returns>
        public List<EntityAnnotation> AnnotateIfMatched(string pattern, string input, string outputValue, string annotationType, EntityExtractionOptions options = null, ILoggingContext parentLoggingContext = null)
        {
            List<EntityAnnotation> result = new List<EntityAnnotation>();
            // A blank output value never produces an annotation, even if the pattern matches.
            if (string.IsNullOrWhiteSpace(outputValue)) 
            {
                return result;
            }

            try
            {
                options = options ?? new EntityExtractionOptions();
                // The blacklist is tested against the output value, not the matched text.
                if (options.Blacklist?.Contains(outputValue) == true)
                {
                    return result;
                }

                // Only success is checked; the match position is not used, so the annotation gets
                // -1 indices.
                var matcher = Regex.Match(
                    input,
                    pattern,
                    options.RegexOptions ?? DefaultRegexOptions,
                    options.Timeout ?? DefaultTimeout);

                // Zero or negative option confidence falls back to DefaultConfidence, so a caller
                // cannot ask for exactly zero.
                var confidence = options.Confidence > 0 ? options.Confidence : DefaultConfidence;
                if (matcher.Success) 
                {
                    // Only the type name is logged by default so that document contents stay out
                    // of logs.
                    if (this.LogSensitiveInformation)
                    {
                        parentLoggingContext?.Trace($"Regexp suggesting: \"{annotationType}\" \"{outputValue}\" ({confidence})");
                    }
                    else
                    {
                        parentLoggingContext?.Trace($"Regexp suggesting: \"{annotationType}\"");
                    }

                    result.Add(new EntityAnnotation(outputValue, annotationType, this.entitySourceName, -1, -1, confidence));
                }
            }
            catch (RegexMatchTimeoutException)
            {
                ReportTimeoutException(annotationType, pattern, parentLoggingContext);
            }
            catch (Exception e)
            {
                parentLoggingContext?.Error(e);
            }

            return result;
        }

        /// <summary>
        /// Finds all matches using a regular expression from the input.
        /// </summary>
        /// <param name="pattern">A regular expression pattern to test</param>
        /// <param name="input">The input string to evaluate</param>
        /// <param name="annotationType">An annotation type name identifying the regular expression.</param>
        /// <param name="options">Extraction options</param>
        /// <param name="parentLoggingContext">Logging context where to create a new child-context.</param>
        /// <returns>Returns list of <see cref="EntityAnnotation"/> instances of matches are found.</returns>
        public List<EntityAnnotation> FindMatches(string pattern, string input, string annotationType, EntityExtractionOptions options = null, ILoggingContext parentLoggingContext = null)
        {
            List<EntityAnnotation> results = new List<EntityAnnotation>();

            try
            {
                options = options ?? new EntityExtractionOptions();

                var matches = Regex.Matches(
                    input,
                    pattern,
                    options.RegexOptions ?? DefaultRegexOptions,
                    options.Timeout ?? DefaultTimeout);

                var confidence = options.Confidence > 0 ? options.Confidence : DefaultConfidence;
                // Matches are evaluated lazily, so a timeout may occur mid-loop; results already
                // collected are still returned.
                foreach (Match match in matches)
                {
                    // The limit counts kept results, so blocked or empty matches do not use it up.
                    if (results.Count == options.MatchLimit)
                    {
                        break;
                    }

                    options.CancellationToken?.ThrowIfCancellationRequested();
                    
                    // With a group name set, only that group's capture is used; a pattern lacking
                    // that group gives an empty, unsuccessful group, and the match is skipped.
                    var match_value = !string.IsNullOrWhiteSpace(NamedCapturingGroup) ? match.Groups[NamedCapturingGroup] : match;
                    if (!string.IsNullOrEmpty(match_value.Value))
                    {
                        var value = match_value.Value;
                        // Date parsing runs before normalization, so the normalizer sees the
                        // parsed form.
                        if (options.PostProcessing == EntityExtractionOptions.RegexParsePostProcessing.FinnishDatesWritten)
                        {
                            value = DateParser.ParseWrittenFinnishDate(value);
                        }
                        else if (options.PostProcessing == EntityExtractionOptions.RegexParsePostProcessing.LooseUsDates)
                        {
                            value = DateParser.ParseLooseUsDate(value);
                        }

                        if (!string.IsNullOrWhiteSpace(options.NormalizationCode))
                        {
                            value = normalizer.NormalizeValue(value, options.NormalizationCode, options.CultureInfo);
                        }
                        using (var loggingContext = parentLoggingContext?.BeginLoggingContext($"Annotation Type: {annotationType}"))
                        {
                            // Unlike AnnotateIfMatched, the blacklist is tested against the raw
                            // matched text, not the processed value.
                            if (value == null || options.Blacklist?.Contains(match_value.Value) == true)
                            {
                                if (this.LogSensitiveInformation)
                                {
                                    var trace_string = $"Regexp blocked suggesting: \"{match_value.Value}\"";
                                    loggingContext?.Trace($"{trace_string}");
                                }
                                else
                                {
                                    var trace_string = $"Regexp blocked a suggestion.";
                                    loggingContext?.Trace($"{trace_string}");
                                }

                                continue;
                            }

                            if (this.LogSensitiveInformation)
                            {
                                var trace_string = $"Regexp suggesting: Value = \"{match_value.Value}\" " + $"Confidence = ({confidence})";
                                loggingContext?.Trace($"{trace_string}");
                            }
                            else
                            {
                                var trace_string = $"Regexp suggesting";
                                loggingContext?.Trace($"{trace_string}");
                            }
                        }

                        EntityAnnotation annotation;

                        if (options.AssignIndices)
                        {
                            // Indices refer to the input string as passed, e.g. a capture at index
                            // 12 of length 5 gives Begin 12 and End 17.
                            annotation = new EntityAnnotation(value, annotationType, entitySourceName, match_value.Index, match_value.Index + match_value.Length, confidence);
                        }
                        else
                        {
                            annotation = new EntityAnnotation(value, annotationType, entitySourceName, -1, -1, confidence);
                        }
                        // The occurrence keeps the raw matched text while the annotation holds the
                        // processed value.
                        annotation.Occurrences[0].Text = match_value.Value;
                        results.Add(annotation);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                ReportTimeoutException(annotationType, pattern, parentLoggingContext);
            }
            catch (RegexMatchTimeoutException)
            {
                ReportTimeoutException(annotationType, pattern, parentLoggingContext);
            }
            catch (Exception e)
            {
                ReportException(e, parentLoggingContext);
            }

            return results;
        }

        private void ReportTimeoutException(string annotationType, string pattern, ILoggingContext parentLoggingContext)
        {
            // Only the first 50 characters of the pattern are logged to keep log entries short.
            var pattern_prefix = pattern.Substring(0, Math.Min(50, pattern.Length));
            using(var _loggingContext = parentLoggingContext?.BeginLoggingContext($"Annotation Type: {annotationType}, Pattern: {pattern_prefix}"))
            {
                _loggingContext?.Warn($"Custom rule processing timed out.");
            }
        }

        private void ReportException(Exception e, ILoggingContext parentLoggingContext)
        {
            parentLoggingContext?.Error(e, $"Error while trying to evaluate regexp");
        }
    }
}
