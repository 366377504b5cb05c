namespace CyviRel.ExternalConnectors.Libs.EntityExtractors
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Options for configuring entity extraction during analysis.
    /// </summary>
    public class EntityExtractionOptions
    {
        /// <summary>
        /// Options for regexp parsing postprocessing.
        /// </summary>
        public enum RegexParsePostProcessing
        {
            /// <summary>
            /// No date parsing; the matched value passes through unchanged.
            /// </summary>
            None = 0,
            /// <summary>
            /// Options for parsing written Finnish dates.
            /// </summary>
            FinnishDatesWritten = 1,
            /// <summary>
            /// Option for parsing loosely defined US dates.
            /// </summary>
            LooseUsDates = 2,
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public EntityExtractionOptions() { }

        /// <summary>
        /// Copies references only, so the Blacklist collection and any token source stay shared
        /// with the source instance.
        /// </summary>
        private EntityExtractionOptions(EntityExtractionOptions source)
        {
            this.CultureInfo = source.CultureInfo;
            // A null blacklist disables blocking; matchers test it with a null-conditional check.
            this.Blacklist = source.Blacklist;
            // A value of zero or less makes the matcher use its own DefaultConfidence.
            this.Confidence = source.Confidence;
            // FindMatches stops once this many results exist; zero or less never reaches equality,
            // so it then acts as no limit.
            this.MatchLimit = source.MatchLimit;
            // A blank or null code skips normalization; a normalizer result of null drops the
            // match.
            this.NormalizationCode = source.NormalizationCode;
            this.PostProcessing = source.PostProcessing;
            // When false, occurrences get -1 for both Begin and End.
            this.AssignIndices = source.AssignIndices;
            // Null means the matcher's DefaultRegexOptions apply.
            this.RegexOptions = source.RegexOptions;
            // Null means the matcher's DefaultTimeout applies.
            this.Timeout = source.Timeout;
            // Checked once per match in FindMatches; cancellation is logged as a timeout and the
            // results found so far are returned.
            this.CancellationToken = source.CancellationToken;
        }

        /// <summary>
        /// Custom blacklist values for the extraction.
        /// </summary>
        public IEnumerable<string> Blacklist { get; set; }

        /// <summary>
        /// The minimum confidence of returned extracted values.
        /// </summary>
        public double Confidence { get; set; } = 0;

        /// <summary>
        /// The <see cref="CultureInfo"/> used in the analysis.
        /// </summary>
        public CultureInfo CultureInfo { get; set; } = CultureInfo.InvariantCulture;

        /// <summary>
        /// The maximum amount of entries the analysis will return.
        /// </summary>
        public int MatchLimit { get; set; } = int.MaxValue;

        /// <summary>
        /// The code used to normalize suggestions.
        ///
        /// Blank or null value can be used to disable normalization.
        /// </summary>
        public string NormalizationCode { get; set; } = null;

        /// <summary>
        /// The postprocessing configuration used to parse the analysis.
        /// </summary>
        public RegexParsePostProcessing PostProcessing { get; set; } = RegexParsePostProcessing.None;

        /// <summary>
        /// Determines whether the matched annotation object indices in the original text should be calculated.
        /// </summary>
        public bool AssignIndices { get; set; } = true;

        /// <summary>
        /// Custom regex options that will override default settings for the <see cref="RegularExpressionMatcher"/>
        /// </summary>
        /// <see cref="Regex.Match(string, string, RegexOptions, TimeSpan)"/>
        /// <see cref="Regex.Matches(string, string, RegexOptions, TimeSpan)"/>
        public RegexOptions? RegexOptions { get; set; }

        /// <summary>
        /// Custom timeout value that will override default settings for the <see cref="RegularExpressionMatcher"/>.
        /// </summary>
        /// <see cref="Regex.Match(string, string, RegexOptions, TimeSpan)"/>
        /// <see cref="Regex.Matches(string, string, RegexOptions, TimeSpan)"/>
        public TimeSpan? Timeout { get; set; }

        /// <summary>
        /// Custom cancellation token that can be used to cancel entity analisys.
        /// </summary>
        public CancellationToken? CancellationToken { get; set; }

        /// <summary>
        /// Returns a shallow clone of the existing <see cref="EntityExtractionOptions"/> instance.
        /// </summary>
        /// <returns></returns>
        public EntityExtractionOptions ShallowClone()
        {
            return new EntityExtractionOptions(this);
        }
    }
}
